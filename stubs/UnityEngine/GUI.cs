// Part of the engine stand-in (a plain stand-in for the game engine, not the engine):
// the immediate-mode GUI: controls, events, contents, focus and the clipboard. Controls take
// input as the engine's do; what a Repaint draws is recorded by GUIDriver, nothing is rendered.
using System;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseDrag = 3,
        KeyDown = 4,
        Repaint = 7,
        Layout = 8,
        Ignore = 11,
        Used = 12
    }

    public enum FocusType
    {
        Keyboard = 1,
        Passive = 2
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1
    }

    public class GUIContent
    {
        public string text { get; set; }
        public string tooltip { get; set; }

        public GUIContent()
        {
            text = "";
            tooltip = "";
        }

        public GUIContent(string text)
        {
            this.text = text;
            tooltip = "";
        }

        public GUIContent(string text, string tooltip)
        {
            this.text = text;
            this.tooltip = tooltip;
        }
    }

    public class Event
    {
        EventType eventType;

        // The mouse in screen pixels; mousePosition maps it into the current GUI coordinates.
        internal Vector2 screenMouse;
        // Text typed into the focused field (a KeyDown with no key), or null.
        internal string typedText;

        internal Event(EventType type, Vector2 screenMouse)
        {
            eventType = type;
            this.screenMouse = screenMouse;
        }

        public static Event current { get; internal set; }

        public EventType type
        {
            get { return eventType; }
            set { eventType = value; }
        }

        // Through the inverse of GUI.matrix, then relative to the current group or scroll view;
        // outside the visible part of the group it is far away, so nothing there is hit.
        public Vector2 mousePosition
        {
            get { return GUIDriver.ScreenToLocal(screenMouse); }
        }

        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }

        public bool isKey
        {
            get { return eventType == EventType.KeyDown; }
        }

        public bool isMouse
        {
            get { return eventType == EventType.MouseDown || eventType == EventType.MouseUp || eventType == EventType.MouseDrag; }
        }

        // Marks the event used, so later controls do not act on it; Layout and Repaint cannot be.
        public void Use()
        {
            if (eventType != EventType.Repaint && eventType != EventType.Layout)
            {
                eventType = EventType.Used;
            }
        }
    }

    public class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }

        public static int GetControlID(FocusType focus)
        {
            return GUIDriver.NextControlID();
        }

        // Rotates the following drawing by angle degrees around a point in the current GUI
        // coordinates, as the engine does.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 mat = GUI.matrix;
            Vector2 point = GUIDriver.LocalToTop(pivotPoint);
            Matrix4x4 newMat = Matrix4x4.TRS(point, Quaternion.Euler(0, 0, angle), Vector3.one) *
                Matrix4x4.TRS(-point, Quaternion.identity, Vector3.one);
            GUI.matrix = newMat * mat;
        }
    }

    public class TextEditor
    {
        public GUIContent content = new GUIContent();
        public int cursorIndex;
        public int selectIndex;

        public void SelectAll()
        {
            cursorIndex = 0;
            selectIndex = content.text.Length;
        }

        // Copies the selection to the clipboard; there is no host clipboard, so it is printed.
        public void Copy()
        {
            if (cursorIndex == selectIndex)
            {
                return;
            }
            int start = Math.Min(cursorIndex, selectIndex);
            string copied = content.text.Substring(start, Math.Abs(selectIndex - cursorIndex));
            EngineLoop.Print("Copied to clipboard: " + copied);
        }
    }

    public class Graphics
    {
        // Draws straight to the screen in the engine; nothing is rendered here.
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder,
            int topBorder, int bottomBorder, Color color, Material mat)
        {
        }
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin s_Skin;
        static Matrix4x4 s_Matrix = Matrix4x4.identity;

        public static GUISkin skin
        {
            get { return s_Skin != null ? s_Skin : GUISkin.Default; }
            set { s_Skin = value; }
        }

        public static Matrix4x4 matrix
        {
            get { return s_Matrix; }
            set { s_Matrix = value; }
        }

        public static Color color { get; set; }
        // Lower depth draws on top of and gets input before higher depth (per behaviour).
        public static int depth { get; set; }
        // The tooltip of the control under the mouse, from its GUIContent.
        public static string tooltip { get; set; }

        static GUI()
        {
            ResetState();
        }

        // The state each OnGUI call starts with.
        internal static void ResetState()
        {
            s_Skin = null;
            s_Matrix = Matrix4x4.identity;
            color = Color.white;
            tooltip = "";
        }

        // ---- Labels and boxes ----

        public static void Label(Rect position, string text)
        {
            GUIDriver.Record("label", text, position, null);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Label(position, text);
        }

        public static void Box(Rect position, string text)
        {
            GUIDriver.Record("box", text, position, null);
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
            Box(position, text);
        }

        // ---- Buttons ----

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return Button(position, new GUIContent(text), style);
        }

        // True on the mouse-up of a click that went down on the button.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            CheckTooltip(position, content);
            if (Event.current.type == EventType.Repaint)
            {
                GUIDriver.Record("button", content.text, position, content.text == "" ? "[" + style.name + "]" : null);
            }
            return Clicked(id, position);
        }

        // True while held: on the Repaint of a frame in which it is pressed, and on the release
        // inside it.
        public static bool RepeatButton(Rect position, string text, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event evt = Event.current;
            if (evt.type == EventType.Repaint)
            {
                GUIDriver.Record("button", text, position, text == "" ? "[" + style.name + "]" : null);
                return id == GUIUtility.hotControl && position.Contains(evt.mousePosition);
            }
            return Clicked(id, position);
        }

        // ---- Toggle ----

        // Flips on the release of a click that went down on it.
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            if (Event.current.type == EventType.Repaint)
            {
                GUIDriver.Record(value ? "toggle on" : "toggle off", text, position, null);
            }
            return Clicked(id, position) ? !value : value;
        }

        // The press of a button or toggle: a press on it takes hotControl and both its events are
        // used, so the first control to claim a press gets it. True on the release inside it.
        static bool Clicked(int id, Rect position)
        {
            Event evt = Event.current;
            switch (evt.type)
            {
                case EventType.MouseDown:
                    if (position.Contains(evt.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        evt.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        evt.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        evt.Use();
                        return position.Contains(evt.mousePosition);
                    }
                    break;
            }
            return false;
        }

        // ---- Text fields ----

        public static string TextField(Rect position, string text, GUIStyle style)
        {
            return TextField(position, text, -1, style);
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            return DoTextField(position, text, maxLength, false, '\0', "textfield");
        }

        public static string PasswordField(Rect position, string password, char maskChar, GUIStyle style)
        {
            return PasswordField(position, password, maskChar, -1, style);
        }

        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style)
        {
            return DoTextField(position, password, maxLength, false, maskChar, "password");
        }

        public static string TextArea(Rect position, string text, GUIStyle style)
        {
            return TextArea(position, text, -1, style);
        }

        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style)
        {
            return DoTextField(position, text, maxLength, true, '\0', "textarea");
        }

        // A click gives the field keyboard focus; while focused, typed text replaces its value and
        // keys edit it at the end. A maxLength of 0 or more cuts the text to that length.
        static string DoTextField(Rect position, string text, int maxLength, bool multiline, char maskChar, string kind)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            if (maxLength >= 0 && text.Length > maxLength)
            {
                text = text.Substring(0, maxLength);
            }
            Event evt = Event.current;
            switch (evt.type)
            {
                case EventType.MouseDown:
                    if (position.Contains(evt.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        GUIUtility.keyboardControl = id;
                        evt.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        evt.Use();
                    }
                    break;
                case EventType.KeyDown:
                    if (GUIUtility.keyboardControl != id)
                    {
                        break;
                    }
                    string edited = null;
                    if (evt.typedText != null)
                    {
                        edited = evt.typedText;
                    }
                    else if (evt.keyCode == KeyCode.Backspace)
                    {
                        edited = text.Length > 0 ? text.Substring(0, text.Length - 1) : text;
                    }
                    else if (evt.keyCode == KeyCode.Return && multiline)
                    {
                        edited = text + "\n";
                    }
                    else if (evt.character >= ' ')
                    {
                        edited = text + evt.character;
                    }
                    if (edited != null)
                    {
                        if (maxLength >= 0 && edited.Length > maxLength)
                        {
                            edited = edited.Substring(0, maxLength);
                        }
                        text = edited;
                        evt.Use();
                    }
                    break;
                case EventType.Repaint:
                    string shown = maskChar != '\0' ? new string(maskChar, text.Length) : text;
                    GUIDriver.Record(kind, shown, position, GUIUtility.keyboardControl == id ? "(focused)" : null);
                    break;
            }
            return text;
        }

        // ---- Sliders and scrollbars ----

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            return HorizontalSlider(position, value, leftValue, rightValue, skin.GetStyle("horizontalslider"), skin.GetStyle("horizontalsliderthumb"));
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            return DoSlider(position, value, 0, leftValue, rightValue, thumb, true, "slider");
        }

        public static float VerticalSlider(Rect position, float value, float topValue, float bottomValue, GUIStyle slider, GUIStyle thumb)
        {
            return DoSlider(position, value, 0, topValue, bottomValue, thumb, false, "vslider");
        }

        public static float VerticalScrollbar(Rect position, float value, float size, float topValue, float bottomValue)
        {
            return Scroller(position, value, size, topValue, bottomValue, false);
        }

        // A scrollbar's value stays within start .. end - size.
        static float Scroller(Rect position, float value, float size, float start, float end, bool horizontal)
        {
            value = DoSlider(position, value, size, start, end, null, horizontal, "scrollbar");
            if (start < end)
            {
                value = Mathf.Clamp(value, start, end - size);
            }
            else
            {
                value = Mathf.Clamp(value, end, start - size);
            }
            return value;
        }

        // A press on the slider sets the value at the pressed point (the thumb centred there) and
        // drags it until the release.
        static float DoSlider(Rect position, float value, float size, float start, float end, GUIStyle thumb, bool horizontal, string kind)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event evt = Event.current;
            switch (evt.type)
            {
                case EventType.MouseDown:
                    if (position.Contains(evt.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        value = SliderValueAt(position, evt.mousePosition, size, start, end, thumb, horizontal);
                        evt.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        value = SliderValueAt(position, evt.mousePosition, size, start, end, thumb, horizontal);
                        evt.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        evt.Use();
                    }
                    break;
                case EventType.Repaint:
                    // Sliders show their value; scrollbars the fraction scrolled (0 top, 1 bottom).
                    float shown = value;
                    if (kind == "scrollbar")
                    {
                        float range = end - size - start;
                        shown = range != 0 ? (value - start) / range : 0;
                    }
                    GUIDriver.Record(kind, null, position, shown.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
                    break;
            }
            return value;
        }

        static float SliderValueAt(Rect position, Vector2 point, float size, float start, float end, GUIStyle thumb, bool horizontal)
        {
            float track = horizontal ? position.width : position.height;
            float offset = horizontal ? point.x - position.x : point.y - position.y;
            float thumbLength;
            if (size > 0)
            {
                thumbLength = Mathf.Min(track, track * size / Mathf.Abs(end - start));
            }
            else
            {
                thumbLength = thumb != null ? (horizontal ? thumb.fixedWidth : thumb.fixedHeight) : 0;
            }
            float t = track - thumbLength > 0 ? (offset - thumbLength / 2) / (track - thumbLength) : 0;
            return start + Mathf.Clamp01(t) * (end - size - start);
        }

        // ---- Groups and scroll views ----

        // Controls inside are placed relative to the group and clipped to it.
        public static void BeginGroup(Rect position)
        {
            GUIDriver.PushClip(position, Vector2.zero);
        }

        public static void EndGroup()
        {
            GUIDriver.PopClip();
        }

        // Shows viewRect through position, moved by scrollPosition; scrollbars appear where the
        // view is larger than the visible area and a click on them scrolls to that point.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            GUIStyle hBar = skin.GetStyle("horizontalscrollbar");
            GUIStyle vBar = skin.GetStyle("verticalscrollbar");
            Rect clipRect = position;
            bool needH = viewRect.width > clipRect.width;
            bool needV = viewRect.height > clipRect.height;
            if (needH)
            {
                clipRect.height -= hBar.fixedHeight + hBar.margin.top;
            }
            if (needV)
            {
                clipRect.width -= vBar.fixedWidth + vBar.margin.left;
            }
            if (!needH && needV && viewRect.width > clipRect.width)
            {
                needH = true;
                clipRect.height -= hBar.fixedHeight + hBar.margin.top;
            }
            if (!needV && needH && viewRect.height > clipRect.height)
            {
                needV = true;
                clipRect.width -= vBar.fixedWidth + vBar.margin.left;
            }

            if (needH)
            {
                scrollPosition.x = Scroller(
                    new Rect(position.x, position.yMax - hBar.fixedHeight, clipRect.width, hBar.fixedHeight),
                    scrollPosition.x, Mathf.Min(clipRect.width, viewRect.width), 0, viewRect.width, true);
            }
            else
            {
                scrollPosition.x = 0;
            }
            if (needV)
            {
                scrollPosition.y = Scroller(
                    new Rect(clipRect.xMax + vBar.margin.left, clipRect.y, vBar.fixedWidth, clipRect.height),
                    scrollPosition.y, Mathf.Min(clipRect.height, viewRect.height), 0, viewRect.height, false);
            }
            else
            {
                scrollPosition.y = 0;
            }

            GUIDriver.PushClip(clipRect, new Vector2(Mathf.Round(-scrollPosition.x - viewRect.x), Mathf.Round(-scrollPosition.y - viewRect.y)));
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            GUIDriver.PopClip();
        }

        // ---- Windows ----

        // Registered on the Layout event and kept for the frame's later events: the window gets
        // input before other controls and is drawn after them, its function running inside a
        // group at clientRect.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            GUIDriver.DoWindow(id, clientRect, func, text, false);
            return clientRect;
        }

        // As Window, and while it is shown, other controls get no input.
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text)
        {
            GUIDriver.DoWindow(id, clientRect, func, text, true);
            return clientRect;
        }

        // ---- Textures ----

        // Nothing is rendered, and textures are left out of the screen description.
        public static void DrawTexture(Rect position, Texture image)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
        }

        // ---- Focus ----

        // Names the next control, so FocusControl can find it.
        public static void SetNextControlName(string name)
        {
            GUIDriver.nextControlName = name;
        }

        // Gives keyboard focus to the named control (at once if it was made in this event,
        // otherwise when it is made).
        public static void FocusControl(string name)
        {
            int id;
            if (name != null && GUIDriver.namedControls.TryGetValue(name, out id))
            {
                GUIUtility.keyboardControl = id;
            }
            else if (string.IsNullOrEmpty(name))
            {
                GUIUtility.keyboardControl = 0;
            }
            else
            {
                GUIDriver.pendingFocusName = name;
            }
        }

        static void CheckTooltip(Rect position, GUIContent content)
        {
            if (!string.IsNullOrEmpty(content.tooltip) && position.Contains(Event.current.mousePosition))
            {
                tooltip = content.tooltip;
            }
        }
    }
}
