/*
 * Runs the service's replication query end to end through pwsh, with HYPERV_REPLICATION_DATA
 * naming a JSON file beside the test binaries. The first test checks the values of each VM and the
 * filter by mode, the second that VMReplicationInfo gives the same VMs on creation and on a later
 * Update, and the third that a failing query comes back as an exception.
 */
using System;
using System.IO;
using System.Linq;
using SelviTo;
using Xunit;

namespace HVReplMonitor.Tests
{
    /// <summary>
    /// The query that each tick runs, through pwsh and the Hyper-V stand-in module, on the sample
    /// data with one primary and one replica VM.
    /// </summary>
    public class ReplicationQueryTests
    {
        [Fact]
        public void UpdateReturnsTheVMsOfTheModeWithTheScriptsValues()
        {
            // Set in each test because the last test points the variable at a file that does not
            // exist, and xUnit does not fix the order of tests.
            Environment.SetEnvironmentVariable("HYPERV_REPLICATION_DATA", Path.Combine(Folder.Path, "Replication.json"));

            // The mode is passed in lower case; Single fails the test unless the filter returns
            // exactly one VM.
            ReplicationInfo replica = GetReplicationInfo.Update("replica").Single();
            Assert.Equal("WEB02", replica.VMName);
            Assert.Equal("9c8b7a6d-5e4f-4a3b-9c2d-1e0f9a8b7c6d", replica.VMId);
            Assert.Equal("Replica", replica.ReplMode);
            Assert.Equal("Warning", replica.ReplHlth);
            Assert.Equal("Resynchronizing", replica.ReplState);
            Assert.Equal("3.00", replica.AvgReplSzMB);
            Assert.Equal("2.00", replica.PendReplSzMB);
            Assert.Equal("20480", replica.InitReplSzMB);
            Assert.Equal("Resynchronizing", replica.CurrTaskName);
            Assert.Equal("40", replica.CurrTaskPctComplete);
            // Sizes arrive as strings with two decimals, and text of several lines is joined with
            // CRLF.
            Assert.Equal("Replication is not in progress.\r\nResynchronization is required.", replica.ReplHlthDetails);
            Assert.Equal("HV-HOST03", replica.PrimSvrName);

            ReplicationInfo primary = GetReplicationInfo.Update("primary").Single();
            Assert.Equal("SQL01", primary.VMName);
            Assert.Equal("1.50", primary.AvgReplSzMB);
            Assert.Equal("D:\\VMs\\SQL01\\System.vhdx\r\nD:\\VMs\\SQL01\\Data.vhdx", primary.ReplDisks);
            // A VM with no running task gives an empty string, not null.
            Assert.Equal("", primary.CurrTaskName);
            Assert.Equal("Normal", primary.ReplHlth);

            // "all" returns both VMs, the primary one first.
            Assert.Equal(new[] { "SQL01", "WEB02" }, GetReplicationInfo.Update("all").Select(r => r.VMName));
        }

        [Fact]
        public void VMReplicationInfoCanBeUpdatedAgain()
        {
            Environment.SetEnvironmentVariable("HYPERV_REPLICATION_DATA", Path.Combine(Folder.Path, "Replication.json"));

            var info = new VMReplicationInfo();
            Assert.Equal(new object[] { "SQL01", "WEB02" }, info.ReplicationInfo.Select(r => r.Properties["VMName"].Value));
            Assert.Equal(new object[] { "SQL01", "WEB02" }, info.Update().Select(r => r.Properties["VMName"].Value));
        }

        [Fact]
        public void UpdateThrowsWhenTheQueryReportsAnError()
        {
            Environment.SetEnvironmentVariable("HYPERV_REPLICATION_DATA", Path.Combine(Folder.Path, "missing.json"));

            // ThrowsAny accepts any exception type, derived ones included, so the test does not
            // depend on which exception the failure raises.
            Assert.ThrowsAny<Exception>(() => GetReplicationInfo.Update("all"));
        }
    }
}
