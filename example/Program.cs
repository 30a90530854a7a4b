/*
 * The host example: does the loader's part (a kept GameObject with the plug-in added to it, as
 * BepInEx's chainloader does) and the game's part (a level scene, the frame loop, key presses,
 * game state), then reads commands from standard input, one a line:
 *   run <seconds> | press <Key> [<Modifier>...] | load <scene name> | set <Section> <Key> <Value>
 *   game <holding|extraction|loading|multiplayer|level|shop|arena> <on|off> | spawn enemy <metres>
 *   input system | state | quit
 * Usage: dotnet run --project example [-- <config folder>]   (default: BepInEx/config)
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using REPOOptimizer;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;
using UrpBloom = UnityEngine.Rendering.Universal.Bloom;

// Points the config folder at the first argument, or at BepInEx/config under the working
// directory, and then acts as both loader and game around the Plugin. The manager GameObject
// holding the Plugin survives scene loads, so one plug-in instance sees the menu, the first level
// and every later load command. Each input line is split into words and switched on the first. It
// then drives frames through EngineHost, flips game state through SemiFunc and the game
// singletons, or edits the plug-in's ConfigFile entries. A failed command is reported and the loop
// goes on. End of input and quit both destroy the manager and print a final state.
Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"));

// The game starts at its menu, with its pipeline asset.
SemiFunc.CurrentRun = SemiFunc.RunKind.Menu;
// Kept in a local so PrintState reports renderScale and msaa from the same asset the graphics
// settings point at.
var pipeline = new UniversalRenderPipelineAsset { renderScale = 1f, msaaSampleCount = 4 };
GraphicsSettings.defaultRenderPipeline = pipeline;

// The loader's part.
var manager = new GameObject("BepInEx_Manager");
// Without this the manager and the Plugin would go with the menu scene on the first LoadLevel;
// only Quit destroys them.
Object.DontDestroyOnLoad(manager);
var plugin = manager.AddComponent<Plugin>();
// Lets the plug-in run half a second of frames at the menu before any level objects exist.
EngineHost.Run(0.5);

LoadLevel("Level - Manor");
EngineHost.Run(1);

string line;
while ((line = Console.ReadLine()) != null)
{
    // RemoveEmptyEntries makes extra spaces harmless, so "run   2" gives ["run", "2"]; a blank
    // line yields no words and is skipped.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        switch (words[0].ToLowerInvariant())
        {
            case "run":
                // Invariant culture means "1.5" always means one and a half seconds; a missing
                // argument throws IndexOutOfRangeException, caught below.
                EngineHost.Run(double.Parse(words[1], CultureInfo.InvariantCulture));
                break;
            case "press":
                // Names are matched ignoring case, so "press f5 leftcontrol" gives [F5,
                // LeftControl]; an unknown name throws ArgumentException.
                Press(words.Skip(1).Select(w => Enum.Parse<KeyCode>(w, true)).ToArray());
                break;
            case "load":
                // Words are rejoined so scene names with spaces survive: "load Level - Manor"
                // loads "Level - Manor".
                LoadLevel(string.Join(" ", words.Skip(1)));
                break;
            case "set":
                // The indexer throws KeyNotFoundException for a section and key no Bind has
                // created. SetSerializedValue keeps the old value on unparsable text, so the
                // printed line shows the value actually held.
                var entry = plugin.Config[words[1], words[2]];
                entry.SetSerializedValue(string.Join(" ", words.Skip(3)));
                Console.WriteLine($"{words[1]}.{words[2]} = {entry.GetSerializedValue()}");
                break;
            case "game":
                // Any word other than "on", in any case, switches the flag off.
                SetGameFlag(words[1].ToLowerInvariant(), words[2].Equals("on", StringComparison.OrdinalIgnoreCase));
                break;
            // The guard sends "spawn" without "enemy" and a distance to the default branch as an
            // unknown command.
            case "spawn" when words.Length > 2 && words[1] == "enemy":
                var enemy = new GameObject("Enemy");
                enemy.AddComponent<Enemy>();
                // The distance is an x offset from the player, so "spawn enemy 30" with the player
                // at the origin places it at (30, 0, 0).
                enemy.transform.position = PlayerPosition() + new Vector3(float.Parse(words[2], CultureInfo.InvariantCulture), 0, 0);
                Console.WriteLine($"Enemy spawned at {enemy.transform.position}.");
                break;
            case "input" when words.Length > 1 && words[1] == "system":
                // One way only: no command turns legacy input back on.
                EngineHost.LegacyInputEnabled = false;
                Console.WriteLine("Legacy Input is off; keys now reach the game through the Input System only.");
                break;
            case "state":
                PrintState();
                break;
            case "quit":
                Quit();
                // Returning here skips the Quit after the loop, so the manager is destroyed once.
                return;
            default:
                Console.WriteLine("Unknown command: " + line);
                break;
        }
    }
    catch (Exception ex) when (ex is IndexOutOfRangeException or FormatException or ArgumentException or System.Collections.Generic.KeyNotFoundException)
    {
        // Only these four exception types are reported; any other one leaves the loop and ends the
        // program without Quit.
        Console.WriteLine($"Cannot run '{line}': {ex.Message}");
    }
}
// Reached when standard input ends.
Quit();

// The game's exit destroys the loader's object, and with it the plug-in.
void Quit()
{
    // Destroying the loader's object takes the Plugin component with it.
    Object.Destroy(manager);
    PrintState();
}

// Holds the modifiers and the key for one frame, then lets go; one more frame runs the plug-in's deferred toggle.
void Press(KeyCode[] keys)
{
    // keys[0] is read at once, so a bare "press" throws IndexOutOfRangeException. Modifiers go
    // down before the main key: [F5, LeftControl] presses LeftControl, then F5.
    foreach (var key in keys.Skip(1).Append(keys[0])) EngineHost.Press(key);
    EngineHost.Frame();
    // Released in the typed order after one frame held down.
    foreach (var key in keys) EngineHost.Release(key);
    EngineHost.Frame();
}

void LoadLevel(string name)
{
    // Set before the load, so the run already counts as a level while the scene is built.
    SemiFunc.CurrentRun = SemiFunc.RunKind.Level;
    // BuildLevel is handed over as the callback that fills the new scene.
    EngineHost.LoadScene(name, BuildLevel);
}

// The level: a player with a flashlight, lights, particle systems, two cameras, animators near and
// far, an enemy, a networked door, the round director, a hidden loading screen and two volumes.
void BuildLevel()
{
    var player = new GameObject("Player");
    player.AddComponent<PlayerAvatar>();
    player.AddComponent<PhysGrabber>();
    Add<Light>("Flashlight", new Vector3(0, 1.5f, 0.3f), player);
    Add<Light>("Ceiling Lamp", new Vector3(0, 3, 5));
    Add<Light>("Hall Light", new Vector3(20, 3, 0));

    var dust = Add<ParticleSystem>("Dust", new Vector3(5, 1, 5));
    // Dust gets only collision, while Sparks also gets a 200-particle limit and a trigger, so the
    // two systems start from different settings.
    var dustCollision = dust.collision;
    dustCollision.enabled = true;
    var sparks = Add<ParticleSystem>("Sparks", new Vector3(12, 1, 0));
    var sparksMain = sparks.main;
    sparksMain.maxParticles = 200;
    var sparksCollision = sparks.collision;
    sparksCollision.enabled = true;
    var sparksTrigger = sparks.trigger;
    sparksTrigger.enabled = true;

    var mainCamera = Add<Camera>("Main Camera", new Vector3(0, 1.7f, 0), player);
    // The MainCamera tag is what Unity uses to pick Camera.main.
    mainCamera.gameObject.tag = "MainCamera";
    Add<Camera>("Map Camera", new Vector3(0, 50, 0));

    // Animators sit at 10, 60, 70 and 80 metres along x from the player at the origin, giving near
    // and far cases.
    Add<Animator>("Clock", new Vector3(10, 0, 0));
    Add<Animator>("Ceiling Fan", new Vector3(80, 0, 0));
    var duck = Add<Animator>("Duck", new Vector3(60, 0, 0));
    duck.gameObject.AddComponent<Enemy>();
    var door = new GameObject("Door");
    door.AddComponent<Photon.Pun.PhotonView>();
    // The hinge is parented under the PhotonView object rather than carrying the view itself.
    Add<Animator>("Door Hinge", new Vector3(70, 0, 0), door);

    new GameObject("Round Director").AddComponent<RoundDirector>();
    var loading = new GameObject("Loading UI");
    loading.AddComponent<LoadingUI>();
    // Starts inactive; "game loading on" activates it through LoadingUI.instance.
    loading.SetActive(false);

    var volume = new GameObject("Global Volume").AddComponent<Volume>();
    volume.profile = new VolumeProfile();
    volume.profile.components.AddRange(new VolumeComponent[] { new UrpBloom(), new Vignette(), new FilmGrain(), new ColorAdjustments() });
    var ppVolume = new GameObject("Post Volume").AddComponent<PostProcessVolume>();
    ppVolume.profile = new PostProcessProfile();
    ppVolume.profile.settings.AddRange(new PostProcessEffectSettings[] { new Grain(), new AmbientOcclusion(), new ColorGrading() });
}

// Creates a fresh GameObject per call and returns its new component for further setup.
T Add<T>(string name, Vector3 position, GameObject parent = null) where T : Component
{
    var go = new GameObject(name);
    if (parent != null) go.transform.parent = parent.transform;
    go.transform.position = position;
    return go.AddComponent<T>();
}

// Falls back to the origin when no PhysGrabber instance exists, for example before any level is
// built.
Vector3 PlayerPosition() => PhysGrabber.instance != null ? PhysGrabber.instance.transform.position : new Vector3(0, 0, 0);

void SetGameFlag(string flag, bool on)
{
    // The holding, extraction and loading flags read the level's singletons. The run-kind flags
    // set Menu when switched off, so "shop off" during a level also leaves Level mode.
    switch (flag)
    {
        case "holding": PhysGrabber.instance.grabbed = on; break;
        case "extraction": RoundDirector.instance.extractionPointActive = on; break;
        case "loading": LoadingUI.instance.gameObject.SetActive(on); break;
        case "multiplayer": SemiFunc.Multiplayer = on; break;
        case "level": SemiFunc.CurrentRun = on ? SemiFunc.RunKind.Level : SemiFunc.RunKind.Menu; break;
        case "shop": SemiFunc.CurrentRun = on ? SemiFunc.RunKind.Shop : SemiFunc.RunKind.Menu; break;
        case "arena": SemiFunc.CurrentRun = on ? SemiFunc.RunKind.Arena : SemiFunc.RunKind.Menu; break;
        // Thrown as ArgumentException so the command loop reports it and continues.
        default: throw new ArgumentException("unknown game flag " + flag);
    }
    Console.WriteLine($"Game: {flag} {(on ? "on" : "off")}.");
}

void PrintState()
{
    string OnOff(bool value) => value ? "on" : "off";
    Console.WriteLine($"[State] time={Time.realtimeSinceStartup:0.00}s scene='{EngineHost.ActiveScene.name}'");
    Console.WriteLine($"[State] quality: antiAliasing={QualitySettings.antiAliasing} anisotropic={QualitySettings.anisotropicFiltering} " +
        $"softParticles={OnOff(QualitySettings.softParticles)} lodBias={QualitySettings.lodBias:0.00} maximumLOD={QualitySettings.maximumLODLevel} " +
        $"shadows={QualitySettings.shadows} shadowDistance={QualitySettings.shadowDistance:0} cascades={QualitySettings.shadowCascades} " +
        $"lodCrossFade={OnOff(QualitySettings.enableLODCrossFade)} streaming={OnOff(QualitySettings.streamingMipmapsActive)} " +
        $"budget={QualitySettings.streamingMipmapsMemoryBudget:0}MB mipLimit={QualitySettings.globalTextureMipmapLimit}");
    Console.WriteLine($"[State] pipeline: renderScale={pipeline.renderScale:0.00} msaa={pipeline.msaaSampleCount}");
    // The true argument includes inactive objects, so components on deactivated objects are listed
    // too.
    foreach (var v in Object.FindObjectsOfType<Volume>(true))
        Console.WriteLine($"[State] volume '{v.name}': " + string.Join(" ", v.profile.components.Select(c => $"{c.GetType().Name}={OnOff(c.active)}")));
    foreach (var v in Object.FindObjectsOfType<PostProcessVolume>(true))
        Console.WriteLine($"[State] volume '{v.name}': " + string.Join(" ", v.profile.settings.Select(s => $"{s.GetType().Name}={OnOff(s.active)}")));
    foreach (var l in Object.FindObjectsOfType<Light>(true))
        Console.WriteLine($"[State] light '{l.name}': shadows={l.shadows} renderMode={l.renderMode}");
    foreach (var p in Object.FindObjectsOfType<ParticleSystem>(true))
        Console.WriteLine($"[State] particles '{p.name}': maxParticles={p.main.maxParticles} collision={OnOff(p.collision.enabled)} trigger={OnOff(p.trigger.enabled)}");
    foreach (var c in Object.FindObjectsOfType<Camera>(true))
        Console.WriteLine($"[State] camera '{c.name}': hdr={OnOff(c.allowHDR)}");
    foreach (var a in Object.FindObjectsOfType<Animator>(true))
        Console.WriteLine($"[State] animator '{a.name}' at {a.transform.position}: cullingMode={a.cullingMode}");
    Console.WriteLine($"[State] unloads={EngineHost.UnloadCount}");
}
