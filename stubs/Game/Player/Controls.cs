// Stand-in for the host game's controls and view: InputManager (named buttons and sticks, read here from the
// engine's keyboard and mouse), CL_CameraControl (camera shake, as static calls anyone can make) and ViewSway (the
// held item's sway towards a target offset).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class InputManager : MonoBehaviour
{
    /// <summary>A button's state this frame.</summary>
    public class ButtonInput
    {
        public string name = "";
        public bool Down;
        public bool Pressed;
        public bool Up;
    }

    /// <summary>A stick's state this frame.</summary>
    public class VectorInput
    {
        public string name = "";
        public Vector2 vector;
    }

    public static InputManager instance;
    public static Rewired.ControllerMap defaultKeyboardMap;
    public static Rewired.ControllerMap defaultMouseMap;
    public static Rewired.ControllerMap defaultControllerMap;

    /// <summary>The default bindings: a key, or a mouse button when the key is None.</summary>
    static readonly Dictionary<string, (KeyCode key, int mouse)> defaults = new Dictionary<string, (KeyCode, int)>
    {
        { "Jump", (KeyCode.Space, -1) },
        { "Sprint", (KeyCode.LeftShift, -1) },
        { "Crouch", (KeyCode.LeftControl, -1) },
        { "Focus", (KeyCode.F, -1) },
        { "Rotate", (KeyCode.R, -1) },
        { "Pause", (KeyCode.Escape, -1) },
        { "Inventory", (KeyCode.Tab, -1) },
        { "UIBackButton", (KeyCode.Escape, -1) },
        { "Interact", (KeyCode.E, -1) },
        { "Hand-Left", (KeyCode.None, 0) },
        { "Hand-Right", (KeyCode.None, 1) },
        { "Throw-L", (KeyCode.Q, -1) },
        { "Throw-R", (KeyCode.G, -1) }
    };

    static readonly Dictionary<string, (KeyCode key, int mouse)> bindings = new Dictionary<string, (KeyCode, int)>(defaults);

    public virtual void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ButtonInput GetButton(string name)
    {
        ButtonInput b = new ButtonInput { name = name ?? "" };
        if (name == null || !bindings.TryGetValue(name, out var bind)) return b;
        if (bind.mouse >= 0)
        {
            b.Down = Input.GetMouseButtonDown(bind.mouse);
            b.Pressed = Input.GetMouseButton(bind.mouse);
            b.Up = Input.GetMouseButtonUp(bind.mouse);
        }
        else
        {
            b.Down = Input.GetKeyDown(bind.key);
            b.Pressed = Input.GetKey(bind.key);
            b.Up = Input.GetKeyUp(bind.key);
        }
        return b;
    }

    /// <summary>"Move" is WASD; anything else is still.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static VectorInput GetVector(string name)
    {
        VectorInput v = new VectorInput { name = name ?? "" };
        if (name == "Move")
        {
            float x = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
            float y = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            v.vector = Vector2.ClampMagnitude(new Vector2(x, y), 1f);
        }
        return v;
    }

    /// <summary>The mouse's look this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetLookVector()
    {
        return new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
    }

    public static bool IsGamepad()
    {
        return false;
    }

    public void ResetBindingToDefault(string action)
    {
        if (action != null && defaults.TryGetValue(action, out var bind)) bindings[action] = bind;
    }
}

/// <summary>The camera's shake: static calls that add to the shake, which dies away.</summary>
public class CL_CameraControl : MonoBehaviour
{
    public static Action<float> Shake = AddShake;
    public static Action<Vector3, float, float> ShakeAtPosition = AddShakeAtPosition;

    /// <summary>The shake now.</summary>
    public static float shakeAmount;

    static void AddShake(float amount)
    {
        shakeAmount += Mathf.Max(0f, amount);
    }

    /// <summary>A shake from a place: full within a metre, none past the radius.</summary>
    static void AddShakeAtPosition(Vector3 position, float amount, float radius)
    {
        Camera c = Camera.main;
        float d = c != null ? Vector3.Distance(c.transform.position, position) : 0f;
        if (radius <= 0f || d >= radius) return;
        AddShake(amount * (1f - Mathf.Clamp01((d - 1f) / radius)));
    }

    public virtual void Update()
    {
        shakeAmount = Mathf.MoveTowards(shakeAmount, 0f, Time.deltaTime);
    }
}

/// <summary>A held item's sway: its model eases towards its rest place plus a target offset.</summary>
public class ViewSway : MonoBehaviour
{
    public Vector3 targetOffset;
    public float speed = 10f;
    Vector3 initialPosition;
    bool started;

    public virtual void Awake()
    {
        initialPosition = transform.localPosition;
        started = true;
    }

    public Vector3 GetAdjustedInitialPosition()
    {
        if (!started) { initialPosition = transform.localPosition; started = true; }
        return initialPosition + targetOffset;
    }

    public virtual void LateUpdate()
    {
        transform.localPosition = Vector3.Lerp(transform.localPosition, GetAdjustedInitialPosition(), Mathf.Clamp01(Time.deltaTime * speed));
    }
}
