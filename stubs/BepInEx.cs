// Stand-in for the BepInEx loader: the plug-in attribute, BaseUnityPlugin with its config file and
// log, and ThreadingHelper's main-thread queue; only the members that the plug-in and its host call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public readonly string GUID, Name, Version;

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"));
        }
    }

    // Queues what other threads hand in (the config watcher's events) until the host's frame runs it.
    public sealed class ThreadingHelper : ISynchronizeInvoke
    {
        private static readonly ThreadingHelper s_instance = new ThreadingHelper();
        private readonly ConcurrentQueue<Action> m_queue = new ConcurrentQueue<Action>();

        public static ISynchronizeInvoke SynchronizingObject => s_instance;

        public static void RunQueue()
        {
            while (s_instance.m_queue.TryDequeue(out Action action))
            {
                action();
            }
        }

        public bool InvokeRequired => true;

        public IAsyncResult BeginInvoke(Delegate method, object[] args)
        {
            m_queue.Enqueue(() => method.DynamicInvoke(args));
            return null;
        }

        public object EndInvoke(IAsyncResult result)
        {
            return null;
        }

        /// <summary>
        /// Invoke here only queues the call and returns null without waiting, unlike the
        /// ISynchronizeInvoke contract, where Invoke runs the delegate on the owning thread and
        /// returns its result.
        /// </summary>
        public object Invoke(Delegate method, object[] args)
        {
            return BeginInvoke(method, args);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> m_entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> m_saved;

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            m_saved = File.Exists(configPath) ? Read() : new Dictionary<(string, string), string>();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Binding the same section and key twice adds a second entry here, whereas BepInEx
            // returns the entry already bound.
            var entry = new ConfigEntry<T> { Section = section, Key = key, Description = description, Value = defaultValue };
            m_entries.Add(entry);
            if (m_saved.TryGetValue((section, key), out string text))
            {
                entry.Text = text;
            }
            return entry;
        }

        public void Reload()
        {
            Dictionary<(string, string), string> values = Read();
            foreach (ConfigEntryBase entry in m_entries)
            {
                if (values.TryGetValue((entry.Section, entry.Key), out string text))
                {
                    entry.Text = text;
                }
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in m_entries.GroupBy(entry => entry.Section))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine("## " + entry.Description).AppendLine(entry.Key + " = " + entry.Text).AppendLine();
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        private Dictionary<(string, string), string> Read()
        {
            var values = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    values[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
            return values;
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;

        internal abstract string Text { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// A plain property here: setting Value raises no change event and never saves the file,
        /// unlike BepInEx's ConfigEntry, which raises SettingChanged and can save on set.
        /// </summary>
        public T Value { get; set; }

        internal override string Text
        {
            get { return Convert.ToString(Value, CultureInfo.InvariantCulture); }
            set { Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string m_sourceName;

        public ManualLogSource(string sourceName)
        {
            m_sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            Write("Info", data);
        }

        public void LogWarning(object data)
        {
            Write("Warning", data);
        }

        public void LogError(object data)
        {
            Write("Error", data);
        }

        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + m_sourceName + "] " + data);
        }
    }
}
