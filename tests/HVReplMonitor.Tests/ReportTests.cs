/*
 * Exercises what a tick reports: the HTML and CSV renderings of a DataTable, the mail sent to an
 * SMTP server, and the daily log file. The tables are built by hand in the shape the service gives
 * them. The mail test starts Python's aiosmtpd on a free loopback port and reads the messages it
 * stores as files. The log test clears the shared folder first because it counts the lines in
 * today's file.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SelviTo;
using Xunit;

namespace HVReplMonitor.Tests
{
    /// <summary>
    /// What a tick reports after a change: the table as HTML or CSV, the mail, and the log.
    /// </summary>
    public class ReportTests
    {
        /// <summary>
        /// Shaped as OnStart shapes it: a string column a body token, a repeated token numbered.
        /// </summary>
        private static DataTable TwoVMs()
        {
            var table = new DataTable();
            table.Columns.Add("VMName", typeof(string));
            table.Columns.Add("ReplHlth", typeof(string));
            // A second column for the same token carries the suffix "(1)", and both renderings
            // must keep it as a header of its own.
            table.Columns.Add("VMName(1)", typeof(string));
            table.Rows.Add("SQL01", "Normal", "SQL01");
            table.Rows.Add("WEB02", "Warning", "WEB02");
            return table;
        }

        [Fact]
        public void HtmlTableHasAHeaderRowAndAlternatingRows()
        {
            string html = new HTML().MakeHtmlTable(TwoVMs());

            // Header cells carry attributes, so the checks match from the closing ">" of the
            // opening tag up to the tag that follows.
            Assert.Contains(">VMName</th><th ", html);
            Assert.Contains(">VMName(1)</th></tr>\n", html);
            // The first data row takes the white background and the second the grey one, so with
            // two rows both shades appear.
            Assert.Contains("background-color:#ffffff; \">SQL01</td><td style=\"border-width: 1px;padding: 3px;border-style: solid; background-color:#ffffff; \">Normal</td>", html);
            Assert.Contains("background-color:#dddddd; \">WEB02</td>", html);
            Assert.EndsWith("</table>\n</body></html>", html);
        }

        [Fact]
        public void CsvTableJoinsHeaderAndRowsWithCrLf()
        {
            // No CRLF follows the last row, and no field is quoted because none holds a comma,
            // quote or line break.
            Assert.Equal("VMName,ReplHlth,VMName(1)\r\nSQL01,Normal,SQL01\r\nWEB02,Warning,WEB02", new CSV().MakeCSVTable(TwoVMs()));
        }

        [Fact]
        public void CsvTableQuotesFieldsWithCommasQuotesOrLineBreaks()
        {
            var table = new DataTable();
            table.Columns.Add("VMName", typeof(string));
            table.Columns.Add("ReplHlthDetails", typeof(string));
            table.Rows.Add("WEB02, \"old\"", "Replication is not in progress.\r\nResynchronization is required.");

            // The quotes inside the name are doubled and the whole field is wrapped in quotes; the
            // CRLF in the details stays inside its quotes instead of ending the row.
            Assert.Equal("VMName,ReplHlthDetails\r\n\"WEB02, \"\"old\"\"\",\"Replication is not in progress.\r\nResynchronization is required.\"",
                new CSV().MakeCSVTable(table));
        }

        [Fact]
        public void MailReachesTheSmtpServerWithEveryRecipient()
        {
            string mailbox = Path.Combine(Path.GetTempPath(), "mailbox-" + Guid.NewGuid().ToString("N"));
            // Port 0 lets the system pick a free port; the listener is stopped at once so that the
            // SMTP server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The Mailbox handler stores each accepted message as a file in the new subfolder of
            // the given folder, which is read below.
            using (Process server = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "-m aiosmtpd -n -l 127.0.0.1:" + port + " -c aiosmtpd.handlers.Mailbox " + mailbox) { UseShellExecute = false }))
            {
                try
                {
                    // The server process needs time before it listens; sending earlier would fail
                    // to connect.
                    WaitForPort(port);
                    var mail = new Mail("monitor@example.com", "s3cret", "127.0.0.1", false, port, new[] { "ops@example.com", "admin@example.com" });
                    mail.SendMail("<table><tr><td>WEB02</td></tr></table>", "HV-HOST01: Degraded", true);
                    mail.SendMail("WEB02 Warning", "HV-HOST01: Degraded", false);

                    // File order in the folder is not fixed, so ordering on whether the text holds
                    // text/plain puts the HTML message (false) first and the plain one second.
                    string[] messages = Directory.GetFiles(Path.Combine(mailbox, "new")).Select(File.ReadAllText)
                        .OrderBy(m => m.Contains("text/plain")).ToArray();
                    Assert.Equal(2, messages.Length);
                    foreach (string message in messages)
                    {
                        Assert.Contains("Subject: HV-HOST01: Degraded", message);
                        Assert.Contains("From: monitor@example.com", message);
                        Assert.Contains("ops@example.com", message);
                        Assert.Contains("admin@example.com", message);
                    }
                    Assert.Contains("text/html", messages[0]);
                    Assert.Contains("<td>WEB02</td>", messages[0]);
                    Assert.Contains("text/plain", messages[1]);
                    Assert.Contains("WEB02 Warning", messages[1]);
                }
                finally
                {
                    // Killed in finally so that a failed assertion does not leave the server
                    // running on the port.
                    server.Kill();
                }
            }
        }

        private static void WaitForPort(int port)
        {
            // Up to 101 attempts 100 ms apart, about ten seconds; at attempt 100 the filter is
            // false, so the SocketException leaves the method and fails the test.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void LogAppendsTimestampedLinesToTodaysFile()
        {
            Folder.Clear();
            // The lines are expected in Folder.TodaysLog, a file named by today's date in Logs,
            // not in a file named Service.Log.
            var log = new Log(SelviTo.Configuration.AssemblyDirectory + "\\Logs\\Service.Log");

            log.Write("first");
            log.Write("second");

            string[] lines = File.ReadAllLines(Folder.TodaysLog);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith(" first", lines[0]);
            // Cutting " second" from the end leaves the timestamp, which must parse as a date and
            // time.
            Assert.True(DateTime.TryParse(lines[1].Substring(0, lines[1].Length - " second".Length), out _));
        }
    }
}
