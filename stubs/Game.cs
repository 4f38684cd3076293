// Stand-in for the game ANWESEND_UE.exe, which is not part of this project (built with Mono's mcs by
// stubs/up.sh; the sample releases carry it as ANWESEND_UE.exe (the start exe) and ANWESEND_UE/Binaries/Win64/ANWESEND_UE.exe).
// Started by "Spielen" it writes the arguments it got to ANWESEND_UE/Saved/Logs/client.log and ends.
// Started by ServerHost with -AnwServer -AnwPort=N "-abslog=F" it writes engine-style lines to F and
// rewrites ANWESEND_UE/Saved/Server/status.json every 2 s until it is closed or killed.
using System;
using System.IO;
using System.Linq;
using System.Threading;

static class Game
{
    static int Main(string[] args)
    {
        string bin = AppDomain.CurrentDomain.BaseDirectory;
        string game = Directory.Exists(Path.Combine(bin, "ANWESEND_UE")) ? Path.Combine(bin, "ANWESEND_UE") : Path.GetFullPath(Path.Combine(bin, "..", ".."));
        string versionFile = Path.Combine(game, "Build.version");
        string version = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "?";
        string logs = Path.Combine(game, "Saved", "Logs");
        Directory.CreateDirectory(logs);
        if (!args.Contains("-AnwServer"))
        {
            File.AppendAllText(Path.Combine(logs, "client.log"), DateTime.Now.ToString("s") + "  ANWESEND " + version + " gestartet mit: " + string.Join(" ", args) + Environment.NewLine);
            return 0;
        }

        string port = Arg(args, "-AnwPort=") ?? "7777", log = Arg(args, "-abslog=") ?? Path.Combine(logs, "server.log");
        var random = new Random();
        string code = new string(Enumerable.Range(0, 10).Select(i => "0123456789ABCDEFGHJKMNPQRSTVWXYZ"[random.Next(32)]).ToArray());
        Write(log, "LogNet: Display: GameNetDriver IpNetDriver listening on port " + port);
        Write(log, "LogTemp: Display: ANWESEND server " + version + " ready, join code " + code);
        string status = Path.Combine(game, "Saved", "Server", "status.json");
        Directory.CreateDirectory(Path.GetDirectoryName(status));
        while (true)
        {
            // Written beside the file and then renamed, so a reader never sees half a file.
            File.WriteAllText(status + ".tmp", "{\"version\":\"" + version + "\",\"code\":\"" + code +
                "\",\"players\":0,\"chapter\":0,\"started\":false,\"drain\":false,\"names\":[]}");
            if (File.Exists(status)) File.Replace(status + ".tmp", status, null); else File.Move(status + ".tmp", status);
            Thread.Sleep(2000);
        }
    }

    static string Arg(string[] args, string prefix)
    {
        return args.Where(a => a.StartsWith(prefix)).Select(a => a.Substring(prefix.Length)).FirstOrDefault();
    }

    static void Write(string log, string text)
    {
        File.AppendAllText(log, "[" + DateTime.Now.ToString("yyyy.MM.dd-HH.mm.ss:fff") + "][  0]" + text + Environment.NewLine);
    }
}
