// Stand-in for Unity's post-processing package (UnityEngine.Rendering.PostProcessing), which no
// registry serves. Volumes, profiles and the colour-grading settings hold their values; nothing is
// rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public sealed class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority;
        public float weight = 1f;
        public PostProcessProfile sharedProfile;
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public readonly List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        /// <summary>
        /// Unlike the package, this stub neither rejects a second effect of the same type nor sets
        /// the new effect's enabled parameter to true.
        /// </summary>
        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            var effect = (T)Activator.CreateInstance(typeof(T));
            settings.Add(effect);
            return effect;
        }
    }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter();
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public FloatParameter saturation = new FloatParameter();
    }

    public class ParameterOverride<T>
    {
        public bool overrideState;
        public T value;

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public sealed class BoolParameter : ParameterOverride<bool>
    {
    }

    public sealed class FloatParameter : ParameterOverride<float>
    {
    }
}
