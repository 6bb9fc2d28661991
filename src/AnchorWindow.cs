/*
 * This component sits on a Save app window and turns its backup option into a one-shot respawn
 * anchor for the current terminal. Awake routes the button's clicks to Ask, which shows a
 * confirmation. Proceed then shows a loading message, and closing that message records the anchor
 * through RespawnAnchor.Set and starts the Sequence coroutine. Sequence chains the caution, scan
 * and finish windows, fades the revive overlay in and out, and then starts the swirl, the icon
 * punch and the desktop icon change. Refresh turns RespawnAnchor's state and the busy and revealed
 * flags into labels, button state and the swirl flag that Update reads.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace HerobrineNotRemoved
{
    public class AnchorWindow : MonoBehaviour
    {
        /// <summary>
        /// These read the private os and id fields of OS_Window, which give the manager used for
        /// messages and windows and the base id for the windows the sequence opens.
        /// </summary>
        private static readonly AccessTools.FieldRef<OS_Window, OS_Manager> WindowOs = AccessTools.FieldRefAccess<OS_Window, OS_Manager>("os");
        private static readonly AccessTools.FieldRef<OS_Window, string> WindowId = AccessTools.FieldRefAccess<OS_Window, string>("id");
        // The image OS_File draws its icon in.
        private static readonly AccessTools.FieldRef<OS_File, Image> FileSprite = AccessTools.FieldRefAccess<OS_File, Image>("sprite");

        private App_SavePage page;
        private OS_Window window;
        private Image picture;
        private Button button;
        private TMP_Text buttonText;
        private AudioSource sfx;

        // busy covers the whole sequence, so two presses cannot stack two.
        // revealed lets the swirl run once the sequence has reached it.
        private bool busy;
        private bool swirling;
        private bool revealed;
        private float punch;

        private OS_Manager Os => window != null ? WindowOs(window) : null;

        /// <summary>
        /// The terminal's computerID is the key for every anchor lookup, and "LOCAL" stands in when
        /// it is missing or empty.
        /// </summary>
        private string Terminal => Os?.worldInterface?.computerID is string id && id.Length > 0 ? id : "LOCAL";

        private void Awake()
        {
            // The anchor store is loaded first, so that RespawnAnchor.Picture and the anchor state
            // are ready when the picture is set below.
            RespawnAnchor.Load();

            page = GetComponent<App_SavePage>();
            window = GetComponent<OS_Window>();

            var contents = transform.Find("Contents");
            picture = contents?.Find("Background/Brain")?.GetComponent<Image>();

            var options = contents?.Find("Main Screen/Options/Prepare Backup");
            button = options?.GetComponent<Button>();
            buttonText = options?.GetComponentInChildren<TMP_Text>(true);

            if (button != null)
            {
                // Turn off the button's own persistent listeners and add this one.
                for (var i = 0; i < button.onClick.GetPersistentEventCount(); i++)
                    button.onClick.SetPersistentListenerState(i, UnityEventCallState.Off);

                button.onClick.AddListener(Ask);
            }

            if (picture != null && RespawnAnchor.Picture != null) picture.sprite = RespawnAnchor.Picture;

            // The source plays in 2D and ignores listener pause, so the charge and set sounds
            // still play while the game is paused.
            sfx = gameObject.AddComponent<AudioSource>();
            sfx.playOnAwake = false;
            sfx.spatialBlend = 0f;
            sfx.ignoreListenerPause = true;
        }

        private enum State { Free, Here, Spent }

        /// <summary>
        /// An anchor that is set takes precedence, so Spent is reported only when this terminal has
        /// no current anchor but has used one.
        /// </summary>
        private State Now()
        {
            var terminal = Terminal;
            if (RespawnAnchor.At(terminal) != null) return State.Here;
            if (RespawnAnchor.UsedAt(terminal)) return State.Spent;
            return State.Free;
        }

        /// <summary>
        /// Shows this terminal's anchor state on the floppy label and the button.
        /// </summary>
        internal void Refresh()
        {
            var state = Now();

            if (page != null && page.floppyText != null)
            {
                var mark = state switch
                {
                    State.Here => Terminal + ":<color=red>SET</color>",
                    State.Spent => Terminal + ":<color=red>SPENT</color>",
                    _ => "NO ANCHOR SET",
                };
                page.floppyText.text = "ANCHOR | <mspace=5>" + mark;
            }

            if (buttonText != null)
                buttonText.text = state switch
                {
                    State.Here => "ANCHORED",
                    State.Spent => "ANCHOR SPENT",
                    _ => "SET ANCHOR",
                };

            // Interactable still leaves the button visible, so it goes greyed
            // out like any other option.
            if (button != null) button.interactable = state == State.Free && !busy;

            // During the sequence the swirl stays off until Sequence sets revealed. Without that
            // check, the swirl would start as soon as Set runs, before the scan has shown.
            swirling = state == State.Here && (!busy || revealed);
            // When the swirl is off, the still picture is put back, so the last swirl frame does
            // not stay on screen.
            if (!swirling && picture != null && RespawnAnchor.Picture != null) picture.sprite = RespawnAnchor.Picture;
        }

        private void Update()
        {
            if (picture == null) return;

            if (swirling && RespawnAnchor.Swirl is { } frames)
            {
                // The frame index depends on unscaled time, for example 1.0 s / 0.12 = 8.33,
                // giving 8, and 8 % 6 frames = frame 2. The animation therefore keeps moving while
                // the game is paused.
                var i = (int)(Time.unscaledTime / 0.12f) % frames.Length;
                if (frames[i] != null) picture.sprite = frames[i];
            }

            if (punch > 0)
            {
                // Punch falls from 1 to 0 at 0.9 per second, which takes about 1.1 s. The scale is
                // 1 + punch²·0.6, so it starts at 1.6, is 1.15 at punch 0.5, and lands on exactly
                // 1 on the step that reaches zero.
                punch = Mathf.MoveTowards(punch, 0, Time.unscaledDeltaTime * 0.9f);
                var scale = 1f + punch * punch * 0.6f;
                picture.rectTransform.localScale = new Vector3(scale, scale, 1f);
            }
        }

        /// <summary>
        /// Competitive gamemodes and Iron Knuckle runs refuse anchoring, so Ask does nothing there.
        /// </summary>
        private bool Refused => CL_GameManager.gamemode != null
                                    && (CL_GameManager.gamemode.IsCompetitive() || CL_GameManager.IsIronKnuckle());

        private void Ask()
        {
            if (busy || Refused || Now() != State.Free || Os == null) return;

            Os.messageManager.CreateMessage(new Message_Manager.Message_Packet
            {
                type = "default",
                closeText = "Proceed",
                aText = "Cancel",
                closeFunction = Proceed,
                optionAFunction = () => { },
                message = "Anchor this body to this terminal?",
                screenPos = Vector2.zero,
            });
        }

        /// <summary>
        /// Proceed runs when the confirmation's Proceed button closes it.
        /// </summary>
        private void Proceed()
        {
            if (busy || Os == null) return;

            Os.messageManager.CreateMessage(new Message_Manager.Message_Packet
            {
                type = "loading",
                closeText = "OK",
                message = "Anchoring..",
                screenPos = Vector2.zero,
                data = new List<string> { "0.25" },
                closeFunction = () =>
                {
                    // The state is checked again here because time passes between the confirmation
                    // and the end of loading, and the anchor may have been set in the meantime.
                    if (busy || Now() != State.Free) return;
                    // The anchor is recorded before any of the animation, so an interrupted
                    // sequence still leaves it set.
                    RespawnAnchor.Set(Terminal);
                    // Busy is set before Refresh so that the button greys out at once and the
                    // swirl stays hidden until it is revealed.
                    busy = true;
                    revealed = false;
                    Refresh();
                    StartCoroutine(Sequence());
                },
            });
        }

        /// <summary>
        /// Sets the title and description of a Save window; a null leaves that text as it is.
        /// </summary>
        private static void Say(OS_Window w, string title, string description)
        {
            if (w == null) return;
            if (w.transform.Find("Contents/Title")?.GetComponent<TMP_Text>() is { } t && title != null) t.text = title;
            if (w.transform.Find("Contents/Description")?.GetComponent<TMP_Text>() is { } d && description != null) d.text = description;
        }

        private IEnumerator Sequence()
        {
            // The manager and the window id are read once, at the start of the coroutine, so every
            // window in the sequence uses the same values.
            var os = Os;
            var id = WindowId(window);

            yield return new WaitForSeconds(0.5f);
            os.audioClipHandler.PlaySound("os:error");

            var caution = os.CreateAppWindow(page.fulfillmentWindow, id + "-purchase");
            // The loop that follows waits until the player closes the caution window. Unity's null
            // check is true once the window object is destroyed.
            Say(caution, null, "To anchor this body to the terminal:\nLOOK AT THE SCREEN.\nHold still.");
            while (caution != null) yield return null;

            SafeAudio.OneShot(sfx, RespawnAnchor.Any(RespawnAnchor.Charge), 0.9f);
            os.audioClipHandler.PlaySound("save:startscan");
            var scan = os.CreateAppWindow(page.scanWindow, id + "-purchase");

            CL_CameraControl.Shake(0.005f);

            // The revive overlay, faded in and out by hand.
            var revive = CL_UIManager.instance.reviveGroup;
            revive.gameObject.SetActive(true);
            var reviveAudio = revive.GetComponent<AudioSource>();

            // The overlay fades in at 0.2 alpha per second until it reaches 0.5, which takes about
            // 2.5 s from zero. Its audio volume rises at the same rate.
            while (revive.alpha < 0.5f)
            {
                revive.alpha += Time.unscaledDeltaTime * 0.2f;
                if (reviveAudio != null) reviveAudio.volume += Time.unscaledDeltaTime * 0.2f;
                yield return null;
            }

            yield return new WaitForSeconds(3.5f);

            CL_CameraControl.Shake(0.005f);
            var done = os.CreateAppWindow(page.scanFinishWindow, id + "-scanFinish");
            Say(done, "ANCHOR SET.", "<color=red>Respawn point set.\n</color>This body will return here once.\nWhat it carries will not.");

            // The scan window is closed only after the finish window exists, so the screen is
            // never left without a window in between.
            if (scan != null) scan.QuitApp();

            SafeAudio.OneShot(sfx, RespawnAnchor.Any(RespawnAnchor.SetSpawn), 1f);
            // Revealed lets Refresh keep the swirl running while busy is still true.
            revealed = swirling = true;
            punch = 1f;
            ShowSetIcon();

            // The fade out runs at 0.5 per second, so an alpha of 0.5 takes about 1 s to reach
            // zero.
            while (revive.alpha > 0)
            {
                revive.alpha -= Time.unscaledDeltaTime * 0.5f;
                if (reviveAudio != null) reviveAudio.volume -= Time.unscaledDeltaTime * 0.5f;
                yield return null;
            }

            revive.gameObject.SetActive(false);

            os.audioClipHandler.PlaySound("save:endscan");

            while (done != null) yield return null;

            CL_CameraControl.Shake(0.005f);
            os.audioClipHandler.PlaySound("os:error");

            // Busy is cleared only after the finish window closes, and Refresh then shows the
            // ANCHORED state.
            busy = false;
            Refresh();
        }

        /// <summary>
        /// Gives this window's desktop file the anchor icons and redraws its image.
        /// </summary>
        private void ShowSetIcon()
        {
            var file = window != null ? window.file : null;
            if (file == null || file.fileInfo == null || RespawnAnchor.IconSet == null) return;

            file.fileInfo.icon = RespawnAnchor.IconSet;
            // When there is no open icon, the closed icon is used for both.
            file.fileInfo.openIcon = RespawnAnchor.IconSetOpen ?? RespawnAnchor.IconSet;

            var sprite = FileSprite(file);
            if (sprite != null) sprite.sprite = file.open ? file.fileInfo.openIcon : file.fileInfo.icon;
        }

        private void OnDisable()
        {
            // Cleanup is needed only when the window goes away partway through the sequence.
            if (!busy) return;

            busy = false;
            punch = 0f;
            if (picture != null) picture.rectTransform.localScale = Vector3.one;
            // The anchor was already set before the animation began, so the icon is applied even
            // when the sequence stopped before it got that far.
            ShowSetIcon();

            if (CL_UIManager.instance != null) CL_UIManager.instance.reviveGroup.gameObject.SetActive(false);
        }
    }
}
