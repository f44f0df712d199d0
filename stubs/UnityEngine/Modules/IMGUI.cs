// Stand-in for UnityEngine's immediate-mode GUI (UnityEngine.IMGUIModule): GUI, GUILayout, GUILayoutOption,
// GUIStyle, GUIContent, Event, EventType and ScaleMode. Nothing is laid out or drawn; every pass is a Repaint,
// a button or toggle reports a click when the host has pressed its label with GUI.HostPress, and the texts
// of the labels, buttons and toggles of the last pass are kept for the host (GUI.HostDrawn).

using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>How a texture fits a rectangle.</summary>
    public enum ScaleMode
    {
        StretchToFill = 0
    }

    /// <summary>Kind of GUI event.</summary>
    public enum EventType
    {
        Repaint = 7
    }

    /// <summary>The GUI event being processed.</summary>
    public class Event
    {
        private static readonly Event s_Current = new Event();

        /// <summary>The current event: always a Repaint here.</summary>
        public static Event current => s_Current;

        /// <summary>Kind of event.</summary>
        public EventType type => EventType.Repaint;
    }

    /// <summary>Look of a GUI element.</summary>
    public class GUIStyle
    {
        /// <summary>No style.</summary>
        public static GUIStyle none { get; } = new GUIStyle();
    }

    /// <summary>Text, image and tooltip of a GUI element.</summary>
    public class GUIContent
    {
        /// <summary>Empty content.</summary>
        public static GUIContent none { get; } = new GUIContent();
    }

    /// <summary>A layout size hint.</summary>
    public sealed class GUILayoutOption
    {
    }

    /// <summary>Fixed-position immediate-mode GUI.</summary>
    public static class GUI
    {
        private static string s_Pressed;
        private static readonly List<string> s_Drawn = new List<string>();

        // Host entry point: the texts of the labels, buttons and toggles that the last OnGUI pass drew, in order.
        public static IReadOnlyList<string> HostDrawn => s_Drawn;

        /// <summary>Starts an OnGUI pass: what the previous one drew is dropped.</summary>
        internal static void BeginPass()
        {
            s_Drawn.Clear();
        }

        /// <summary>Keeps a text the current pass draws.</summary>
        internal static void Drawn(string text)
        {
            if (!string.IsNullOrEmpty(text)) s_Drawn.Add(text);
        }

        /// <summary>Handler that draws a window's contents.</summary>
        public delegate void WindowFunction(int id);

        /// <summary>Tint of everything drawn.</summary>
        public static Color color { get; set; } = Color.white;

        /// <summary>Tint of backgrounds.</summary>
        public static Color backgroundColor { get; set; } = Color.white;

        /// <summary>
        /// Host entry point: the OnGUI pass of the next frame reports a click on every button or toggle
        /// labelled <paramref name="label"/> (surrounding spaces ignored). The press is dropped at the end of
        /// that frame.
        /// </summary>
        public static void HostPress(string label)
        {
            s_Pressed = label == null ? null : label.Trim();
            EngineHost.FrameEnded -= ClearPress;
            EngineHost.FrameEnded += ClearPress;
        }

        private static void ClearPress()
        {
            s_Pressed = null;
            EngineHost.FrameEnded -= ClearPress;
        }

        /// <summary>A button or toggle with that label is drawn; true when the host has pressed it.</summary>
        internal static bool Pressed(string label)
        {
            Drawn(label);
            return s_Pressed != null && label != null && label.Trim() == s_Pressed;
        }

        /// <summary>A button; true when clicked.</summary>
        public static bool Button(Rect position, string text)
        {
            return Pressed(text);
        }

        /// <summary>A background box.</summary>
        public static void Box(Rect position, GUIContent content)
        {
        }

        /// <summary>A text label.</summary>
        public static void Label(Rect position, string text)
        {
            Drawn(text);
        }

        /// <summary>Draws a texture.</summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }

        /// <summary>A window: runs <paramref name="func"/> for its contents and returns its rectangle.</summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            func(id);
            return clientRect;
        }

        /// <summary>Makes the window draggable.</summary>
        public static void DragWindow()
        {
        }
    }

    /// <summary>Auto-layout immediate-mode GUI.</summary>
    public static class GUILayout
    {
        /// <summary>A button; true when clicked.</summary>
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return GUI.Pressed(text);
        }

        /// <summary>A toggle; returns the value flipped when clicked.</summary>
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.Pressed(text) ? !value : value;
        }

        /// <summary>A text label.</summary>
        public static void Label(string text, params GUILayoutOption[] options)
        {
            GUI.Drawn(text);
        }

        /// <summary>Fixed space.</summary>
        public static void Space(float pixels)
        {
        }

        /// <summary>Space that takes what is left.</summary>
        public static void FlexibleSpace()
        {
        }

        /// <summary>Starts an area at a fixed rectangle.</summary>
        public static void BeginArea(Rect screenRect)
        {
        }

        /// <summary>Ends an area.</summary>
        public static void EndArea()
        {
        }

        /// <summary>Starts a row.</summary>
        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        /// <summary>Ends a row.</summary>
        public static void EndHorizontal()
        {
        }

        /// <summary>Starts a scroll view; returns the scroll position.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        /// <summary>Starts a scroll view with bar styles; returns the scroll position.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle horizontalScrollbar,
            GUIStyle verticalScrollbar, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        /// <summary>Ends a scroll view.</summary>
        public static void EndScrollView()
        {
        }

        /// <summary>Fixed width hint.</summary>
        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }

        /// <summary>Fixed height hint.</summary>
        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }
    }
}
