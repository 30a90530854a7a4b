// Stand-in for the BepInEx 5 loader: ManualLogSource, writing "[Level:Source] message" lines to Console.Out.
using System;

namespace BepInEx.Logging;

public class ManualLogSource(string sourceName)
{
    /// <summary>The stand-in's own, host-side: raised with every full line written, so a host can read the log.</summary>
    public static event Action<string> LineWritten;

    public string SourceName { get; } = sourceName;

    public void LogError(object data) => Write("Error", data);
    public void LogWarning(object data) => Write("Warning", data);
    public void LogInfo(object data) => Write("Info", data);
    public void LogDebug(object data) => Write("Debug", data);

    private void Write(string level, object data)
    {
        string line = $"[{level}:{SourceName}] {data}";
        Console.Out.WriteLine(line);
        LineWritten?.Invoke(line);
    }
}
