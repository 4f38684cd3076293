using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Anwesend.Launcher
{
    public static class Settings
    {
        public static string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ANWESEND", "Spiel");
        public static string Channel = Config.DefaultChannel;
        public static string LastJoin = "";

        private static string FilePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ANWESEND", "launcher.json"); } }

        public static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                // Content that is not a JSON object leaves d null; the resulting exception is
                // swallowed, and values read before any failure stay applied.
                var d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(FilePath)) as Dictionary<string, object>;
                if (d.ContainsKey("installDir")) InstallDir = (string)d["installDir"];
                // An unknown channel value is ignored and the previous channel stays.
                if (d.ContainsKey("channel") && new[] { "dev", "beta", "stable" }.Contains((string)d["channel"])) Channel = (string)d["channel"];
                // A JSON null is stored as the empty string.
                if (d.ContainsKey("lastJoin")) LastJoin = (string)d["lastJoin"] ?? "";
            }
            catch { }
        }

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "installDir", InstallDir }, { "channel", Channel }, { "lastJoin", LastJoin }
            }));
        }
    }
}
