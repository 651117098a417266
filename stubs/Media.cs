// Stand-in of the Unity engine, not the maker's code: audio, particles, materials, animators,
// canvases and gradients as state that can be read back, with nothing rendered or heard.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object { }

    public class Material : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public class Renderer : Component
    {
        public Material material;
    }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public Color startColor { get; private set; } = Color.white;
        public void Play() => isPlaying = true;
        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public Color startColor { get => system.startColor; set => system.startColor = value; }
        }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> parameters = new Dictionary<string, bool>();
        public void SetBool(string name, bool value) => parameters[name] = value;
        public bool GetBool(string name) => parameters.TryGetValue(name, out bool value) && value;
        /// <summary>A trigger reads back as a bool that stays set.</summary>
        public void SetTrigger(string name) => parameters[name] = true;
    }

    public class Canvas : Behaviour { }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];

        /// <summary>Interpolates between the keys around time, clamped to the first and last key.</summary>
        public Color Evaluate(float time)
        {
            if (colorKeys.Length == 0) { return Color.white; }
            if (time <= colorKeys[0].time) { return colorKeys[0].color; }
            for (int i = 1; i < colorKeys.Length; i++)
            {
                if (time <= colorKeys[i].time)
                {
                    GradientColorKey from = colorKeys[i - 1], to = colorKeys[i];
                    return Color.Lerp(from.color, to.color, (time - from.time) / (to.time - from.time));
                }
            }
            return colorKeys[colorKeys.Length - 1].color;
        }
    }
}
