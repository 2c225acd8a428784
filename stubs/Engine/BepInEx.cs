// Stand-in of BepInEx 5, the plug-in loader, which is not served here: the plug-in attribute,
// BaseUnityPlugin with its Logger and Config, the config file and the BepInEx folder.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class BepInPlugin : System.Attribute
    {
        public string GUID, Name;
        public System.Version Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = new System.Version(version); }
    }

    public static class Paths
    {
        // The BepInEx folder, named by the host.
        public static string BepInExRootPath { get; set; }
        public static string ConfigPath { get { return Path.Combine(BepInExRootPath, "config"); } }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Reads the plug-in's attribute: the log carries its name, and the config file is
        /// config/GUID.cfg in the BepInEx folder.
        /// </summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin a = (BepInPlugin)System.Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(a.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, a.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string src;
        public ManualLogSource(string name) { src = name; }

        // Each line goes to standard output with its level and source, as BepInEx's console shows it.
        void Log(string level, object msg) { System.Console.WriteLine("[" + level.PadRight(7) + ":" + src + "] " + msg); }
        public void LogInfo(object msg) { Log("Info", msg); }
        public void LogWarning(object msg) { Log("Warning", msg); }
        public void LogError(object msg) { Log("Error", msg); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// Settings kept in a text file: "[Section]" heads, "## description" and "# Default value:"
    /// comments, then "Key = Value". Values in the file are read when it is opened; every Bind
    /// writes the file back with all settings bound so far.
    /// </summary>
    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, string> inFile = new Dictionary<string, string>();
        // Each bound setting's section, and its text for the file with the value it holds now.
        readonly List<KeyValuePair<string, System.Func<string>>> bound = new List<KeyValuePair<string, System.Func<string>>>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            string sec = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string l = raw.Trim();
                int eq = l.IndexOf('=');
                if (l.StartsWith("[") && l.EndsWith("]")) sec = l.Substring(1, l.Length - 2);
                else if (!l.StartsWith("#") && eq > 0) inFile[sec + "\n" + l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
            }
        }

        static string Text(object v) { return System.Convert.ToString(v, CultureInfo.InvariantCulture); }

        /// <summary>
        /// The file's value for section and key when it reads as a T, else the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> e = new ConfigEntry<T> { Value = defaultValue };
            string s;
            if (inFile.TryGetValue(section + "\n" + key, out s))
            {
                try
                {
                    e.Value = typeof(T).IsEnum ? (T)System.Enum.Parse(typeof(T), s, true)
                        : (T)System.Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (System.Exception) { }
            }
            string head = "## " + description + "\n# Default value: " + Text(defaultValue) + "\n" + key + " = ";
            bound.Add(new KeyValuePair<string, System.Func<string>>(section, () => head + Text(e.Value) + "\n"));
            Save();
            return e;
        }

        void Save()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            List<string> sections = new List<string>();
            foreach (var b in bound) if (!sections.Contains(b.Key)) sections.Add(b.Key);
            foreach (string sec in sections)
            {
                sb.Append("[" + sec + "]\n\n");
                foreach (var b in bound) if (b.Key == sec) sb.Append(b.Value() + "\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, sb.ToString());
        }
    }
}
