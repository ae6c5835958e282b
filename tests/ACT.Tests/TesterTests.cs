/*
 * Runs Tester end to end with handlers that collect each result row, count latency samples and
 * keep the final report, then asserts on rows by group and name. Run first checks the hosts file,
 * so these tests proceed only where Config.ConnectHost appears there. One test throttles the
 * outbound link with Linux tc and removes the limit in finally; another gives a gateway name that
 * cannot be looked up.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace ACT.Tests
{
    public class TesterTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so these start empty for every test.
        /// </summary>
        readonly List<TestResult> _rows = new List<TestResult>();
        int _samples;
        string _report;

        // Tester pings the PC's default gateway and looks up names: refuse to run outside stubs/network.
        internal static void RequireStandInNetwork()
        {
            Assert.Contains(Config.ConnectHost, File.ReadAllText("/etc/hosts"));
        }

        void Run(string gateway, int stopAtPercent = 100)
        {
            RequireStandInNetwork();
            var t = new Tester { DataCenter = Config.DataCenters[0][0], Gateway = gateway, StabilityMinutes = 1 };
            // Stop is requested from the Progress handler once the reported percent reaches
            // stopAtPercent; with the default of 100 that is only at completion.
            t.Progress += (pct, text) => { if (pct >= stopAtPercent) t.Stop(); };
            t.Result += _rows.Add;
            t.Sample += ms => _samples++;
            t.Finished += report => _report = report;
            // The asserts follow this call directly, so they rely on all handlers having fired by
            // the time Run returns.
            t.Run();
        }

        TestResult Row(string name)
        {
            // Single also fails when two rows share a name, so names must be unique across groups.
            return _rows.Single(r => r.Name == name);
        }

        [Fact]
        public void AHealthyNetworkGivesAGoodVerdict()
        {
            string gateway = Config.DataCenters[0][1];
            Run(gateway);

            Assert.Contains("RESULT: GOOD", _report);
            Assert.Equal(Status.Pass, _rows.Single(r => r.Name.StartsWith("Router (")).Status);
            foreach (string name in new[] { gateway, Config.ConnectHost, Config.SecureHost })
                Assert.Equal(Status.Pass, _rows.Single(r => r.Group == "Name lookup (DNS)" && r.Name == name).Status);
            Assert.Equal(Status.Pass, Row("Secure connection (TLS)").Status);
            Assert.Equal(Status.Pass, Row("Gateway certificate").Status);
            foreach (string name in new[] { "Download", "Upload" })
            {
                Assert.Equal(Status.Pass, Row(name).Status);
                Assert.EndsWith(" Mbps", Row(name).Detail);
            }
            // The detail must quote exactly the number of Sample events counted by the handler.
            Assert.Contains(string.Format("ms over {0} checks", _samples), Row("Average latency").Detail);
        }

        static void TrafficControl(string args)
        {
            Process.Start("tc", "qdisc " + args).WaitForExit();
        }

        [Fact]
        public void ASlowUploadLinkIsStillMeasured()
        {
            // A token bucket filter on the root of eth0 limits only outgoing traffic to 2 Mbit/s;
            // the run is stopped at 63 percent.
            TrafficControl("add dev eth0 root tbf rate 2mbit burst 32kbit latency 400ms");   // upload only
            try { Run(Config.DataCenters[0][1], 63); }
            finally { TrafficControl("del dev eth0 root"); }

            Assert.Equal(Status.Warn, Row("Upload").Status);
        }

        [Fact]
        public void AnUnknownGatewayIsReportedAsUnreachable()
        {
            string gateway = "nowhere-gw.cloudvendor.example";
            Run(gateway);

            Assert.Contains("RESULT: PROBLEMS FOUND", _report);
            Assert.Contains("the data center gateway could not be reached", _report);
            Assert.Contains("name lookups (DNS) failed", _report);
            Assert.Equal(Status.Fail, _rows.Single(r => r.Group == "Name lookup (DNS)" && r.Name == gateway).Status);
            Assert.Equal(Status.Fail, Row("Gateway port 443 (" + gateway + ")").Status);
            // With the gateway unreachable the stability test is skipped, so no Sample events are
            // expected.
            Assert.Equal("Skipped - the gateway could not be reached.", Row("Stability test").Detail);
            Assert.Equal(0, _samples);
        }
    }
}
