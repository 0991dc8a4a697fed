using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Management;
using System.Security.Cryptography.Xml;

namespace SelviTo
{
    /// <summary>
    /// Runs Get-VMReplication once at construction and keeps the returned objects; ReplicationInfo
    /// holds that snapshot until Update is called again.
    /// </summary>
    class VMReplicationInfo
    {
        public Collection<PSObject> ReplicationInfo { get; set; }
        private Runspace runSpace;
        private Pipeline pipeline;

        public VMReplicationInfo()
        {
            runSpace = RunspaceFactory.CreateRunspace();
            ReplicationInfo = Update();
        }

        /// <summary>
        /// Each call opens, then disposes the runspace, so a second call reuses a disposed
        /// runspace.
        /// </summary>
        public Collection<PSObject> Update()
        {
            pipeline = runSpace.CreatePipeline();
            runSpace.Open();
            Command c = new Command("Get-VMReplication");
            pipeline.Commands.Add(c);
            Collection<PSObject> result = pipeline.Invoke();
            pipeline.Stop();
            pipeline.Dispose();
            runSpace.Close();
            runSpace.Dispose();
            return result;
        }
    }
}
