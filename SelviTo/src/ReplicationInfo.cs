/*
 * Holds one replication record as read-only strings, filled once from the properties of a
 * PowerShell object. The constructor looks up each value by name. Every name must exist in the
 * collection and carry a value, or that line throws. The script in GetReplicationInfo meets this
 * by building every property as a string. Numeric values arrive as formatted text, so comparing
 * them as numbers requires parsing first.
 */
using System.Management.Automation;

namespace SelviTo
{
    class ReplicationInfo
    {
        /// <summary>
        /// The text comes from the script's {0:g} format of the average latency.
        /// </summary>
        public string AvgReplLatency { get; }
        /// <summary>
        /// Megabytes with two decimals, using the current culture's separators.
        /// </summary>
        public string AvgReplSzMB { get; }
        /// <summary>
        /// Taken from the record's Computername property.
        /// </summary>
        public string HostName { get; }
        public string CurrReplicaSvrName { get; }
        /// <summary>
        /// The name of the last current task, or empty when there is none.
        /// </summary>
        public string CurrTaskName { get; }
        /// <summary>
        /// The percent of the last current task, or empty when there is none.
        /// </summary>
        public string CurrTaskPctComplete { get; }
        public string FailedOverReplType { get; }
        /// <summary>
        /// Megabytes rounded to a whole number, unlike the other size fields.
        /// </summary>
        public string InitReplSzMB { get; }
        public string IsDeleted { get; }
        public string Key { get; }
        public string LastAppliedLogTime { get; }
        public string LastReplTime { get; }
        public string LastReplType { get; }
        public string LastTestFailoverInitTime { get; }
        public string LastVSSSnapTime { get; }
        public string MaxReplLatency { get; }
        /// <summary>
        /// Megabytes with two decimals, like AvgReplSzMB.
        /// </summary>
        public string MaxReplSzMB { get; }
        public string MissedReplCount { get; }
        public string MonEndTime { get; }
        public string MonStartTime { get; }
        /// <summary>
        /// Megabytes with two decimals, like AvgReplSzMB.
        /// </summary>
        public string PendReplSzMB { get; }
        public string PrimSvrName { get; }
        public string ReplicaSvrName { get; }
        /// <summary>
        /// Disk paths separated by CRLF, with no trailing break.
        /// </summary>
        public string ReplDisks { get; }
        public string ReplErrors { get; }
        public string ReplHlth { get; }
        /// <summary>
        /// Health-detail lines separated by CRLF, with no trailing break.
        /// </summary>
        public string ReplHlthDetails { get; }
        public string ReplMode { get; }
        public string ReplRelationship { get; }
        public string ReplState { get; }
        public string SuccessReplCount { get; }
        public string TestVM { get; }
        public string VMId { get; }
        public string VMName { get; }
        public string VMSnapId { get; }
        public string VMSnapName { get; }

        /// <summary>
        /// Each lookup uses the exact property name built by the script, and renaming either side
        /// breaks the pairing. Every value is already a string, so ToString only unwraps it.
        /// </summary>
        public ReplicationInfo(PSMemberInfoCollection<PSPropertyInfo> replica)
        {
            AvgReplLatency = replica["AvgReplLatency"].Value.ToString();
            AvgReplSzMB = replica["AvgReplSzMB"].Value.ToString();
            CurrReplicaSvrName = replica["CurrReplicaSvrName"].Value.ToString();
            CurrTaskName = replica["CurrTaskName"].Value.ToString();
            CurrTaskPctComplete = replica["CurrTaskPctComplete"].Value.ToString();
            FailedOverReplType = replica["FailedOverReplType"].Value.ToString();
            HostName = replica["HostName"].Value.ToString();
            InitReplSzMB = replica["InitReplSzMB"].Value.ToString();
            IsDeleted = replica["IsDeleted"].Value.ToString();
            Key = replica["Key"].Value.ToString();
            LastAppliedLogTime = replica["LastAppliedLogTime"].Value.ToString();
            LastReplTime = replica["LastReplTime"].Value.ToString();
            LastReplType = replica["LastReplType"].Value.ToString();
            LastTestFailoverInitTime = replica["LastTestFailoverInitTime"].Value.ToString();
            LastVSSSnapTime = replica["LastVSSSnapTime"].Value.ToString();
            MaxReplLatency = replica["MaxReplLatency"].Value.ToString();
            MaxReplSzMB = replica["MaxReplSzMB"].Value.ToString();
            MissedReplCount = replica["MissedReplCount"].Value.ToString();
            MonEndTime = replica["MonEndTime"].Value.ToString();
            MonStartTime = replica["MonStartTime"].Value.ToString();
            PendReplSzMB = replica["PendReplSzMB"].Value.ToString();
            PrimSvrName = replica["PrimSvrName"].Value.ToString();
            ReplicaSvrName = replica["ReplicaSvrName"].Value.ToString();
            ReplDisks = replica["ReplDisks"].Value.ToString();
            ReplErrors = replica["ReplErrors"].Value.ToString();
            ReplHlth = replica["ReplHlth"].Value.ToString();
            ReplHlthDetails = replica["ReplHlthDetails"].Value.ToString();
            ReplMode = replica["ReplMode"].Value.ToString();
            ReplRelationship = replica["ReplRelationship"].Value.ToString();
            ReplState = replica["ReplState"].Value.ToString();
            SuccessReplCount = replica["SuccessReplCount"].Value.ToString();
            TestVM = replica["TestVM"].Value.ToString();
            VMId = replica["VMId"].Value.ToString();
            VMName = replica["VMName"].Value.ToString();
            VMSnapId = replica["VMSnapId"].Value.ToString();
            VMSnapName = replica["VMSnapName"].Value.ToString();
        }
    }
}
