// Stand-in for Unity's immediate-mode GUI (not Unity). Layout is one pass: groups stack their
// controls down or across. Every control drawn is recorded in GUI.Controls with its screen
// rectangle, and a MouseDown inside a button or toggle clicks it, so a host can drive menus.
// Scroll views offset their content by the scroll position and clip it; the wheel scrolls them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public sealed class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Layout };
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public Vector2 delta { get; set; }
        public void Use() => type = EventType.Used;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public sealed class Font : Object { }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class GUIStyleState { public Texture2D background { get; set; } public Color textColor { get; set; } = Color.white; }

    public sealed class GUIStyle
    {
        public static GUIStyle none => new GUIStyle();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; richText = other.richText; alignment = other.alignment; clipping = other.clipping;
            fixedHeight = other.fixedHeight;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom); margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom); border = other.border;
            onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused); normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused); onNormal = Copy(other.onNormal);
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        /// <summary>
        /// Sizes here come from character counts, with a fontSize under 13 counted as 13. Unity
        /// measures the text with the style's font, so layouts will not match the engine's pixel
        /// for pixel.
        /// </summary>
        internal float LineHeight => Math.Max(fontSize, 13) * 1.4f;
        /// <summary>Text height at the given width, with about 0.55 em per character when wrapping.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int perLine = wordWrap ? Math.Max(1, (int)((width - padding.horizontal) / (Math.Max(fontSize, 13) * .55f))) : int.MaxValue, lines = 0;
            foreach (string line in Lines(content)) lines += Math.Max(1, (line.Length + perLine - 1) / perLine);
            return lines * LineHeight + padding.vertical;
        }
        /// <summary>The longest line sets the width and each line adds a line's height; rich-text tags take no room.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Lines(content);
            return new Vector2(lines.Max(l => l.Length) * Math.Max(fontSize, 13) * .55f + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }
        static string[] Lines(GUIContent content) => System.Text.RegularExpressions.Regex.Replace(content?.text ?? "", "<[^>]+>", "").Split('\n');
    }

    public sealed class GUIContent
    {
        public string text, tooltip;
        public Texture image;
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public static GUIContent none => new GUIContent("");
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea", wordWrap = true };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
    }

    /// <summary>One control drawn this frame, in screen coordinates (y down).</summary>
    public sealed class GuiControl { public string Kind, Text; public Rect Rect; public bool On, Enabled; public int Field; }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static readonly List<GuiControl> Controls = new List<GuiControl>();
        /// <summary>Text to type into the text field with this number on its next draw, set by the host.</summary>
        public static readonly Dictionary<int, string> Typed = new Dictionary<int, string>();
        internal static int fields;
        static readonly Stack<Vector2> groups = new Stack<Vector2>();
        internal static readonly Stack<Rect> clips = new Stack<Rect>();
        internal static Vector2 Offset => groups.Count == 0 ? Vector2.zero : groups.Peek();
        /// <summary>Called by the host before each OnGUI event.</summary>
        public static void BeginFrame() { Controls.Clear(); groups.Clear(); clips.Clear(); fields = GUILayout.views = 0; GUILayout.Reset(); }

        internal static Rect Screen(Rect r) => new Rect(r.x + Offset.x, r.y + Offset.y, r.width, r.height);
        /// <summary>The part of a screen rectangle inside the innermost scroll view.</summary>
        internal static Rect Clip(Rect r) => clips.Count == 0 ? r : Rect.MinMaxRect(Math.Max(r.x, clips.Peek().x), Math.Max(r.y, clips.Peek().y), Math.Min(r.xMax, clips.Peek().xMax), Math.Min(r.yMax, clips.Peek().yMax));
        internal static GuiControl Record(string kind, string text, Rect rect, bool on = false)
        {
            GuiControl control = new GuiControl { Kind = kind, Text = text ?? "", Rect = Clip(Screen(rect)), On = on, Enabled = enabled };
            if (Event.current.type != EventType.Used && (clips.Count == 0 || control.Rect.width > 0 && control.Rect.height > 0)) Controls.Add(control);
            return control;
        }
        /// <summary>
        /// Unity's buttons and toggles report a click when the mouse is released over them after
        /// being pressed there. Here a single MouseDown inside the clipped rectangle counts, and it
        /// consumes the event.
        /// </summary>
        internal static bool Clicked(GuiControl control)
        {
            Event e = Event.current;
            if (!enabled || e.type != EventType.MouseDown || !control.Rect.Contains(e.mousePosition)) return false;
            e.Use(); return true;
        }
        public static void Label(Rect position, string text) => Record("label", text, position);
        /// <summary>
        /// The style is ignored here, as in this stub's other style overloads; Unity draws and
        /// sizes the control with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", text, position);
        public static void Box(Rect position, string text) => Record("box", text, position);
        public static void Box(Rect position, string text, GUIStyle style) => Record("box", text, position);
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(Record("button", text, position));
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Clicked(Record("button", content?.text, position));
        /// <summary>
        /// Draws nothing, unlike Unity, and the texture is not recorded in Controls either.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode mode) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void BeginGroup(Rect position) => groups.Push(Offset + position.position);
        public static void EndGroup() => groups.Pop();
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Empty here, so GUI.matrix is left unchanged; Unity rotates the matrix around the pivot.
        /// </summary>
        public static void RotateAroundPivot(float angle, Vector2 pivot) { }
    }

    public sealed class GUILayoutOption { internal string Kind; internal float Value; }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GUILayout.Next(width, height, options);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUILayout.Next(style.CalcSize(content).x, style.CalcHeight(content, GUILayout.Width0), options);
    }

    public static class GUILayout
    {
        sealed class Group { public Rect Area; public bool Horizontal; public float Cursor, Extent; public int View; public Vector2 Scroll; }
        static readonly Stack<Group> groups = new Stack<Group>();
        /// <summary>Scroll positions the wheel set, by scroll view in drawing order, for the next event.</summary>
        static readonly Dictionary<int, Vector2> scrolled = new Dictionary<int, Vector2>();
        internal static int views;
        internal static Rect Last;
        internal static float Width0 => groups.Count == 0 ? 300 : Current.Horizontal ? 120 : Current.Area.width;
        static Group Current => groups.Peek();
        internal static void Reset() { groups.Clear(); groups.Push(new Group { Area = new Rect(0, 0, Screen.width, Screen.height) }); }

        public static GUILayoutOption Width(float v) => new GUILayoutOption { Kind = "w", Value = v };
        public static GUILayoutOption Height(float v) => new GUILayoutOption { Kind = "h", Value = v };
        public static GUILayoutOption ExpandWidth(bool v) => new GUILayoutOption { Kind = "ew", Value = v ? 1 : 0 };

        /// <summary>The next rectangle in the current group, in group coordinates.</summary>
        internal static Rect Next(float width, float height, GUILayoutOption[] options)
        {
            if (groups.Count == 0) Reset();
            Group g = Current;
            float w = g.Horizontal ? width : g.Area.width, h = height;
            foreach (GUILayoutOption o in options ?? new GUILayoutOption[0])
            {
                // Only Width and Height options take effect. ExpandWidth is read by nothing in
                // this stub, while Unity uses it to stretch or fit the control.
                if (o.Kind == "w") w = o.Value; else if (o.Kind == "h") h = o.Value;
            }
            Rect r = g.Horizontal ? new Rect(g.Area.x + g.Cursor, g.Area.y, w, h) : new Rect(g.Area.x, g.Area.y + g.Cursor, w, h);
            g.Cursor += (g.Horizontal ? w : h) + 4;
            g.Extent = Math.Max(g.Extent, g.Horizontal ? h : w);
            return Last = r;
        }
        static Rect Next(GUIStyle style, string text, GUILayoutOption[] options)
        {
            GUIContent content = new GUIContent(text);
            float width = groups.Count > 0 && Current.Horizontal ? Math.Max(60, style.CalcSize(content).x) : Width0;
            return Next(width, style.fixedHeight > 0 ? style.fixedHeight : style.CalcHeight(content, width), options);
        }
        static void Begin(Rect area, bool horizontal) => groups.Push(new Group { Area = area, Horizontal = horizontal });
        static void End()
        {
            Group g = groups.Pop();
            if (groups.Count == 0) { Reset(); return; }
            Next(g.Horizontal ? g.Cursor : g.Extent, g.Horizontal ? g.Extent : g.Cursor, null);
        }
        static Rect Nested(GUILayoutOption[] options, bool horizontal)
        {
            Group g = Current;
            float w = g.Horizontal ? 0 : g.Area.width, h = 0;
            foreach (GUILayoutOption o in options ?? new GUILayoutOption[0]) { if (o.Kind == "w") w = o.Value; else if (o.Kind == "h") h = o.Value; }
            return g.Horizontal ? new Rect(g.Area.x + g.Cursor, g.Area.y, w == 0 ? g.Area.width - g.Cursor : w, h == 0 ? g.Area.height : h) : new Rect(g.Area.x, g.Area.y + g.Cursor, w, h == 0 ? g.Area.height - g.Cursor : h);
        }
        public static void BeginHorizontal(params GUILayoutOption[] options) => Begin(Nested(options, true), true);
        public static void EndHorizontal() => End();
        public static void BeginVertical(params GUILayoutOption[] options) => Begin(Nested(options, false), false);
        /// <summary>
        /// The style's background, padding and margin are ignored here; Unity draws and applies
        /// them.
        /// </summary>
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => BeginVertical(options);
        public static void EndVertical() => End();
        public static void BeginArea(Rect area) { GUI.BeginGroup(area); groups.Push(new Group { Area = new Rect(0, 0, area.width, area.height) }); }
        public static void BeginArea(Rect area, GUIStyle style) => BeginArea(area);
        public static void EndArea() { groups.Pop(); GUI.EndGroup(); if (groups.Count == 0) Reset(); }
        public static Vector2 BeginScrollView(Vector2 position, params GUILayoutOption[] options)
        {
            if (scrolled.Remove(views, out Vector2 moved)) position = moved;
            Rect view = Nested(options, false);
            GUI.clips.Push(GUI.Clip(GUI.Screen(view)));
            groups.Push(new Group { Area = new Rect(view.x - position.x, view.y - position.y, view.width, view.height), View = views++, Scroll = position });
            return position;
        }
        /// <summary>
        /// The scrollbar flags and styles are ignored, and no scrollbars are drawn or recorded,
        /// unlike Unity.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 position, bool alwaysHorizontal, bool alwaysVertical, GUIStyle horizontal, GUIStyle vertical, params GUILayoutOption[] options) => BeginScrollView(position, options);
        /// <summary>The wheel over the view scrolls it by 20 pixels a line, within its content; the view takes its content's height, at most its own.</summary>
        public static void EndScrollView()
        {
            Group g = groups.Pop(); GUI.clips.Pop();
            Rect view = new Rect(g.Area.position + g.Scroll, g.Area.size);
            Event e = Event.current;
            if (e.type == EventType.ScrollWheel && GUI.Clip(GUI.Screen(view)).Contains(e.mousePosition)) { scrolled[g.View] = new Vector2(g.Scroll.x, Mathf.Clamp(g.Scroll.y + e.delta.y * 20, 0, Math.Max(0, g.Cursor - view.height))); e.Use(); }
            Next(view.width, Math.Min(g.Cursor, view.height), null);
        }
        public static void Space(float pixels) { if (groups.Count == 0) Reset(); Current.Cursor += pixels; }
        /// <summary>
        /// Takes no room here; Unity gives the flexible space whatever is left of the group.
        /// </summary>
        public static void FlexibleSpace() { }

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record("label", text, Next(style, text, options));
        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(GUI.Record("button", text, Next(style, text, options)));
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Clicked(GUI.Record("toggle", text, Next(style, text, options), value)) ? !value : value;
        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, GUI.skin.textField, options);
        /// <summary>
        /// maxLength is ignored here and in TextArea; Unity cuts the text to that length.
        /// </summary>
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, options);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => Field("textfield", text, style, options);
        public static string TextArea(string text, params GUILayoutOption[] options) => Field("textarea", text, GUI.skin.textArea, options);
        public static string TextArea(string text, int maxLength, params GUILayoutOption[] options) => TextArea(text, options);
        static string Field(string kind, string text, GUIStyle style, GUILayoutOption[] options)
        {
            GuiControl control = GUI.Record(kind, text, Next(style, text, options));
            control.Field = GUI.fields++;
            if (GUI.enabled && GUI.Typed.TryGetValue(control.Field, out string typed) && Event.current.type != EventType.Layout) { GUI.Typed.Remove(control.Field); return typed; }
            return text;
        }
        /// <summary>
        /// Only a MouseDown sets the value, from where it lands; Unity also follows the drag.
        /// </summary>
        public static float HorizontalSlider(float value, float left, float right, params GUILayoutOption[] options)
        {
            Rect r = Next(160, 18, options); GuiControl control = GUI.Record("slider", value.ToString("0.##"), r);
            Event e = Event.current;
            if (!GUI.enabled || e.type != EventType.MouseDown || !control.Rect.Contains(e.mousePosition)) return value;
            e.Use(); return left + (right - left) * Mathf.Clamp01((e.mousePosition.x - control.Rect.x) / Math.Max(1, r.width));
        }
        public static int SelectionGrid(int selected, string[] texts, int columns, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect area = Next(Width0, (texts.Length + columns - 1) / Math.Max(1, columns) * 30, options);
            float w = area.width / Math.Max(1, columns);
            for (int i = 0; i < texts.Length; i++)
                if (GUI.Clicked(GUI.Record("grid", texts[i], new Rect(area.x + i % columns * w, area.y + i / columns * 30, w - 2, 28), i == selected))) selected = i;
            return selected;
        }
    }
}
