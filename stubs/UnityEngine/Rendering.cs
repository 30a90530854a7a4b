/*
 * Stand-in for the Unity engine's render-pipeline core (UnityEngine.Rendering, from UnityEngine
 * and the render-pipelines core package): the pipeline asset base, GraphicsSettings, and the
 * Volume framework whose profiles hold post-processing components. Values only; nothing renders.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>Set by the host, as a project's graphics settings set it.</summary>
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }

        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? defaultRenderPipeline;
    }

    public class Volume : MonoBehaviour
    {
        public VolumeProfile profile;

        /// <summary>Whether the volume takes part in blending; set by OnEnable, cleared by OnDisable.</summary>
        internal bool registered;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() => registered = true;

        private void OnDisable() => registered = false;
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new();
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }
}
