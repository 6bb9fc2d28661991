// Stand-in for the host game's screens: CL_UIManager (the in-run HUD: vignettes, fades, headers, subtitles, the
// revive overlay), the main menu (MenuManager, UI_Menu, its tabs and gamemode buttons), the UI_* parts (roach bank
// popup, perk lists), the clickable buttons (CL_Button, CL_ToggleButton) and the settings screen's widgets bound to
// named settings (ToggleSettingsBinder, SliderSettingBinder, DropdownBinder, ColorSetSettingBinder, TextSettingsBinder,
// ControlSettingBinder, Settings_Resolution).
// Plain: nothing is drawn; values are kept where the plug-in reads them back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UI
{
    /// <summary>A header line on the HUD (tips, high scores); ShowText puts up a line.</summary>
    public class UI_HeaderText : MonoBehaviour
    {
        public string text = "";

        public void ShowText(string line)
        {
            text = line ?? "";
        }
    }
}

public class CL_UIManager : MonoBehaviour
{
    [Flags]
    public enum SubtitleFlags
    {
        None = 0,
        NoBackground = 1,
        RequireSpeakerName = 2,
        ForceExtraLineForSpeaker = 4,
    }

    /// <summary>One subtitle on screen.</summary>
    public class Subtitle
    {
        public int id;
        public string text;
        public string prefix;
        public SubtitleFlags flags;
        public Transform owner;
        public Vector3 offset;
        public float radius;
        public int priority;
    }

    public static CL_UIManager instance;
    public static readonly List<Subtitle> subtitles = new List<Subtitle>();
    static int nextSubtitle;

    public CanvasGroup reviveGroup;
    public UI.UI_HeaderText tipHeader;
    public UI.UI_HeaderText highscoreHeader;
    public Transform subtitleParent;
    public float fadeTarget;
    public Vector3 lastHurtDirection;
    public float lastHurtAmount;

    readonly Dictionary<string, float> vignettes = new Dictionary<string, float>();

    void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        subtitles.RemoveAll(s => s.owner == null && s.radius > 0f);
    }

    /// <summary>Sets a named screen vignette ("freezing", "fade", "hurt"...) to a strength.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetVignette(string name, float value)
    {
        vignettes[name] = value;
    }

    public void FlashVignette(string name)
    {
        SetVignette(name, 1f);
    }

    public void SetFadeTarget(float target)
    {
        fadeTarget = target;
    }

    public void Hurt(Vector3 direction, float amount)
    {
        lastHurtDirection = direction;
        lastHurtAmount = amount;
        SetVignette("hurt", amount);
    }

    public static int SubtitleCreate(string text, string prefix = "")
    {
        var s = new Subtitle { id = ++nextSubtitle, text = text, prefix = prefix };
        subtitles.Add(s);
        return s.id;
    }

    public static void SubtitleFlagsSet(int id, SubtitleFlags flags)
    {
        Subtitle s = subtitles.Find(x => x.id == id);
        if (s != null) s.flags = flags;
    }

    public static void SubtitleSpace(int id, Transform owner, Vector3 offset, float radius)
    {
        Subtitle s = subtitles.Find(x => x.id == id);
        if (s == null) return;
        s.owner = owner;
        s.offset = offset;
        s.radius = radius;
    }

    public static void SubtitlePriority(int id, int priority)
    {
        Subtitle s = subtitles.Find(x => x.id == id);
        if (s != null) s.priority = priority;
    }
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public GameObject menu;

    void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        CL_GameManager.showCursor = true;
        CL_GameManager.gamemode = null;
        Time.timeScale = 1f;
    }
}

public class UI_Menu : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
    }
}

public class UI_MenuButton : MonoBehaviour
{
    public UnityEvent onClick = new UnityEvent();
}

public class UI_TabGroup : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public string name;
        public GameObject tabObject;
        public bool onlyDev;
    }

    public List<Tab> tabs = new List<Tab>();
}

/// <summary>A main-menu button that starts its gamemode.</summary>
public class UI_Gamemode_Button : MonoBehaviour
{
    public M_Gamemode gamemode;

    /// <summary>Starts its gamemode fresh, or from its session save.</summary>
    public void StartGamemode(bool continueSave = false)
    {
        if (gamemode == null) return;
        CL_GameManager.gamemode = gamemode;
        CL_SaveManager.loadSessionSaveOnLoad = continueSave;
        UnityEngine.SceneManagement.SceneManager.LoadScene(gamemode.gamemodeScene);
    }
}

/// <summary>On a close button: the back button (Escape) presses it, while it can be pressed on an enabled canvas.</summary>
public class UI_CloseButtonOnBack : MonoBehaviour
{
    // Late, so that what the same key does in the frame's updates (the pause) still sees the screen open.
    void LateUpdate()
    {
        Button b = GetComponent<Button>();
        Canvas c = GetComponentInParent<Canvas>();
        if (b != null && b.IsInteractable() && c != null && c.isActiveAndEnabled && InputManager.GetButton("UIBackButton").Down)
            b.onClick.Invoke();
    }
}

public class UI_RoachBankPopup : MonoBehaviour
{
    public static UI_RoachBankPopup instance;

    public TextMeshProUGUI roachText;
    public TextMeshProUGUI creditText;
    public Vector2 hidePositionOffset = new Vector2(0f, -200f);
    public float openSpeed = 0.5f;
    public float holdTime = 2f;

    RectTransform rectTransform;
    Vector2 rootPositon;
    bool showingAnimation;

    void Awake()
    {
        instance = this;
        rectTransform = GetComponent<RectTransform>();
        if (rectTransform != null) rootPositon = rectTransform.anchoredPosition;
    }

    /// <summary>Shows the change of the run's roaches and the bank's credits (and where they started from).</summary>
    public static void ShowRoachChangePopup(int roaches, int credits, int roachStart = 0, int creditStart = 0)
    {
        if (instance != null) instance.Popup(roaches, credits, roachStart, creditStart);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Popup(int roaches, int credits, int roachStart, int creditStart)
    {
        if (roachText != null) roachText.text = (roachStart + roaches).ToString();
        if (creditText != null) creditText.text = (creditStart + credits).ToString();
        StopAllCoroutines();
        StartCoroutine(Show());
    }

    IEnumerator Show()
    {
        showingAnimation = true;
        yield return new WaitForSecondsRealtime(openSpeed + holdTime + openSpeed);
        showingAnimation = false;
    }
}

public class UI_Perk_Icon : MonoBehaviour
{
    Perk perk;

    public void Initialize(Perk p)
    {
        perk = p;
    }
}

/// <summary>The list of the player's perks on the pause screen: an icon each.</summary>
public class UI_Perk_List : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnEnable()
    {
        foreach (Transform child in transform) Destroy(child.gameObject);
        ENT_Player p = CL_GameManager.gMan != null ? CL_GameManager.gMan.localPlayer : null;
        if (p == null || p.perks == null) return;
        foreach (Perk perk in p.perks)
        {
            var go = new GameObject("Perk_Icon");
            go.transform.SetParent(transform, false);
            go.AddComponent<UI_Perk_Icon>().Initialize(perk);
        }
    }
}

/// <summary>A pressable button in the world.</summary>
public class CL_Button : MonoBehaviour, Clickable
{
    public bool active = true;
    public bool hammerCanPress = true;
    public AudioClip pressSound;
    public UnityEvent activeEvent = new UnityEvent();
    public int pressCount;

    public virtual bool CanInteract(Interaction info = null) => active;

    public virtual void Interact(Clickable.InteractionInfo info = null)
    {
        if (!active) return;
        pressCount++;
        if (pressSound != null) AudioManager.PlaySound(pressSound, transform.position);
        activeEvent?.Invoke();
    }

    public GameObject GetGameObject() => gameObject;

    public ObjectTagger GetTagger() => GetComponent<ObjectTagger>();
}

/// <summary>A lever or switch: each use flips it.</summary>
public class CL_ToggleButton : MonoBehaviour, Clickable
{
    public bool active = true;
    public bool state;
    public UnityEvent onEvent = new UnityEvent();
    public UnityEvent offEvent = new UnityEvent();

    public virtual bool CanInteract(Interaction info = null) => active;

    public virtual void Interact(Clickable.InteractionInfo info = null)
    {
        if (!active) return;
        state = !state;
        (state ? onEvent : offEvent)?.Invoke();
    }

    public GameObject GetGameObject() => gameObject;

    public ObjectTagger GetTagger() => GetComponent<ObjectTagger>();
}

/// <summary>A settings toggle bound to a named setting ("1"/"0"), optionally shown only with another setting on.</summary>
public class ToggleSettingsBinder : MonoBehaviour
{
    public string settingName;
    public bool tiedToSetting;
    public string tiedSetting;
    public bool invertTiedActive;
    public UnityEvent onUpdateSetting = new UnityEvent();
    public bool value;

    public void Refresh()
    {
        value = SettingsManager.GetSetting(settingName) == "1";
        onUpdateSetting?.Invoke();
    }
}

/// <summary>A settings slider bound to a named setting, shown with roundDigits digits.</summary>
public class SliderSettingBinder : MonoBehaviour
{
    public string settingName;
    public int roundDigits = 2;
}

/// <summary>A settings dropdown bound to a named setting.</summary>
public class DropdownBinder : MonoBehaviour
{
    public string settingName;
    public TMP_Dropdown dropdown;
}

/// <summary>A settings row that picks one of the colour palettes.</summary>
public class ColorSetSettingBinder : MonoBehaviour
{
    public string settingName;
    public string textTitle = "";
}

/// <summary>A text showing a setting's value.</summary>
public class TextSettingsBinder : MonoBehaviour
{
    public string settingName;
}

/// <summary>A key-binding row: the input action, which part of its axis, and keyboard or pad.</summary>
public class ControlSettingBinder : MonoBehaviour
{
    public string actionName;
    public Rewired.AxisRange actionRange;
    public bool isJoystick;
}

/// <summary>The screen resolution picker.</summary>
public class Settings_Resolution : MonoBehaviour
{
}
