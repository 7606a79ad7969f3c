// Stand-in for Unity's rendering and GUI (UnityEngine): cameras, renderers, materials, shaders, textures and
// sprites hold what is set and draw nothing; GUI.Box records its text for the machine's HUD line; Screen is 1920x1080.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour { }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader here, while Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> colors = [];
        public Shader shader { get; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        /// <summary>
        /// The answer here ignores the shader, which Unity consults.
        /// </summary>
        public bool HasProperty(string property) => property is "_Color" or "_BaseColor";
        public void SetColor(string property, Color color) => colors[property] = color;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Object
    {
        private Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => pixels = new Color[width * height];
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { texture = texture };
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class GUI
    {
        public static void Box(Rect position, string text) => Machine.Hud.Add(text);
    }

    public static class Time
    {
        public static double realtimeSinceStartupAsDouble => Machine.Clock;
        public static float deltaTime => (float)Machine.FrameSeconds;
    }
}
