// Stand-in for UnityEngine's immediate-mode GUI: GUI (color, depth, matrix, DrawTexture, clips and groups),
// GUIUtility, ScaleMode, Event and EventType, Font. State set is kept and read back; nothing is drawn.
// Event.current is a Repaint event; Event.TakeFrameEvents gives the host the frame's OnGUI passes: this frame's
// input (keys and mouse buttons down/up, a drag while a button is held and the mouse moves, scroll, from Input, and
// any queued with Event.Enqueue), then a Repaint.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Font : Object
    {
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2,
    }

    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        Used = 12,
        Ignore = 11,
    }

    public sealed class Event
    {
        static readonly Queue<Event> queued = new Queue<Event>();
        static Event cur = new Event { type = EventType.Repaint };

        public Event() { }

        /// <summary>The event being handled by OnGUI: a Repaint event unless the host hands input ones.</summary>
        public static Event current
        {
            get { return cur; }
            set { cur = value ?? new Event { type = EventType.Repaint }; }
        }

        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool control { get; set; }
        public bool command { get; set; }

        public void Use() { type = EventType.Used; }

        /// <summary>Host API: queues an input event for the next OnGUI pass.</summary>
        public static void Enqueue(Event e) { queued.Enqueue(e); }

        /// <summary>Host API: the events of this frame's OnGUI passes, each to be set as Event.current in turn: this
        /// frame's input from Input (keys down and up, mouse buttons down and up, scroll), the queued ones, then a Repaint.</summary>
        public static List<Event> TakeFrameEvents()
        {
            // GUI coordinates start at the top left of the screen.
            Vector3 m = Input.mousePosition;
            var mouse = new Vector2(m.x, Screen.height - m.y);
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool cmd = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand);
            var r = new List<Event>();
            Vector2 d = Input.mouseDelta;
            var moved = new Vector2(d.x, -d.y);
            bool dragged = false;
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                if (k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6)
                {
                    int b = k - KeyCode.Mouse0;
                    if (Input.GetKeyDown(k)) r.Add(new Event { type = EventType.MouseDown, button = b, mousePosition = mouse, control = ctrl, command = cmd });
                    // One drag a frame, for the first button held down from an earlier frame.
                    else if (!dragged && Input.GetKey(k) && moved != Vector2.zero)
                    {
                        dragged = true;
                        r.Add(new Event { type = EventType.MouseDrag, button = b, mousePosition = mouse, delta = moved, control = ctrl, command = cmd });
                    }
                    if (Input.GetKeyUp(k)) r.Add(new Event { type = EventType.MouseUp, button = b, mousePosition = mouse, control = ctrl, command = cmd });
                    continue;
                }
                if (Input.GetKeyDown(k)) r.Add(new Event { type = EventType.KeyDown, keyCode = k, mousePosition = mouse, control = ctrl, command = cmd });
                if (Input.GetKeyUp(k)) r.Add(new Event { type = EventType.KeyUp, keyCode = k, mousePosition = mouse, control = ctrl, command = cmd });
            }
            foreach (char c in Input.inputString)
                r.Add(new Event { type = EventType.KeyDown, character = c, mousePosition = mouse, control = ctrl, command = cmd });
            Vector2 s = Input.mouseScrollDelta;
            // The GUI's scroll runs the other way to Input's, three lines a notch.
            if (s != Vector2.zero) r.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(s.x, -s.y * 3f), mousePosition = mouse });
            r.AddRange(queued);
            queued.Clear();
            r.Add(new Event { type = EventType.Repaint, mousePosition = mouse });
            return r;
        }
    }

    public class GUI
    {
        static readonly Stack<Vector2> clips = new Stack<Vector2>();

        public static Color color { get; set; } = new Color(1, 1, 1, 1);
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>Where the current clip or group begins on the screen (GUI coordinates).</summary>
        internal static Vector2 ClipOffset { get { return clips.Count > 0 ? clips.Peek() : Vector2.zero; } }

        public static void DrawTexture(Rect position, Texture image) { DrawTexture(position, image, ScaleMode.StretchToFill); }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { DrawTexture(position, image, scaleMode, true); }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            DrawTexture(position, image, scaleMode, alphaBlend, 0f);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect)
        {
            if (image == null) throw new ArgumentNullException(nameof(image), "Texture is null");
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            DrawTextureWithTexCoords(position, image, texCoords, true);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (image == null) throw new ArgumentNullException(nameof(image), "Texture is null");
        }

        public static void BeginClip(Rect position)
        {
            Vector2 o = ClipOffset;
            clips.Push(new Vector2(o.x + position.x, o.y + position.y));
        }

        public static void EndClip()
        {
            if (clips.Count == 0) throw new InvalidOperationException("EndClip without BeginClip");
            clips.Pop();
        }

        public static void BeginGroup(Rect position) { BeginClip(position); }
        public static void EndGroup() { EndClip(); }
    }

    public class GUIUtility
    {
        static string copyBuffer = "";

        /// <summary>The clipboard (this process's own).</summary>
        public static string systemCopyBuffer
        {
            get { return copyBuffer; }
            set { copyBuffer = value ?? ""; }
        }

        /// <summary>Rotates GUI.matrix by angle degrees around a point of the current clip.</summary>
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Matrix4x4 mat = GUI.matrix;
            Vector2 o = GUI.ClipOffset;
            var p = new Vector3(pivotPoint.x + o.x, pivotPoint.y + o.y, 0f);
            Matrix4x4 rot = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one);
            GUI.matrix = rot * mat;
        }
    }
}
