/*
 * Reads the license file iqshvreplmon.lic from the binary's folder and checks its XML signature
 * against a built-in RSA public key. It also reads the product, company and per-machine server
 * details. All the work happens in the constructor. It loads the document and sets Valid from
 * VerifyXml, then finds the Server element whose Name matches this computer's upper-cased name to
 * read Key and Server. Any failure is caught and leaves Valid false, such as a missing file, a
 * missing element or a signature error; properties not yet reached stay null.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace HVReplConsole
{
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

        public License()
        {
            // XPath string comparison is case-sensitive, so only a Name attribute written in upper
            // case can match this value.
            string server = System.Environment.MachineName.ToUpper();
            if (File.Exists(LicenseFilePath))
            {
                Valid = false;
            }
            try
            {
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = "XML_DSIG_RSA_KEY" });
                // Only the public modulus and exponent are loaded, so this key can check
                // signatures but cannot make them.
                rsa.FromXmlString("<RSAKeyValue><Modulus>sNk24XTv/nya+F48/ucraUSO6ItrJhiPIVfrGceq77DHzGYCYkIECUqSrFeX21wmH+tT/V5pjqXeotWHXmweIkCPO/DgLvQKfqvFKmAe/TJbOQpvjbtnXPxqSL2u5pULQacCHWNUqR5o1PL1r87CogE8fogKFiq3U3Fv92750PMny35XFQNzyNwckgprwbT5MBtBpUMmxnwi0p5/QUtjG3TdAIWpP8pINYIimmhtz5tqbfJCKRqqdY2ODPSruC28HiAb3ymIHPEoVFJYJCLnaejgn183urjfRkXO2yO74xcmVo0QPMdYzik2mjdm8YJ2ud6ujZ5QAFVf/5/U4itIQOuhOV+02mGUqM043OWOsqX0/HFztSrhZ4UivmUE9Gk2cH3qWYpac7b6wy3X3nAp3Usi8lwEF77kJIYHetVKU6XlCUXpl7i9E96QWIncq3Od6i3noLWHXRHXkdmPALf01rjDJYoWPhsjaCGZ0yvHXEJilSaEwM0Q6acmWHmKJcHzUgQ9plXOQ6JHcO0mOxvia2UaxxHTBHhO/4Ah9Q+0dVfqqB3ubYPk9oPQYsPvyC9Uf0ohBRHiOwlbTsOalEIPFJPApgmjRrqqBoRLWJGuCK5aymfWZ2CXoNb4tHXhhnS+lRLP7tId1V+pakGiAdDTn66zN+59Xxqg1FfXv+By0Ok=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                rsa.KeySize = 2048;
                XmlDocument licenseFile = new XmlDocument();
                licenseFile.XmlResolver = null;
                // The signature covers the exact text, so dropping whitespace could change what is
                // checked and make a genuine file fail verification.
                licenseFile.PreserveWhitespace = true;
                licenseFile.Load(LicenseFilePath);
                // VerifyXml throws rather than returning false when there are zero or several
                // Signature elements; the catch below turns that into Valid = false.
                if (VerifyXml(licenseFile, rsa))
                {
                    Valid = true;
                }
                else
                {
                    Valid = false;
                }
                ProductName = licenseFile.GetElementsByTagName("ProductName")[0].InnerText.ToString();
                CompanyName = licenseFile.GetElementsByTagName("CompanyName")[0].InnerText.ToString();
                // The machine name is pasted straight into the query, so MACHINE1 gives
                // /Licenses/Servers/Server[@Name='MACHINE1']. With no match, license[0] is null
                // and the next line throws into the catch.
                XmlNodeList license = licenseFile.SelectNodes("/Licenses/Servers/Server[@Name='" + server + "']");
                Key = license[0].Attributes["Key"].Value;
                Server = license[0].Attributes["Name"].Value;

            }
            catch (System.Exception)
            {
                // This also clears Valid after a passing signature check, so a signed file with no
                // entry for this machine still reads as invalid.
                Valid = false;
            }
        }

        private static string LicenseFilePath
        {
            get
            {
                return AssemblyDirectory + @"\iqshvreplmon.lic";
            }
        }

        private static string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(System.Uri.UnescapeDataString(uri.Path));
            }
        }

        // Verify the signature of an XML file against an asymmetric 
        // algorithm and return the result.
        private static Boolean VerifyXml(XmlDocument Doc, RSA Key)
        {

            // Check arguments.
            if (Doc == null)
                throw new ArgumentException("Doc");
            if (Key == null)
                throw new ArgumentException("Key");

            // Create a new SignedXml object and pass it
            // the XML document class.
            SignedXml signedXml = new SignedXml(Doc);

            // Find the "Signature" node and create a new
            // XmlNodeList object.
            XmlNodeList nodeList = Doc.GetElementsByTagName("Signature");

            // Throw an exception if no signature was found.
            if (nodeList.Count <= 0)
            {
                throw new CryptographicException("Verification failed: No Signature was found in the document.");
            }

            // Only one signature for the entire XML document
            // is supported.  Throw an exception if more than
            // one signature was found.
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
