/*
 * Stand-in for Unity's Universal Render Pipeline package (UnityEngine.Rendering.Universal): the
 * pipeline asset with render scale and MSAA, and the Volume effects as URP names them.
 */
namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
    }

    public sealed class Bloom : VolumeComponent { }
    public sealed class Vignette : VolumeComponent { }
    public sealed class DepthOfField : VolumeComponent { }
    public sealed class MotionBlur : VolumeComponent { }
    public sealed class FilmGrain : VolumeComponent { }
    public sealed class ChromaticAberration : VolumeComponent { }
    public sealed class ColorAdjustments : VolumeComponent { }
    public sealed class Tonemapping : VolumeComponent { }
}
