// Stand-in for the BepInEx 5 loader: plug-in attributes, Paths and the BaseUnityPlugin base class.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class BepInPlugin(string GUID, string Name, string Version) : Attribute
{
    public string GUID { get; } = GUID;
    public string Name { get; } = Name;
    /// <summary>
    /// Kept here as the raw string; BepInEx parses it into a System.Version.
    /// </summary>
    public string Version { get; } = Version;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInProcess(string ProcessName) : Attribute
{
    public string ProcessName { get; } = ProcessName;
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
{
    [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
    public string DependencyGUID { get; } = DependencyGUID;
    public DependencyFlags Flags { get; } = Flags;
}

public static class Paths
{
    /// <summary>The stand-in's own, host-side: the folder plug-in config files go to; settable by the host.</summary>
    public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
}

public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
            ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute.");
        // The log source is only created here; BepInEx's Logger.CreateLogSource also adds it to
        // the shared list of sources.
        Logger = new ManualLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
    }

    protected ManualLogSource Logger { get; }
    public ConfigFile Config { get; }
}
