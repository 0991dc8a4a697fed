using System;
using System.IO;

// Uses the System.Security.Cryptography and 
// System.Security.Cryptography.Xml namespaces.
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Reflection;
using System.Xml;

namespace SelviTo.Service.Helpers
{
    /// <summary>
    /// Reads the signed licence file beside the assembly and records whether its signature checks
    /// against the embedded public key.
    /// </summary>
    public class License
    {
        public string ProductName { get; }
        public string ProductVersion { get; }
        public string DateIssued { get; }
        public string ExpirationDate { get; }
        public string CompanyName { get; }
        public string Server { get; }
        public string Key { get; }
        public bool Valid { get; }

        private static string LicenseFilePath
        {
            get { return AssemblyDirectory + "\\iqshvreplmon.lic"; }
        }

        /// <summary>
        /// Any exception while loading, verifying or reading fields leaves Valid false and later
        /// properties unset.
        /// </summary>
        public License()
        {
            string hostname = Environment.MachineName.ToUpper();

            // A missing file does not return early; Load below then throws and the catch sets
            // Valid false.
            if (!File.Exists(LicenseFilePath))
                this.Valid = false;

            try
            {
            // Since we want to verify a signature, we need the public key from the signer.
            RSACryptoServiceProvider Key;
            CspParameters cspParams = new CspParameters();

            // Names a machine key container, so the CSP persists a key under this name before the
            // public key below replaces it.
            cspParams.KeyContainerName = "XML_DSIG_RSA_KEY";
            Key = new RSACryptoServiceProvider(cspParams);

            Key.FromXmlString("<RSAKeyValue><Modulus>sNk24XTv/nya+F48/ucraUSO6ItrJhiPIVfrGceq77DHzGYCYkIECUqSrFeX21wmH+tT/V5pjqXeotWHXmweIkCPO/DgLvQKfqvFKmAe/TJbOQpvjbtnXPxqSL2u5pULQacCHWNUqR5o1PL1r87CogE8fogKFiq3U3Fv92750PMny35XFQNzyNwckgprwbT5MBtBpUMmxnwi0p5/QUtjG3TdAIWpP8pINYIimmhtz5tqbfJCKRqqdY2ODPSruC28HiAb3ymIHPEoVFJYJCLnaejgn183urjfRkXO2yO74xcmVo0QPMdYzik2mjdm8YJ2ud6ujZ5QAFVf/5/U4itIQOuhOV+02mGUqM043OWOsqX0/HFztSrhZ4UivmUE9Gk2cH3qWYpac7b6wy3X3nAp3Usi8lwEF77kJIYHetVKU6XlCUXpl7i9E96QWIncq3Od6i3noLWHXRHXkdmPALf01rjDJYoWPhsjaCGZ0yvHXEJilSaEwM0Q6acmWHmKJcHzUgQ9plXOQ6JHcO0mOxvia2UaxxHTBHhO/4Ah9Q+0dVfqqB3ubYPk9oPQYsPvyC9Uf0ohBRHiOwlbTsOalEIPFJPApgmjRrqqBoRLWJGuCK5aymfWZ2CXoNb4tHXhhnS+lRLP7tId1V+pakGiAdDTn66zN+59Xxqg1FfXv+By0Ok=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
            // Setting KeySize after FromXmlString does not change the imported key.
            Key.KeySize = 2048;


            // Create a new XML document.
            XmlDocument xmlDocument = new XmlDocument();

            // Format using white spaces.
            xmlDocument.PreserveWhitespace = true;
            // Null resolver stops the loader from fetching external entities or DTDs.
            xmlDocument.XmlResolver = null;

            // Load the license file into the document. 
            xmlDocument.Load(LicenseFilePath);

            // Verify the signature of the signed XML.
            if (VerifyXml(xmlDocument, Key))
                this.Valid = true;
            else
                this.Valid = false;


            // Read even when the signature fails; a missing element throws, but Valid keeps the
            // value already set.
            this.ProductName = xmlDocument.GetElementsByTagName("ProductName")[0].InnerText.ToString();
            this.CompanyName = xmlDocument.GetElementsByTagName("CompanyName")[0].InnerText.ToString();

            // Select the current server.
            XmlNodeList node = xmlDocument.SelectNodes("/Licenses/Servers/Server[@Name='" + hostname + "']");

            // Requires a Server element whose Name equals the upper-cased machine name; no match
            // throws and sets Valid false.
            this.Key = node[0].Attributes["Key"].Value;
            this.Server = node[0].Attributes["Name"].Value;
            }
            catch (Exception e)
            {
                this.Valid = false;
            }
        }

        // Returns the folder path of the executing assembly.
        private static string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        /// <summary>
        /// Exactly one Signature element is allowed; zero or two or more throw rather than return
        /// false.
        /// </summary>
        private static bool VerifyXml(XmlDocument Doc, RSA Key)
        {
            // Check arguments.
            if (Doc == null)
                throw new ArgumentException("Doc");
            if (Key == null)
                throw new ArgumentException("Key");

            // Create a SignedXml object.
            SignedXml signedXml = new SignedXml(Doc);

            // Find the "Signature" node and create a new XmlNodeList object.
            XmlNodeList nodeList = Doc.GetElementsByTagName("Signature");

            // Throw an exception if no signature was found.
            if (nodeList.Count <= 0)
            {
                throw new CryptographicException("Verification failed: No Signature was found in the document.");
            }

            // Throw an exception if more than one signature was found.
            if (nodeList.Count >= 2)
            {
                throw new CryptographicException("Verification failed: More that one signature was found for the document.");
            }

            // Load the first <signature> node.  
            signedXml.LoadXml((XmlElement)nodeList[0]);

            // Check the signature and return the result.
            return signedXml.CheckSignature(Key);
        }
    }
}
