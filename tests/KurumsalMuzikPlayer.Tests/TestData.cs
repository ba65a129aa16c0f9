/*
 * Creates a fresh temporary root and a free loopback port when the test module loads, then
 * publishes them through CALSALOR_* environment variables so that every class under test reads the
 * same folder and server address. Init runs as a module initializer, so these variables are set
 * before any test or product code runs. One shared DealerServer is created lazily by Server,
 * replaced by RestartServer and dropped by StopServer. Tests call Fresh to clear saved state
 * between runs. Parallel test runs are turned off because the server, the data folder and the
 * environment are static and shared.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The compiler finds this attribute by its full name, so declaring it here lets Init below run
    /// as a module initializer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace KurumsalMuzikPlayer.Tests
{
    /// <summary>Every file under a temporary CALSALOR_DATA_DIR; the stand-in server's address and
    /// content are fixed before any product class reads them.</summary>
    static class TestData
    {
        public static string Root { get; private set; }
        public static string DataDir => Path.Combine(Root, "veri");
        public static string Content => Path.Combine(Root, "icerik");
        public static int Port { get; private set; }
        public static string Repo { get; } = FindRepo();
        static DealerServer _server;

        [ModuleInitializer]
        internal static void Init()
        {
            // Eight hex digits of a new GUID give each test run its own root folder.
            Root = Path.Combine(Path.GetTempPath(), "kmp-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(DataDir);
            // Port 0 makes the OS pick a free port. The listener is stopped at once so that
            // DealerServer can bind that port later.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("CALSALOR_DATA_DIR", DataDir);
            Environment.SetEnvironmentVariable("CALSALOR_SUNUCU", "http://127.0.0.1:" + Port);
            Environment.SetEnvironmentVariable("CALSALOR_HIZ_KBPS", "1000000");
            Environment.SetEnvironmentVariable("CALSALOR_SES_AYGITI", "null");
        }

        static string FindRepo()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "KurumsalMuzikPlayer.sln"))) d = d.Parent;
            return d.FullName;
        }

        /// <summary>The in-process stand-in on the fixed port; content made once by make-content.sh.</summary>
        public static DealerServer Server()
        {
            if (_server != null) return _server;
            // Root is new on every run, so the content script runs at most once per run, and only
            // when katalog.json is missing.
            if (!File.Exists(Path.Combine(Content, "katalog.json")))
                Run(Path.Combine(Repo, "stubs", "make-content.sh"), Content);
            _server = new DealerServer(Content, Port);
            _server.Start();
            return _server;
        }

        /// <summary>A new stand-in on the same port: the tokens it gave are forgotten.</summary>
        public static DealerServer RestartServer()
        {
            StopServer();
            return Server();
        }

        public static void StopServer()
        {
            _server?.Dispose();
            _server = null;
        }

        /// <summary>Empties the data folder (logs stay).</summary>
        public static void Fresh()
        {
            // Deletes every top-level file and every subfolder except gunluk.
            foreach (var f in Directory.GetFiles(DataDir)) File.Delete(f);
            foreach (var d in Directory.GetDirectories(DataDir))
                if (Path.GetFileName(d) != "gunluk") Directory.Delete(d, true);
        }

        public static void Run(string exe, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false }))
            {
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(exe + " exited " + p.ExitCode);
            }
        }

        /// <summary>
        /// Checks ok every 100 ms and checks it at least once. Returns false once more than ms
        /// milliseconds have passed without success.
        /// </summary>
        public static bool WaitFor(Func<bool> ok, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (!ok())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                System.Threading.Thread.Sleep(100);
            }
            return true;
        }
    }
}
