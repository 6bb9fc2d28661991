// Stand-in for Rewired: ReInput (players, mapping, user data store), Player with its controllers and maps,
// ControllerMap and ActionElementMap (binds held for real: created, found, deleted), Joystick, and InputMapper,
// which listens to the engine's keyboard and mouse input for real (Input.GetKeyDown / GetMouseButtonDown) once
// started and binds the first allowed element pressed, or stops after its timeout. Actions and maps are declared
// by the game (host API: ReInput.mapping.AddAction, Player.ControllerHelper.MapHelper.AddMap).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    public enum ControllerType
    {
        Keyboard = 0,
        Mouse = 1,
        Joystick = 2,
        Custom = 20,
    }

    public enum AxisRange
    {
        Full = 0,
        Positive = 1,
        Negative = 2,
    }

    public enum Pole
    {
        Positive = 0,
        Negative = 1,
    }

    public enum ControllerElementType
    {
        Axis = 0,
        Button = 1,
    }

    public enum KeyboardKeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class ReInput
    {
        /// <summary>
        /// Always true in this stub, whereas Rewired reports false until its input manager has
        /// initialized.
        /// </summary>
        public static bool isReady { get { return true; } }
        public static PlayerHelper players { get; } = new PlayerHelper();
        public static MappingHelper mapping { get; } = new MappingHelper();
        public static UserDataStore userDataStore { get; } = new UserDataStore();

        public sealed class PlayerHelper
        {
            /// <summary>
            /// Only player 0 exists here, so GetPlayer gives null for any other id; in Rewired the
            /// players come from the input manager's data.
            /// </summary>
            readonly List<Player> list = new List<Player> { new Player(0) };

            public Player GetPlayer(int playerId) { return list.FirstOrDefault(p => p.id == playerId); }
        }

        public sealed class MappingHelper
        {
            readonly List<InputAction> actions = new List<InputAction>();

            /// <summary>Host API: declares an action (the game's Rewired input manager data).</summary>
            public InputAction AddAction(string name)
            {
                var a = new InputAction(actions.Count, name);
                actions.Add(a);
                return a;
            }

            public InputAction GetAction(string actionName) { return actions.FirstOrDefault(a => a.name == actionName); }
        }
    }

    /// <summary>Saves the players' maps: the maps live in memory only here, so there is nothing to write.</summary>
    public class UserDataStore
    {
        public void Save() { }
    }

    public sealed class InputAction
    {
        internal InputAction(int id, string name) { this.id = id; this.name = name; }

        public int id { get; }
        public string name { get; }
    }

    public sealed class Joystick
    {
        public int id { get; }
    }

    public sealed class Player
    {
        internal Player(int id) { this.id = id; controllers = new ControllerHelper(); }

        public int id { get; }
        public ControllerHelper controllers { get; }

        public sealed class ControllerHelper
        {
            internal ControllerHelper() { maps = new MapHelper(); }

            /// <summary>The joysticks assigned to the player (none are plugged in here).</summary>
            public IList<Joystick> Joysticks { get; } = new List<Joystick>();
            public MapHelper maps { get; }

            public sealed class MapHelper
            {
                readonly List<ControllerMap> list = new List<ControllerMap>();

                /// <summary>Host API: gives the player a map (the game's layouts).</summary>
                public void AddMap(ControllerMap map) { list.Add(map); }

                public ControllerMap GetMap(ControllerType controllerType, int controllerId, string categoryName, string layoutName)
                {
                    return list.FirstOrDefault(m => m.controllerType == controllerType && m.controllerId == controllerId
                        && m.categoryName == categoryName && m.layoutName == layoutName);
                }

                public void SetMapsEnabled(bool state, string categoryName)
                {
                    foreach (var m in list) if (m.categoryName == categoryName) m.enabled = state;
                }
            }
        }
    }

    public class ControllerMap
    {
        readonly List<ActionElementMap> maps = new List<ActionElementMap>();
        int nextId;

        /// <summary>Host API: a map of binds for one controller, category and layout (the game's layouts).</summary>
        public ControllerMap(ControllerType controllerType, int controllerId, string categoryName, string layoutName)
        {
            this.controllerType = controllerType;
            this.controllerId = controllerId;
            this.categoryName = categoryName;
            this.layoutName = layoutName;
        }

        public ControllerType controllerType { get; }
        public int controllerId { get; }
        public string categoryName { get; }
        public string layoutName { get; }
        public bool enabled { get; set; } = true;

        public IEnumerable<ActionElementMap> ElementMapsWithAction(int actionId)
        {
            return maps.Where(m => m.actionId == actionId).ToList();
        }

        public bool CreateElementMap(int actionId, Pole axisContribution, int elementIdentifierId, ControllerElementType elementType,
            AxisRange axisRange, bool invert)
        {
            maps.Add(new ActionElementMap(this, nextId++, actionId, axisContribution, elementIdentifierId, elementType, axisRange, invert));
            // The bind is added without any check and true is always returned, whereas Rewired can
            // refuse an assignment and return false.
            return true;
        }

        public bool DeleteElementMap(int elementMapId) { return maps.RemoveAll(m => m.id == elementMapId) > 0; }

        public bool DeleteElementMapsWithAction(int actionId) { return maps.RemoveAll(m => m.actionId == actionId) > 0; }

        internal ActionElementMap Replace(ActionElementMap old, int actionId, Pole pole, int elementId, ControllerElementType type, AxisRange range)
        {
            if (old != null) maps.Remove(old);
            var m = new ActionElementMap(this, nextId++, actionId, pole, elementId, type, range, false);
            maps.Add(m);
            return m;
        }
    }

    public class ActionElementMap
    {
        internal ActionElementMap(ControllerMap map, int id, int actionId, Pole axisContribution, int elementIdentifierId,
            ControllerElementType elementType, AxisRange axisRange, bool invert)
        {
            controllerMap = map;
            this.id = id;
            this.actionId = actionId;
            this.axisContribution = axisContribution;
            this.elementIdentifierId = elementIdentifierId;
            this.elementType = elementType;
            this.axisRange = axisRange;
            this.invert = invert;
        }

        public ControllerMap controllerMap { get; }
        public int id { get; }
        public int actionId { get; }
        public Pole axisContribution { get; }
        public int elementIdentifierId { get; }
        public ControllerElementType elementType { get; }
        public AxisRange axisRange { get; }
        public bool invert { get; }

        /// <summary>The element's name: the key for keyboards, the button for mice and pads.</summary>
        public string elementIdentifierName
        {
            get
            {
                switch (controllerMap.controllerType)
                {
                    case ControllerType.Keyboard: return Enum.IsDefined(typeof(KeyboardKeyCode), elementIdentifierId) ? ((KeyboardKeyCode)elementIdentifierId).ToString() : "Key " + elementIdentifierId;
                    case ControllerType.Mouse: return InputMapper.MouseName(elementIdentifierId);
                    default: return (elementType == ControllerElementType.Axis ? "Axis " : "Button ") + elementIdentifierId;
                }
            }
        }

        /// <summary>Whether this bind belongs in a field for that part of the action's axis.</summary>
        public bool ShowInField(AxisRange fieldAxisRange)
        {
            if (fieldAxisRange == AxisRange.Full) return elementType == ControllerElementType.Axis && axisRange == AxisRange.Full;
            if (elementType == ControllerElementType.Axis && axisRange == AxisRange.Full) return false;
            Pole want = fieldAxisRange == AxisRange.Positive ? Pole.Positive : Pole.Negative;
            return elementType == ControllerElementType.Button ? axisContribution == want
                : (axisRange == fieldAxisRange) != invert;
        }
    }

    public struct ControllerPollingInfo
    {
        public ControllerType controllerType { get; internal set; }
        public int elementIdentifierId { get; internal set; }
        public KeyboardKeyCode keyboardKey { get; internal set; }
    }

    public class InputMapper
    {
        Context context;
        float stopAt;

        public Options options { get; } = new Options();
        public event Action<InputMappedEventData> InputMappedEvent;
        public event Action<StoppedEventData> StoppedEvent;

        /// <summary>
        /// Of these options, Poll reads only timeout and isElementAllowedCallback. The mouse-axis,
        /// conflict-checking, full-axis button and modifier-key settings have no effect in this
        /// stub, while Rewired's mapper acts on them.
        /// </summary>
        public class Options
        {
            public float timeout { get; set; } = 5f;
            public bool ignoreMouseXAxis { get; set; }
            public bool ignoreMouseYAxis { get; set; }
            public bool allowButtonsOnFullAxisAssignment { get; set; } = true;
            public bool checkForConflicts { get; set; } = true;
            public bool allowKeyboardModifierKeyAsPrimary { get; set; }
            public float holdDurationToMapKeyboardModifierKeyAsPrimary { get; set; } = 1f;
            public Predicate<ControllerPollingInfo> isElementAllowedCallback { get; set; }
        }

        public class Context
        {
            public int actionId { get; set; }
            public ControllerMap controllerMap { get; set; }
            public AxisRange actionRange { get; set; }
            public ActionElementMap actionElementMapToReplace { get; set; }
        }

        public class InputMappedEventData
        {
            public ActionElementMap actionElementMap { get; internal set; }
        }

        public class StoppedEventData
        {
        }

        public bool Start(Context mappingContext)
        {
            if (mappingContext == null || mappingContext.controllerMap == null) return false;
            context = mappingContext;
            stopAt = Time.unscaledTime + options.timeout;
            InputMapperRunner.Add(this);
            return true;
        }

        public void Stop()
        {
            if (context == null) return;
            context = null;
            InputMapperRunner.Remove(this);
            StoppedEvent?.Invoke(new StoppedEventData());
        }

        internal static string MouseName(int id)
        {
            switch (id)
            {
                case 3: return "Left Mouse Button";
                case 4: return "Right Mouse Button";
                case 5: return "Mouse Button 3";
                default: return "Mouse Button " + (id - 2);
            }
        }

        /// <summary>One frame of listening: binds the first allowed element pressed, or stops on timeout.</summary>
        internal void Poll()
        {
            if (context == null) return;
            if (options.timeout > 0 && Time.unscaledTime >= stopAt) { Stop(); return; }
            ControllerPollingInfo? hit = null;
            // Only keyboard keys and the first three mouse buttons are polled, and every new bind
            // is a button, so joystick maps never get a bind here; Rewired also listens to
            // joysticks and can bind axes.
            if (context.controllerMap.controllerType == ControllerType.Keyboard)
            {
                foreach (KeyboardKeyCode k in Enum.GetValues(typeof(KeyboardKeyCode)))
                {
                    if (k == KeyboardKeyCode.None || !Input.GetKeyDown((KeyCode)(int)k)) continue;
                    var p = new ControllerPollingInfo { controllerType = ControllerType.Keyboard, elementIdentifierId = (int)k, keyboardKey = k };
                    if (Allowed(p)) { hit = p; break; }
                }
            }
            else if (context.controllerMap.controllerType == ControllerType.Mouse)
            {
                for (int b = 0; b < 3 && hit == null; b++)
                {
                    if (!Input.GetMouseButtonDown(b)) continue;
                    var p = new ControllerPollingInfo { controllerType = ControllerType.Mouse, elementIdentifierId = 3 + b };
                    if (Allowed(p)) hit = p;
                }
            }
            if (hit == null) return;
            Pole pole = context.actionRange == AxisRange.Negative ? Pole.Negative : Pole.Positive;
            AxisRange range = context.actionRange == AxisRange.Full ? AxisRange.Full : AxisRange.Positive;
            var made = context.controllerMap.Replace(context.actionElementMapToReplace, context.actionId, pole,
                hit.Value.elementIdentifierId, ControllerElementType.Button, range);
            context = null;
            InputMapperRunner.Remove(this);
            InputMappedEvent?.Invoke(new InputMappedEventData { actionElementMap = made });
        }

        bool Allowed(ControllerPollingInfo p) { return options.isElementAllowedCallback == null || options.isElementAllowedCallback(p); }
    }

    /// <summary>The hidden component that lets the listening mappers poll input each frame.</summary>
    public class InputMapperRunner : MonoBehaviour
    {
        static readonly List<InputMapper> mappers = new List<InputMapper>();
        static GameObject host;

        internal static void Add(InputMapper m)
        {
            if (!mappers.Contains(m)) mappers.Add(m);
            if (host != null) return;
            host = new GameObject("[Rewired InputMapper]");
            host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<InputMapperRunner>();
        }

        internal static void Remove(InputMapper m) { mappers.Remove(m); }

        void Update()
        {
            foreach (var m in mappers.ToArray()) m.Poll();
        }
    }
}

namespace Rewired.Components
{
    /// <summary>Stand-in for Rewired's scene component that holds the input manager's data (the game places it).</summary>
    public class InputManagerComponent : MonoBehaviour
    {
    }
}

namespace Rewired.Integration.UnityUI
{
    /// <summary>Stand-in for Rewired's UI input module (the game's event system carries it).</summary>
    public class RewiredStandaloneInputModule : UnityEngine.EventSystems.UIBehaviour
    {
    }
}
