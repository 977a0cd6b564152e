// A plain stand-in for the Unity engine's rendering, particles, animation and audio: they keep
// the values set on them and do the plain work their callers rely on; nothing is drawn or played.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        float? aspect_;
        public float fieldOfView = 60, nearClipPlane = .3f, farClipPlane = 1000;
        public RenderTexture targetTexture;
        public float aspect { get => aspect_ ?? (float)Screen.width / Screen.height; set => aspect_ = value; }
        /// <summary>
        /// Gives the first live camera whatever its tag, unlike Unity, which takes the enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => EngineLoop.components.OfType<Camera>().FirstOrDefault(c => c.live);
        public Ray ScreenPointToRay(Vector3 p)
        {
            float tan = Mathf.Tan(fieldOfView * .5f * Mathf.Deg2Rad);
            float x = (p.x / Screen.width * 2 - 1) * tan * aspect, y = (p.y / Screen.height * 2 - 1) * tan;
            return new Ray(transform.position, transform.rotation * new Vector3(x, y, 1));
        }
        public void Render() { }
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float range = 10, intensity = 1;
        public Color color = Color.white;
        public LightShadows shadows;
    }

    public class Texture : Object { }
    public sealed class Sprite : Object { }
    public enum TextureFormat { RGB24, ARGB32, RGBA32 }
    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) { }
        public void ReadPixels(Rect source, int x, int y) { }
        public void Apply() { }
        /// <summary>
        /// Always an empty array in this stub, unlike Unity, which returns the encoded image bytes.
        /// </summary>
        public byte[] EncodeToPNG() => Array.Empty<byte>();
    }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) { }
        public void Release() { }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always true here. Find below never returns null, unlike Unity, where a name with no
        /// matching shader gives null.
        /// </summary>
        public bool isSupported => true;
        /// <summary>A blank placeholder shader of that name.</summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, Vector4> vectors = new();
        readonly Dictionary<string, float> floats = new();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public void SetVector(string property, Vector4 value) => vectors[property] = value;
        public Vector4 GetVector(string property) => vectors.TryGetValue(property, out var v) ? v : default;
        public void SetFloat(string property, float value) => floats[property] = value;
        public float GetFloat(string property) => floats.TryGetValue(property, out var v) ? v : 0;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { public Bounds localBounds; }

    public sealed class TrailRenderer : Renderer
    {
        readonly List<(Vector3 point, float born)> points = new();
        public bool emitting = true;
        public float time = 5, widthMultiplier = 1;
        public int positionCount { get { Age(); return points.Count; } }
        public Vector3 GetPosition(int index) { Age(); return points[index].point; }
        public void AddPosition(Vector3 position) => points.Add((position, Time.time));
        public void Clear() => points.Clear();
        void Age() => points.RemoveAll(p => Time.time - p.born > time);
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys = Array.Empty<GradientColorKey>();
        public GradientAlphaKey[] alphaKeys = Array.Empty<GradientAlphaKey>();
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public struct Keyframe { public float time, value; public Keyframe(float t, float v) { time = t; value = v; } }
    public sealed class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale, lengthScale = 2, maxParticleSize = .5f;
    }

    /// <summary>Particles that Emit and emission add; playing or simulated systems age them and drop dead ones.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        struct Particle { public Vector3 position, velocity; public float life; }
        readonly List<Particle> particles = new();
        bool loop = true, playOnAwake = true, emissionEnabled = true, startedOnce;
        float duration = 5, startLifetime = 5, startSpeed = 5, startSize = 1, gravity, rate = 10, emitBudget;
        int maxParticles = 1000;
        ParticleSystemSimulationSpace space;
        ParticleSystemCullingMode culling;
        public bool isPlaying { get; private set; }
        public bool isPaused { get; private set; }
        public int particleCount => particles.Count;

        internal override void OnLive(bool value)
        {
            if (value && !startedOnce) { startedOnce = true; if (playOnAwake) Play(); }
        }
        public void Play(bool withChildren = true) { isPlaying = true; isPaused = false; }
        public void Pause(bool withChildren = true) { isPaused = true; isPlaying = false; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior behavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isPlaying = false; isPaused = false;
            if (behavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
        }
        public void Clear(bool withChildren = true) { particles.Clear(); emitBudget = 0; }
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            if (restart) Clear();
            Age(t, true);
            isPaused = true; isPlaying = false;
        }
        /// <summary>
        /// Particles from this overload start with zero velocity because startSpeed and the shape
        /// module are not applied, unlike Unity.
        /// </summary>
        public void Emit(int count) => Emit(new EmitParams { position = transform.position, startLifetime = startLifetime }, count);
        public void Emit(EmitParams p, int count)
        {
            for (int i = 0; i < count && particles.Count < maxParticles; i++)
                particles.Add(new Particle { position = p.position, velocity = p.velocity, life = p.startLifetime > 0 ? p.startLifetime : startLifetime });
        }
        /// <summary>
        /// loop and duration are never read, so a non-looping system keeps emitting past its
        /// duration, which Unity does not do.
        /// </summary>
        internal void Tick(float dt) { if (!isPaused) Age(dt, isPlaying); }
        void Age(float dt, bool emitting)
        {
            for (int i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                p.life -= dt;
                if (p.life <= 0) { particles.RemoveAt(i); continue; }
                p.velocity += Vector3.down * 9.81f * gravity * dt;
                p.position += p.velocity * dt;
                particles[i] = p;
            }
            if (!emitting || !emissionEnabled) return;
            emitBudget += rate * dt;
            int n = (int)emitBudget;
            emitBudget -= n;
            if (n > 0) Emit(n);
        }

        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        /// <summary>
        /// Each read returns a fresh module tied to nothing, so setting enabled, color or size on
        /// it changes no particle. Unity's modules write through to the system.
        /// </summary>
        public ShapeModule shape => new();
        public ColorOverLifetimeModule colorOverLifetime => new();
        public SizeOverLifetimeModule sizeOverLifetime => new();

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            /// <summary>
            /// Only the constant is kept, so a curve set here is dropped, where Unity would sample
            /// it.
            /// </summary>
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value.constant; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value.constant; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value.constant; }
            public MinMaxCurve gravityModifier { get => s.gravity; set => s.gravity = value.constant; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
            public ParticleSystemCullingMode cullingMode { get => s.culling; set => s.culling = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rate; set => s.rate = value.constant; }
        }
        public struct ShapeModule { public bool enabled { get; set; } }
        public struct ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } }
        public struct SizeOverLifetimeModule { public bool enabled { get; set; } public MinMaxCurve size { get; set; } }

        public struct MinMaxCurve
        {
            public float constant;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { this.constant = constant; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float value) => new(value);
        }
        public struct MinMaxGradient
        {
            public Gradient gradient;
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; }
        }
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public static implicit operator Color32(Color c) => new() { r = (byte)(Mathf.Clamp01(c.r) * 255), g = (byte)(Mathf.Clamp01(c.g) * 255), b = (byte)(Mathf.Clamp01(c.b) * 255), a = (byte)(Mathf.Clamp01(c.a) * 255) };
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; }
        /// <summary>Stand-in only: a blank clip of that name and length.</summary>
        public AnimationClip(string name, float length) { this.name = name; this.length = length; }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public sealed class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type = AnimatorControllerParameterType.Bool;
        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>Stand-in only constructor: the start builds a controller from its bool parameters, states and clips.</summary>
    public sealed class RuntimeAnimatorController : Object
    {
        internal readonly string[] parameters, states;
        public AnimationClip[] animationClips { get; }
        public RuntimeAnimatorController(string name, string[] parameters, string[] states, AnimationClip[] clips)
        {
            this.name = name; this.parameters = parameters; this.states = states; animationClips = clips;
        }
    }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<int, bool> bools = new();
        public RuntimeAnimatorController runtimeAnimatorController;
        public bool applyRootMotion;
        /// <summary>Stand-in only: the state last played or faded to.</summary>
        public string CurrentState { get; private set; } = "";
        public static int StringToHash(string name)
        {
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }
        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController?.parameters.Select(p => new AnimatorControllerParameter { name = p }).ToArray() ?? Array.Empty<AnimatorControllerParameter>();
        public void SetBool(int id, bool value) => bools[id] = value;
        public bool HasState(int layer, int stateId) => runtimeAnimatorController != null && runtimeAnimatorController.states.Any(s => StringToHash(s) == stateId);
        /// <summary>
        /// layer and normalizedTime are ignored in this stub. Unity starts the state on that layer
        /// at that point.
        /// </summary>
        public void Play(string state, int layer = -1, float normalizedTime = 0) => GoTo(state);
        public void CrossFadeInFixedTime(string state, float duration) => GoTo(state);
        /// <summary>
        /// Empty in this stub, whereas Unity advances the animation by deltaTime. Here only Play
        /// and CrossFadeInFixedTime change CurrentState.
        /// </summary>
        public void Update(float deltaTime) { }
        void GoTo(string state)
        {
            if (!HasState(0, StringToHash(state))) { Debug.LogWarning("Animator.GotoState: State could not be found: " + state); return; }
            CurrentState = state;
        }
    }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, frequency = frequency };
        /// <summary>
        /// Returns true without storing the samples, unlike Unity, which writes them into the clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => true;
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float volume = 1, pitch = 1;
        public void PlayOneShot(AudioClip clip) { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }

    public class VolumeComponent : ScriptableObject { }
    public class VolumeParameter<T> { public T value; }
    public sealed class MinFloatParameter : VolumeParameter<float> { }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new();
        public T Add<T>() where T : VolumeComponent, new() { var c = new T(); components.Add(c); return c; }
        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public sealed class Volume : Behaviour
    {
        public float weight = 1;
        public VolumeProfile profile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public sealed class DepthOfField : VolumeComponent
    {
        public MinFloatParameter gaussianStart = new(), gaussianEnd = new();
    }
}
