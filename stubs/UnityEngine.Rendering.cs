// Stand-in for Unity's rendering parts (UnityEngine): renderers, materials, shaders, text meshes,
// lights, particle systems and gradients are plain holders of what the plug-in sets; nothing is drawn.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum LightType { Point, Spot }
    public enum TextAlignment { Left, Center }
    public enum ParticleSystemGradientMode { Gradient, RandomColor }
    public enum ParticleSystemShapeType { Sphere, Cone }
    public enum ParticleSystemRenderMode { Billboard }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, whereas Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;
        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
    }

    public class Renderer : Component
    {
        Material _material;
        public Material material { get => _material ??= new Material(Shader.Find("Standard")); set => _material = value; }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; }
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public readonly struct GradientColorKey(Color col, float time)
    {
        public Color color { get; } = col;
        public float time { get; } = time;
    }

    public readonly struct GradientAlphaKey(float alpha, float time)
    {
        public float alpha { get; } = alpha;
        public float time { get; } = time;
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = [];
        public GradientAlphaKey[] alphaKeys { get; private set; } = [];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) => (this.colorKeys, this.alphaKeys) = (colorKeys, alphaKeys);
    }

    /// <summary>The modules are held by the system, so what is written to them writes through.</summary>
    public sealed class ParticleSystem : Component
    {
        public MainModule main { get; } = new();
        public EmissionModule emission { get; } = new();
        public ShapeModule shape { get; } = new();
        public int particleCount { get; private set; }

        /// <summary>Emits the bursts' particles, at most maxParticles.</summary>
        public void Play() => particleCount = Math.Min(main.maxParticles, emission.bursts.Sum(static b => b.count));

        public sealed class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public bool startSize3D { get; set; }
            public MinMaxCurve startSizeX { get; set; }
            public MinMaxCurve startSizeY { get; set; }
            public MinMaxCurve startSizeZ { get; set; }
            public bool startRotation3D { get; set; }
            public MinMaxCurve startRotationX { get; set; }
            public MinMaxCurve startRotationY { get; set; }
            public MinMaxCurve startRotationZ { get; set; }
            public float gravityModifier { get; set; }
            public int maxParticles { get; set; } = 1000;
            public MinMaxGradient startColor { get; set; }
        }

        public sealed class EmissionModule
        {
            internal Burst[] bursts = [];
            public void SetBursts(Burst[] bursts) => this.bursts = bursts;
        }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; }
            public float angle { get; set; }
            public float radius { get; set; }
        }

        public readonly struct MinMaxCurve(float min, float max)
        {
            public float constantMin { get; } = min;
            public float constantMax { get; } = max;
        }

        public struct MinMaxGradient(Gradient gradient)
        {
            public Gradient gradient { get; } = gradient;
            public ParticleSystemGradientMode mode { get; set; }
        }

        public readonly struct Burst(float time, int count)
        {
            public float time { get; } = time;
            public int count { get; } = count;
        }
    }
}
