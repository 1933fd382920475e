// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle): each OnGUI pass records what
// it draws (the "screen"), and a click or slider value queued by the host is answered by the
// matching control on the next pass.
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Records each GUI call as a line of text instead of drawing it. BeginPass starts a fresh list
    /// for each OnGUI pass, and a Repaint pass's list becomes LastScreen. A queued click is taken
    /// by the first button whose text contains it, a queued slider value by the slider with that
    /// index, and either one sets LastAnswered.
    /// </summary>
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;

        private static List<string> s_pass = new List<string>();
        private static int s_sliders;
        private static string s_click;
        private static int s_slider = -1;
        private static float s_sliderValue;

        /// <summary>What the last Repaint pass drew, one control a line.</summary>
        public static List<string> LastScreen { get; private set; } = new List<string>();

        /// <summary>False when the last queued click or slider found no control to answer it.</summary>
        public static bool LastAnswered { get; private set; } = true;

        public static void QueueClick(string text)
        {
            s_click = text;
            LastAnswered = false;
        }

        public static void QueueSlider(int index, float value)
        {
            s_slider = index;
            s_sliderValue = value;
            LastAnswered = false;
        }

        internal static bool Pending => s_click != null || s_slider >= 0;

        internal static void BeginPass()
        {
            s_pass = new List<string>();
            s_sliders = 0;
            if (Event.current.type == EventType.Repaint) LastScreen = s_pass;
        }

        internal static void EndFrame()
        {
            s_click = null;
            s_slider = -1;
        }

        internal static void Reset()
        {
            EndFrame();
            LastScreen = new List<string>();
            LastAnswered = true;
        }

        internal static void Record(string line) => s_pass.Add(line);

        internal static bool Clicked(string text)
        {
            Record("[button] " + text);
            if (s_click == null || !text.Contains(s_click)) return false;
            s_click = null;
            LastAnswered = true;
            return true;
        }

        // A queued value is kept within the slider's range, as dragging the real slider is.
        internal static float Slider(float value, float leftValue, float rightValue)
        {
            int index = s_sliders++;
            if (index == s_slider)
            {
                value = Mathf.Clamp(s_sliderValue, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
                s_slider = -1;
                LastAnswered = true;
            }
            Record("[slider " + index + "] " + value.ToString("0.00", CultureInfo.InvariantCulture));
            return value;
        }

        /// <summary>
        /// The rect and style are ignored; Unity draws the text in that rect.
        /// </summary>
        public static void Label(Rect position, string text) => Record(text);
        public static void Label(Rect position, string text, GUIStyle style) => Record(text);
        public static bool Button(Rect position, string text) => Clicked(text);

        /// <summary>
        /// Draws nothing, unlike Unity.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        /// <summary>
        /// Does nothing here; in Unity it lets the window be dragged.
        /// </summary>
        public static void DragWindow()
        {
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Calls the window function at once and returns the rect unchanged; Unity lays the window
        /// out and returns its current rect.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Record("== " + text + " ==");
            func(id);
            return screenRect;
        }

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record(text);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked(text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => GUI.Slider(value, leftValue, rightValue);
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
    }
}
