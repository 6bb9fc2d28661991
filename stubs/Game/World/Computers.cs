// Stand-in for the host game's in-world computers: OS_Computer_Interface (the computer in the world: its id, lever
// and system data), OS_Manager (its operating system: filesystem, windows, messages, sounds, the disk drive's
// DiskController), OS_Filesystem (file kinds, icons, the desktop folder), OS_File, OS_Window, Message_Manager and the
// App_* pages (save/anchor, perks, documents). Plain: windows and files are objects with their data; nothing is drawn.
// Using the computer in the world (a click on it) makes its OS the active one: its canvas then covers the screen and
// takes the mouse (message boxes have their buttons), its perk page is shown (and made), and its exit button (or
// Escape) leaves it. A disk used on it from the hand goes into its drive (DiskController.disks); using it then makes a
// desktop folder for each disk, and a click on a file's icon opens it (a folder's window shows its files' icons, a
// document opens in the reader).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class OS_Filesystem : MonoBehaviour
{
    /// <summary>A file or folder: its kind, name, data, where it sits on screen, and what a folder holds.</summary>
    [Serializable]
    public class FileInfo
    {
        public enum fileType { FOLDER, NOTEPAD_TXT, TEXT_FILE, TXT, BIN, EXE, IMAGE }

        public fileType type;
        public string name = "";
        public string data = "";
        public Vector2 position;
        public Sprite icon;
        public Sprite openIcon;
        public List<FileInfo> children;

        public FileInfo GetCopy()
        {
            var c = (FileInfo)MemberwiseClone();
            if (children != null)
            {
                c.children = new List<FileInfo>();
                foreach (FileInfo f in children) c.children.Add(f?.GetCopy());
            }
            return c;
        }
    }

    /// <summary>The default for a kind of file: its name ("Text File") and a template.</summary>
    [Serializable]
    public class FileInfoDefault
    {
        public string name;
        public FileInfo info;
    }

    [Serializable]
    public class IconEntry
    {
        public string name;
        public Sprite icon;
    }

    public List<FileInfoDefault> defaultFiletypes = new List<FileInfoDefault>();
    public List<IconEntry> icons = new List<IconEntry>();
    public OS_File desktop;

    public Sprite GetIcon(string name) => icons.Find(i => i != null && i.name == name)?.icon;
}

/// <summary>A file's icon in a window or on the desktop; a folder holds its children's icons.</summary>
public class OS_File : MonoBehaviour
{
    public OS_Filesystem.FileInfo fileInfo;
    public bool open;
    public OS_Manager os;
    public List<OS_File> childFiles = new List<OS_File>();
    Image sprite;

    void Awake()
    {
        sprite = GetComponent<Image>();
    }

    /// <summary>Makes a folder icon inside this folder.</summary>
    public OS_File NewFolder(Vector2 position, string name, Sprite icon, bool openOnCreate = false)
    {
        OS_File f = Icon(transform, new OS_Filesystem.FileInfo
        {
            type = OS_Filesystem.FileInfo.fileType.FOLDER, name = name, position = position, icon = icon,
            openIcon = icon, children = new List<OS_Filesystem.FileInfo>(),
        }, os);
        if (fileInfo != null)
        {
            fileInfo.children ??= new List<OS_Filesystem.FileInfo>();
            fileInfo.children.Add(f.fileInfo);
        }
        childFiles.Add(f);
        if (openOnCreate) f.OpenFile();
        return f;
    }

    /// <summary>A file's icon, 64x64 at its position from the middle of its parent: a click opens the file.</summary>
    internal static OS_File Icon(Transform parent, OS_Filesystem.FileInfo info, OS_Manager os)
    {
        var go = new GameObject(info.name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var rt = (RectTransform)go.transform;
        rt.sizeDelta = new Vector2(64f, 64f);
        rt.anchoredPosition = info.position;
        go.AddComponent<Image>();
        OS_File f = go.AddComponent<OS_File>();
        f.os = os;
        f.fileInfo = info;
        go.AddComponent<Button>().onClick.AddListener(f.OpenFile);
        return f;
    }

    /// <summary>Opens the file: a window for it on its computer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OpenFile()
    {
        open = true;
        if (sprite != null && fileInfo != null) sprite.sprite = fileInfo.openIcon != null ? fileInfo.openIcon : fileInfo.icon;
        OS_Manager m = os != null ? os : OS_Manager.GetCurrentOS();
        if (m != null) m.OpenFileWindow(this);
    }
}

/// <summary>A window on a computer's screen.</summary>
public class OS_Window : MonoBehaviour
{
    public OS_File file;
    OS_Manager os;
    string id;

    public void Initialize(OS_Manager manager, string windowId, OS_File forFile)
    {
        os = manager;
        id = windowId;
        file = forFile;
    }

    public string GetID() => id;

    public void QuitApp() => Close();

    public void Close()
    {
        if (file != null) file.open = false;
        Destroy(gameObject);
    }
}

public class Message_Manager : MonoBehaviour
{
    /// <summary>A message box: its kind, text, buttons and what they do.</summary>
    public class Message_Packet
    {
        public string type = "default";
        public string message = "";
        public string closeText = "OK";
        public string aText = "";
        public Action closeFunction;
        public Action optionAFunction;
        public Vector2 screenPos;
        public List<string> data = new List<string>();
    }

    public readonly List<Message_Packet> messages = new List<Message_Packet>();
    public Transform messageParent;
    readonly Dictionary<Message_Packet, float> opened = new Dictionary<Message_Packet, float>();
    readonly Dictionary<Message_Packet, GameObject> boxes = new Dictionary<Message_Packet, GameObject>();

    void Awake()
    {
        if (messageParent == null) messageParent = transform;
    }

    public void CreateMessage(Message_Packet packet)
    {
        if (packet == null) return;
        messages.Add(packet);
        opened[packet] = Time.unscaledTime;
        boxes[packet] = Box(packet);
    }

    /// <summary>The message's box, 600x300 at its screen position: its text, its close button (none while loading) and
    /// its option A button when it has one, side by side along the bottom.</summary>
    GameObject Box(Message_Packet packet)
    {
        var box = new GameObject("Message", typeof(RectTransform));
        var rt = (RectTransform)box.transform;
        rt.SetParent(messageParent, false);
        rt.sizeDelta = new Vector2(600f, 300f);
        rt.anchoredPosition = packet.screenPos;
        box.AddComponent<Image>();
        OS_Manager.Part(box, "Text", 0.05f, 0.4f, 0.95f, 0.95f).AddComponent<TextMeshProUGUI>().text = packet.message;
        if (packet.type != "loading") Choice(box, "Close", 0.05f, packet.closeText, () => CloseMessage(packet));
        if (!string.IsNullOrEmpty(packet.aText)) Choice(box, "OptionA", 0.55f, packet.aText, () => { if (Remove(packet)) packet.optionAFunction?.Invoke(); });
        return box;
    }

    static void Choice(GameObject box, string name, float x, string text, UnityAction press)
    {
        GameObject b = OS_Manager.Part(box, name, x, 0.1f, x + 0.4f, 0.3f);
        b.AddComponent<Image>();
        b.AddComponent<Button>().onClick.AddListener(press);
        OS_Manager.Part(b, "Text", 0f, 0f, 1f, 1f).AddComponent<TextMeshProUGUI>().text = text;
    }

    bool Remove(Message_Packet packet)
    {
        if (packet == null || !messages.Remove(packet)) return false;
        opened.Remove(packet);
        if (boxes.TryGetValue(packet, out GameObject box)) Destroy(box);
        boxes.Remove(packet);
        return true;
    }

    /// <summary>Closes a message as its close button does: it goes, and its close function runs.</summary>
    public void CloseMessage(Message_Packet packet)
    {
        if (Remove(packet)) packet.closeFunction?.Invoke();
    }

    /// <summary>A loading message closes by itself once its time (its first data string, in seconds) has passed.</summary>
    void Update()
    {
        foreach (Message_Packet m in messages.ToArray())
            if (m.type == "loading" && m.data != null && m.data.Count > 0
                && float.TryParse(m.data[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float t)
                && Time.unscaledTime - opened[m] >= t)
                CloseMessage(m);
    }
}

/// <summary>A computer's operating system.</summary>
public class OS_Manager : MonoBehaviour
{
    /// <summary>The disk drive: the floppies put in, and a folder on the desktop for each.</summary>
    public class DiskController
    {
        public List<Item> disks = new List<Item>();
        OS_Manager os;
        List<Item> loadedDisks = new List<Item>();
        List<OS_File> diskFolders = new List<OS_File>();

        public DiskController(OS_Manager manager)
        {
            os = manager;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void CreateDiskContents()
        {
            OS_Filesystem fs = os != null ? os.GetFilesystem() : null;
            if (fs == null || fs.desktop == null) return;
            for (int i = 0; i < disks.Count; i++)
            {
                Item d = disks[i];
                if (d == null || loadedDisks.Contains(d)) continue;
                loadedDisks.Add(d);
                diskFolders.Add(fs.desktop.NewFolder(new Vector2(-60f, -50f * (i + 2)), d.itemName, fs.GetIcon("disk"), false));
            }
        }
    }

    public static OS_Manager activeComputer;
    public static bool inUse;
    public static UT_AudioClipHandler soundPlayer;

    public OS_Computer_Interface worldInterface;
    public Canvas canvas;
    public RenderTexture renderTexture;
    public Image desktopBackground;
    public Selectable exitButton;
    public Message_Manager messageManager;
    public UT_AudioClipHandler audioClipHandler;
    public OS_Filesystem filesystem;
    public DiskController diskController;
    public bool canControl = true;
    public List<OS_Window> windows = new List<OS_Window>();
    public GameObject documentWindow;

    void Awake()
    {
        if (messageManager == null) messageManager = GetComponentInChildren<Message_Manager>(true);
        if (filesystem == null) filesystem = GetComponentInChildren<OS_Filesystem>(true);
        if (audioClipHandler == null) audioClipHandler = GetComponentInChildren<UT_AudioClipHandler>(true);
        diskController = new DiskController(this);
    }

    public static OS_Manager GetCurrentOS() => activeComputer;

    public OS_Filesystem GetFilesystem() => filesystem;

    /// <summary>Opens an app window made from a prefab, under an id; one window per id.</summary>
    public OS_Window CreateAppWindow(GameObject windowPrefab, string id)
    {
        windows.RemoveAll(w => w == null);
        OS_Window existing = windows.Find(w => w.GetID() == id);
        if (existing != null) return existing;
        GameObject go = windowPrefab != null ? Instantiate(windowPrefab, transform) : new GameObject(id, typeof(RectTransform));
        go.transform.SetParent(transform, false);
        go.SetActive(true);
        OS_Window win = go.GetComponent<OS_Window>() ?? go.AddComponent<OS_Window>();
        win.Initialize(this, id, null);
        windows.Add(win);
        return win;
    }

    /// <summary>A file's window (a document's from the document prefab); a folder's, 768x432 mid-screen, shows the
    /// icons of what it holds.</summary>
    public OS_Window OpenFileWindow(OS_File file)
    {
        bool folder = file.fileInfo?.type == OS_Filesystem.FileInfo.fileType.FOLDER;
        OS_Window win = CreateAppWindow(folder ? null : documentWindow, "file-" + file.fileInfo?.name);
        win.file = file;
        if (folder && win.transform.childCount == 0 && file.fileInfo.children != null)
        {
            ((RectTransform)win.transform).sizeDelta = new Vector2(768f, 432f);
            foreach (OS_Filesystem.FileInfo c in file.fileInfo.children) file.childFiles.Add(OS_File.Icon(win.transform, c, this));
        }
        return win;
    }

    /// <summary>A part of the screen: a child rect spanning the fractions (from the bottom left) of its parent's rect.</summary>
    internal static GameObject Part(GameObject parent, string name, float xMin, float yMin, float xMax, float yMax)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rt = (RectTransform)go.transform;
        rt.SetParent(parent.transform, false);
        rt.anchorMin = new Vector2(xMin, yMin);
        rt.anchorMax = new Vector2(xMax, yMax);
        rt.sizeDelta = Vector2.zero;
        rt.anchoredPosition = Vector2.zero;
        return go;
    }
}

/// <summary>The computer in the world: using it makes its OS the active one.</summary>
public class OS_Computer_Interface : MonoBehaviour, Clickable
{
    [Serializable]
    public class SystemData
    {
        public bool leverPulled;
        public bool powered = true;
    }

    public string computerID = "";
    public CL_ToggleButton lever;
    public SystemData systemData = new SystemData();
    public OS_Manager computer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        if (computer == null) computer = GetComponentInChildren<OS_Manager>(true);
        if (computer != null) computer.worldInterface = this;
    }

    public OS_Manager GetComputer() => computer;

    // The frame it was left in (or a disk put in): the click that pressed its exit button does not use it again.
    int leftFrame = -1;

    public bool CanInteract(Interaction info) => computer != null && systemData.powered && !OS_Manager.inUse && Time.frameCount != leftFrame;

    /// <summary>Sits the player at the computer: its OS is the active one, its screen takes the mouse (the cursor
    /// shown), and the player neither moves nor looks around until it is left.</summary>
    public void Interact(Clickable.InteractionInfo info)
    {
        if (!CanInteract(null)) return;
        // a disk used on it from the hand goes into its drive (the hand lets it go)
        if (info != null && info.interactionString == "disk")
        {
            Item disk = info.hand?.inventoryHand?.currentItem;
            if (disk != null) computer.diskController.disks.Add(disk);
            // the click that put it in does not sit the player at it too
            leftFrame = Time.frameCount;
            return;
        }
        OS_Manager.activeComputer = computer;
        OS_Manager.inUse = true;
        CL_GameManager.showCursor = true;
        if (computer.canvas != null) computer.canvas.enabled = true;
        // the desktop built anew: a folder for each disk in the drive
        computer.diskController.CreateDiskContents();
        // the perk page shown, made for the perks the player has now
        foreach (App_PerkPage page in computer.GetComponentsInChildren<App_PerkPage>(true)) page.gameObject.SetActive(true);
        ENT_Player p = info?.player != null ? info.player : ENT_Player.playerObject;
        if (p != null) { p.Lock(); p.LockCamera(); }
    }

    public GameObject GetGameObject() => gameObject;

    public ObjectTagger GetTagger() => GetComponent<ObjectTagger>();

    public void DeactivateComputer()
    {
        if (OS_Manager.activeComputer == computer) OS_Manager.activeComputer = null;
        OS_Manager.inUse = false;
        leftFrame = Time.frameCount;
        CL_GameManager.showCursor = false;
        if (computer != null && computer.canvas != null) computer.canvas.enabled = false;
        if (computer != null) foreach (App_PerkPage page in computer.GetComponentsInChildren<App_PerkPage>(true)) page.gameObject.SetActive(false);
        if (ENT_Player.playerObject != null) ENT_Player.playerObject.UnLock();
    }

    // A computer unloaded while in use leaves the player free of it.
    void OnDestroy()
    {
        if (OS_Manager.inUse && OS_Manager.activeComputer == computer) DeactivateComputer();
    }

    public void SetLeverState(bool pulled)
    {
        systemData.leverPulled = pulled;
        if (lever != null) lever.state = pulled;
    }
}

/// <summary>The save terminal's page (anchoring a body, reading floppies).</summary>
public class App_SavePage : MonoBehaviour
{
    public TMP_Text floppyText;
    public GameObject fulfillmentWindow;
    public GameObject scanWindow;
    public GameObject scanFinishWindow;
}

/// <summary>The perk machine's page: an icon for each of the player's perks, made anew each time it is shown.</summary>
public class App_PerkPage : MonoBehaviour
{
    public Transform iconParent;

    void OnEnable()
    {
        GenerateIcons();
    }

    /// <summary>The icons made before go (at the frame's end), and one is added for each perk, in list order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void GenerateIcons()
    {
        if (iconParent == null) return;
        foreach (Transform old in iconParent) Destroy(old.gameObject);
        ENT_Player p = CL_GameManager.gMan != null ? CL_GameManager.gMan.localPlayer : null;
        if (p == null || p.perks == null) return;
        foreach (Perk perk in p.perks)
        {
            var go = new GameObject("Perk_Icon", typeof(RectTransform));
            go.transform.SetParent(iconParent, false);
            go.AddComponent<UI_Perk_Icon>().Initialize(perk);
        }
    }
}

/// <summary>A document window: shows its file's text.</summary>
public class App_DocumentReader : MonoBehaviour
{
    public TMP_Text text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        OS_Window w = GetComponent<OS_Window>();
        if (text != null && w?.file?.fileInfo != null) text.text = w.file.fileInfo.data;
    }
}
