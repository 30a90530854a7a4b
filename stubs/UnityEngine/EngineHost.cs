/*
 * Stand-in for the Unity engine (UnityEngine assembly): the player loop, its virtual clock,
 * coroutines and the yield instructions they wait on. EngineHost is the stand-in's own host-side
 * class: the example and the tests call it to run frames, press keys, load scenes and reset the
 * world; the engine itself has no such class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Both clocks come only from the frame count at 60 frames a second, so real time always
        /// equals Time.time here; in Unity, realtimeSinceStartup follows the wall clock whatever
        /// the frame rate.
        /// </summary>
        public static float realtimeSinceStartup => (float)EngineHost.Clock;
        public static double realtimeSinceStartupAsDouble => EngineHost.Clock;
        public static float time => (float)EngineHost.Clock;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    /// <summary>
    /// Unlike Unity's, this class does not derive from CustomYieldInstruction. Step waits on it
    /// just as on WaitForSeconds, using the same frame clock.
    /// </summary>
    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float time) { Seconds = time; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new();
        internal Func<bool> Ready = () => true;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Stack.Push(routine); }
    }

    /// <summary>The stand-in's own host side: the world, the frame loop, input and scene loads.</summary>
    public static class EngineHost
    {
        public const int FramesPerSecond = 60;
        internal static readonly List<Object> Objects = new();
        internal static readonly List<AsyncOperation> PendingOperations = new();
        private static readonly List<Coroutine> Coroutines = new();
        private static readonly HashSet<KeyCode> HeldKeys = new();
        private static readonly Dictionary<KeyCode, int> KeyDownFrame = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();
        private static int _sceneHandles = 1;
        internal static readonly Scene DontDestroyScene = new("DontDestroyOnLoad", -1);

        public static int FrameCount { get; private set; }
        public static double Clock => (double)FrameCount / FramesPerSecond;
        public static Scene ActiveScene { get; private set; } = new("Startup", 1);
        /// <summary>Calls to Resources.UnloadUnusedAssets since the last reset.</summary>
        public static int UnloadCount { get; internal set; }
        /// <summary>Off: legacy Input throws, as when a game runs the Input System package alone.</summary>
        public static bool LegacyInputEnabled { get; set; } = true;
        /// <summary>Off: the Input System reports no keyboard.</summary>
        public static bool KeyboardPresent { get; set; } = true;

        /// <summary>One frame: pending operations finish, Start runs once, then Update, then coroutines resume.</summary>
        public static void Frame()
        {
            FrameCount++;
            // Every pending operation finishes on the very next frame, however long the same work
            // would take in Unity.
            foreach (var operation in PendingOperations) operation.isDone = true;
            PendingOperations.Clear();

            var behaviours = Objects.OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in behaviours.Where(b => !b.Started && b.isActiveAndEnabled))
            {
                behaviour.Started = true;
                if (Send(behaviour, "Start") is IEnumerator routine) StartCoroutine(behaviour, routine);
            }
            foreach (var behaviour in behaviours.Where(b => b.Started && b.isActiveAndEnabled))
                Send(behaviour, "Update");

            foreach (var coroutine in Coroutines.ToList())
            {
                if (coroutine.Owner == null || !coroutine.Owner.gameObject.activeInHierarchy) coroutine.Done = true;
                if (!coroutine.Done && coroutine.Ready()) Step(coroutine);
            }
            Coroutines.RemoveAll(c => c.Done);
        }

        /// <summary>Runs frames for that much clock time, at 60 frames a second.</summary>
        public static void Run(double seconds)
        {
            for (int i = (int)Math.Round(seconds * FramesPerSecond); i > 0; i--) Frame();
        }

        /// <summary>The key goes down on the next frame and stays held until released.</summary>
        public static void Press(KeyCode key)
        {
            if (HeldKeys.Add(key)) KeyDownFrame[key] = FrameCount + 1;
        }

        public static void Release(KeyCode key) => HeldKeys.Remove(key);

        internal static bool IsHeld(KeyCode key) => HeldKeys.Contains(key);
        internal static bool WentDown(KeyCode key) => KeyDownFrame.TryGetValue(key, out var frame) && frame == FrameCount && IsHeld(key);

        /// <summary>
        /// Single-mode scene load: destroys the previous scene's objects (not those kept with
        /// DontDestroyOnLoad), lets the host build the new scene, then raises sceneLoaded.
        /// </summary>
        public static Scene LoadScene(string name, Action build = null)
        {
            foreach (var go in Objects.OfType<GameObject>().Where(g => g.transform.parent is null && g.SceneHandle.handle != DontDestroyScene.handle).ToList())
                Destroy(go);
            ActiveScene = new Scene(name, ++_sceneHandles);
            build?.Invoke();
            SceneManager.RaiseSceneLoaded(ActiveScene, LoadSceneMode.Single);
            return ActiveScene;
        }

        /// <summary>Destroys every object and puts the engine back in its starting state.</summary>
        public static void Reset()
        {
            foreach (var go in Objects.OfType<GameObject>().Where(g => g.transform.parent is null).ToList())
                Destroy(go);
            Objects.Clear();
            Coroutines.Clear();
            PendingOperations.Clear();
            HeldKeys.Clear();
            KeyDownFrame.Clear();
            FrameCount = 0;
            UnloadCount = 0;
            LegacyInputEnabled = true;
            KeyboardPresent = true;
            ActiveScene = new Scene("Startup", _sceneHandles = 1);
            SceneManager.ClearHandlers();
            QualitySettings.ResetToHighPreset();
            GraphicsSettings.defaultRenderPipeline = null;
        }

        internal static Object[] Find(Type type, bool includeInactive, bool sceneOnly)
        {
            return Objects.Where(o => type.IsInstanceOfType(o) && o != null && Visible(o, includeInactive, sceneOnly)).ToArray();
        }

        private static bool Visible(Object o, bool includeInactive, bool sceneOnly)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go is null) return !sceneOnly;
            return includeInactive || go.activeInHierarchy;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            // An owner that is not active and enabled gets null with nothing logged; Unity logs an
            // error when the game object is inactive.
            if (routine is null || !owner.isActiveAndEnabled) return null;
            var coroutine = new Coroutine(owner, routine);
            Coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        /// <summary>Runs the coroutine up to its next wait; a yielded IEnumerator runs nested in place.</summary>
        private static void Step(Coroutine coroutine)
        {
            while (!coroutine.Done)
            {
                var top = coroutine.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"[Engine] Coroutine of {coroutine.Owner.GetType().Name} failed: {ex}");
                    coroutine.Done = true;
                    return;
                }
                if (coroutine.Done) return;
                if (!moved)
                {
                    coroutine.Stack.Pop();
                    if (coroutine.Stack.Count == 0) coroutine.Done = true;
                    continue;
                }

                int frame = FrameCount;
                switch (top.Current)
                {
                    case IEnumerator nested:
                        coroutine.Stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        coroutine.Ready = WaitUntil(Clock + wait.Seconds);
                        return;
                    case WaitForSecondsRealtime wait:
                        coroutine.Ready = WaitUntil(Clock + wait.Seconds);
                        return;
                    case Coroutine other:
                        coroutine.Ready = () => other.Done;
                        return;
                    case AsyncOperation operation:
                        coroutine.Ready = () => operation.isDone;
                        return;
                    default:
                        coroutine.Ready = () => FrameCount > frame;
                        return;
                }
            }
        }

        private static Func<bool> WaitUntil(double time) => () => Clock >= time - 1e-9;

        internal static void Activate(Component component)
        {
            if (component is MonoBehaviour behaviour && !behaviour.Awoken)
            {
                behaviour.Awoken = true;
                Send(component, "Awake");
            }
            if (component is Behaviour { isActiveAndEnabled: true }) Send(component, "OnEnable");
        }

        internal static void Deactivate(Component component)
        {
            if (component is Behaviour { isActiveAndEnabled: true }) Send(component, "OnDisable");
        }

        /// <summary>
        /// The object goes at once, as with Unity's DestroyImmediate, so it is gone for the rest of
        /// the frame. Unity's Destroy waits until the current Update loop has finished.
        /// </summary>
        internal static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var t in go.transform.Subtree().Reverse().ToList())
                {
                    foreach (var component in t.gameObject.Components.ToList()) Destroy(component);
                    t.gameObject.Destroyed = true;
                    Objects.Remove(t.gameObject);
                }
                go.transform.parent = null;
                return;
            }
            if (obj is Component component2 && !(component2 is Transform))
            {
                Deactivate(component2);
                if (component2 is not MonoBehaviour { Awoken: false }) Send(component2, "OnDestroy");
                component2.gameObject.Components.Remove(component2);
            }
            obj.Destroyed = true;
            Objects.Remove(obj);
            foreach (var coroutine in Coroutines.Where(c => ReferenceEquals(c.Owner, obj))) coroutine.Done = true;
        }

        private static object Send(Component target, string message)
        {
            var key = (target.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var type = target.GetType(); type is not null && method is null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            if (method is null) return null;
            try { return method.Invoke(target, null); }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine($"[Engine] {target.GetType().Name}.{message} failed: {ex.InnerException}");
                return null;
            }
        }
    }
}
