// Stand-in for Unity's immediate-mode GUI, input, cursor and screen (UnityEngine). Nothing is drawn:
// every text is recorded for the host, and buttons and sliders answer what the host set for the frame.
namespace UnityEngine
{
    public enum KeyCode { None, F8 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum FontStyle { Normal, Bold, Italic }
    public enum TextAnchor { UpperLeft, MiddleCenter }

    public static class Input
    {
        internal static KeyCode pressed;
        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && key == pressed;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) => (fontStyle, fontSize, alignment, wordWrap) = (other.fontStyle, other.fontSize, other.alignment, other.wordWrap);
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static GUISkin skin { get; } = new();

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Engine.Draw(text);
            func(id);
            return clientRect;
        }

        public static bool Button(Rect position, string text) => Engine.Button(text);
        public static void Box(Rect position, string text) => Engine.Draw(text);
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => Engine.Draw(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Engine.Draw(text);
        public static bool Button(string text, params GUILayoutOption[] options) => Engine.Button(text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => Engine.Slider(value);
        public static GUILayoutOption Height(float height) => new();
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
    }
}
