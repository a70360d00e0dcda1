/*
 * Integration tests that run the sensor as a child process and check the PRTG XML it prints on
 * standard output. Run starts the sensor through dotnet with the given arguments and environment.
 * RunLocal first writes a JSON description of the host to a temporary file, passes its path in
 * WINDOWS_HOST_FILE, and deletes the file once the run ends. Each status and severity cell gets
 * its own update count, so AssertCounts can catch any value that lands in the wrong channel.
 * Channel 11 carries the seconds since the last counted update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using Xunit;

namespace LastWindowsUpdateSensor.Tests
{
    /// <summary>
    /// Runs the built sensor as its own process against a Windows host stand-in described by a
    /// JSON file of the test's own, and reads the XML it prints.
    /// </summary>
    public class SensorTests
    {
        /// <summary>
        /// Index 0 is null, so the first severity column stands for updates that have no
        /// MsrcSeverity.
        /// </summary>
        private static readonly string[] _severities = { null, "Low", "Moderate", "Important", "Critical" };

        private static string Metadata(string key)
        {
            // Single throws when the key is missing or appears more than once, so a misconfigured
            // test build fails here rather than starting the wrong program.
            return typeof(SensorTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
        }

        private static XElement Run(Dictionary<string, string> environment, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Metadata("SensorPath"));
            args.ToList().ForEach(start.ArgumentList.Add);
            // Points PowerShell's module search path at the stub directory from the assembly
            // metadata. Caller variables are applied afterwards and can override it.
            start.Environment["PSModulePath"] = Metadata("StubsPath");
            foreach (var variable in environment)
            {
                start.Environment[variable.Key] = variable.Value;
            }

            using (var process = Process.Start(start))
            {
                // Reading to the end before WaitForExit keeps the child from blocking on a full
                // output pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Parse throws unless the output is exactly one XML document, so any stray text on
                // standard output fails the test.
                return XElement.Parse(output);
            }
        }

        private static XElement RunLocal(string caption, DateTime installDate, object[] history, params string[] args)
        {
            // Each cell of [status, severity] gets its own count, 1 to 15, so a value that lands in
            // the wrong channel shows. Every other installed update is hidden too.
            var updates = new List<object>();
            for (var status = 0; status < 3; status++)
            {
                for (var severity = 0; severity < 5; severity++)
                {
                    // With n counting from zero, the cell for status 1 and severity 2 gets 1 + 2 +
                    // 5 = 8 updates. Counts run from 1 up to 15 across the fifteen cells.
                    for (var n = 0; n < 1 + severity + 5 * status; n++)
                    {
                        updates.Add(new
                        {
                            Title = $"KB{status}{severity}{n}",
                            MsrcSeverity = _severities[severity],
                            IsInstalled = status == 0,
                            IsHidden = status == 2 || (status == 0 && n % 2 == 1)
                        });
                    }
                }
            }

            var file = Path.GetTempFileName();
            File.WriteAllText(file, JsonSerializer.Serialize(new { Caption = caption, InstallDate = installDate, Updates = updates, History = history }));
            try
            {
                // -host=localhost comes first, and the extra arguments follow it.
                return Run(new Dictionary<string, string> { ["WINDOWS_HOST_FILE"] = file }, new[] { "-host=localhost" }.Concat(args).ToArray());
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static object Entry(DateTime date, int resultCode)
        {
            return new { Title = "KB1", Date = date, ResultCode = resultCode };
        }

        private static XElement Channel(XElement prtg, int channel)
        {
            return prtg.Elements("result").Single(r => (int)r.Element("channel") == channel);
        }

        private static void AssertCounts(XElement prtg)
        {
            for (var status = 0; status < 3; status++)
            {
                for (var severity = 0; severity < 5; severity++)
                {
                    // The channel numbers of ChannelNames: installed and missing alternate from 1,
                    // hidden follow from 12.
                    var channel = status == 2 ? 12 + severity : 1 + 2 * severity + status;
                    Assert.Equal(1 + severity + 5 * status, (long)Channel(prtg, channel).Element("value"));
                }
            }
        }

        [Theory]
        [InlineData(new string[0], "-host")]
        [InlineData(new[] { "-host" }, "-host")]
        [InlineData(new[] { "-host=localhost", "-bogus=1" }, "-bogus")]
        [InlineData(new[] { "-host=localhost", "-port=abc" }, "-port")]
        public void BadParameterEndsInError(string[] args, string parameter)
        {
            var prtg = Run(new Dictionary<string, string>(), args);

            Assert.Equal("1", (string)prtg.Element("error"));
            Assert.Contains(parameter, (string)prtg.Element("text"));
        }

        [Fact]
        public void RemoteTargetUsesEnvironmentCredentials()
        {
            // These are the names that Config reads through WindowsUser, WindowsDomain and
            // WindowsPassword.
            var prtg = Run(new Dictionary<string, string>
            {
                ["prtg_windowsuser"] = "monitor",
                ["prtg_windowsdomain"] = "EXAMPLE",
                ["prtg_windowspassword"] = "secret"
            }, "-host=target.invalid");

            // Without a password the credential would fail with a null reference before any
            // connection; here the runspace itself is refused, as Linux has no WSMan client.
            Assert.Equal("1", (string)prtg.Element("error"));
            Assert.Contains("WSMan", (string)prtg.Element("text"));
        }

        [Theory]
        [InlineData("Microsoft Windows 10 Pro")]
        [InlineData("Microsoft Windows Server 2012 R2 Standard")]
        public void LocalTargetReportsCountsAndTimeSinceLastUpdate(string caption)
        {
            var now = DateTime.UtcNow;
            // The newest entry, one day old, has code 4. The expected value of about two days
            // shows that only the code 2 entry from two days ago sets channel 11.
            var prtg = RunLocal(caption, now.AddDays(-300), new[]
            {
                Entry(now.AddDays(-1), 4),
                Entry(now.AddDays(-2), 2),
                Entry(now.AddDays(-5), 2)
            });

            Assert.Equal("Ok", (string)prtg.Element("text"));
            AssertCounts(prtg);
            var channel11 = Channel(prtg, 11);
            // 2 × 86400 = 172800 seconds, with 30 seconds of slack for the process run.
            Assert.InRange((long)channel11.Element("value"), 2 * 86400, 2 * 86400 + 30);
            Assert.Null(channel11.Element("warning"));
        }

        [Theory]
        [InlineData(false, 5, "does not contain any entries")]
        [InlineData(true, 5, "10,000 history entries")]
        [InlineData(true, 50, "")]
        public void HistoryRules(bool hasEntries, int successDaysAgo, string warningText)
        {
            // The install date is 20 days ago: a success before it is capped at the OS age.
            var now = DateTime.UtcNow;
            // The second case has only codes 4 and 5, with no code 2 entry. The third has a code 2
            // entry 50 days old, older than the install date.
            var history = !hasEntries ? new object[0]
                : successDaysAgo > 20 ? new[] { Entry(now.AddDays(-successDaysAgo), 2) }
                : new[] { Entry(now.AddDays(-successDaysAgo), 4), Entry(now.AddDays(-30), 5) };
            var prtg = RunLocal("Microsoft Windows 10 Enterprise", now.AddDays(-20), history);

            var channel11 = Channel(prtg, 11);
            if (warningText.Length > 0)
            {
                Assert.Contains(warningText, (string)prtg.Element("text"));
                Assert.Equal(0, (long)channel11.Element("value"));
                Assert.Equal("1", (string)channel11.Element("warning"));
            }
            else
            {
                // The 50-day success is capped at the 20-day install age: 20 × 86400 = 1728000
                // seconds.
                Assert.InRange((long)channel11.Element("value"), 20 * 86400, 20 * 86400 + 30);
            }
        }

        [Fact]
        public void DebugFileHoldsLogAndSwitchesScriptToDebugMode()
        {
            var log = Path.GetTempFileName();
            var now = DateTime.UtcNow;
            // Passing -debugfile=... makes the sensor write its log to that file instead of
            // leaving it unwritten.
            var prtg = RunLocal("Microsoft Windows Server 2016 Datacenter", now.AddDays(-9), new[] { Entry(now.AddDays(-3), 2) }, "-debugfile=" + log);

            AssertCounts(prtg);
            var text = File.ReadAllText(log);
            Assert.Contains("############## END ##############", text);
            // The log must contain the script text with debug mode switched on, as well as the END
            // marker.
            Assert.Contains("$isDebugMode = $true;", text);
            File.Delete(log);
        }
    }
}
