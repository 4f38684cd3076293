/*
 * Sets up a shared test environment for the launcher: it compiles the stubs with gcc and mcs,
 * publishes releases through updates.py into a temporary updates folder, and serves that folder
 * with a python server on a free loopback port. It exports settings as process environment
 * variables, so every child process started later inherits them. Tests use Cli, Run and Installed
 * to start the launcher under mono. Dispose stops the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Anwesend.Launcher.Tests
{
    /// <summary>
    /// Test classes marked with this collection name share one Stand instance, so the expensive
    /// setup runs once for all of them.
    /// </summary>
    [CollectionDefinition("stand")]
    public class StandCollection : ICollectionFixture<Stand> { }

    // Builds the stand-ins of stubs/, publishes game 1.0.0 (channel dev, naming a server), 1.1.0
    // (channel next) and launcher 0.2.4 (channel beta), and serves them on 127.0.0.1.
    public sealed class Stand : IDisposable
    {
        /// <summary>
        /// Static, so it is resolved before any constructor runs, by walking up from the test
        /// output folder.
        /// </summary>
        public static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
        public readonly string Launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AnwesendLauncher.exe");
        /// <summary>
        /// The random 8-hex suffix keeps runs apart, and every NewDir folder is created under it.
        /// </summary>
        public readonly string Tmp = Path.Combine(Path.GetTempPath(), "anwesend-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public readonly string Root, Preload, Release1, Release2;
        private readonly Process server;

        public Stand()
        {
            Root = NewDir("updates");
            string bin = NewDir("bin"), game = Path.Combine(bin, "ANWESEND_UE.exe");
            Preload = Path.Combine(bin, "libattachconsole.so");
            Tool("gcc", "-shared", "-fPIC", "-o", Preload, Path.Combine(Repo, "stubs", "attachconsole.c"));
            Tool("mcs", "-nologo", "-out:" + game, Path.Combine(Repo, "stubs", "Game.cs"));
            // Config reads these once, so they are set before any test touches it.
            foreach (var kv in Publish("keys").Split('\n').Select(l => l.Trim().Split('=')).Where(kv => kv.Length == 2))
                Environment.SetEnvironmentVariable(kv[0], kv[1]);
            // For each line of the keys output, only lines with exactly one '=' are exported, so a
            // line like "A=b=c" is skipped.
            int port = FreePort();
            string baseUrl = "http://127.0.0.1:" + port;
            // Setting this on the test process makes later publish and mono processes see the same
            // base URL.
            Environment.SetEnvironmentVariable("ANWESEND_BASE_URL", baseUrl);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewDir("xdg"));
            Publish("sample", "1", Release1 = Path.Combine(Tmp, "release-1"), game);
            Publish("sample", "2", Release2 = Path.Combine(Tmp, "release-2"), game);
            // Only the dev release gets the extra server argument.
            Publish("game", Root, baseUrl, "dev", "1.0.0", Release1, "127.0.0.1:7777");
            Publish("game", Root, baseUrl, "next", "1.1.0", Release2);
            Publish("launcher", Root, baseUrl, "beta", "0.2.4", Launcher);
            // Output is not redirected, so the server's messages go to the test console.
            server = Process.Start(new ProcessStartInfo("python3", Args(Path.Combine(Repo, "stubs", "updates.py"), "serve", Root, port.ToString())) { UseShellExecute = false });
            // Polls up to 50 times, 100 ms apart, for about 5 seconds in total. If the port never
            // opens, the constructor still returns.
            for (int i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; } catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose() { server.Kill(); }

        public string NewDir(string name)
        {
            // The 6-hex suffix lets the same name be requested repeatedly without clashing.
            var d = Path.Combine(Tmp, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Runs the built launcher under Mono with the AttachConsole stand-in, as the README does.</summary>
        public (int Code, string Output) Run(string exe, string xdg, params string[] args)
        {
            var psi = new ProcessStartInfo("mono", Args(new[] { exe }.Concat(args).ToArray()))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["LD_PRELOAD"] = Preload;
            // With null, the child keeps the XDG_DATA_HOME set in the constructor.
            if (xdg != null) psi.EnvironmentVariables["XDG_DATA_HOME"] = xdg;
            using (var p = Process.Start(psi))
            {
                // Stdout is read to the end before stderr, so the result is all of stdout followed
                // by all of stderr, not interleaved.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        public (int Code, string Output) Cli(params string[] args) { return Run(Launcher, null, new[] { "--cli" }.Concat(args).ToArray()); }

        /// <summary>A new folder with the channel's release installed by the launcher.</summary>
        public string Installed(string channel = "dev")
        {
            var dir = NewDir("game");
            var r = Cli("install", "--dir", dir, "--channel", channel);
            // On failure, the assertion message carries the launcher's own output.
            Assert.True(r.Code == 0, r.Output);
            return dir;
        }

        public string Publish(params string[] args) { return Tool("python3", new[] { Path.Combine(Repo, "stubs", "updates.py") }.Concat(args).ToArray()); }

        public static string Tool(string file, params string[] args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, Args(args)) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Stderr is not captured, so the exception text holds stdout only.
                if (p.ExitCode != 0) throw new InvalidOperationException(file + " failed: " + output);
                return output;
            }
        }

        /// <summary>
        /// Wraps each argument in double quotes, e.g. ("a b", "c") gives "a b" "c", so paths
        /// containing spaces stay whole.
        /// </summary>
        public static string Args(params string[] args) { return string.Join(" ", args.Select(a => "\"" + a + "\"")); }

        public static void WaitFor(Func<bool> done, int seconds, string what)
        {
            // done is checked before the deadline, so a condition already true returns at once.
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > end) throw new TimeoutException(what);
                Thread.Sleep(200);
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick a free port. The listener is then stopped so the server can
            // bind it.
            var l = new TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static string FindRepo(string dir)
        {
            while (!File.Exists(Path.Combine(dir, "stubs", "updates.py"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }
}
