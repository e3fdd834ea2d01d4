// Stand-in for the game engine's IMGUI (GUI, GUILayout, GUIStyle, GUISkin, Screen; UnityEngine); not the engine: draws nothing, records each frame's texts in EngineLoop.Drawn.
namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter, MiddleRight }

    public enum FontStyle { Normal, Bold }

    public enum ScaleMode { StretchToFill }

    public static class Screen
    {
        /// <summary>
        /// These stay at 1920 by 1080 unless something sets them. In Unity they are read-only and
        /// report the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText = true;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        static GUISkin s_skin;

        public static GUISkin skin
        {
            get { return s_skin ??= ScriptableObject.CreateInstance<GUISkin>(); }
            set { s_skin = value; }
        }

        public static Color color { get; set; } = Color.white;

        internal static void Draw(string text)
        {
            if (!string.IsNullOrEmpty(text)) EngineLoop.Drawn.Add(text);
        }

        // A button returns true once for a text queued by EngineLoop.Click.
        internal static bool Pressed(string text)
        {
            Draw(text);
            return text != null && EngineLoop.s_clicks.Remove(text);
        }

        public static void Label(Rect position, string text, GUIStyle style) => Draw(text);
        public static void Box(Rect position, string text) => Draw(text);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Draw(text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Pressed(text);
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        /// <summary>
        /// Returns the position it was given, so the view never scrolls here. Unity returns the
        /// position after the user has scrolled.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }
}
