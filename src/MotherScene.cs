using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace HerobrineNotRemoved
{
  internal static class MotherScene
  {
    private static readonly Dictionary<Transform, MotherSceneRunner> armed = new Dictionary<Transform, MotherSceneRunner>();
    private static readonly HashSet<string> Ending = new HashSet<string> { "Trigger-Mother-IntroRoom", "Trigger - Disable I4 Sequence" };
    private static readonly HashSet<string> Silent = new HashSet<string> { "Trigger-Mother-ReleaseMe", "Trigger-Mother-NoTime", "Trigger-Mother-EntryHungerIsHere" };
    private const string LevelName = "Campaign_Interlude_Abyss_To_Nest_01_Prison";

    [Serializable]
    internal class Script
    {
      public float reach = 5f;
      public float lineEvery = 5.5f;
      public float cutAfter = 2.2f;
      public Dictionary<string, List<string>> lines = new Dictionary<string, List<string>>();
      public string herobrineChat = "Playtime's over.";
    }

    private static bool hushFreedom;
    internal static bool PactOver, SceneOver;
    // goo goes quiet inside the release: her own MoveToTransformHeight calls would read as the switch with no one touching it.
    private static bool hushGoo;

    private static Script Load()
    {
      string file = System.IO.Path.Combine(HNRMenu.Dir, "mother_scene.json");
      // A missing, empty or unreadable file falls back to the default script.
      try { if (System.IO.File.Exists(file)) return JsonConvert.DeserializeObject<Script>(System.IO.File.ReadAllText(file)) ?? new Script(); }
      catch (Exception e) { Plugin.Log.LogWarning($"[mother] mother_scene.json: {e.Message}"); }
      return new Script();
    }

    internal static bool Ours(ENT_Player pl) => pl != null && MinerInv.Active && MinerBuilder.IsCharacter(pl);

    private static Transform LevelOf(Component c)
    {
      for (Transform t = c.transform; t != null; t = t.parent)
        if (t.name.StartsWith(LevelName)) return t;
      return null;
    }

    private static void Off(Transform level, string path)
    {
      Transform t = level.Find(path);
      if (t != null) t.gameObject.SetActive(false);
      else Plugin.Log.LogWarning($"[mother] no {path}");
    }

    private static IEnumerator PrepareScene(DEN_Mother mother, Transform level)
    {
      // One frame wait, so her own Start work has finished before the runner is added and the
      // suppressor switched off.
      yield return null;
      if (mother == null || level == null) yield break;
      // Reset per arming, so a reload of her level starts with both flags false.
      PactOver = SceneOver = false;
      MotherSceneRunner r = mother.gameObject.AddComponent<MotherSceneRunner>();
      r.mother = mother;
      r.level = level;
      r.script = Load();
      armed[level] = r;
      Off(level, "I4_Sequence_Root/Mother_Root/Psychic Supressor");
      Plugin.Log.LogInfo("[mother] armed: her pact ends when the climber walks in");
    }

    // Any way into her pact ends it: the dialogue groups or her own field-disabler trigger.
    internal static void Complete(MotherSceneRunner runner)
    {
      if (runner == null || runner.completed || runner.level == null) return;
      runner.completed = true;
      PactOver = true;

      Transform level = runner.level;
      Transform disabler = level.Find("Scripting/Field Scripting/Utility_Field_Disabler");
      UT_Counter counter = disabler != null ? disabler.GetComponent<UT_Counter>() : null;
      if (counter != null)
      {
        // Hushed only while it runs, so nothing she does on her own is silenced.
        hushFreedom = hushGoo = true;
        // Three counts are added; the hush flags are raised only around these calls and the
        // finally clears them even if one throws.
        try { for (int i = 0; i < 3; i++) counter.AddCount(1); }
        catch (Exception e) { Plugin.Log.LogWarning($"[mother] the pact's end: {e.Message}"); }
        finally { hushFreedom = hushGoo = false; }

        Transform root = level.Find("I4_Sequence_Root");
        Animator animator = root != null ? root.GetComponent<Animator>() : null;
        // Cleared after the counter fires, so a trigger it may have set does not push her away
        // afterwards.
        if (animator != null) animator.ResetTrigger("ForceMassAway");
      }
      else
      {
        // No counter: let her go by hand and end her focus.
        Plugin.Log.LogWarning("[mother] no field disabler: letting her go by hand");
        Off(level, "I4_Sequence_Root/Mother_Root/Psychic Supressor");
        if (runner.mother != null) runner.mother.EndFocus();
      }
      Off(level, "I4_Sequence_Root/Sequence_Greetings");
      Transform group = level.Find("Scripting/Trigger Group - Goo Lower - Main Chamber - Mother Lines");
      if (group != null) UnityEngine.Object.Destroy(group.gameObject);
      Plugin.Log.LogInfo("[mother] her pact is over");
    }

    [HarmonyPatch(typeof(DEN_Mother), "Start")]
    private static class MotherStart
    {
      private static void Postfix(DEN_Mother __instance)
      {
        try
        {
          if (!Ours(ENT_Player.playerObject) || Plugin.Instance == null) return;
          Transform level = LevelOf(__instance);
          if (level == null) return;
          Plugin.Instance.StartCoroutine(PrepareScene(__instance, level));
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[mother] start: {e}"); }
      }
    }

    [HarmonyPatch(typeof(UT_PsychicCommunicator), "Activate")]
    private static class HushPatch
    {
      private static bool Prefix(UT_PsychicCommunicator __instance)
        => !(hushFreedom && __instance != null && __instance.name == "Psychic-Final");
    }

    [HarmonyPatch(typeof(UT_GooController), "MoveToTransformHeight")]
    private static class HushGooPatch
    {
      private static bool Prefix() => !hushGoo;
    }

    [HarmonyPatch(typeof(UT_TriggerZone), "OnTriggerEnter")]
    private static class EntryPatch
    {
      private static bool Prefix(UT_TriggerZone __instance, Collider other)
      {
        try
        {
          if (__instance == null || armed.Count == 0) return true;
          bool ending = Ending.Contains(__instance.name), silent = Silent.Contains(__instance.name);
          if (!ending && !silent) return true;

          Transform level = LevelOf(__instance);
          // Zones in levels that were never armed pass through untouched.
          if (level == null || !armed.TryGetValue(level, out MotherSceneRunner runner) || runner == null) return true;
          ObjectTagger tag = other != null ? other.GetComponent<ObjectTagger>() : null;
          // A trigger of ours touched by anything but the player is still swallowed, so it never
          // fires on its own.
          if (tag == null || !tag.HasTag("Player")) return false;
          // Silent triggers are swallowed; only the ending ones end her pact.
          if (ending) Complete(runner);
          return false;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"[mother] entry: {e.Message}"); return true; }
      }
    }

    internal class MotherSceneRunner : MonoBehaviour
    {
      private static readonly AccessTools.FieldRef<ENT_Player, float> CamY = AccessTools.FieldRefAccess<ENT_Player, float>("camY");
      private static readonly AccessTools.FieldRef<ENT_Player, Transform> CamT = AccessTools.FieldRefAccess<ENT_Player, Transform>("camTransform");
      private static readonly AccessTools.FieldRef<ENT_Player, bool> Grounded = AccessTools.FieldRefAccess<ENT_Player, bool>("isGrounded");
      private static readonly AccessTools.FieldRef<ENT_Player, float> SinceGrounded = AccessTools.FieldRefAccess<ENT_Player, float>("timeSinceGrounded");

      internal DEN_Mother mother;
      internal Transform level;
      internal Script script;
      internal bool completed;

      private bool started;
      private float awaySince = -1f;

      // What the eyes are shown, written absolutely every frame.
      private float yawB, pitchB;
      private float breathW, breathTarget, breathT;

      private void OnDestroy()
      {
        MotherSceneRunner cur;
        // Only removes the entry if it still points at this runner, so a newer runner armed for
        // the same level is kept.
        if (level != null && armed.TryGetValue(level, out cur) && ReferenceEquals(cur, this)) armed.Remove(level);
      }

      private void Update()
      {
        ENT_Player pl = ENT_Player.playerObject;
        if (started || mother == null || pl == null || pl.dead) return;
        Vector3 at = mother.itemInteractor != null ? mother.itemInteractor.transform.position
          : (mother.tradeSpot != null ? mother.tradeSpot.position : mother.transform.position);

        float d = Vector3.Distance(pl.transform.position, at);
        // Out of her reach must be seen first, then back in again: spawning in her ribcage must not start her.
        if (d > script.reach + 1f) awaySince = awaySince < 0f ? Time.time : awaySince;
        else if (awaySince >= 0f && Time.time - awaySince < 1f) awaySince = -1f;
        // Needs at least a second spent away, then being within reach and looking at her.
        if (awaySince < 0f || Time.time - awaySince < 1f || d > script.reach) return;
        if (!Sees(pl, at)) return;

        started = true;
        Plugin.Log.LogInfo($"[mother] the climber came to her: {d:0.0} from her hand");
        Complete(this);
        SceneGuard.Run("the Mother's", Run(pl), () => LetGo(pl), 300f);
      }

      private static bool Sees(ENT_Player pl, Vector3 at)
      {
        Transform cam = pl.cam != null ? pl.cam.transform : pl.transform;
        Vector3 to = at - cam.position;
        // Within about 0.1 of the camera counts as seen, since the angle of a near-zero vector is
        // meaningless; otherwise a 55 degree cone.
        return to.sqrMagnitude < 0.01f || Vector3.Angle(cam.forward, to) < 55f;
      }

      private static float Ease(float x)
      {
        x = Mathf.Clamp01(x);
        // Smootherstep: zero slope at both ends, e.g. 0.5 maps to 0.5, 0.25 to about 0.104.
        return x * x * x * (x * (x * 6f - 15f) + 10f);
      }

      private static void Aim(ENT_Player pl, Vector3 at, out float yaw, out float pitch)
      {
        Vector3 from = pl.cam != null ? pl.cam.transform.position : pl.transform.position;
        Vector3 to = at - from;
        yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
        // Negated because a positive camera pitch looks down; clamped to 80 degrees either way.
        pitch = Mathf.Clamp(-Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg, -80f, 80f);
      }

      private IEnumerator Turn(ENT_Player pl, System.Func<Vector3> target, float time)
      {
        float yaw0 = yawB, pitch0 = pitchB;
        float t = 0f;
        while (t < time)
        {
          t += Time.deltaTime;
          float yaw, pitch;
          Aim(pl, target(), out yaw, out pitch);
          float k = Ease(t / time);
          yawB = Mathf.LerpAngle(yaw0, yaw, k);
          pitchB = Mathf.Lerp(pitch0, pitch, k);
          Hold(pl);
          yield return null;
        }
      }

      private void Hold(ENT_Player pl)
      {
        if (pl == null || pl.dead) return;
        pl.Lock();
        // Kept grounded while held, so release does not resume straight into a fall.
        Grounded(pl) = true;
        SinceGrounded(pl) = 0f;

        breathT += Time.deltaTime;
        // Ramped: the aim must settle before the sway starts, else the settle looks like a hard yaw the instant the sway begins.
        breathW = Mathf.MoveTowards(breathW, breathTarget, Time.deltaTime / 1.4f);
        float k = Ease(breathW);
        float b = breathT * Mathf.PI * 2f;
        // With k at 1, pitch sways about 0.95 degrees at most, yaw 0.45, roll 0.3.
        float pitch = pitchB + k * (0.75f * Mathf.Sin(b / 4.8f) + 0.2f * Mathf.Sin(b / 2.1f + 1.3f));
        float yaw = yawB + k * 0.45f * Mathf.Sin(b / 7.7f + 0.6f);
        float roll = k * 0.3f * Mathf.Sin(b / 9.1f + 2f);
        // Rotation is written absolutely each frame from the held values, so game input cannot
        // accumulate while locked.
        pl.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        CamY(pl) = pitch;
        Transform cam = CamT(pl);
        if (cam != null) cam.localRotation = Quaternion.Euler(pitch, 0f, roll);
      }

      // The sound is the vanilla drop's; the motion is aimed: a curve up and over from where the climber stands to
      // the floor at her trade spot, two to three and a half seconds, eyes turning to her on the way.
      private IEnumerator Approach(ENT_Player pl, System.Func<Vector3> look)
      {
        Vector3 from = pl.transform.position;
        Vector3 to = StandAt(pl);
        float walked = Vector3.Distance(from, to);
        // 2 seconds plus a quarter per metre, clamped: 1 m gives 2.2 s, 8 m or more gives 3.4 s.
        float time = Mathf.Clamp(2f + walked * 0.25f, 2.2f, 3.4f);
        // The climb over her hitbox peaks this far above the higher of the two points.
        float lift = Mathf.Clamp(0.6f + walked * 0.15f, 0.8f, 1.6f);
        float yaw0 = yawB, pitch0 = pitchB;
        // Within a quarter metre the climber is not moved, only turned.
        bool carried = walked > 0.25f;
        Vector3 peak = (from + to) * 0.5f;
        // Control point is set so the quadratic curve's midpoint reaches max(from.y, to.y) + lift,
        // since a Bezier reaches only half way from the chord to its control point.
        peak.y = 2f * (Mathf.Max(from.y, to.y) + lift) - (from.y + to.y) * 0.5f;

        if (carried)
        {
          pl.DropHang(0.1f, 1f, false, "drop", false);
          // Fall damage is ignored for the carry plus three seconds, covering the landing.
          pl.AddIgnoreFallDamageTime(time + 3f);
        }
        float t = 0f;
        while (t < time)
        {
          t += Time.deltaTime;
          if (carried && pl != null && !pl.dead)
          {
            float s = Ease(t / time), q = 1f - s;
            Carry(pl, q * q * from + 2f * q * s * peak + s * s * to);
          }
          float yaw, pitch;
          Aim(pl, look(), out yaw, out pitch);
          // Eased like Turn, and settled a little before the walk ends.
          float k = Ease(t / time * 1.15f);
          yawB = Mathf.LerpAngle(yaw0, yaw, k);
          pitchB = Mathf.Lerp(pitch0, pitch, k);
          Hold(pl);
          yield return null;
        }
        // A few centimetres above the computed floor, then pressed down onto it.
        if (carried && pl != null && !pl.dead)
        {
          pl.Teleport(to + Vector3.up * 0.05f, pl.transform.rotation, false);
          if (pl.cCon != null && pl.cCon.enabled) pl.cCon.Move(Vector3.down * 0.6f);
          pl.ResetCameraInterpolation();
          Hold(pl);
        }
      }

      // Body through the motor, then the camera root straight onto its target, so its smoothing does not chase the old spot.
      private static void Carry(ENT_Player pl, Vector3 at)
      {
        pl.MovePlayerToPosition(at);
        if (pl.camRoot != null && pl.mainCamTarget != null) pl.camRoot.transform.position = pl.mainCamTarget.position;
      }

      // The floor under her trade spot, raised by the climber's feet height.
      private Vector3 StandAt(ENT_Player pl)
      {
        if (mother == null || mother.tradeSpot == null) return pl.transform.position;
        Vector3 home = mother.tradeSpot.position;
        CharacterController cc = pl.cCon;
        // Distance from the transform down to the capsule bottom, plus skin width; 1 is used
        // without a controller.
        float feet = cc != null ? (cc.height * 0.5f - cc.center.y) * pl.transform.lossyScale.y + cc.skinWidth : 1f;

        // The nearest hit below, never the climber's or her own geometry.
        float best = float.MaxValue;
        Vector3 hit = home;
        // All hits are scanned from 2 m above, down 8 m, since the nearest one may belong to her
        // or the climber.
        foreach (RaycastHit h in Physics.RaycastAll(home + Vector3.up * 2f, Vector3.down, 8f, -1, QueryTriggerInteraction.Ignore))
          if (!h.collider.transform.IsChildOf(pl.transform) && !h.collider.transform.IsChildOf(mother.transform) && h.distance < best)
          { best = h.distance; hit = h.point; }
        if (best == float.MaxValue) Plugin.Log.LogWarning("[mother] no ground under her trade spot: standing at it");
        // With no hit, the trade spot itself is used, raised by the feet height.
        return hit + Vector3.up * feet;
      }

      private IEnumerator Wait(ENT_Player pl, float seconds)
      {
        for (float t = 0f; t < seconds; t += Time.deltaTime)
        {
          Hold(pl);
          yield return null;
        }
      }

      private IEnumerator Run(ENT_Player pl)
      {
        string id = HNRCharacters.IdOf(pl);
        List<string> lines;
        // Falls back to the "steve" lines when this character has none or an empty list.
        if (!script.lines.TryGetValue(id, out lines) || lines == null || lines.Count == 0) script.lines.TryGetValue("steve", out lines);
        // Guarantees at least one line, so the last line's cutAfter pause always runs.
        if (lines == null) lines = new List<string> { "..." };
        Plugin.Log.LogInfo($"[mother] she speaks to {id}");

        yawB = pl.transform.eulerAngles.y;
        pitchB = CamY(pl);
        breathW = breathT = 0f;
        // Before the walk, so the held aim and the Hold breath are already what the arrival finds.
        breathTarget = 1f;
        yield return Approach(pl, () => mother != null ? mother.transform.position + Vector3.up * 6f : pl.transform.position + pl.transform.forward);

        // Her own words, line after line, through her own voice.
        UT_PsychicCommunicator voice = mother.psychicCommunicator;
        for (int i = 0; i < lines.Count; i++)
        {
          if (pl == null || pl.dead) yield break;
          if (voice != null) voice.PlayString(lines[i]);
          bool last = i == lines.Count - 1;
          for (float t = 0f; t < (last ? script.cutAfter : script.lineEvery); t += Time.deltaTime)
          {
            Hold(pl);
            yield return null;
          }
        }

        // Herobrine is placed behind the climber, then the screen breaks.
        Vector3 back = -pl.transform.forward;
        back.y = 0f;
        // Straight back world-wise if the climber faces nearly straight up or down.
        back = back.sqrMagnitude > 0.01f ? back.normalized : Vector3.back;
        Herobrine h = HerobrineManager.ScriptedAt(BehindFeet(pl, back));
        Datamosh.Trigger(1.6f, null);
        yield return Wait(pl, 0.55f);

        // She is hidden: her Mother_Root parent if she has one, else herself.
        if (mother != null)
        {
          Transform root = mother.transform.parent != null && mother.transform.parent.name == "Mother_Root" ? mother.transform.parent : mother.transform;
          root.gameObject.SetActive(false);
          Plugin.Log.LogInfo("[mother] she is gone");
        }
        yield return Wait(pl, 1.8000001f);

        // Then he is seen.
        if (h != null)
        {
          // Not a snap: eased, then held.
          Herobrine head = h;
          yield return Turn(pl, () =>
          {
            // About head height above his feet.
            if (head != null) return head.transform.position + Vector3.up * 1.9125f;
            return pl.transform.position - pl.transform.forward;
          }, 2.4f);
          yield return Wait(pl, 0.9f);
          // Through the chat, under his name.
          MCChat.Add($"<Herobrine> {script.herobrineChat}", Color.white);
          yield return Wait(pl, 2.8f);
        }
        else Plugin.Log.LogWarning("[mother] Herobrine could not be placed");

        Datamosh.Trigger(1.8f, null);
        yield return Wait(pl, 0.6f);

        // SceneOver is what hands the controls back.
        if (pl == null || pl.dead) yield break;
        EndDimension.Enter(pl);
        Aim(pl, EndDimension.PillarLook, out yawB, out pitchB);
        Hold(pl);
        yield return Wait(pl, 2f);
        yield return Wait(pl, 1.2f);

        // The breathing plays out before control comes back.
        breathTarget = 0f;
        // Hold steps breathW down over 1.4 s, so the sway fades before unlocking.
        while (breathW > 0f && pl != null && !pl.dead) { Hold(pl); yield return null; }
        if (pl != null && !pl.dead)
        {
          Transform cam = CamT(pl);
          if (cam != null) cam.localRotation = Quaternion.Euler(pitchB, 0f, 0f);
          pl.UnLock();
        }
        MotherScene.SceneOver = true;
        Plugin.Log.LogInfo("[mother] the scene is over");
      }

      // If the scene is cut short, the controls still come back, with the view level.
      private void LetGo(ENT_Player pl)
      {
        // Set first, so it is set even when the player is gone or dead.
        SceneOver = true;
        if (pl == null || pl.dead) return;
        Transform cam = CamT(pl);
        if (cam != null) cam.localRotation = Quaternion.Euler(Mathf.Clamp(pitchB, -80f, 80f), 0f, 0f);
        pl.UnLock();
      }

      // The nearest floor out behind the climber, found down at their feet: a point placed at shoulder height over a drop
      // would fall until it lands on something far below.
      private static Vector3 BehindFeet(ENT_Player pl, Vector3 back)
      {
        Vector3 p = pl.transform.position + back * 3.2f;
        RaycastHit h;
        if (Physics.Raycast(p + Vector3.up * 1.5f, Vector3.down, out h, 4f, -1, QueryTriggerInteraction.Ignore)) p = h.point;
        // Up to 20 tries, each 0.12 m nearer and 0.05 m higher, until a capsule of radius 0.4
        // fits; after that the last try is used.
        for (int i = 0; i < 20; i++)
        {
          Vector3 a = p + Vector3.up * 0.45f, b = p + Vector3.up * 1.8f;
          if (!Physics.CheckCapsule(a, b, 0.4f, -1, QueryTriggerInteraction.Ignore)) break;
          p = pl.transform.position + back * (3.2f - i * 0.12f) + Vector3.up * (i * 0.05f);
        }
        return p;
      }
    }
  }
}
