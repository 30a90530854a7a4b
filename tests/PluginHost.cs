// What every test shares: a fresh stand-in world, a temporary config folder, the plug-in loaded as
// the loader loads it, and the plug-in's log lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using REPOOptimizer;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Optimizer.Tests;

public abstract class PluginHost : IDisposable
{
    protected readonly string ConfigFolder = Directory.CreateTempSubdirectory("optimizer-tests").FullName;
    protected readonly List<string> LogLines = new();
    protected readonly UniversalRenderPipelineAsset Pipeline = new() { renderScale = 1f, msaaSampleCount = 4 };
    protected GameObject Manager;
    protected Plugin Plugin;

    protected PluginHost()
    {
        EngineHost.Reset();
        SemiFunc.CurrentRun = SemiFunc.RunKind.Level;
        SemiFunc.Multiplayer = false;
        Paths.ConfigPath = ConfigFolder;
        GraphicsSettings.defaultRenderPipeline = Pipeline;
        ManualLogSource.LineWritten += LogLines.Add;
    }

    protected string ConfigFilePath => Path.Combine(ConfigFolder, Plugin.PluginGuid + ".cfg");

    /// <summary>As the loader does: a kept object with the plug-in added; optional config text written first.</summary>
    protected void Load(string configText = null)
    {
        if (configText != null) File.WriteAllText(ConfigFilePath, configText);
        Manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(Manager);
        Plugin = Manager.AddComponent<Plugin>();
    }

    /// <summary>Loads and runs the frame on which the mode turns on.</summary>
    protected void LoadAndStart(string configText = null)
    {
        Load(configText);
        EngineHost.Frame();
    }

    /// <summary>As a config menu changes an entry.</summary>
    protected void Set(string section, string key, string value) => Plugin.Config[section, key].SetSerializedValue(value);

    protected int CountLines(string fragment) => LogLines.Count(l => l.Contains(fragment));

    protected static T Add<T>(string name, float x = 0f, GameObject parent = null) where T : Component
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.parent = parent.transform;
        go.transform.position = new Vector3(x, 0f, 0f);
        return go.AddComponent<T>();
    }

    public void Dispose()
    {
        if (Manager != null) Object.Destroy(Manager);
        ManualLogSource.LineWritten -= LogLines.Add;
        EngineHost.Reset();
        Directory.Delete(ConfigFolder, true);
    }
}
