// Stand-in for the BepInEx 5 loader: the config system (ConfigFile, entries, descriptions, value ranges, text converters).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly BepInPlugin _owner;
    private readonly List<ConfigEntryBase> _entries = [];
    /// <summary>Values read from the file that no Bind has claimed yet, kept in file order and written back.</summary>
    private readonly List<(string Section, string Key, string Value)> _orphans = [];

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Read();
        else if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }
    public event EventHandler<SettingChangedEventArgs> SettingChanged;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
        var existing = Find(section, key);
        if (existing != null)
            return existing as ConfigEntry<T> ?? throw new InvalidOperationException($"[{section}] {key} is already bound with type {existing.SettingType}.");

        var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
        int i = _orphans.FindIndex(o => o.Section == section && o.Key == key);
        if (i >= 0) { entry.Load(_orphans[i].Value); _orphans.RemoveAt(i); }
        _entries.Add(entry);
        Save();
        return entry;
    }

    /// <summary>The bound entry under that section and key, as a config menu finds it; KeyNotFoundException when none.</summary>
    public ConfigEntryBase this[string section, string key] => Find(section, key) ?? throw new KeyNotFoundException($"[{section}] {key}");

    private ConfigEntryBase Find(string section, string key) => _entries.Find(e => e.Definition.Section == section && e.Definition.Key == key);

    public void Save()
    {
        var sb = new StringBuilder();
        if (_owner != null)
            sb.AppendLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}").AppendLine($"## Plugin GUID: {_owner.GUID}").AppendLine();
        foreach (var section in _entries.Select(e => e.Definition.Section).Concat(_orphans.Select(o => o.Section)).Distinct())
        {
            sb.AppendLine($"[{section}]").AppendLine();
            foreach (var entry in _entries.Where(e => e.Definition.Section == section)) entry.WriteTo(sb);
            foreach (var orphan in _orphans.Where(o => o.Section == section)) sb.AppendLine($"{orphan.Key} = {orphan.Value}").AppendLine();
        }
        string dir = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
    }

    private void Read()
    {
        string section = "";
        foreach (string raw in File.ReadAllLines(ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string key = line.Substring(0, eq).Trim();
            _orphans.RemoveAll(o => o.Section == section && o.Key == key);
            _orphans.Add((section, key, line.Substring(eq + 1).Trim()));
        }
    }

    internal void OnSettingChanged(ConfigEntryBase entry)
    {
        // Every change saves the file in this stub; BepInEx saves here only while
        // ConfigFile.SaveOnConfigSet is true, which is its default.
        try { SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry)); }
        finally { Save(); }
    }
}

public sealed class ConfigDefinition(string section, string key)
{
    public string Section { get; } = section;
    public string Key { get; } = key;
    public override string ToString() => $"{Section}.{Key}";
}

public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
{
    public static ConfigDescription Empty { get; } = new("");
    public string Description { get; } = description ?? "";
    public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
}

public abstract class ConfigEntryBase
{
    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        DefaultValue = defaultValue;
        Description = configDescription ?? ConfigDescription.Empty;
        if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            throw new ArgumentException($"AcceptableValues of {definition} is for {Description.AcceptableValues.ValueType}, not {settingType}.");
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ToText(BoxedValue, SettingType);

    /// <summary>Text that cannot be converted leaves the value unchanged.</summary>
    public void SetSerializedValue(string value)
    {
        object parsed;
        // This stub drops unparsable text silently. BepInEx logs a warning that the value could
        // not be parsed before ignoring it.
        try { parsed = TomlTypeConverter.FromText(value, SettingType); } catch (Exception) { return; }
        BoxedValue = parsed;
    }

    protected T ClampValue<T>(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

    internal void WriteTo(StringBuilder sb)
    {
        if (Description.Description.Length > 0)
            foreach (string line in Description.Description.Split('\n')) sb.AppendLine("## " + line.TrimEnd('\r'));
        sb.AppendLine("# Setting type: " + SettingType.Name);
        sb.AppendLine("# Default value: " + TomlTypeConverter.ToText(DefaultValue, SettingType));
        if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
        sb.AppendLine($"{Definition.Key} = {GetSerializedValue()}").AppendLine();
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        : base(configFile, definition, typeof(T), defaultValue, configDescription) => _value = ClampValue(defaultValue);

    public event EventHandler SettingChanged;

    public T Value
    {
        get => _value;
        set
        {
            value = ClampValue(value);
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            try { SettingChanged?.Invoke(this, EventArgs.Empty); }
            finally { ConfigFile.OnSettingChanged(this); }
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }

    /// <summary>Takes the file's text at Bind time, without events; text that cannot be converted keeps the default.</summary>
    internal void Load(string text)
    {
        try { _value = ClampValue((T)TomlTypeConverter.FromText(text, typeof(T))); } catch (Exception) { }
    }
}

public class SettingChangedEventArgs(ConfigEntryBase changedSetting) : EventArgs
{
    public ConfigEntryBase ChangedSetting { get; } = changedSetting;
}

public abstract class AcceptableValueBase(Type valueType)
{
    public Type ValueType { get; } = valueType;
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
    {
        if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not be greater than maxValue.");
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        var v = (T)value;
        return MinValue.CompareTo(v) > 0 ? MinValue : MaxValue.CompareTo(v) < 0 ? MaxValue : v;
    }

    public override string ToDescriptionString() => string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
}

/// <summary>Text forms of the supported setting types: bool, int, float, string, enums by member name, KeyboardShortcut.</summary>
internal static class TomlTypeConverter
{
    /// <summary>
    /// The stub converts only these types and enums. The BepInEx converter also handles the other
    /// numeric types such as double, long and byte.
    /// </summary>
    private static readonly Dictionary<Type, (Func<object, string> To, Func<string, object> From)> Converters = new()
    {
        [typeof(bool)] = (o => (bool)o ? "true" : "false", s => bool.Parse(s)),
        [typeof(int)] = (o => ((int)o).ToString(CultureInfo.InvariantCulture), s => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture)),
        [typeof(float)] = (o => ((float)o).ToString(CultureInfo.InvariantCulture), s => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)),
        [typeof(string)] = (o => (string)o ?? "", s => s),
        [typeof(KeyboardShortcut)] = (o => ((KeyboardShortcut)o).ToString(), s => KeyboardShortcut.Deserialize(s)),
    };

    public static bool CanConvert(Type type) => type.IsEnum || Converters.ContainsKey(type);

    public static string ToText(object value, Type type) => type.IsEnum ? value.ToString() : Converters[type].To(value);

    public static object FromText(string text, Type type)
    {
        if (!type.IsEnum) return Converters[type].From(text);
        // Only a single member name is accepted here, so numeric text or a comma-separated flags
        // list throws. BepInEx reads enums with Enum.Parse ignoring case, which accepts both.
        string name = Enum.GetNames(type).FirstOrDefault(n => n.Equals(text?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new FormatException($"'{text}' is not a member of {type.Name}.");
        return Enum.Parse(type, name);
    }
}
