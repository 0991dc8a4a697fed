/*
 * Runs the PowerShell Get-VMReplication cmdlet and keeps the objects it returns. The constructor
 * fills ReplicationInfo once through Update; later Update calls only return a new collection, so
 * callers must assign it to refresh the property.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;
using System.Management;
using System.Security.Cryptography.Xml;

namespace SelviTo
{
    class VMReplicationInfo
    {
        public Collection<PSObject> ReplicationInfo { get; set; }
        /// <summary>
        /// Replaced on every Update call and already disposed once that call returns.
        /// </summary>
        private Runspace runSpace;
        private Pipeline pipeline;

        public VMReplicationInfo()
        {
            ReplicationInfo = Update();
        }

        /// <summary>
        /// Each call creates and opens its own runspace, then disposes it, even when the command
        /// fails.
        /// </summary>
        public Collection<PSObject> Update()
        {
            runSpace = RunspaceFactory.CreateRunspace();
            pipeline = runSpace.CreatePipeline();
            runSpace.Open();
            Command c = new Command("Get-VMReplication");
            pipeline.Commands.Add(c);
            Collection<PSObject> result;
            try
            {
                // If the cmdlet throws, the exception propagates after the cleanup below has run.
                result = pipeline.Invoke();
            }
            finally
            {
                pipeline.Stop();
                pipeline.Dispose();
                runSpace.Close();
                runSpace.Dispose();
            }
            return result;
        }
    }
}
