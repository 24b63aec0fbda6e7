// Part of the engine stand-in (a plain stand-in for the game engine, not the engine):
// the GUI driver. Each frame it sends the GUI events (Layout, the queued input, Repaint) to the
// OnGUI calls and the windows, keeps the group/scroll view stack, and records what the Repaint
// drew so that a person or a test can read the screen and click on it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    internal static class GUIDriver
    {
        // One control drawn in a Repaint: its kind, text, visible rect in screen pixels and a note
        // (value, focus, style name).
        class Drawn
        {
            public string kind;
            public string text;
            public Rect rect;
            public string note;
        }

        // A group or scroll view: the origin of its coordinates and its visible area, both in
        // top-level GUI coordinates (before GUI.matrix).
        struct Clip
        {
            public Vector2 offset;
            public Rect rect;
        }

        // A window registered on the frame's Layout, with the GUI state it was called with.
        class Window
        {
            public int id;
            public Rect rect;
            public GUI.WindowFunction func;
            public string title;
            public bool modal;
            public Matrix4x4 matrix;
            public GUISkin skin;
            public Color color;
        }

        static readonly Vector2 farAway = new Vector2(-10000, -10000);

        static readonly List<Event> queue = new List<Event>();
        static readonly List<Clip> clips = new List<Clip>();
        static readonly List<Window> windows = new List<Window>();
        static readonly List<int> depths = new List<int>();
        static List<Drawn> drawing;
        static List<Drawn> lastFrame = new List<Drawn>();
        // Where the mouse was last, in screen pixels.
        static Vector2 mouse = farAway;
        static int idBase;
        static int idCount;

        internal static readonly Dictionary<string, int> namedControls = new Dictionary<string, int>();
        internal static string nextControlName;
        internal static string pendingFocusName;

        // ---- The joints ----

        // Runs the frame's GUI events: Layout, each queued input event, then Repaint.
        internal static void RunFrame(IList<Action> onGUICalls)
        {
            if (depths.Count != onGUICalls.Count)
            {
                depths.Clear();
                depths.AddRange(new int[onGUICalls.Count]);
            }
            List<Event> events = new List<Event>(queue);
            queue.Clear();
            drawing = new List<Drawn>();

            RunEvent(new Event(EventType.Layout, mouse), onGUICalls);
            foreach (Event evt in events)
            {
                RunEvent(evt, onGUICalls);
            }
            RunEvent(new Event(EventType.Repaint, mouse), onGUICalls);

            lastFrame = drawing;
            drawing = null;
            pendingFocusName = null;
            Event.current = null;
        }

        // A click: the mouse goes down and up at the point.
        internal static void QueueClick(Vector2 screenPoint)
        {
            queue.Add(new Event(EventType.MouseDown, screenPoint));
            queue.Add(new Event(EventType.MouseUp, screenPoint));
        }

        internal static void QueueKey(KeyCode key)
        {
            Event evt = new Event(EventType.KeyDown, mouse);
            evt.keyCode = key;
            evt.character = CharacterOf(key);
            queue.Add(evt);
        }

        // The focused text field takes the text in place of its value.
        internal static void QueueType(string text)
        {
            Event evt = new Event(EventType.KeyDown, mouse);
            evt.typedText = text;
            queue.Add(evt);
        }

        // A control drawn last frame with this text (as drawn or as described): the last one that
        // takes a click (not a label, box or window title), else the last one of any kind.
        internal static bool TryFindControl(string text, out Vector2 centre)
        {
            List<Drawn> named = lastFrame.Where(d => d.text != null && (d.text == text || Escape(d.text) == text)).ToList();
            Drawn found = named.LastOrDefault(d => d.kind != "label" && d.kind != "box" && d.kind != "window") ?? named.LastOrDefault();
            centre = found != null ? found.rect.center : Vector2.zero;
            return found != null;
        }

        // One line per control drawn last frame, in drawing order.
        internal static IEnumerable<string> DescribeLastFrame()
        {
            List<string> lines = new List<string>();
            foreach (Drawn d in lastFrame)
            {
                string line = d.kind;
                if (d.text != null)
                {
                    line += " \"" + Escape(d.text) + "\"";
                }
                if (d.note != null)
                {
                    line += " " + d.note;
                }
                line += string.Format(CultureInfo.InvariantCulture, " at {0},{1} {2}x{3}",
                    Mathf.RoundToInt(d.rect.x), Mathf.RoundToInt(d.rect.y),
                    Mathf.RoundToInt(d.rect.width), Mathf.RoundToInt(d.rect.height));
                lines.Add(line);
            }
            return lines;
        }

        // ---- Events ----

        static void RunEvent(Event evt, IList<Action> onGUICalls)
        {
            Event.current = evt;
            namedControls.Clear();
            nextControlName = null;
            EventType original = evt.type;
            bool input = evt.isMouse || evt.isKey;
            if (evt.isMouse)
            {
                mouse = evt.screenMouse;
            }
            if (original == EventType.Layout)
            {
                windows.Clear();
            }
            bool modal = windows.Exists(w => w.modal);

            if (input)
            {
                RunWindows(evt, true);
            }

            // Repaint draws from the highest depth down; input goes to the lowest depth first.
            IEnumerable<int> order = input
                ? Enumerable.Range(0, onGUICalls.Count).OrderBy(i => depths[i])
                : Enumerable.Range(0, onGUICalls.Count).OrderByDescending(i => depths[i]);
            foreach (int i in order.ToList())
            {
                if (input && modal && evt.type != EventType.Used)
                {
                    evt.type = EventType.Ignore;
                }
                GUI.ResetState();
                GUI.depth = depths[i];
                clips.Clear();
                idBase = (i + 1) * 100000;
                idCount = 0;
                onGUICalls[i]();
                depths[i] = GUI.depth;
            }
            clips.Clear();

            if (!input)
            {
                RunWindows(evt, false);
            }
            if (original == EventType.MouseUp)
            {
                GUIUtility.hotControl = 0;
            }
        }

        // Input reaches the topmost window first (only the modal one, if there is one), and a
        // press inside a window goes no further; Layout and Repaint go to every window, the modal
        // one last.
        static void RunWindows(Event evt, bool input)
        {
            List<Window> list = windows.Where(w => !w.modal).Concat(windows.Where(w => w.modal)).ToList();
            if (!input)
            {
                foreach (Window w in list)
                {
                    CallWindow(w);
                }
                return;
            }
            if (list.Exists(w => w.modal))
            {
                list = list.Where(w => w.modal).ToList();
            }
            list.Reverse();
            foreach (Window w in list)
            {
                if (evt.type == EventType.Used)
                {
                    break;
                }
                CallWindow(w);
                Vector2 point = w.matrix.inverse.MultiplyPoint3x4(evt.screenMouse);
                if (evt.isMouse && w.rect.Contains(point))
                {
                    evt.Use();
                }
            }
        }

        static void CallWindow(Window w)
        {
            GUI.ResetState();
            GUI.matrix = w.matrix;
            GUI.skin = w.skin;
            GUI.color = w.color;
            clips.Clear();
            idBase = 200000000 + Math.Abs(w.id % 1000) * 100000;
            idCount = 0;
            Record("window", w.title, w.rect, null);
            PushClip(w.rect, Vector2.zero);
            try
            {
                w.func(w.id);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            clips.Clear();
        }

        // GUI.Window and GUI.ModalWindow: registered on Layout; later calls in the frame update it.
        // A window first called after the Layout shows from the next frame.
        internal static void DoWindow(int id, Rect rect, GUI.WindowFunction func, string title, bool modal)
        {
            Window w = windows.Find(x => x.id == id);
            if (Event.current.type == EventType.Layout && w == null)
            {
                w = new Window();
                windows.Add(w);
            }
            if (w == null)
            {
                return;
            }
            w.id = id;
            w.rect = rect;
            w.func = func;
            w.title = title;
            w.modal = modal;
            w.matrix = GUI.matrix;
            w.skin = GUI.skin;
            w.color = GUI.color;
        }

        // ---- Control ids and focus ----

        // Ids count up from a base per OnGUI call or window, so the same control gets the same id
        // in every event while the GUI code runs the same way.
        internal static int NextControlID()
        {
            int id = idBase + ++idCount;
            if (nextControlName != null)
            {
                namedControls[nextControlName] = id;
                if (pendingFocusName == nextControlName)
                {
                    GUIUtility.keyboardControl = id;
                    pendingFocusName = null;
                }
                nextControlName = null;
            }
            return id;
        }

        // ---- Groups, scroll views and coordinates ----

        // Opens a clip at rect (in the current coordinates); its contents are moved by scroll.
        internal static void PushClip(Rect rect, Vector2 scroll)
        {
            Vector2 parent = clips.Count > 0 ? clips[clips.Count - 1].offset : Vector2.zero;
            Rect visible = new Rect(rect.x + parent.x, rect.y + parent.y, rect.width, rect.height);
            if (clips.Count > 0)
            {
                visible = Intersect(visible, clips[clips.Count - 1].rect);
            }
            Clip clip = new Clip();
            clip.offset = new Vector2(rect.x + parent.x + scroll.x, rect.y + parent.y + scroll.y);
            clip.rect = visible;
            clips.Add(clip);
        }

        internal static void PopClip()
        {
            if (clips.Count > 0)
            {
                clips.RemoveAt(clips.Count - 1);
            }
        }

        internal static Vector2 LocalToTop(Vector2 point)
        {
            return clips.Count > 0 ? point + clips[clips.Count - 1].offset : point;
        }

        // A screen point in the current GUI coordinates; outside the visible part of the current
        // group it is far away.
        internal static Vector2 ScreenToLocal(Vector2 screenPoint)
        {
            Vector2 top = GUI.matrix.inverse.MultiplyPoint3x4(screenPoint);
            if (clips.Count == 0)
            {
                return top;
            }
            Clip clip = clips[clips.Count - 1];
            if (!clip.rect.Contains(top))
            {
                return farAway;
            }
            return top - clip.offset;
        }

        // Records a control drawn in a Repaint, at its visible rect in screen pixels. Labels and
        // boxes without text, and controls outside their group, are left out.
        internal static void Record(string kind, string text, Rect rect, string note)
        {
            if (drawing == null || Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            if ((kind == "label" || kind == "box") && string.IsNullOrEmpty(text))
            {
                return;
            }
            Vector2 offset = clips.Count > 0 ? clips[clips.Count - 1].offset : Vector2.zero;
            Rect top = new Rect(rect.x + offset.x, rect.y + offset.y, rect.width, rect.height);
            if (clips.Count > 0)
            {
                Rect visible = clips[clips.Count - 1].rect;
                if (top.xMin >= visible.xMax || Mathf.Max(top.xMax, top.xMin + 1) <= visible.xMin ||
                    top.yMin >= visible.yMax || Mathf.Max(top.yMax, top.yMin + 1) <= visible.yMin)
                {
                    return;
                }
                top = Intersect(top, visible);
            }
            Drawn d = new Drawn();
            d.kind = kind;
            d.text = text;
            d.rect = ToScreen(top);
            d.note = note;
            drawing.Add(d);
        }

        // The screen rect covering a top-level rect after GUI.matrix.
        static Rect ToScreen(Rect rect)
        {
            Matrix4x4 m = GUI.matrix;
            Vector3[] corners =
            {
                m.MultiplyPoint3x4(new Vector3(rect.xMin, rect.yMin, 0)),
                m.MultiplyPoint3x4(new Vector3(rect.xMax, rect.yMin, 0)),
                m.MultiplyPoint3x4(new Vector3(rect.xMin, rect.yMax, 0)),
                m.MultiplyPoint3x4(new Vector3(rect.xMax, rect.yMax, 0))
            };
            float xMin = corners.Min(c => c.x);
            float yMin = corners.Min(c => c.y);
            return new Rect(xMin, yMin, corners.Max(c => c.x) - xMin, corners.Max(c => c.y) - yMin);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float xMin = Mathf.Max(a.xMin, b.xMin);
            float yMin = Mathf.Max(a.yMin, b.yMin);
            float xMax = Mathf.Max(xMin, Mathf.Min(a.xMax, b.xMax));
            float yMax = Mathf.Max(yMin, Mathf.Min(a.yMax, b.yMax));
            return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        static string Escape(string text)
        {
            return text.Replace("\r\n", "\\n").Replace("\n", "\\n");
        }

        // The character a key types: printable keys their ASCII character, keypad plus '+',
        // others none.
        static char CharacterOf(KeyCode key)
        {
            int code = (int)key;
            if (code >= 32 && code <= 126)
            {
                return (char)code;
            }
            if (key == KeyCode.KeypadPlus)
            {
                return '+';
            }
            return '\0';
        }
    }
}
