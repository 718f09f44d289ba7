// Stand-in for MelonLoader (the loader): the mod base class, its console logger, the MelonInfo attribute,
// and preferences read from UserData/MelonPreferences.cfg.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public readonly Type SystemType;
    public readonly string Name;
    /// <summary>
    /// This stub drops the version and author, while MelonLoader's attribute keeps both.
    /// </summary>
    public MelonInfoAttribute(Type type, string name, string version, string author) { SystemType = type; Name = name; }
}

public abstract class MelonMod
{
    public readonly MelonLogger LoggerInstance;
    protected MelonMod() { LoggerInstance = new MelonLogger(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name); }
    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnGUI() { }
}

public sealed class MelonLogger
{
    private readonly string _name;
    internal MelonLogger(string name) { _name = name; }
    public void Msg(string s) { Console.WriteLine($"[{_name}] {s}"); }
    public void Warning(string s) { Console.WriteLine($"[{_name}] [Warning] {s}"); }
    public void Error(string s) { Console.WriteLine($"[{_name}] [Error] {s}"); }
}

public static class MelonPreferences
{
    private static readonly Dictionary<string, MelonPreferences_Category> Categories = new Dictionary<string, MelonPreferences_Category>();
    public static MelonPreferences_Category GetCategory(string id) => Categories.GetValueOrDefault(id);
    public static MelonPreferences_Category CreateCategory(string id, string name) => Categories[id] = new MelonPreferences_Category(id);
}

public sealed class MelonPreferences_Category
{
    private readonly string _id;
    internal MelonPreferences_Category(string id) { _id = id; }

    // The value under this category in UserData/MelonPreferences.cfg, else the default.
    public MelonPreferences_Entry<T> CreateEntry<T>(string id, T value, string name, string description)
    {
        // This stub keeps neither the name nor the description, whereas MelonLoader's entry stores
        // them.
        string path = Path.Combine("UserData", "MelonPreferences.cfg"), section = null;
        foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line.StartsWith("[")) { section = line.Trim('[', ']'); }
            else if (section == _id && eq > 0 && line[..eq].Trim() == id) { value = (T)Convert.ChangeType(line[(eq + 1)..].Trim(), typeof(T), CultureInfo.InvariantCulture); }
        }
        return new MelonPreferences_Entry<T> { Value = value };
    }
}

public sealed class MelonPreferences_Entry<T> { public T Value; }
