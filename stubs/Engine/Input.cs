// Stand-in for UnityEngine's Input (keys, mouse buttons, pointer, scroll, axes), Cursor, CursorLockMode, Screen
// and Resolution. The state is what EngineHost.PressKey/ReleaseKey/Click/MoveMouse/Scroll fed in: a key pressed
// between frames is "down" during the next frame and held until released.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_PendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_PendingUp = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_AutoRelease = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        internal static Vector3 s_MousePosition;
        private static Vector3 s_LastMousePosition;
        private static Vector2 s_MouseDelta;
        internal static Vector2 s_PendingScroll;
        private static Vector2 s_Scroll;

        internal static void Press(KeyCode key)
        {
            s_AutoRelease.Remove(key);
            if (s_Held.Add(key)) s_PendingDown.Add(key);
        }

        internal static void Release(KeyCode key)
        {
            // a press not yet seen by a frame is released after that frame
            if (s_PendingDown.Contains(key)) { s_AutoRelease.Add(key); return; }
            if (s_Held.Remove(key)) s_PendingUp.Add(key);
        }

        internal static void Click(int button)
        {
            KeyCode k = KeyCode.Mouse0 + button;
            Press(k);
            s_AutoRelease.Add(k);
        }

        internal static void BeginFrame()
        {
            s_Down = new HashSet<KeyCode>(s_PendingDown);
            s_Up = new HashSet<KeyCode>(s_PendingUp);
            s_PendingDown.Clear();
            s_PendingUp.Clear();
            s_Scroll = s_PendingScroll;
            s_PendingScroll = Vector2.zero;
            s_MouseDelta = s_MousePosition - s_LastMousePosition;
            s_LastMousePosition = s_MousePosition;
        }

        internal static void EndFrame()
        {
            foreach (KeyCode k in new List<KeyCode>(s_AutoRelease))
                if (s_Down.Contains(k))
                {
                    s_AutoRelease.Remove(k);
                    if (s_Held.Remove(k)) s_PendingUp.Add(k);
                }
            s_Down.Clear();
            s_Up.Clear();
        }

        internal static void ResetAll()
        {
            s_Held.Clear(); s_PendingDown.Clear(); s_PendingUp.Clear(); s_AutoRelease.Clear();
            s_Down.Clear(); s_Up.Clear();
            s_MousePosition = s_LastMousePosition = Vector3.zero;
            s_MouseDelta = s_PendingScroll = s_Scroll = Vector2.zero;
        }

        public static bool GetKey(KeyCode key) => s_Held.Contains(key) || s_Down.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_Up.Contains(key);

        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        public static Vector3 mousePosition => s_MousePosition;
        /// <summary>How far the mouse moved since the last frame, in screen pixels (for the GUI's drag events).</summary>
        internal static Vector2 mouseDelta => s_MouseDelta;
        public static Vector2 mouseScrollDelta => s_Scroll;

        public static string inputString
        {
            get
            {
                var sb = new System.Text.StringBuilder();
                // Built from keys that went down this frame, not from typed text as in Unity.
                // Letters follow Shift, keys from Space to BackQuote give the character equal to
                // their KeyCode value with no Shift mapping, and the order follows set enumeration
                // rather than press order.
                foreach (KeyCode k in s_Down)
                {
                    if (k >= KeyCode.A && k <= KeyCode.Z)
                    {
                        char c = (char)('a' + (k - KeyCode.A));
                        sb.Append(GetKey(KeyCode.LeftShift) || GetKey(KeyCode.RightShift) ? char.ToUpperInvariant(c) : c);
                    }
                    else if (k >= KeyCode.Space && k <= KeyCode.BackQuote) sb.Append((char)(int)k);
                    else if (k == KeyCode.Backspace) sb.Append('\b');
                    else if (k == KeyCode.Return || k == KeyCode.KeypadEnter) sb.Append('\n');
                }
                return sb.ToString();
            }
        }

        /// <summary>Axes from the held keys (Horizontal/Vertical) and the mouse movement (Mouse X/Y).</summary>
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                // Unity's default axes ramp toward the target with sensitivity and gravity. Here
                // the value jumps straight to -1, 0 or 1 from the held keys, and opposite keys
                // held together cancel to 0.
                case "Horizontal": return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f);
                case "Mouse X": return s_MouseDelta.x * 0.1f;
                case "Mouse Y": return s_MouseDelta.y * 0.1f;
            }
            throw new ArgumentException("Input Axis " + axisName + " is not setup.");
        }
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2
    }

    public static class Cursor
    {
        /// <summary>
        /// Only stored; unlike Unity, Locked neither hides nor centres the pointer.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public struct RefreshRate
    {
        public uint numerator;
        public uint denominator;
        public double value => denominator == 0 ? 0.0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => width + " x " + height + " @ " + refreshRateRatio.value + "Hz";
    }

    public static class Screen
    {
        private static readonly RefreshRate Hz60 = new RefreshRate { numerator = 60, denominator = 1 };

        /// <summary>
        /// Fixed at 1920x1080, unlike Unity, which reports the actual screen or window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;

        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRateRatio = Hz60 };

        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 1280, height = 720, refreshRateRatio = Hz60 },
            new Resolution { width = 1920, height = 1080, refreshRateRatio = Hz60 },
        };
    }
}
