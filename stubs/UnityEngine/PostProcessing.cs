/*
 * Stand-in for Unity's Post-Processing Stack v2 package (UnityEngine.Rendering.PostProcessing):
 * PostProcessVolume, its profile's settings list and the effects. Values only; nothing renders.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile profile;

        /// <summary>Whether the volume takes part in blending; set by OnEnable, cleared by OnDisable.</summary>
        internal bool registered;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() => registered = true;

        private void OnDisable() => registered = false;
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new();
    }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
    }

    public sealed class Bloom : PostProcessEffectSettings { }
    public sealed class Grain : PostProcessEffectSettings { }
    public sealed class AmbientOcclusion : PostProcessEffectSettings { }
    public sealed class ColorGrading : PostProcessEffectSettings { }
    public sealed class AutoExposure : PostProcessEffectSettings { }
}
