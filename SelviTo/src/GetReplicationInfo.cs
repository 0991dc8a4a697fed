/*
 * Runs Hyper-V's Measure-VMReplication in an in-process PowerShell pipeline and returns one
 * ReplicationInfo per record. The mode argument picks an optional filter. A second script flattens
 * each record into a PSObject whose properties are all strings. Both scripts run in one runspace,
 * so the $Replicas variable set by the first is read by the second. The property names built in
 * the script must match the names ReplicationInfo reads. If the error stream holds any entry, the
 * method throws instead of returning partial results.
 */
using System;
using System.Collections.ObjectModel;
using System.Management.Automation;

namespace SelviTo
{
    class GetReplicationInfo
    {
        public static Collection<ReplicationInfo> Update(string replMode)
        {
            // The comparisons are case-sensitive. Any other value, including "all", an unknown
            // word or null, leaves the filter empty, so every replication mode is measured.
            string replModeFilter = "";

            if (replMode == "primary")
                replModeFilter = "-ReplicationMode Primary";
            if (replMode == "replica")
                replModeFilter = "-ReplicationMode Replica";
            if (replMode == "all")
                replModeFilter = "";

            // Each script added to this instance runs in order in the same runspace on a single
            // Invoke call.
            PowerShell ps = PowerShell.Create();

            //
            //PowerShell Commandlet: Measure-VMReplication
            //https://technet.microsoft.com/en-CA/library/hh831441(v=wps.630).aspx
            //
            ps.Commands.AddScript("$Replicas = Measure-VMReplication " + replModeFilter);

            // Disk paths and health-detail lines are joined with CRLF through $NewLine, which is
            // empty before the first item. The CurrentTask loop keeps only the last task's name
            // and percent. Sizes are divided by 1048576 to convert bytes to MB; for example,
            // 5242880 bytes give 5.00 under N2. InitReplSzMB casts after dividing, so 1572864
            // bytes (1.5) become a whole number. Wrapping each value in "$()" makes every property
            // a string and turns null into an empty string. Starting from an empty array gives an
            // empty result when there are no replicas, and Return unrolls the array so each
            // element arrives as a separate PSObject.
            string psscript = @"
                [Array] $ArrReplicas = @()
                Foreach ($Replica in $Replicas)
                {

                    $NewLine = ''
	                $ReplDisks = ''
	                Foreach ($Disk in $Replica.ReplicatedDisks)
		                {
		                $ReplDisks = $ReplDisks + $NewLine + $Disk.Path
		                $NewLine = ""`r`n""
                        }
	
	                $CurrTaskName = ''
	                $CurrTaskPctComplete = ''
                    Foreach($Task in $Replica.CurrentTask)
                        {
		                $CurrTaskName = $Task.Name #Returns a STRING
		                $CurrTaskPctComplete = $Task.PercentComplete #Returns an INT
                        }
	
	                $NewLine = ''
	                $ReplHlthDetails = ''
                    Foreach($Line in $Replica.ReplicationHealthDetails)
                        {
		                $ReplHlthDetails = $ReplHlthDetails + $Newline + $Line
		                $NewLine = ""`r`n""
                        }
	
	                $oModReplica = New-Object PSObject -Property `
		                @{
                        AvgReplLatency 		= ""$(""{0:g}"" -f $Replica.AverageReplicationLatency)""
                        AvgReplSzMB         = ""$(""{0:N2}"" -f ([Int64] $Replica.AverageReplicationSize / 1048576))""
                        CurrReplicaSvrName  = ""$($Replica.CurrentReplicaServerName)""
                        CurrTaskName        = ""$($CurrTaskName)""
                        CurrTaskPctComplete = ""$($CurrTaskPctComplete)""
                        FailedOverReplType  = ""$($Replica.FailedOverReplicationType)""
                        HostName            = ""$($Replica.Computername)""
                        InitReplSzMB        = ""$([Int64]($Replica.InitialReplicationSize / 1048576))"" #in Bytes, converted to MB
		                IsDeleted           = ""$($Replica.IsDeleted)""
                        Key                 = ""$($Replica.Key)""
                        LastAppliedLogTime  = ""$($Replica.LastAppliedLogTime)""
                        LastReplTime        = ""$($Replica.LastReplicationTime)""
                        LastReplType        = ""$($Replica.LastReplicationType)""
                        LastTestFailoverInitTime = ""$($Replica.LastTestFailoverInitiatedTime)""
                        LastVSSSnapTime     = ""$($Replica.LastVSSSnapshotTime)""
                        MaxReplLatency      = ""$($Replica.MaximumReplicationLatency)""
                        MaxReplSzMB         = ""$(""{0:N2}"" -f ([Int64] $Replica.MaximumReplicationSize / 1048576))"" #in Bytes, converted to MB
		                MissedReplCount     = ""$($Replica.MissedReplicationCount)""
                        MonEndTime          = ""$($Replica.MonitoringEndTime)""
                        MonStartTime        = ""$($Replica.MonitoringStartTime)""
                        PendReplSzMB        = ""$(""{0:N2}"" -f ([Int64] $Replica.PendingReplicationSize / 1048576))"" #in Bytes, converted to MB
		                PrimSvrName         = ""$($Replica.PrimaryServerName)""
                        ReplicaSvrName      = ""$($Replica.ReplicaServerName)""
                        ReplErrors          = ""$($Replica.ReplicationErrors)""
                        ReplHlth            = ""$($Replica.ReplicationHealth)"" #Critical, Warning, Normal, NotApplicable
		                ReplDisks           = ""$($ReplDisks)""
                        ReplHlthDetails     = ""$($ReplHlthDetails)""
                        ReplMode            = ""$($Replica.ReplicationMode)"" #None, Primary, Replica, TestReplica
		                ReplRelationship    = ""$($Replica.ReplicationRelationshipType)"" #Simple, Extended
		                ReplState           = ""$($Replica.ReplicationState)"" # Error, FailoverWaitingCompletion, FailedOver, NotApplicable, ReadyForInitialReplication, Replicating, ...
                                                                 # ... Resynchronizing, ResynchronizeSuspended, Suspended, SyncedReplicationCompolete, WaitingForInitialReplication, ...
                                                                 # ... WaitingForStartResynchronize
		                SuccessReplCount    = ""$($Replica.SuccessfulReplicationCount)""
                        TestVM              = ""$($Replica.TestVirtualMachine)"" #TestVirtualMachine,
                        VMId                = ""$($Replica.VMId)"" #GUID identifier of the VM
		                VMName              = ""$($Replica.VMName)"" #Name of VM being replicated
		                VMSnapId            = ""$($Replica.VMSnapshotId)"" #VMSnapshotId
                        VMSnapName          = ""$($replica.VMSnapshotName)"" #VMSnapshotName
	                    }
	                $ArrReplicas+=$oModReplica
                }
            Return $ArrReplicas
            ";

            ps.Commands.AddScript(psscript);

            // Errors that do not stop a script land in Streams.Error instead of raising an
            // exception here, hence the check below.
            Collection<PSObject> PSResult = ps.Invoke();

            // Even one error discards all results. The thrown Exception carries no message.
            if (ps.Streams.Error.Count >= 1)
            {
                // The pipeline is disposed before throwing as well as on the normal path.
                ps.Dispose();
                throw new Exception();
            }

            ps.Dispose();

            Collection<ReplicationInfo> Replica = new Collection<ReplicationInfo>();

            foreach (PSObject Info in PSResult)
            {
                // ReplicationInfo reads each value from these properties by name.
                ReplicationInfo ReplInfo = new ReplicationInfo(Info.Properties);
                Replica.Add(ReplInfo);
            }

            PSResult = null;

            return Replica;
        }
    }
}
