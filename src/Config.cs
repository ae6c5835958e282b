/*
 * Static settings for a network connection check: vendor host names, paired Good and Fair numeric
 * limits, speed test endpoints on speed.cloudflare.com, a site-to-host data center list and the
 * version string. TestResult bundles one check's group, name, Status and detail text. In
 * DataCenters, US-West-2c and US-West-2c-F2 map to the same host, so hosts are not unique keys.
 */
namespace ACT {
    static class Config {
        public const string AppName = "Advantage Cloud - Connection Tool";

        public const string ConnectHost = "connect.cloudvendor.example";
        public const string SecureHost  = "secure.cloudvendor.example";

        /// <summary>
        /// Here each Good value is below its Fair value; for download and upload below, the order
        /// is reversed.
        /// </summary>
        public const double LatencyGood = 80, LatencyFair = 150;
        public const double JitterGood  = 20, JitterFair  = 50;
        /// <summary>
        /// Loss has only a Fair limit and no Good one.
        /// </summary>
        public const double LossFair    = 1;
        public const double DownGood    = 10, DownFair = 3;
        public const double UpGood      = 3,  UpFair   = 1;
        public const int    WifiSignalWarn = 60;

        public const int SampleTimeoutMs = 2000;
        public const string SpeedHost    = "speed.cloudflare.com";
        /// <summary>
        /// The bytes query parameter asks for a 25,000,000 byte body.
        /// </summary>
        public const string DownloadUrl  = "https://speed.cloudflare.com/__down?bytes=25000000";
        public const string UploadUrl    = "https://speed.cloudflare.com/__up";
        public const string TraceUrl     = "https://speed.cloudflare.com/cdn-cgi/trace";

        // Data centers: {site name, host}.
        public static readonly string[][] DataCenters = new string[][] {
            new string[] { "US-East-1a",    "ame1ua-gw.cloudvendor.example" },
            new string[] { "US-East-1b",    "ame1ub-gw.cloudvendor.example" },
            new string[] { "US-East-1c",    "ame1uc-gw.cloudvendor.example" },
            new string[] { "US-East-2a",    "ame2ua-gw.cloudvendor.example" },
            new string[] { "US-East-2b",    "ame2ub-gw.cloudvendor.example" },
            new string[] { "US-East-2c",    "ame2uc-gw.cloudvendor.example" },
            new string[] { "US-West-2a",    "amw2ua-gw.cloudvendor.example" },
            new string[] { "US-West-2b",    "amw2ub-gw.cloudvendor.example" },
            new string[] { "US-West-2c",    "amw2uc-gw.cloudvendor.example" },
            new string[] { "US-West-2c-F2", "amw2uc-gw.cloudvendor.example" },
            new string[] { "US-West-2d",    "amw2ud-gw.cloudvendor.example" },
        };

        public const string AppVersion = "1.3";
    }

    /// <summary>
    /// Fields are public and mutable; the constructor fills all four in argument order.
    /// </summary>
    class TestResult {
        public string Group, Name, Detail;
        public Status Status;
        public TestResult(string group, string name, Status s, string detail) {
            Group = group; Name = name; Status = s; Detail = detail;
        }
    }
}
