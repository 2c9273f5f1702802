/*
 * Stand-in for the game engine's rendering (UnityEngine, UnityEngine.Rendering and its HDRP
 * package): animators and particle systems that print what they are told, renderers with their
 * materials, post-processing volumes, and GUI drawing. Nothing is drawn: the screen prints a line
 * when the darkness of a full-screen texture drawn in OnGUI changes by 0.1 or more, and when none
 * is drawn any more.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public void SetBool(string name, bool value) => Console.WriteLine($"[animator] {gameObject.name}: {name} = {value}");
        public void SetTrigger(string name) => Console.WriteLine($"[animator] {gameObject.name}: {name}");

        public void ResetTrigger(string name)
        {
        }
    }

    public sealed class ParticleSystem : Component
    {
        public void Play(bool withChildren) => Console.WriteLine($"[particles] {gameObject.name} plays");
    }

    /// <summary>
    /// Reading materials gives the renderer its own copies of the shared ones, once; a clone of the
    /// renderer shares the materials of the one it was cloned from.
    /// </summary>
    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        private bool _ownsMaterials;

        public Material[] materials
        {
            get
            {
                if (!_ownsMaterials)
                    materials = sharedMaterials.Select(m => m == null ? null : new Material(m)).ToArray();
                return (Material[])sharedMaterials.Clone();
            }
            set
            {
                sharedMaterials = (Material[])value.Clone();
                _ownsMaterials = true;
            }
        }

        internal override Component CloneFor(GameObject owner)
        {
            var copy = (Renderer)base.CloneFor(owner);
            copy.sharedMaterials = (Material[])sharedMaterials.Clone();
            copy._ownsMaterials = false;
            return copy;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    /// <summary>A shader's properties are the floats and colours the material was given.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, float> _floats;
        private readonly Dictionary<string, Color> _colors;
        private readonly HashSet<string> _keywords;

        public Material(string name)
        {
            this.name = name;
            _floats = new Dictionary<string, float>();
            _colors = new Dictionary<string, Color>();
            _keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            renderQueue = source.renderQueue;
            _floats = new Dictionary<string, float>(source._floats);
            _colors = new Dictionary<string, Color>(source._colors);
            _keywords = new HashSet<string>(source._keywords);
        }

        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(string name) => _floats.ContainsKey(name) || _colors.ContainsKey(name);
        public void SetFloat(string name, float value) => _floats[name] = value;
        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color value) ? value : default;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Texture : Object
    {
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
        }

        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class GUI
    {
        private static float? _drawnDarkness;
        private static float _shownDarkness;

        public static Color color { get; set; } = Color.white;

        /// <summary>A texture that covers the screen darkens it by the opacity of the current colour.</summary>
        public static void DrawTexture(Rect position, Texture image)
        {
            if (position.width >= Screen.width && position.height >= Screen.height)
                _drawnDarkness = Mathf.Max(_drawnDarkness ?? 0f, color.a);
        }

        internal static void BeginFrame() => _drawnDarkness = null;

        internal static void EndFrame()
        {
            if (_drawnDarkness is float darkness && Math.Abs(darkness - _shownDarkness) >= 0.1f)
            {
                _shownDarkness = darkness;
                Console.WriteLine($"[screen] darkness {darkness:0.00}");
            }
            else if (_drawnDarkness == null && _shownDarkness > 0f)
            {
                _shownDarkness = 0f;
                Console.WriteLine("[screen] clear");
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum RenderQueue
    {
        Transparent = 3000
    }

    public class Volume : Behaviour
    {
        public VolumeProfile sharedProfile;
    }

    public class VolumeProfile : Object
    {
        public readonly List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            component = components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }

    public class VolumeComponent : Object
    {
    }

    public abstract class VolumeParameter
    {
        public bool overrideState;

        /// <summary>Copies the other parameter's value into this one.</summary>
        public abstract void SetValue(VolumeParameter parameter);
    }

    public class Vector4Parameter : VolumeParameter
    {
        public Vector4 value;

        public Vector4Parameter(Vector4 value, bool overrideState = false)
        {
            this.value = value;
            this.overrideState = overrideState;
        }

        public override void SetValue(VolumeParameter parameter) => value = ((Vector4Parameter)parameter).value;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public sealed class LiftGammaGain : VolumeComponent
    {
        /// <summary>The w component is the gamma offset.</summary>
        public Vector4Parameter gamma = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
    }

    public static class HDMaterial
    {
        public static bool ValidateMaterial(Material material) => material != null;
    }
}
