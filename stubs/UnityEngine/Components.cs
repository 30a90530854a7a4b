/*
 * Stand-in for the Unity engine (UnityEngine assembly): the built-in components the plug-in
 * changes or looks for: Camera, Light, ParticleSystem (its modules write through to the system,
 * as the engine's do), Animator and Canvas. They hold their values; nothing is rendered.
 */
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only allowHDR and main exist here; Unity's Camera has many more members, such as fieldOfView
    /// and cullingMask.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        public bool allowHDR { get; set; } = true;

        /// <summary>The first enabled camera tagged MainCamera, or null.</summary>
        public static Camera main => EngineHost.Objects.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
    }

    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Light : Behaviour
    {
        public LightShadows shadows { get; set; } = LightShadows.Soft;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
    }

    public sealed class ParticleSystem : Component
    {
        private int _maxParticles = 1000;
        private bool _collisionEnabled, _triggerEnabled;

        public MainModule main => new(this);
        public CollisionModule collision => new(this);
        public TriggerModule trigger => new(this);

        public struct MainModule
        {
            private readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public int maxParticles { get => _system._maxParticles; set => _system._maxParticles = value; }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem _system;
            internal CollisionModule(ParticleSystem system) { _system = system; }
            public bool enabled { get => _system._collisionEnabled; set => _system._collisionEnabled = value; }
        }

        public struct TriggerModule
        {
            private readonly ParticleSystem _system;
            internal TriggerModule(ParticleSystem system) { _system = system; }
            public bool enabled { get => _system._triggerEnabled; set => _system._triggerEnabled = value; }
        }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }

    public sealed class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;
        public bool applyRootMotion { get; set; }
        public AnimatorUpdateMode updateMode { get; set; } = AnimatorUpdateMode.Normal;
    }

    /// <summary>
    /// Empty here: none of Unity's Canvas properties, such as renderMode or sortingOrder, exist.
    /// </summary>
    public sealed class Canvas : Behaviour { }
}
