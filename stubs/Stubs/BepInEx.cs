// Stand-in for BepInEx: the plug-in attributes, BaseUnityPlugin with its logger, and a real .cfg config file.
using System.Globalization;
using System.Reflection;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// The version argument is dropped here, whereas BepInEx keeps it on the attribute.
        /// </summary>
        public BepInPlugin(string guid, string name, string version) => (this.GUID, this.Name) = (guid, name);

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        /// <summary>
        /// Both arguments are ignored, so no dependency is checked; BepInEx skips a plug-in whose
        /// hard dependency is missing.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = this.GetType().GetCustomAttribute<BepInPlugin>();
            this.Logger = new Logging.ManualLogSource(info.Name);
            this.Config = new Configuration.ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", info.GUID + ".cfg"));
        }

        protected Logging.ManualLogSource Logger { get; }
        public Configuration.ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string sourceName)
    {
        public void LogDebug(object data) => Console.WriteLine($"[Debug:{sourceName}] {data}");
        public void LogInfo(object data) => Console.WriteLine($"[Info:{sourceName}] {data}");
        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error:{sourceName}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public T Value { get; internal set; }

        internal override string Text
        {
            get => Convert.ToString(this.Value, CultureInfo.InvariantCulture);
            set => this.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value) : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public class ConfigFile(string path)
    {
        private readonly List<ConfigEntryBase> entries = new();

        public string ConfigFilePath => path;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            ConfigEntry<T> entry = new() { Section = section, Key = key, Description = description, Value = defaultValue };
            this.entries.Add(entry);
            // Binding the same section and key twice adds a second entry here; BepInEx returns the
            // entry already bound.
            if (this.Read().TryGetValue($"{section}.{key}", out string text)) entry.Text = text;
            else this.Save();
            return entry;
        }

        public void Reload()
        {
            Dictionary<string, string> values = this.Read();
            foreach (ConfigEntryBase entry in this.entries)
                if (values.TryGetValue($"{entry.Section}.{entry.Key}", out string text)) entry.Text = text;
        }

        private Dictionary<string, string> Read()
        {
            Dictionary<string, string> values = new();
            string section = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : [])
                if (line.StartsWith('[')) section = line.Trim().Trim('[', ']');
                else if (!line.StartsWith('#') && line.Split('=', 2) is [string key, string value]) values[$"{section}.{key.Trim()}"] = value.Trim();
            return values;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, this.entries.GroupBy(entry => entry.Section).SelectMany(section => section
                .SelectMany(entry => new[] { "", "## " + entry.Description, $"{entry.Key} = {entry.Text}" }).Prepend($"[{section.Key}]").Append("")));
        }
    }
}
