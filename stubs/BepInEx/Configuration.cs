// Stand-in for BepInEx 5's configuration system (the mod loader cannot be had here): a ConfigFile reads and
// writes a real .cfg file in BepInEx's layout, keeps values of the file that are not bound yet, and clamps
// values to their AcceptableValueRange, also those read from the file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly BepInPlugin owner;
    private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
    // Values read from the file whose setting is not bound yet; written back as they are.
    private readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

    public string ConfigFilePath { get; }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        owner = ownerMetadata;
        if (File.Exists(ConfigFilePath))
        {
            Read();
        }
        else if (saveOnInit)
        {
            Save();
        }
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
    {
        return Bind(section, key, defaultValue, new ConfigDescription(description ?? "", null));
    }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        if (!Convert.Supports(typeof(T)))
        {
            throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
        }
        ConfigEntryBase existing;
        if (entries.TryGetValue((section, key), out existing))
        {
            return existing as ConfigEntry<T> ?? throw new InvalidOperationException("The setting " + section + "." + key + " is already bound with type " + existing.SettingType.Name + ".");
        }
        ConfigEntry<T> entry = new ConfigEntry<T>(this, defaultValue, configDescription ?? new ConfigDescription("", null));
        string text;
        if (orphans.TryGetValue((section, key), out text))
        {
            orphans.Remove((section, key));
            object value;
            if (Convert.TryParse(text, typeof(T), out value))
            {
                entry.SetQuietly((T)value);
            }
        }
        entries[(section, key)] = entry;
        Save();
        return entry;
    }

    private void Read()
    {
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals > 0)
            {
                orphans[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }
    }

    internal void Save()
    {
        StringBuilder text = new StringBuilder();
        if (owner != null)
        {
            text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).Append('\n');
            text.Append("## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
        }
        var all = entries.Select(e => (section: e.Key.Item1, key: e.Key.Item2, entry: e.Value, value: Convert.Write(e.Value.BoxedValue)))
            .Concat(orphans.Select(o => (section: o.Key.Item1, key: o.Key.Item2, entry: (ConfigEntryBase)null, value: o.Value)));
        foreach (var group in all.GroupBy(e => e.section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            text.Append('[').Append(group.Key).Append("]\n\n");
            foreach (var item in group.OrderBy(e => e.key, StringComparer.Ordinal))
            {
                ConfigEntryBase entry = item.entry;
                if (entry != null)
                {
                    if (!string.IsNullOrEmpty(entry.Description.Description))
                    {
                        text.Append("## ").Append(entry.Description.Description.Replace("\n", "\n## ")).Append('\n');
                    }
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(Convert.Write(entry.DefaultValue)).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                    {
                        text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                }
                text.Append(item.key).Append(" = ").Append(item.value).Append("\n\n");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
    }

    // Text form of setting values, always in the invariant culture; strings escape \ and line breaks.
    private static class Convert
    {
        public static bool Supports(Type type)
        {
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || type.IsPrimitive || type == typeof(decimal);
        }

        public static string Write(object value)
        {
            switch (value)
            {
                case null: return "";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        public static bool TryParse(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string))
                {
                    StringBuilder s = new StringBuilder();
                    for (int i = 0; i < text.Length; i++)
                    {
                        char c = text[i];
                        if (c == '\\' && i + 1 < text.Length)
                        {
                            char n = text[++i];
                            c = n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n;
                        }
                        s.Append(c);
                    }
                    value = s.ToString();
                }
                else if (type.IsEnum)
                {
                    value = Enum.Parse(type, text, true);
                }
                else
                {
                    value = System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

public sealed class ConfigDescription
{
    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }

    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        Description = description ?? "";
        AcceptableValues = acceptableValues;
    }
}

public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public T MinValue { get; }
    public T MaxValue { get; }

    public AcceptableValueRange(T minValue, T maxValue)
    {
        if (maxValue == null || minValue == null || maxValue.CompareTo(minValue) < 0)
        {
            throw new ArgumentException("The range's maximum must not be below its minimum.", nameof(maxValue));
        }
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public override object Clamp(object value)
    {
        if (MinValue.CompareTo(value) > 0)
        {
            return MinValue;
        }
        if (MaxValue.CompareTo(value) < 0)
        {
            return MaxValue;
        }
        return value;
    }

    public override string ToDescriptionString()
    {
        return "# Acceptable value range: From " + Format(MinValue) + " to " + Format(MaxValue);
    }

    private static string Format(T value)
    {
        return value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value.ToString();
    }
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; }

    protected ConfigEntryBase(ConfigFile file, Type settingType, object defaultValue, ConfigDescription description)
    {
        ConfigFile = file;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = description;
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile file, T defaultValue, ConfigDescription description)
        : base(file, typeof(T), defaultValue, description)
    {
        SetQuietly(defaultValue);
    }

    public T Value
    {
        get => value;
        set
        {
            T old = this.value;
            SetQuietly(value);
            if (!Equals(old, this.value))
            {
                ConfigFile.Save();
            }
        }
    }

    public override object BoxedValue => value;

    internal void SetQuietly(T newValue)
    {
        AcceptableValueBase range = Description.AcceptableValues;
        value = range != null && newValue != null ? (T)range.Clamp(newValue) : newValue;
    }
}
