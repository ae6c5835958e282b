/*
 * Runs a fixed sequence of network and Remote Desktop checks against one data-center gateway and
 * turns the results into a plain-text report. Run calls each check through Step, in order. Each
 * check records rows through Add, which also raises Result, and stores measured numbers in fields
 * that later checks and Verdict read, so the order of the steps matters. Progress, Sample and
 * Finished are raised synchronously on the thread that calls Run, and Stop, which can be called
 * from any thread, sets a flag that the loops poll between samples. At the end BuildReport calls
 * Verdict, which derives the overall result and the suggestion list from the stored numbers and
 * rows.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Printing;
using System.ServiceProcess;

namespace ACT
{
    /// <summary>
    /// The whole diagnostics engine: it runs in the background and reports back
    /// through events, so the form can show live results while it works.
    /// </summary>
    class Tester
    {
        /// <summary>
        /// DataCenter is only display text for labels, progress and the report. The gateway probes
        /// use Gateway, a host name that each connect, ping and lookup resolves again.
        /// </summary>
        public string DataCenter;
        public string Gateway;
        /// <summary>
        /// Length of the final stability loop. It takes about one sample per second, so 3 minutes
        /// gives roughly 180 samples.
        /// </summary>
        public int StabilityMinutes = 3;

        /// <summary>
        /// Every event is invoked synchronously on the thread running Run, so a form handler has to
        /// marshal to its UI thread itself. Each raise checks for null first, so an event with no
        /// handlers is skipped.
        /// </summary>
        public event Action<int, string> Progress;   // percent, status text
        public event Action<TestResult> Result;      // one finished check
        public event Action<string> Finished;        // full report, at the end
        /// <summary>
        /// Raised once per stability sample with the round trip in milliseconds, or -1 when the
        /// sample failed, including its TCP fallback.
        /// </summary>
        public event Action<double> Sample;          // one stability ping (ms, -1 = timeout)

        /// <summary>
        /// Volatile so that a flag set by Stop on another thread is seen by the polling loops. It
        /// only takes effect between samples, loop passes or steps, not inside a blocking network
        /// call.
        /// </summary>
        volatile bool _stop;
        public void Stop() { _stop = true; }

        /// <summary>
        /// Rows in the order they were added. BuildReport prints them in that order, and Verdict
        /// searches them by group, name and status text.
        /// </summary>
        readonly List<TestResult> _results = new List<TestResult>();
        /// <summary>
        /// Facts for the report header. BuildReport prints only a fixed list of keys, plus the
        /// route stored under "Route to gateway".
        /// </summary>
        readonly Dictionary<string, string> _facts = new Dictionary<string, string>();
        /// <summary>
        /// Filled by Verdict and printed by BuildReport without duplicates.
        /// </summary>
        readonly List<string> _suggestions = new List<string>();

        /// <summary>
        /// Measured values start at -1, meaning not measured. Grade, Avg and Verdict all test for
        /// negative values before treating a number as a measurement.
        /// </summary>
        double _gwLatency = -1, _gwJitter = -1, _gwLoss = -1, _baseLatency = -1;
        double _routerLatency = -1, _routerLoss = -1, _down = -1, _up = -1, _rdpRtt = -1;
        double _stabAvg = -1, _stabMax = -1, _stabJitter = -1;
        /// <summary>
        /// Counters for the stability loop: samples taken, samples that timed out, latency spikes,
        /// and the longest run of consecutive timeouts.
        /// </summary>
        int _stabTimeouts, _stabSamples, _stabSpikes, _stabMaxRun;
        /// <summary>
        /// Signal percent parsed from netsh. It stays -1 when not on Wi-Fi or when no signal line
        /// was found.
        /// </summary>
        int _wifiSignal = -1;
        bool _onWifi, _vpn, _gatewayReachable, _icmpToGateway;
        /// <summary>
        /// These are static and written by CaptureCert, so they hold the details of whichever TLS
        /// validation ran last, whether through HttpGet or through TestGateway.
        /// </summary>
        static string _lastCertInfo;
        static SslPolicyErrors _lastCertErrors;

        void Report(int pct, string text) { if (Progress != null) Progress(pct, text); }
        /// <summary>
        /// Stores a row and raises Result at once, which lets the form show each check as soon as
        /// it finishes.
        /// </summary>
        void Add(string group, string name, Status s, string detail)
        {
            var r = new TestResult(group, name, s, detail);
            _results.Add(r);
            if (Result != null) Result(r);
        }

        /// <summary>
        /// Supplied by the owner of this object. It is called with a marker string and must return
        /// what the clipboard gives back. When it is null, the clipboard check is skipped.
        /// </summary>
        public Func<string, string> ClipboardRoundTrip;

        // ------------------------------------------------------------------
        // main sequence
        // ------------------------------------------------------------------
        public void Run()
        {
            // ServicePointManager is static, so this sets the allowed protocols for every
            // HttpWebRequest in the application. The HTTP checks below therefore negotiate TLS 1.1
            // or 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            DateTime started = DateTime.Now;
            try
            {
                // Order matters here. TestGateway sets _gatewayReachable, which TestLatency and
                // TestStability check. TestLatency sets _icmpToGateway, which TestMtu and
                // TestStability use to choose between ping and TCP.
                Step(2, "Checking your local network...", TestLocalNetwork);
                Step(10, "Checking name lookups (DNS)...", TestDns);
                Step(16, "Checking your internet connection...", TestInternetBaseline);
                Step(22, "Checking " + Config.ConnectHost + "...", TestConnectSite);
                Step(27, "Pinging " + Config.SecureHost + "...", TestSecurePing);

                Step(32, "Checking the " + DataCenter + " gateway...", TestGateway);
                Step(40, "Measuring latency to the data center...", TestLatency);
                Step(45, "Checking packet size (MTU)...", TestMtu);
                Step(48, "Tracing the route to the data center...", TestRoute);
                Step(55, "Testing internet speed...", TestSpeed);
                Step(63, "Checking Remote Desktop settings and redirection...", TestRdpClient);
                // TerminalServerSession is true when this program itself runs inside a Remote
                // Desktop session, where the session-side checks can see counters, processes and
                // redirected resources.
                if (SystemInformation.TerminalServerSession)
                    Step(66, "Checking this Remote Desktop session...", TestInsideSession);
                // Not wrapped by Step, so an exception here is caught by the outer handler below.
                // Its progress runs from 68 to 99 percent.
                if (!_stop) TestStability(68, 99);
            }
            catch (Exception ex) { Add("Tool", "Unexpected error", Status.Warn, ex.Message); }

            // Reached after all steps, after a stop, or after an exception caught above, so
            // Finished is raised with a report in each of these cases.
            Report(100, _stop ? "Stopped." : "Done."); 
            if (Finished != null) Finished(BuildReport(started));
        }

        /// <summary>
        /// Runs one check unless Stop was called, and turns any exception into a Tool warning row
        /// so the remaining checks still run. The row name is the status text with its trailing
        /// dots removed, for example "Checking your local network".
        /// </summary>
        void Step(int pct, string text, Action a)
        {
            if (_stop) return;
            Report(pct, text);
            try { a(); } catch (Exception ex) { Add("Tool", text.TrimEnd('.'), Status.Warn, "Check could not run: " + ex.Message); }
        }

        // ------------------------------------------------------------------
        // helpers
        // ------------------------------------------------------------------
        static bool CaptureCert(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors errors)
        {
            // Validation callback for both HttpGet and the gateway SslStream. It records the
            // certificate's simple name and expiry date together with the policy errors in the
            // static fields, then accepts the certificate so the connection goes on and the check
            // can report those errors itself.
            if (cert != null)
            {
                var c2 = new X509Certificate2(cert);
                _lastCertInfo = string.Format("{0}, expires {1:yyyy-MM-dd}", c2.GetNameInfo(X509NameType.SimpleName, false), c2.NotAfter);
            }
            _lastCertErrors = errors;
            return true;  // never let the framework abort - we report the result ourselves
        }

        static double TcpConnectMs(string host, int port, int timeoutMs)
        {
            // Timing starts before BeginConnect, so the result covers any name resolution for host
            // as well as the TCP handshake. A wait longer than timeoutMs returns -1 and disposing
            // the client closes its socket; any connect error also gives -1.
            var sw = Stopwatch.StartNew();
            using (var c = new TcpClient())
            {
                try
                {
                    IAsyncResult r = c.BeginConnect(host, port, null, null);
                    if (!r.AsyncWaitHandle.WaitOne(timeoutMs)) return -1;
                    c.EndConnect(r);
                    return sw.Elapsed.TotalMilliseconds;
                }
                catch { return -1; }
            }
        }

        /// <summary>
        /// Sends one echo with a zero-filled payload of size bytes, TTL 128 and the optional
        /// don't-fragment flag. The result is the reply's round trip in whole milliseconds, or -1
        /// for any non-success status or exception.
        /// </summary>
        static double PingMs(string host, int timeoutMs, int size = 32, bool dontFragment = false)
        {
            try
            {
                using (var p = new Ping())
                {
                    var reply = p.Send(host, timeoutMs, new byte[size], new PingOptions(128, dontFragment));
                    return reply.Status == IPStatus.Success ? reply.RoundtripTime : -1;
                }
            }
            catch { return -1; }
        }

        /// <summary>
        /// When no HTTP response was received, Code and Ms stay -1 and Error holds the exception
        /// message.
        /// </summary>
        class HttpResult { public int Code = -1; public double Ms = -1; public string Error; public string DateHeader; public string Body; }

        /// <summary>
        /// A WebException that still carries a response, such as a 404 or 500, is treated as a
        /// reply with that status code. Redirects are not followed, so a 301 or 302 also counts as
        /// the reply. Only failures with no response at all end in Error.
        /// </summary>
        static HttpResult HttpGet(string url, int timeoutMs, bool readBody = false)
        {
            var r = new HttpResult();
            var sw = Stopwatch.StartNew();
            HttpWebResponse resp = null;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
                req.ServerCertificateValidationCallback = CaptureCert;
                req.AllowAutoRedirect = false;
                req.KeepAlive = false;
                req.UserAgent = "AdvantageCloudConnectionTool/1.0";
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we) { resp = we.Response as HttpWebResponse; if (resp == null) throw; }
                r.Code = (int)resp.StatusCode;
                r.DateHeader = resp.Headers["Date"];
                // The body is read only on request, and in that case the timing below includes the
                // body download.
                if (readBody) using (var sr = new StreamReader(resp.GetResponseStream())) r.Body = sr.ReadToEnd();
                r.Ms = sw.Elapsed.TotalMilliseconds;
            }
            catch (Exception ex) { r.Error = ex.Message; }
            finally { if (resp != null) resp.Close(); }
            return r;
        }

        /// <summary>
        /// Returns -1 for an empty sequence, matching the not-measured value used by the callers.
        /// </summary>
        static double Avg(IEnumerable<double> v)
        {
            var l = v.ToList();
            return l.Count == 0 ? -1 : l.Average();
        }
        /// <summary>
        /// Mean absolute change between consecutive samples: for 20, 30 and 25 ms it is (10 + 5) /
        /// 2 = 7.5 ms. Fewer than two samples give 0.
        /// </summary>
        static double Jitter(IList<double> v)
        {
            if (v.Count < 2) return 0;
            double sum = 0;
            for (int i = 1; i < v.Count; i++) sum += Math.Abs(v[i] - v[i - 1]);
            return sum / (v.Count - 1);
        }

        // status by thresholds (ms): <= good => OK, <= fair => WARN, else FAIL
        static Status Grade(double value, double good, double fair)
        {
            // A negative value is the no-reply marker and grades as Fail. With good 60 and fair
            // 120, 45 is Pass, 90 is Warn and 150 is Fail.
            return value < 0 ? Status.Fail : value <= good ? Status.Pass : value <= fair ? Status.Warn : Status.Fail;
        }

        /// <summary>
        /// Formats a millisecond value rounded to whole numbers, or the no-reply text for a
        /// negative value.
        /// </summary>
        static string Ms(double v) { return v < 0 ? "no reply" : string.Format("{0:0} ms", v); }

        /// <summary>
        /// Returns what the process wrote to standard output, or an empty string if it could not be
        /// started. The output is read to its end before the timed wait.
        /// </summary>
        static string RunCmd(string file, string args, int timeoutMs)
        {
            try
            {
                var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using (var p = Process.Start(psi))
                {
                    string o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(timeoutMs);
                    return o;
                }
            }
            catch { return string.Empty; }
        }

        // ------------------------------------------------------------------
        // checks
        // ------------------------------------------------------------------
        void TestLocalNetwork()
        {
            // Identity facts are recorded first, so the report header has them even if a later
            // part of this check throws.
            _facts["Computer"] = Environment.MachineName;
            _facts["Windows user"] = Environment.UserName;
            _facts["Windows"] = Environment.OSVersion.VersionString;

            // Candidate adapters are those that are up and are neither loopback nor tunnel
            // adapters.
            var all = NetworkInterface.GetAllNetworkInterfaces().Where(n =>
                n.OperationalStatus == OperationalStatus.Up &&
                n.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                n.NetworkInterfaceType != NetworkInterfaceType.Tunnel).ToList();

            // pick the interface that has a real default gateway
            var withGw = all.Where(n => n.GetIPProperties().GatewayAddresses.Any(
                g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any))).ToList();
            NetworkInterface ni = withGw.FirstOrDefault();

            // VPN software adapters (they often sit between you and everything)
            string[] vpnWords = { "vpn", "anyconnect", "fortinet", "forticlient", "juniper", "pulse", "globalprotect", "pangp",
                                  "wireguard", "tap-windows", "openvpn", "zscaler", "sonicwall", "nordlynx", "wan miniport" };
            // Keywords are matched against the description and name together, but any adapter
            // whose description contains "wan miniport" is dropped. That keyword can therefore
            // match only through an adapter's name.
            var vpnAdapters = all.Where(n =>
                vpnWords.Any(w => (n.Description + " " + n.Name).ToLowerInvariant().Contains(w)) &&
                !n.Description.ToLowerInvariant().Contains("wan miniport")).ToList();
            // Set before the early return below, so Verdict knows about VPN adapters even when no
            // gateway adapter was found.
            _vpn = vpnAdapters.Count > 0;

            if (ni == null)
            { Add("Your network", "Network connection", Status.Fail, "No active network connection with a default gateway was found."); return; }

            _onWifi = ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
            // Speed is in bits per second, so 1000000000 is shown as "1000 Mbps link"; 0 or less
            // shows as unknown.
            string speed = ni.Speed > 0 ? string.Format("{0:0} Mbps link", ni.Speed / 1000000.0) : "link speed unknown";
            Add("Your network", "Connection type", _onWifi ? Status.Warn : Status.Pass,
                (_onWifi ? "Wi-Fi" : ni.NetworkInterfaceType.ToString()) + " - " + ni.Description + " (" + speed + ")" +
                (_onWifi ? ". A network cable is more stable for Remote Desktop." : string.Empty));
            _facts["Network adapter"] = ni.Description;

            if (_onWifi)
            {
                // netsh prints one "label : value" pair per line. Each line is split at its first
                // colon and the lowercased label is compared with fixed English labels, so lines
                // with other labels are skipped. A line such as "Signal : 87%" gives 87.
                string wlan = RunCmd("netsh", "wlan show interfaces", 5000);
                string ssid = string.Empty, radio = string.Empty, rate = string.Empty;
                foreach (string raw in wlan.Split('\n'))
                {
                    string l = raw.Trim();
                    int colon = l.IndexOf(':');
                    if (colon < 0) continue;
                    string key = l.Substring(0, colon).Trim().ToLowerInvariant();
                    string value = l.Substring(colon + 1).Trim();
                    if (key == "signal") { int v; if (int.TryParse(value.TrimEnd('%').Trim(), out v)) _wifiSignal = v; }
                    else if (key == "ssid") ssid = value;
                    else if (key == "radio type") radio = value;
                    else if (key.StartsWith("receive rate")) rate = value;
                }
                // Added only when a signal value was parsed. 80% or more passes, from
                // Config.WifiSignalWarn up to below 80% warns, and anything lower fails.
                if (_wifiSignal >= 0)
                    Add("Your network", "Wi-Fi signal",
                        _wifiSignal >= 80 ? Status.Pass : _wifiSignal >= Config.WifiSignalWarn ? Status.Warn : Status.Fail,
                        string.Format("{0}% on \"{1}\" ({2}{3})", _wifiSignal, ssid, radio, rate != string.Empty ? ", " + rate + " Mbps" : string.Empty));
            }

            // router hop
            string gateway = ni.GetIPProperties().GatewayAddresses.First(
                g => g.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
            // Ten pings 100 ms apart to the first IPv4 gateway address. Each lost ping counts as
            // 10 percent, so 2 lost out of 10 reads as 20%.
            var delays = new List<double>();
            int routerLoss = 0;
            for (int i = 0; i < 10 && !_stop; i++)
            {
                double ms = PingMs(gateway, 1000);
                if (ms < 0) routerLoss++; else delays.Add(ms);
                Thread.Sleep(100);
            }
            // _routerLoss is a percentage. If no ping was answered it is 100, and _routerLatency
            // stays -1 because Avg got an empty list.
            _routerLoss = routerLoss * 10; _routerLatency = Avg(delays);
            // No reply at all is reported as Info. Otherwise an average over 20 ms or any loss
            // warns.
            if (delays.Count == 0)
                Add("Your network", "Router (" + gateway + ")", Status.Info,
                    "Router does not answer ping - this is common and not a problem by itself.");
            else
                Add("Your network", "Router (" + gateway + ")",
                    (_routerLatency > 20 || routerLoss > 0) ? Status.Warn : Status.Pass,
                    string.Format("{0:0} ms average, {1}% lost{2}", _routerLatency, routerLoss * 10,
                        (_routerLatency > 20 || routerLoss > 0) ? " - slow or lossy local network (Wi-Fi interference, busy or old router)" : string.Empty));

            Add("Your network", "VPN software", _vpn ? Status.Warn : Status.Pass,
                _vpn ? "Active: " + string.Join(", ", vpnAdapters.Select(n => n.Description).ToArray()) + ". A VPN can add delay - try without it." : "None active");

            // GetProxy returns the destination itself when the request would go direct, so a
            // different host means a proxy is in the path.
            IWebProxy proxy = WebRequest.GetSystemWebProxy();
            Uri pu = proxy.GetProxy(new Uri("https://" + Config.ConnectHost));
            bool usingProxy = pu != null && pu.Host != Config.ConnectHost;
            Add("Your network", "Web proxy", usingProxy ? Status.Warn : Status.Pass,
                usingProxy ? "Traffic goes through proxy " + pu.Authority + " - proxies often slow down or break the RD Gateway." : "No proxy");

            // Only the chosen adapter's IPv4 DNS servers and IPv4 addresses go into the report
            // facts.
            var dns = ni.GetIPProperties().DnsAddresses.Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                        .Select(a => a.ToString()).ToArray();
            _facts["DNS servers"] = string.Join(", ", dns);
            _facts["Local IP"] = string.Join(", ", ni.GetIPProperties().UnicastAddresses
                        .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).ToArray());
        }

        void TestDns()
        {
            // Resolves the gateway and both service hosts. Each name gets its own row, and a
            // failed lookup does not stop the others. A lookup taking over 500 ms warns.
            foreach (string name in new[] { Gateway, Config.ConnectHost, Config.SecureHost })
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    var ips = Dns.GetHostAddresses(name);
                    double ms = sw.Elapsed.TotalMilliseconds;
                    Add("Name lookup (DNS)", name, ms > 500 ? Status.Warn : Status.Pass,
                        string.Format("{0} ({1:0} ms{2})", string.Join(", ", ips.Select(i => i.ToString()).ToArray()), ms,
                                      ms > 500 ? " - slow DNS" : string.Empty));
                    // Stored for the report header only; later probes resolve Gateway again by
                    // name.
                    if (name == Gateway) _facts["Gateway IP"] = string.Join(", ", ips.Select(i => i.ToString()).ToArray());
                }
                catch (Exception ex)
                { Add("Name lookup (DNS)", name, Status.Fail, "Could not look up the name: " + ex.Message); }
            }
        }

        void TestInternetBaseline()
        {
            // a big, fast site that is NOT the data center: separates "my internet is slow" from "Torrivel is slow"
            HttpResult t = HttpGet(Config.TraceUrl, 8000, true);
            if (t.Body != null)
                foreach (string line in t.Body.Split('\n'))
                {
                    if (line.StartsWith("ip=")) _facts["Public IP"] = line.Substring(3).Trim();
                    if (line.StartsWith("loc=")) _facts["Country"] = line.Substring(4).Trim();
                }

            // Baseline latency is the average of up to five TCP connects to port 443 of
            // Config.SpeedHost. It passes up to 60 ms and warns up to 120 ms. Verdict treats a
            // baseline above 120 ms as a slow provider and a negative one as no internet.
            var samples = new List<double>();
            for (int i = 0; i < 5 && !_stop; i++)
            {
                double ms = TcpConnectMs(Config.SpeedHost, 443, 3000);
                if (ms >= 0) samples.Add(ms);
            }
            _baseLatency = Avg(samples);
            if (_baseLatency < 0)
                Add("Internet", "General internet access", Status.Fail, "Could not reach the internet test site.");
            else
                Add("Internet", "General internet latency", Grade(_baseLatency, 60, 120),
                    string.Format("{0:0} ms to a nearby internet test site (baseline for your connection)", _baseLatency));
            // The public IP row is added only when the trace body contained an ip= line.
            if (_facts.ContainsKey("Public IP"))
                Add("Internet", "Public IP address", Status.Info, _facts["Public IP"]);
        }

        void TestConnectSite()
        {
            HttpResult r = HttpGet("https://" + Config.ConnectHost + "/", 10000);
            // Any HTTP status counts as responding, because HttpGet keeps error responses; only a
            // missing response fails. The certificate note uses the errors stored by the most
            // recent validation callback.
            if (r.Code > 0)
            {
                Add("Torrivel services", Config.ConnectHost, r.Ms > 1500 ? Status.Warn : Status.Pass,
                    string.Format("Responding (HTTP {0}) in {1:0} ms{2}", r.Code, r.Ms,
                                  _lastCertErrors != SslPolicyErrors.None ? " - certificate warning: " + _lastCertErrors : string.Empty));

                // server clock: secure connections fail when the PC clock is far off
                DateTime serverTime;
                // The Date header is in GMT, and DateTime.TryParse converts such a value to local
                // time, so it can be compared with DateTime.Now. A difference over 5 minutes, for
                // example 7, fails. Without a parsable header no clock row is added.
                if (r.DateHeader != null && DateTime.TryParse(r.DateHeader, out serverTime))
                {
                    double off = Math.Abs((DateTime.Now - serverTime).TotalMinutes);
                    Add("Your computer", "Clock", off > 5 ? Status.Fail : Status.Pass,
                        off > 5 ? string.Format("This computer's clock is off by {0:0} minutes. Secure connections can fail - fix the time and time zone.", off) : "Correct");
                }
            }
            else
                Add("Torrivel services", Config.ConnectHost, Status.Fail,
                    "Not reachable: " + r.Error + ". The Client Connect shortcut needs this site.");
        }

        void TestSecurePing()
        {
            var samples = new List<double>(); int timeouts = 0;
            // Four pings 200 ms apart. With no replies at all, an HTTPS connect decides between
            // Warn (ping blocked but the site is reachable) and Fail. With some replies, any
            // timeout warns; otherwise the average is graded.
            for (int i = 0; i < 4 && !_stop; i++)
            {
                double ms = PingMs(Config.SecureHost, 2000);
                if (ms < 0) timeouts++; else samples.Add(ms);
                Thread.Sleep(200);
            }
            if (samples.Count == 0)
            {
                double tcp = TcpConnectMs(Config.SecureHost, 443, 3000);
                Add("Torrivel services", Config.SecureHost, tcp >= 0 ? Status.Warn : Status.Fail,
                    tcp >= 0 ? string.Format("No ping reply, but the site answers on HTTPS ({0:0} ms) - ping is probably blocked on this network.", tcp)
                             : "No ping reply and not reachable on HTTPS.");
            }
            else
            {
                double a = Avg(samples);
                Add("Torrivel services", Config.SecureHost + " (ping)",
                    timeouts > 0 ? Status.Warn : Grade(a, Config.LatencyGood, Config.LatencyFair),
                    string.Format("{0}/4 replies, {1:0} ms average", 4 - timeouts, a));
            }
        }

        void TestGateway()
        {
            string group = "Data center " + DataCenter;

            // Reachability on port 443 gates the handshake below. _gatewayReachable also gates
            // TestLatency, TestStability and the gateway problem in Verdict.
            double tcp = TcpConnectMs(Gateway, 443, 5000);
            _gatewayReachable = tcp >= 0;
            Add(group, "Gateway port 443 (" + Gateway + ")", _gatewayReachable ? Status.Pass : Status.Fail,
                _gatewayReachable ? string.Format("Open ({0:0} ms)", tcp)
                                  : "Cannot connect on port 443. A firewall may be blocking it, or the gateway name is wrong.");
            if (!_gatewayReachable) return;

            // full TLS handshake against the gateway (this is what Client Connect does)
            _lastCertInfo = null; _lastCertErrors = SslPolicyErrors.None;
            // The handshake timer starts after the TCP connect completes, so the reported time
            // covers only the TLS negotiation. Revocation checking is off and CaptureCert accepts
            // the certificate, so certificate errors land in the static fields instead of becoming
            // an exception.
            try
            {
                using (var c = new TcpClient())
                {
                    IAsyncResult r = c.BeginConnect(Gateway, 443, null, null);
                    if (!r.AsyncWaitHandle.WaitOne(5000)) throw new System.TimeoutException("connect timed out");
                    c.EndConnect(r);
                    c.ReceiveTimeout = 10000; c.SendTimeout = 10000;
                    var sw = Stopwatch.StartNew();
                    using (var ssl = new SslStream(c.GetStream(), false, CaptureCert))
                    {
                        ssl.AuthenticateAsClient(Gateway, null, SslProtocols.Tls12 | SslProtocols.Tls11, false);
                        double ms = sw.Elapsed.TotalMilliseconds;
                        Add(group, "Secure connection (TLS)", ms > 1500 ? Status.Warn : Status.Pass,
                            string.Format("{0} handshake in {1:0} ms", ssl.SslProtocol == SslProtocols.Tls12 ? "TLS 1.2" : ssl.SslProtocol.ToString(), ms));
                    }
                }
            }
            catch (Exception ex)
            { Add(group, "Secure connection (TLS)", Status.Fail, "Port 443 is open but the secure handshake failed: " + ex.Message + ". Antivirus web filtering or a firewall doing HTTPS inspection can cause this."); }

            // The certificate row appears only if the callback ran during this handshake, since
            // both fields were cleared above. Any policy error makes the row fail.
            if (_lastCertInfo != null)
                Add(group, "Gateway certificate", _lastCertErrors == SslPolicyErrors.None ? Status.Pass : Status.Fail,
                    _lastCertInfo + (_lastCertErrors == SslPolicyErrors.None ? string.Empty
                        : " - PROBLEM: " + _lastCertErrors + " (a firewall/antivirus may be replacing the certificate, or the computer's clock is wrong)"));
        }

        void TestLatency()
        {
            string group = "Data center " + DataCenter;
            if (!_gatewayReachable) return;

            // Twenty rounds 150 ms apart, each doing one TCP connect and one ping, so both
            // measures cover the same period.
            var tcpSamples = new List<double>(); int tcpLost = 0;
            var icmpSamples = new List<double>(); int icmpLost = 0;
            for (int i = 0; i < 20 && !_stop; i++)
            {
                double a = TcpConnectMs(Gateway, 443, 2000);
                if (a < 0) tcpLost++; else tcpSamples.Add(a);
                double b = PingMs(Gateway, 1000);
                if (b < 0) icmpLost++; else icmpSamples.Add(b);
                Thread.Sleep(150);
            }

            // Ping is preferred as soon as at least one echo came back; otherwise TCP connect
            // times stand in. Loss is counted against 20 rounds, so each loss is 5%: one loss
            // warns, two or more fail.
            _icmpToGateway = icmpSamples.Count > 0;
            var chosen = _icmpToGateway ? icmpSamples : tcpSamples;
            _gwLatency = Avg(chosen);
            _gwJitter = Jitter(chosen);
            _gwLoss = (_icmpToGateway ? icmpLost : tcpLost) * 100.0 / 20;

            // The minimum and maximum shown fall back to 0 when the chosen list is empty.
            Add(group, "Latency (round trip)", Grade(_gwLatency, Config.LatencyGood, Config.LatencyFair),
                string.Format("{0:0} ms average, {1:0}-{2:0} ms range ({3})", _gwLatency,
                    chosen.Count > 0 ? chosen.Min() : 0, chosen.Count > 0 ? chosen.Max() : 0, _icmpToGateway ? "ping" : "TCP handshake - ping is blocked"));
            Add(group, "Jitter (latency changes)", Grade(_gwJitter, Config.JitterGood, Config.JitterFair),
                string.Format("{0:0} ms{1}", _gwJitter, _gwJitter > Config.JitterFair ? " - unstable connection, typing and mouse will feel laggy" : string.Empty));
            Add(group, "Packet loss", _gwLoss == 0 ? Status.Pass : _gwLoss <= 5 ? Status.Warn : Status.Fail,
                string.Format("{0:0}% of 20 checks failed", _gwLoss));
        }

        void TestMtu()
        {
            string group = "Data center " + DataCenter;
            // The size probes need ping. The target is the gateway when it answered pings,
            // otherwise the secure host if it answers one ping now; if neither applies, the check
            // is skipped.
            string target = _icmpToGateway ? Gateway : (PingMs(Config.SecureHost, 1500) >= 0 ? Config.SecureHost : null);
            if (target == null)
            { Add(group, "Packet size (MTU)", Status.Info, "Skipped - ping is blocked on this network."); return; }

            // 1472 bytes of payload + 28 bytes of IP/ICMP headers = 1500, the standard Ethernet size
            bool full = PingMs(target, 2000, 1472, true) >= 0;
            if (full) { Add(group, "Packet size (MTU)", Status.Pass, "Full-size packets (1500) pass without fragmenting"); return; }

            int lo = 1000, hi = 1472;   // the full size definitely fails: do not waste a ping on it
            // If even a 1000-byte payload fails, no search is run.
            if (PingMs(target, 2000, lo, true) < 0) { Add(group, "Packet size (MTU)", Status.Warn, "Large packets do not get through. This can cause freezes or disconnects."); return; }
            // Binary search with don't-fragment pings: lo is the largest size seen to pass and hi
            // the smallest seen to fail, and the search stops when they are within 8 bytes. With a
            // real limit of 1464, the probes 1236, 1354, 1413, 1442, 1457 and 1464 all pass,
            // leaving lo 1464 and hi 1472. The report then shows 1464 + 28 = 1492.
            while (hi - lo > 8)
            {
                int mid = (lo + hi) / 2;
                if (PingMs(target, 2000, mid, true) >= 0) lo = mid; else hi = mid;
            }
            Add(group, "Packet size (MTU)", Status.Warn,
                string.Format("Largest packet that gets through: about {0} bytes (normal is 1500). Common with VPNs, " +
                              "PPPoE DSL or some routers - can cause freezes.", lo + 28));
        }

        void TestRoute()
        {
            string group = "Data center " + DataCenter;
            var hops = new List<string>();
            double prev = 0;
            string bigJump = null;
            int answered = 0;
            // Pings the gateway with TTL 1 to 20 and the don't-fragment flag. A router that drops
            // the packet at its TTL answers TtlExpired, and the gateway answers Success, which
            // ends the loop. Any other outcome is listed as a "*" hop.
            for (int ttl = 1; ttl <= 20 && !_stop; ttl++)
            {
                PingReply reply = null;
                var hopTime = Stopwatch.StartNew();   // time-exceeded replies carry no round-trip time of their own
                try { using (var p = new Ping()) reply = p.Send(Gateway, 1000, new byte[32], new PingOptions(ttl, true)); }
                catch { }
                if (reply == null || (reply.Status != IPStatus.Success && reply.Status != IPStatus.TtlExpired))
                { hops.Add(string.Format("{0,2}  *", ttl)); continue; }
                answered++;
                // For TtlExpired the time comes from the stopwatch started before the Ping object
                // was created, so it includes that setup too.
                long ms = reply.Status == IPStatus.TtlExpired ? hopTime.ElapsedMilliseconds : reply.RoundtripTime;
                hops.Add(string.Format("{0,2}  {1,-16} {2} ms", ttl, reply.Address, ms));
                // Only answered hops update prev, so a jump is measured against the last hop that
                // replied. The first rise of more than 80 ms over a non-zero previous time is
                // kept, for example 12 ms followed by 110 ms.
                if (bigJump == null && ttl > 1 && ms - prev > 80 && prev > 0)
                    bigJump = string.Format("Delay jumps from {0} ms to {1} ms at hop {2} ({3})", prev, ms, ttl, reply.Address);
                prev = ms;
                if (reply.Status == IPStatus.Success) break;
            }
            // Each hop is indented and the text starts with a line break, so BuildReport can
            // append it right after "Route to" plus the gateway and a colon.
            _facts["Route to gateway"] = Environment.NewLine + string.Join(Environment.NewLine, hops.Select(h => "      " + h).ToArray());

            // The Pass text counts every listed hop, including unanswered "*" lines.
            if (answered == 0)
                Add(group, "Route", Status.Info, "Route tracing is blocked on this network (not a problem by itself).");
            else
                Add(group, "Route", bigJump != null ? Status.Warn : Status.Pass,
                    bigJump ?? string.Format("{0} hops, no large delay jumps (full route in the report)", hops.Count));
        }

        void TestSpeed()
        {
            // download: 25 MB from a large content delivery network
            try
            {
                // The timer starts before the request is sent, so connection setup and response
                // headers are part of the measured time. Reading stops at the end of the stream,
                // after 12 seconds, or on Stop.
                var req = (HttpWebRequest)WebRequest.Create(Config.DownloadUrl);
                req.Timeout = 15000; req.ReadWriteTimeout = 15000; req.KeepAlive = false;
                var sw = Stopwatch.StartNew();
                long bytes = 0;
                using (WebResponse resp = req.GetResponse())
                using (Stream s = resp.GetResponseStream())
                {
                    var buffer = new byte[65536];
                    int n;
                    while (!_stop && sw.Elapsed.TotalSeconds < 12 && (n = s.Read(buffer, 0, buffer.Length)) > 0) bytes += n;
                }
                // Megabits per second: 26214400 bytes in 10 s gives 26214400 * 8 / 10 / 1000000,
                // about 21.0 Mbps.
                _down = bytes * 8.0 / sw.Elapsed.TotalSeconds / 1000000;
                // Any exception before this point is reported as Info below and leaves _down at
                // -1, so Verdict skips the download speed.
                Add("Internet speed", "Download", _down >= Config.DownGood ? Status.Pass : _down >= Config.DownFair ? Status.Warn : Status.Fail,
                    string.Format("{0:0.0} Mbps", _down));
            }
            catch (Exception ex) { Add("Internet speed", "Download", Status.Info, "Could not run the download test: " + ex.Message); }

            if (_stop) return;
            // upload: 8 MB of random data (random, so that nothing can compress it)
            try
            {
                // Writes in 64 KB chunks until the data runs out, 20 seconds pass, or Stop is
                // called. Chunked transfer lets the body end early without a preset length, and
                // with write buffering off the bytes are sent as they are written.
                var data = new byte[8 * 1024 * 1024];
                new Random().NextBytes(data);
                var req = (HttpWebRequest)WebRequest.Create(Config.UploadUrl);
                req.Method = "POST"; req.ContentType = "application/octet-stream"; req.SendChunked = true;   // the 20 s limit can end it early
                req.AllowWriteStreamBuffering = false; req.Timeout = 30000; req.ReadWriteTimeout = 30000; req.KeepAlive = false;
                var sw = Stopwatch.StartNew();
                int off = 0;
                using (Stream s = req.GetRequestStream())
                {
                    const int chunk = 65536;
                    while (off < data.Length && !_stop && sw.Elapsed.TotalSeconds < 20)
                    {
                        s.Write(data, off, Math.Min(chunk, data.Length - off));
                        // On the last chunk off can pass data.Length, which is why the rate below
                        // uses Math.Min.
                        off += chunk;
                    }
                }
                // Waiting for the server's response is part of the measured time, because the
                // timer is read only after it returns.
                using (WebResponse resp = req.GetResponse()) { }
                // For example, all 8388608 bytes in 8 s give 8388608 * 8 / 8 / 1000000, about 8.4
                // Mbps.
                _up = Math.Min(off, data.Length) * 8.0 / sw.Elapsed.TotalSeconds / 1000000;
                Add("Internet speed", "Upload", _up >= Config.UpGood ? Status.Pass : _up >= Config.UpFair ? Status.Warn : Status.Fail,
                    string.Format("{0:0.0} Mbps", _up));
            }
            catch (Exception ex) { Add("Internet speed", "Upload", Status.Info, "Could not run the upload test: " + ex.Message); }
        }

        void TestRdpClient()
        {
            // client version
            try
            {
                // The version comes from mstsc.exe in the system folder. If the file is missing or
                // unreadable, the row warns.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mstsc.exe");
                FileVersionInfo v = FileVersionInfo.GetVersionInfo(path);
                Add("Remote Desktop on this PC", "Remote Desktop client", Status.Pass, "mstsc.exe version " + v.FileVersion);
            }
            catch { Add("Remote Desktop on this PC", "Remote Desktop client", Status.Warn, "mstsc.exe not found"); }

            // UDP policy
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows NT\Terminal Services\Client"))
            {
                // A missing policy key or value counts as UDP allowed; only a value of 1 turns it
                // off.
                bool udpOff = k != null && Convert.ToInt32(k.GetValue("fClientDisableUDP", 0)) == 1;
                Add("Remote Desktop on this PC", "RDP over UDP", udpOff ? Status.Warn : Status.Pass,
                    udpOff ? "Turned off by policy on this PC - Remote Desktop can only use TCP, which feels slower on long-distance or lossy connections." : "Allowed");
            }

            // print spooler
            try
            {
                // If the service cannot be queried, no row is added at all.
                using (var sc = new ServiceController("Spooler"))
                    Add("Remote Desktop on this PC", "Print Spooler service", sc.Status == ServiceControllerStatus.Running ? Status.Pass : Status.Fail,
                        sc.Status == ServiceControllerStatus.Running ? "Running" : "Not running (" + sc.Status + ") - printers will NOT appear in Remote Desktop");
            }
            catch { }

            // local printers that can be redirected
            var printers = PrinterSettings.InstalledPrinters.Cast<string>().ToList();
            // The default printer name comes from a new PrinterSettings, which starts with the
            // default printer.
            Add("Remote Desktop on this PC", "Printers on this PC", printers.Count > 0 ? Status.Pass : Status.Warn,
                printers.Count > 0 ? printers.Count + " installed (default: " + new PrinterSettings().PrinterName + ")"
                                   : "No printers installed - nothing to redirect");

            // clipboard on this PC
            if (ClipboardRoundTrip != null)
            {
                // A new random marker means a match cannot come from text already on the
                // clipboard. When the returned text differs, it is shown in the warning.
                string t = "ACT-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                string back = ClipboardRoundTrip(t);
                Add("Remote Desktop on this PC", "Clipboard (copy/paste)", back == t ? Status.Pass : Status.Warn,
                    back == t ? "Working on this PC" : "Clipboard did not respond correctly - another program may be locking it (" + back + ")");
            }

            // a recent .rdp file, if one exists, to see what redirection is actually on
            string rdp = FindRecentRdpFile();
            if (rdp != null)
            {
                // The connection file is checked by plain text search. A clipboard or printer line
                // set to 0 is noted, and drives count as not shared when drivestoredirect is
                // missing or its value is empty; "drivestoredirect:s:*" counts as shared.
                string text = File.ReadAllText(rdp);
                var off = new List<string>();
                if (text.Contains("redirectclipboard:i:0")) off.Add("clipboard off");
                if (text.Contains("redirectprinters:i:0")) off.Add("printers off");
                if (!text.Contains("drivestoredirect:s:") || text.Contains("drivestoredirect:s:\r") || text.Contains("drivestoredirect:s:\n"))
                    off.Add("no drives shared");
                Add("Remote Desktop on this PC", "Connection file settings", off.Count == 0 ? Status.Pass : Status.Info,
                    Path.GetFileName(rdp) + ": " + (off.Count == 0 ? "clipboard, printers and drives are shared" : string.Join(", ", off.ToArray())));
            }
        }

        /// <summary>Newest .rdp file in the usual places (Client Connect downloads one there).</summary>
        static string FindRecentRdpFile()
        {
            // Looks only at the top level of Downloads, the desktop and the temp folder, and skips
            // a folder that is missing or unreadable. The newest file by last write time across
            // all three wins; with none found the result is null.
            string[] dirs = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Path.GetTempPath()
            };
            FileInfo newest = null;
            foreach (string d in dirs)
            {
                try
                {
                    foreach (FileInfo f in new DirectoryInfo(d).GetFiles("*.rdp"))
                        if (newest == null || f.LastWriteTime > newest.LastWriteTime) newest = f;
                }
                catch { }
            }
            return newest == null ? null : newest.FullName;
        }

        /// <summary>
        /// Runs only inside a Remote Desktop session. It checks the session's transport counters,
        /// the clipboard helper, redirected printers and drives, and file copy speed back to the
        /// client.
        /// </summary>
        void TestInsideSession()
        {
            Add("This Remote Desktop session", "Session", Status.Info,
                "Running inside Remote Desktop session " + Environment.GetEnvironmentVariable("SESSIONNAME") + " on " + Environment.MachineName);

            // The Remote Desktop Services client keeps live network counters for this session
            // (round trip time, bandwidth, TCP vs UDP) - the closest thing to a speed test of the actual pipe.
            try
            {
                var cat = new PerformanceCounterCategory("RemoteFX Network");
                // Instance names use a space where SESSIONNAME has '#', so "RDP-Tcp#12" is looked
                // up as "RDP-Tcp 12". If none matches, the first instance is used, and with no
                // instances the counter rows are skipped.
                string sess = (Environment.GetEnvironmentVariable("SESSIONNAME") ?? string.Empty).Replace('#', ' ');
                string inst = cat.GetInstanceNames().FirstOrDefault(i => i.Equals(sess, StringComparison.OrdinalIgnoreCase))
                              ?? cat.GetInstanceNames().FirstOrDefault();   // fallback: any instance name

                if (inst != null)
                {
                    // Each counter is opened read-only, sampled once to prime it, and sampled
                    // again 300 ms later, because the first NextValue of a counter can return 0. A
                    // failure gives -1.
                    Func<string, float> read = name =>
                    {
                        try
                        {
                            using (var pc = new PerformanceCounter("RemoteFX Network", name, inst, true))
                            { pc.NextValue(); Thread.Sleep(300); return pc.NextValue(); }
                        }
                        catch { return -1; }
                    };

                    float tcpRtt = read("Current TCP RTT");
                    float udpRtt = read("Current UDP RTT");
                    float tcpBw = read("Current TCP Bandwidth");     // Kbps
                    float udpBw = read("Current UDP Bandwidth");     // Kbps
                    float loss = read("Loss Rate");

                    // UDP is taken as in use when its RTT counter is positive. The RTT and
                    // bandwidth shown come from that transport, otherwise from TCP.
                    bool udp = udpRtt > 0;
                    _rdpRtt = udp ? udpRtt : tcpRtt;
                    Add("This Remote Desktop session", "RDP round-trip time", Grade(_rdpRtt, Config.LatencyGood, Config.LatencyFair),
                        string.Format("{0:0} ms (measured by Remote Desktop itself)", _rdpRtt));
                    Add("This Remote Desktop session", "RDP transport", udp ? Status.Pass : Status.Warn,
                        udp ? "UDP + TCP (best)" : "TCP only - UDP is blocked somewhere (port 3391 to the gateway). Works, but feels slower on long-distance or lossy connections.");
                    // Bandwidth counters are in Kbps, so 6000 is shown as 6.0 Mbps and passes.
                    // Over 1500 warns and otherwise fails. A zero or unreadable value adds no row.
                    float bw = udp ? udpBw : tcpBw;
                    if (bw > 0)
                        Add("This Remote Desktop session", "RDP bandwidth estimate",
                            bw > 5000 ? Status.Pass : bw > 1500 ? Status.Warn : Status.Fail,
                            string.Format("{0:0.0} Mbps", bw / 1000.0));
                    // Loss below 1 passes and below 3 warns. -1 means the counter could not be
                    // read and adds no row.
                    if (loss >= 0)
                        Add("This Remote Desktop session", "RDP packet loss", loss < 1 ? Status.Pass : loss < 3 ? Status.Warn : Status.Fail,
                            string.Format("{0:0.0}%", loss));
                }
            }
            catch (Exception ex)
            { Add("This Remote Desktop session", "RDP network counters", Status.Info, "Not available: " + ex.Message); }

            // Server-side processes of THIS session
            int mySession = Process.GetCurrentProcess().SessionId;
            // Only rdpclip processes in this process's own session count; processes of other
            // sessions are ignored.
            bool rdpclip = Process.GetProcessesByName("rdpclip").Any(p => p.SessionId == mySession);
            Add("This Remote Desktop session", "Clipboard helper (rdpclip)", rdpclip ? Status.Pass : Status.Fail,
                rdpclip ? "Running" : "Not running - copy/paste between your PC and the session will not work. Log off and back on.");

            // What actually arrived: printers marked as redirected come from your PC
            var redirected = PrinterSettings.InstalledPrinters.Cast<string>()
                .Where(p => p.ToLowerInvariant().Contains("redirected")).ToList();
            // Printer names containing "redirected", in any case, are counted, and at most four
            // are shown.
            Add("This Remote Desktop session", "Redirected printers", redirected.Count > 0 ? Status.Pass : Status.Warn,
                redirected.Count > 0 ? redirected.Count + ": " + string.Join("; ", redirected.Take(4).ToArray()) : "None - your local printers did not come through");

            // Drives of your own PC are mapped in the session as \\tsclient\<drive>
            var shared = new List<string>();
            // Each letter C to Z is probed as \\tsclient\ followed by the letter; A and B are not
            // tried. Stop returns here without adding the drives row or running the copy test.
            const string letters = "CDEFGHIJKLMNOPQRSTUVWXYZ";
            foreach (char d in letters)
            {
                if (_stop) return;
                try { if (Directory.Exists("\\\\tsclient\\" + d)) shared.Add(d.ToString()); }
                catch { }
            }
            Add("This Remote Desktop session", "Shared drives (\\\\tsclient)", shared.Count > 0 ? Status.Pass : Status.Warn,
                shared.Count > 0 ? "Drives from your PC: " + string.Join(", ", shared.ToArray())
                                 : "No drives from your PC are shared - file copy to/from your PC will not work");

            // File copy speed, in both directions, to your PC (only when drives are shared)
            if (shared.Count > 0) FileCopyTest("This Remote Desktop session", shared[0]);
        }

        void FileCopyTest(string group, string drive)
        {
            // Writable spots on your PC; Public folders work for every normal Windows user
            string[] candidates = {
                @"\\tsclient\" + drive + @"\Users\Public\Documents",
                @"\\tsclient\" + drive + @"\Users\Public",
                @"\\tsclient\" + drive
            };
            // Tries each candidate folder in turn, from Public Documents down to the drive root.
            // The first folder where write, read and delete all succeed produces the row and ends
            // the method.
            var data = new byte[5 * 1024 * 1024];     // 5 MB of random data
            new Random().NextBytes(data);

            foreach (string dir in candidates)
            {
                string tmp = Path.Combine(dir, "ACT_copytest.tmp");
                try
                {
                    var sw = Stopwatch.StartNew();
                    // Writing goes from the session to the client PC and reading comes back, so
                    // the two rates are the two directions of drive redirection.
                    File.WriteAllBytes(tmp, data);
                    double wr = sw.Elapsed.TotalSeconds;
                    sw.Restart();
                    byte[] back = File.ReadAllBytes(tmp);
                    double rd = sw.Elapsed.TotalSeconds;
                    File.Delete(tmp);

                    // MB means 1048576 bytes here: 5 MB written in 2.5 s gives 2.0 MB/s and
                    // passes, 0.3 to 1.0 warns, and below 0.3 fails. Only the byte count is
                    // compared for the mismatch note.
                    double wMBs = (data.Length / 1048576.0) / wr;
                    double rMBs = (data.Length / 1048576.0) / rd;
                    Add(group, "File copy to/from your PC", wMBs >= 1.0 ? Status.Pass : wMBs >= 0.3 ? Status.Warn : Status.Fail,
                        string.Format("5 MB test: {0:0.0} MB/s to your PC, {1:0.0} MB/s from your PC{2}", wMBs, rMBs,
                                      back.Length == data.Length ? string.Empty : " - DATA MISMATCH"));
                    return;
                }
                catch { try { File.Delete(tmp); } catch { } }
            }
            // Reached only when every candidate failed. Each failure first tried to remove a
            // partial test file.
            Add(group, "File copy to/from your PC", Status.Warn, "Could not write a test file to drive " + drive + " on your PC (permissions or the drive is read-only).");
        }

        void TestStability(int pctFrom, int pctTo)
        {
            string group = "Stability over " + StabilityMinutes + " min";
            // Without a reachable gateway, a single failure row replaces the stability rows.
            if (!_gatewayReachable) { Add(group, "Stability test", Status.Fail, "Skipped - the gateway could not be reached."); return; }

            var samples = new List<double>();
            int curRun = 0;
            var total = Stopwatch.StartNew();
            TimeSpan span = TimeSpan.FromMinutes(StabilityMinutes);

            // One sample per loop pass, paced to about one second by the wait at the end. When
            // ICMP is usable, a failed ping is retried once as a TCP connect, so a sample counts
            // as a timeout only when both fail.
            while (!_stop && total.Elapsed < span)
            {
                var tick = Stopwatch.StartNew();
                double ms = _icmpToGateway ? PingMs(Gateway, Config.SampleTimeoutMs) : TcpConnectMs(Gateway, 443, Config.SampleTimeoutMs);
                if (ms < 0 && _icmpToGateway) ms = TcpConnectMs(Gateway, 443, Config.SampleTimeoutMs);

                _stabSamples++;
                if (ms < 0)
                {
                    // curRun counts consecutive timeouts and _stabMaxRun keeps its peak. At one
                    // sample per second, a run of 3 is roughly 3 seconds without a reply.
                    _stabTimeouts++; curRun++; _stabMaxRun = Math.Max(_stabMaxRun, curRun);
                }
                else
                {
                    curRun = 0;
                    samples.Add(ms);
                    double avgSoFar = samples.Average();
                    // A spike needs more than 10 good samples and a value above both
                    // Config.LatencyFair and twice the running average, which already includes
                    // this sample. If LatencyFair were 150 and the average 40, a 90 ms sample
                    // would be no spike but 160 ms would be one.
                    if (samples.Count > 10 && ms > Math.Max(Config.LatencyFair, avgSoFar * 2.0)) _stabSpikes++;
                }
                if (Sample != null) Sample(ms);

                TimeSpan left = span - total.Elapsed;
                // Progress maps elapsed time onto the range pctFrom to pctTo. Halfway through a
                // run with 68 and 99, it shows 68 + (int)(31 * 0.5) = 83.
                Report(pctFrom + (int)((pctTo - pctFrom) * Math.Min(1.0, total.Elapsed.TotalSeconds / span.TotalSeconds)),
                       string.Format("Stability test - {0:m\\:ss} left. Keep working normally.", left < TimeSpan.Zero ? TimeSpan.Zero : left));

                // The sample's own duration is subtracted so samples start about a second apart. A
                // sample slower than a second is followed by no wait.
                int waitMs = 1000 - (int)tick.ElapsedMilliseconds;
                if (waitMs > 0) Thread.Sleep(waitMs);
            }

            // If stopped before the first sample, no rows are added and the stability fields keep
            // their -1 defaults, so Verdict falls back to the latency check.
            if (_stabSamples == 0) return;
            _stabAvg = Avg(samples);
            // When every sample timed out, _stabMax stays -1, and _stabAvg does too through Avg.
            _stabMax = samples.Count > 0 ? samples.Max() : -1;
            _stabJitter = Jitter(samples);
            // Timeout percentage: 9 timeouts in 180 samples is 5.0%.
            double lossPct = _stabTimeouts * 100.0 / _stabSamples;

            Add(group, "Average latency", Grade(_stabAvg, Config.LatencyGood, Config.LatencyFair),
                string.Format("{0:0} ms over {1} checks (worst {2:0} ms)", _stabAvg, _stabSamples, _stabMax));
            Add(group, "Jitter", Grade(_stabJitter, Config.JitterGood, Config.JitterFair), string.Format("{0:0} ms", _stabJitter));
            Add(group, "Timeouts", _stabTimeouts == 0 ? Status.Pass : lossPct <= Config.LossFair ? Status.Warn : Status.Fail,
                string.Format("{0} of {1} checks timed out ({2:0.0}%)", _stabTimeouts, _stabSamples, lossPct));
            // Three or more consecutive timeouts fail the drop-out row.
            Add(group, "Drop-outs", _stabMaxRun >= 3 ? Status.Fail : Status.Pass,
                _stabMaxRun >= 3 ? string.Format("Connection dropped for {0}+ seconds in a row - long enough for Remote Desktop to freeze or reconnect", _stabMaxRun)
                                 : "No drop-outs");
            // Up to three spikes warn and more fail.
            Add(group, "Latency spikes", _stabSpikes == 0 ? Status.Pass : _stabSpikes <= 3 ? Status.Warn : Status.Fail,
                _stabSpikes + " sudden spikes");
        }

        // ------------------------------------------------------------------
        // report
        // ------------------------------------------------------------------
        string BuildReport(DateTime started)
        {
            var sb = new StringBuilder();
            // Verdict runs before the text is assembled because it also fills _suggestions, which
            // are printed below it.
            var verdict = Verdict();

            sb.AppendLine(Config.AppName);
            sb.AppendLine("Torrivel Healthcare Solutions");
            sb.AppendLine(new string('=', 78));
            sb.AppendLine(string.Format("Test started : {0:yyyy-MM-dd HH:mm:ss}   ({1:0} min)", started, (DateTime.Now - started).TotalMinutes));
            sb.AppendLine("Data center  : " + DataCenter + "  (" + Gateway + ")");
            // Header facts are printed in this fixed order, and each one only when the check that
            // records it got that far.
            foreach (string k in new[] { "Computer", "Windows user", "Windows", "Network adapter", "Local IP", "Public IP", "Country", "DNS servers", "Gateway IP" })
                if (_facts.ContainsKey(k)) sb.AppendLine(string.Format("{0,-13}: {1}", k, _facts[k]));
            if (_stop) sb.AppendLine("NOTE: the test was stopped before it finished.");
            sb.AppendLine();
            sb.AppendLine("RESULT: " + verdict[0]);
            sb.AppendLine(verdict[1]);
            if (_suggestions.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("WHAT TO TRY:");
                // Distinct drops suggestions that were added more than once.
                foreach (var s in _suggestions.Distinct()) sb.AppendLine("  - " + s);
            }

            sb.AppendLine();
            sb.AppendLine(new string('-', 78));
            sb.AppendLine("DETAILS");
            sb.AppendLine(new string('-', 78));
            string lastGroup = null;
            // A group header is printed whenever a row's group differs from the previous row's, so
            // rows of one group that were not added one after another get a header for each
            // stretch.
            foreach (var r in _results)
            {
                if (r.Group != lastGroup) { sb.AppendLine(); sb.AppendLine("[" + r.Group + "]"); lastGroup = r.Group; }
                sb.AppendLine(string.Format("  {0,-6} {1,-32} {2}", Label(r.Status), r.Name, r.Detail));
            }
            if (_facts.ContainsKey("Route to gateway"))
            { sb.AppendLine(); sb.AppendLine("Route to " + Gateway + ":" + _facts["Route to gateway"]); }

            sb.AppendLine();
            sb.AppendLine("Please send this report to Torrivel support if you need help.");
            return sb.ToString();
        }

        /// <summary>
        /// Maps Pass to "OK", Warn and Fail to their names, and any other status to "INFO".
        /// </summary>
        public static string Label(Status s)
        {
            return s == Status.Pass ? "OK" : s == Status.Warn ? "WARN" : s == Status.Fail ? "FAIL" : "INFO";
        }

        /// <summary>[0] = short verdict line, [1] = plain-English explanation</summary>
        string[] Verdict()
        {
            // Prefers the stability figures, which cover minutes, over the 20-round latency check.
            // When neither ran, the values stay -1 and none of the threshold problems below is
            // raised.
            double lat = _stabAvg >= 0 ? _stabAvg : _gwLatency;
            double jitter = _stabJitter >= 0 ? _stabJitter : _gwJitter;
            double loss = _stabSamples > 0 ? _stabTimeouts * 100.0 / _stabSamples : _gwLoss;

            var problems = new List<string>();
            // Each condition adds one phrase, and the phrases are joined in this order into the
            // verdict line.
            if (!_gatewayReachable) problems.Add("the data center gateway could not be reached");
            if (lat > Config.LatencyFair) problems.Add(string.Format("high latency ({0:0} ms)", lat));
            if (jitter > Config.JitterFair) problems.Add(string.Format("unstable latency / jitter ({0:0} ms)", jitter));
            if (loss > Config.LossFair) problems.Add(string.Format("timeouts ({0:0.0}% of checks)", loss));
            if (_stabMaxRun >= 3) problems.Add(string.Format("drop-outs of {0}+ seconds", _stabMaxRun));
            if (_down >= 0 && _down < Config.DownFair) problems.Add(string.Format("slow download speed ({0:0.0} Mbps)", _down));
            if (_up >= 0 && _up < Config.UpFair) problems.Add(string.Format("slow upload speed ({0:0.0} Mbps)", _up));
            // Problem rows are found by the group and name texts used when they were added, so
            // renaming a row in a check also changes what Verdict detects.
            if (_results.Any(r => r.Status == Status.Fail && r.Group == "Torrivel services" && r.Name.StartsWith(Config.ConnectHost)))
                problems.Add(Config.ConnectHost + " is not reachable (Client Connect will not work)");
            if (_results.Any(r => r.Status == Status.Fail && r.Name == "General internet access"))
                problems.Add("general internet access failed");
            if (_results.Any(r => r.Status == Status.Fail && r.Group == "Name lookup (DNS)"))
                problems.Add("name lookups (DNS) failed");
            // Matches the Spooler, rdpclip, Gateway certificate and Clock rows. Contains is
            // case-sensitive, so "certificate" matches the row name "Gateway certificate".
            if (_results.Any(r => r.Status == Status.Fail &&
                                  (r.Name.Contains("Spooler") || r.Name.Contains("rdpclip") || r.Name.Contains("certificate") || r.Name == "Clock")))
                problems.Add("a setting on this computer needs attention (see FAIL lines)");
            int fails = _results.Count(r => r.Status == Status.Fail);
            // With no named problem but some other failing row, the verdict still reports problems
            // and gives the count.
            if (problems.Count == 0 && fails > 0) problems.Add(fails + " check(s) failed (see FAIL lines below)");

            // The local network counts as slow on any router loss, a router average over 20 ms, or
            // a parsed Wi-Fi signal below Config.WifiSignalWarn. A router latency of -1 is not
            // above 20, so a missing latency alone does not trigger it.
            bool localSlow = _routerLoss > 0 || _routerLatency > 20 || (_onWifi && _wifiSignal >= 0 && _wifiSignal < Config.WifiSignalWarn);
            // The provider counts as slow when the baseline is over 120 ms or a measured download
            // is below Config.DownFair.
            bool ispSlow = _baseLatency > 120 || (_down >= 0 && _down < Config.DownFair);

            // suggestions
            if (_onWifi) _suggestions.Add("Connect this computer to the router with a network cable instead of Wi-Fi, or move closer to the Wi-Fi router.");
            // The suggestions up to the return below are added whether or not problems were found.
            // The DNS suggestion further down is added only when there are problems.
            if (localSlow) _suggestions.Add("Restart your modem and router (unplug for 30 seconds).");
            if (ispSlow || loss > Config.LossFair) _suggestions.Add("Pause large downloads, video streaming, cloud backups (OneDrive, Dropbox) and video calls on your network while using Advantage.");
            if (ispSlow || loss > Config.LossFair || lat > Config.LatencyFair) _suggestions.Add("If this keeps happening, contact your internet provider with this report - speeds, latency and timeouts are listed below.");
            if (_vpn) _suggestions.Add("Disconnect your VPN and test again.");
            if (_results.Any(r => r.Name == "Web proxy" && r.Status == Status.Warn)) _suggestions.Add("Ask your IT person to exclude *.torrivel.net from the web proxy / HTTPS inspection.");     
            // A warning on either the UDP policy row or the in-session transport row leads to the
            // UDP suggestion.
            if (_results.Any(r => r.Name == "RDP over UDP" && r.Status == Status.Warn) || _results.Any(r => r.Name == "RDP transport" && r.Status == Status.Warn)) _suggestions.Add("Ask your IT person to allow outbound UDP port 3391 to the Torrivel gateway, so Remote Desktop can use the faster UDP transport.");

            // With no problems the verdict is GOOD with the measured figures. The speed part is
            // added only when a download rate was measured.
            if (problems.Count == 0)
                return new[] {
                    "GOOD - your connection to " + DataCenter + " looks healthy.",
                    string.Format("Latency {0:0} ms, jitter {1:0} ms, {2:0.0}% timeouts{3}. If Advantage still feels slow, please send this report to Torrivel support.",
                                  lat, jitter, loss, _down >= 0 ? string.Format(", download {0:0.0} / upload {1:0.0} Mbps", _down, _up) : string.Empty)
                };

            string why;
            bool dns = _results.Any(r => r.Status == Status.Fail && r.Group == "Name lookup (DNS)");
            if (dns) _suggestions.Add("Restart your router. If names still don't resolve, ask your IT person or internet provider to check DNS.");
            // Causes are checked from nearest to farthest: no DNS or internet, then the local
            // network, then the provider, then an unreachable gateway, and otherwise the path
            // between provider and data center.
            if (dns || _baseLatency < 0)
                why = "This computer cannot reach parts of the internet (name lookups or general sites fail). Check that you are online, restart your router, and test again.";
            else if (localSlow)
                why = "The problem appears to be inside your own network (Wi-Fi or router) - your router itself is slow or dropping packets.";
            else if (ispSlow)
                why = "The problem appears to be your internet connection - it is also slow to general internet sites, not just to Torrivel.";
            else if (!_gatewayReachable)
                why = "Your internet works, but the Torrivel gateway could not be reached. A firewall on your network may be blocking it - please send this report to Torrivel support.";
            else
                why = "Your local network and general internet look normal, so the slowdown is somewhere between your internet provider and the data center. Please send this report to Torrivel support.";
            return new[] { "PROBLEMS FOUND - " + string.Join(", ", problems.ToArray()) + ".", why };
        }
    }
}
