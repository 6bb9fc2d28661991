using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using Rewired;
using UnityEngine;

namespace HerobrineNotRemoved
{
	internal static class MCEffects
	{
		static readonly List<MCEffect> granted = new List<MCEffect>();

		static List<MCEffect> combined;
		static List<MCEffect> combinedBase;
		/// <summary>
		/// -1 never equals a real count, so the first call with grants always builds the merged
		/// list.
		/// </summary>
		static int combinedCount = -1;

		/// <summary>
		/// A duplicate grant is ignored, so one Revoke always removes the effect completely.
		/// </summary>
		internal static void Grant(MCEffect e) { if (!granted.Contains(e)) { granted.Add(e); combined = null; } }
		internal static void Revoke(MCEffect e) { granted.Remove(e); }

		[HarmonyPatch(typeof(CL_GameManager), "Start")]
		static class ClearGranted { static void Postfix() => granted.Clear(); }

		// the height before the first jump patch scaled it, -1 when nothing is scaled
		static float jumpBase = -1f;

		internal static void ScaleJump(ENT_Player pl, float scale)
		{
			if (jumpBase < 0f)
				jumpBase = pl.jumpHeight;
			pl.jumpHeight *= scale;
		}

		internal static void RestoreJump(ENT_Player pl)
		{
			if (jumpBase >= 0f)
			{
				pl.jumpHeight = jumpBase;
				jumpBase = -1f;
			}
		}

		// a perk that already knows how to draw itself
		// nothing to load, nothing to forget

		static Texture2D PerkIcon(string title)
		{
			// Returns null when there is no database or no perk with this title. The second case
			// also logs a warning.
			if (GameCompat.Databases == null)
				return null;

			foreach (var holder in GameCompat.Databases)
			{
				var entries = holder?.database?.perkAssets;

				if (entries == null)
					continue;

				foreach (var perk in entries)
				{
					if (perk == null || perk.icon == null)
						continue;

					// The title match ignores case, and the first perk with an icon wins.
					if (!string.Equals(perk.title, title, StringComparison.OrdinalIgnoreCase))
						continue;

					var sprite = perk.icon;
					var rect = sprite.textureRect;

					// getpixels hands back nothing when the atlas is not readable

					var tmp = RenderTexture.GetTemporary(sprite.texture.width, sprite.texture.height,

					0, RenderTextureFormat.ARGB32);

					// Copying the whole atlas through the GPU also works for a texture that cannot
					// be read. The sprite's rectangle is then read back from the render texture.
					Graphics.Blit(sprite.texture, tmp);

					// The active render texture is put back afterwards, so whatever the game draws
					// next is unaffected.
					var before = RenderTexture.active;
					RenderTexture.active = tmp;

					var icon = new Texture2D((int)rect.width, (int)rect.height, TextureFormat.RGBA32,
					false);
					
					icon.filterMode = FilterMode.Point;
					icon.wrapMode = TextureWrapMode.Clamp;
					// Only the sprite's own rectangle is read, so a 16x16 sprite becomes a 16x16
					// icon.
					icon.ReadPixels(new Rect(rect.x, rect.y, rect.width, rect.height), 0, 0);
					icon.Apply(false);

					RenderTexture.active = before;
					RenderTexture.ReleaseTemporary(tmp);

					// The caller owns the new texture. Icon stores it on the effect, so this runs
					// at most once per effect.
					return icon;
				}
			}

			Plugin.Log.LogWarning("[effects] no perk titled " + title);
			return null;
		}

		// every pick and shovel the player is holding gets worn this fast

		internal static float HeldWearScale()
		{
			var pl = ENT_Player.playerObject;
			var scale = 1f;

			// reckless and the last light state stack

			if (Has(pl, Reckless)) scale *= 2f;
			if (EndPillarBody.Is(pl)) scale *= 2.25f;

			return scale;
		}

		internal static float WearScale(Item item)
		{
			var pl = ENT_Player.playerObject;
			// Tools with no tier only get the enchant factor. Copper Master, Reckless and the End
			// Pillar state do not touch them.
			var scale = MinerPickaxe.TierOf(item);
			var tough = Enchants.WearFactor(item);

			if (scale == null)
				return tough;

			// copper master makes copper tools last longer

			if (scale.material == "copper" && Has(pl, CopperMaster))
				tough /= 1.25f;

			// The factors multiply. A copper tool held by a Reckless Copper Master wears at the
			// enchant factor / 1.25 * 2, which is 1.6 times.
			if (Has(pl, Reckless)) tough *= 2f;

			if (EndPillarBody.Is(pl)) tough *= 2.25f;

			return tough;
		}

		internal static List<MCEffect> OfCharacter(string id)
		{
			switch (id)
			{
				// Eleanor's list changes with the weather. OfCharacter returns what is on screen,
				// and Of uses what is worn.
				case "eleanor": return EleanorWeather.OnScreen;
				case "cuprum": return cuprum;
				case "wbones": return wbones;
				case "unit": return unit;
				case "endpillar": return endpillar;
				case "witheromeo": return witheromeo;
				case "thing": return thing;
				// the admin plays with lorlador's perks

				case "admin": return lorlador;
				case "knight": return knight;
				case "jesse": return jesse;
				case "drowned": return drowned;
				case "derek": return derek;
				case "popbob": return bob;
				case "archie": return archie;
				// Unknown ids get a shared empty list. Callers must not add to it.
				default: return none;
			}
		}

		/// <summary>
		/// Only the local player counts. Any other ENT_Player never has an effect here.
		/// </summary>
		static bool On (ENT_Player pl, MCEffect e) =>
			pl != null && pl == ENT_Player.playerObject && Has(pl, e);

		// frail bodies tire faster

		internal static float FatigueScale(ENT_Player pl, bool blade = false) =>
			(On(pl, Frail) ? FrailFatigue : 1f) *

			// stiff limbs doubles fatigue, not for the blade

			(!blade && On(pl, Unit.StiffLimbs) ? 2f : 1f);

		internal static bool FrailOn(ENT_Player pl) => On(pl, Frail);

		static bool UndeadOn(ENT_Player pl) =>
			pl != null && pl == ENT_Player.playerObject && Has(pl, Undead);

		internal static string Dir => Path.Combine(Plugin.AssetDir, "miner", "effects");

		internal static List<MCEffect> Of(ENT_Player pl)
		{
			// The empty list also stands for the mod being switched off, so every effect reads as
			// absent.
			if (pl == null || !ModToggle.On)
				return none;

			var id = HNRCharacters.IdOf(pl);
			var list = id == "eleanor" ? EleanorWeather.Worn : OfCharacter(id);

			// lorlador op swaps the admin's perks for its own

			if (id == "admin" && LorladorOp.On)
				list = LorladorOp.Effects;

			// granted effects join the character's own, rebuilt only when either changes; the run's
			// own (Hardcore, the wither sickness, the golden sign, the cheater's blessing) join last

			if (granted.Count == 0)
				return RunMode.Worn(list, WitherCurse.Spares(pl), CheatersBlessing.Mine(pl) ? CheatersBlessing.EffectOf(id) : null);

			// The merged list is rebuilt only when the base list reference or the grants
			// change. Callers share the returned list and must not modify it.
			if (combined == null || combinedBase != list || combinedCount != granted.Count)
			{
				combined = new List<MCEffect>(list);

				// A grant the character already has is not added twice.
				foreach (var e in granted)
					if (!combined.Contains(e))
						combined.Add(e);

				combinedBase = list;
				combinedCount = granted.Count;
			}

			return RunMode.Worn(combined, WitherCurse.Spares(pl), CheatersBlessing.Mine(pl) ? CheatersBlessing.EffectOf(id) : null);
		}

		/// <summary>
		/// This runs through Of on every call, including the cache check.
		/// </summary>
		internal static bool Has(ENT_Player pl, MCEffect e) => Of(pl).Contains(e);

		// The colour of an effect's lines under its name, as the game's potion tooltips: red for a
		// harmful one, blue for the rest; a chaotic one swaps between them every 0.35 s.
		internal static UnityEngine.Color AboutColour(MCEffect e)
		{
			bool red = e.chaotic ? (int)(Time.unscaledTime / 0.35f) % 2 == 0 : e.harmful;
			return MCAssets.Argb(red ? 0xFFFF5555 : 0xFF5555FF);
		}
		static Texture2D hudBackground;

		internal static Texture2D Icon(MCEffect e)
		{
			// The icon is loaded once and cached on the effect. A failed load returns null and is
			// tried again next time.
			if (e.icon != null)
				return e.icon;

			// the champion has no file, it borrows a perk's icon

			return e.icon = e == RhosChampion
			? PerkIcon("Overwhelmed") : MinerPickaxe.Load(Path.Combine(Dir, e.iconFile));
		}

		/// <summary>
		/// Returns one shared list that is cleared on every call. Copy it before calling Timed
		/// again, or it changes underneath you.
		/// </summary>
		internal static List<(MCEffect, int)> Timed()
		{
			timed.Clear();

			// the dungeon's wither counts while a dungeon is active

			if (Dungeon.Active && DungeonWorld.WitherNow > 0)
				timed.Add((Wither, DungeonWorld.WitherNow));
			else if (WitherStorm.WitherNow > 0)
				timed.Add((Wither, WitherStorm.WitherNow));

			return timed;
		}

		// -1 when the effect has no timer

		internal static int TicksLeft(MCEffect e)
		{
			foreach (var (have, ticks) in Timed())
				if (have == e) return ticks;

			return -1;
		}

		// a potion timer is seconds in the game's own format

		internal static string Duration(int ticks)
		{
			// A tick is 1/20 s. 4000 ticks is 200 s and shows "3:20". 80000 ticks is 4000 s and
			// shows "1:06:40". Negative ticks show "0:00".
			var s = Mathf.Max(0, ticks) / 20;
			return s < 3600 ? $"{s / 60}:{s % 60:00}"
			: $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
		}

		// right justified, one square each

		internal static void DrawHud(float right, float top)
		{
			var timed = Timed();

			if (timed.Count == 0)
				return;

			if (hudBackground == null)
				hudBackground = MinerPickaxe.Load(
					Path.Combine(Dir, "hud_effect_background.png"));

			const float part = 24f;

			// harmful ones drop to a second row when there are buffs

			var any = false;
			// This is true when at least one timed effect is a buff.
			foreach (var (e, _) in timed) any |= !e.harmful;

			int buffs = 0, debuffs = 0;
			var was = GUI.color;

			foreach (var (e, ticks) in timed)
			{
				float x;
				var y = top;

				if (!e.harmful)
					x = right - part - (part + 1f) * buffs++;
				else
				{
					x = right - part - (part + 1f) * debuffs++;

					if (any)
						y += part + 2f;
				}

				// the game tints its whole pass with every colour it left behind

				GUI.color = Color.white;

				if (hudBackground != null)
					MCAssets.Blit(hudBackground, x, y, part, part);

				// under ten seconds the icon goes in and out
				var alpha = 1f;

				if (ticks <= 10 * 20)
				{
					// This counts whole seconds spent inside the last ten. The blinking grows
					// deeper as the timer runs out.
					var half = (10 - ticks / 20);

					// At 100 ticks the base is clamp(1, 0, 0.5) = 0.5, and the cosine term is
					// cos(20π) * 0.125. The alpha is then 0.625.
					alpha = Mathf.Clamp(
					ticks / 10f / 5f * 0.5f, 0f, 0.5f)

					+ Mathf.Cos(ticks * Mathf.PI / 5f) * Mathf.Clamp(half / 10f * 0.25f, 0f, 0.25f);

					// The sum can leave 0..1 and is clamped back into range.
					alpha = Mathf.Clamp01(alpha);
				}

				GUI.color = new Color(1f, 1f, 1f, alpha);

				MCAssets.Blit(Icon(e), x + 3f, y + 3f, 18f, 18f);
			}

			// The caller's colour is restored, so later GUI drawing is not tinted.
			GUI.color = was;
		}

		internal const int InfiniteWidth = 8;

		internal static void Infinite(float x, float y, UnityEngine.Color c)
		{
			if (infinity == null)
				return;

			// shadow first, a quarter of the tint
			var was = GUI.color;

			// The shadow sits 1 px down and right, keeps the alpha, and has a quarter of the
			// brightness.
			GUI.color = new Color(c.r * 0.25f, c.g * 0.25f, c.b * 0.25f, c.a);

			MCAssets.Blit(infinity, x + 1f, y + 1f, 0f, 0f, 8f, 8f);

			GUI.color = c;

			MCAssets.Blit(infinity, x, y, 0f, 0f, 8f, 8f);

			GUI.color = was;
		}

		// corners of b pixels stay 1:1, edges and middle stretch
		internal static void NineSlice(Texture2D t, float x, float y, float w, float h, int b)
		{
			if (t == null)
				return;

			float tw = t.width, th = t.height;
			// The four edge positions on screen and in the texture split it into 3x3 cells. Width
			// and height should be at least 2b, or the middle cells get a negative size.
			float[] X = { x, x + b, x + w - b, x + w }, U = { 0, b, tw - b, tw };
			float[] Y = { y, y + b, y + h - b, y + h }, V = { 0, b, th - b, th };

			for (int i = 0; i < 3; i++)
				for (int j = 0; j < 3; j++)
					MCAssets.BlitScaled(t, X[i], Y[j], X[i + 1] - X[i], Y[j + 1] - Y[j],
					U[i], V[j], U[i + 1] - U[i], V[j + 1] - V[j]);
		}

		// grip drain on top of the game's, each multiplier less one

		static float ExtraDrain(ENT_Player pl) =>
			(Has(pl, Exhausted) ? ExhaustedDrain - 1f : 0f) +
			(Has(pl, Undead) ? UndeadDrain - 1f : 0f) +

			(Has(pl, Frail) ? FrailDrain - 1f : 0f) +
			(Has(pl, WBonesKit.Undead) ? 1.15f - 1f : 0f) +
			(WitheromeoKit.On(pl) ? 0.8f - 1f : 0f) +

			(Has(pl, ThingChar.Strained) ? 0.6f : 0f);

		// the weapon defaults to the one WBonesKit has as swinging

		internal static float MeleeScale(ENT_Player pl, Item weapon = null)
		{
			var swung = weapon ?? WBonesKit.SwingingItem;

			// Every factor multiplies. Broken and Frail together give 0.75 * 0.7 = 0.525 of the
			// damage.
			return (Has(pl, Broken) ? BrokenMelee : 1f) *
				(Has(pl, LorladorOp.Operator) ? 3f : 1f) *
				(Has(pl, Frail) ? FrailMelee : 1f) *

				WBonesKit.MeleeScale(pl, swung) *

				EndPillarBody.BestialMelee(pl, swung);
		}

		// scales what the game just drained from the hand by extra
		// a negative extra gives some back, never above where it was
		static void Again(ENT_Player.Hand h, float before, float extra)
		{
			// Only a real drop is scaled. A hand that gained grip, or one that stayed the same, is
			// left alone.
			var drained = before - h.gripStrength;

			if (drained <= 0f || extra == 0f)
				return;

			// If the game drained 0.1 and extra is 1, grip falls another 0.1, never below 0. With
			// extra -0.2 it gets 0.02 back, never above the value it had before.
			h.gripStrength = extra > 0f ? Mathf.Max(0f, h.gripStrength - drained * extra)
				: Mathf.Min(before, h.gripStrength - drained * extra);
		}

		// lorlador's own, not in any minecraft pack
		internal static readonly MCEffect Exhausted = new MCEffect
		{
			id = "exhausted",
			name = "Exhausted",
			about = new string[] { "Climbing wears him out far faster." },
			iconFile = "exhausted.png", harmful = true,
		};

		internal static readonly MCEffect Broken = new MCEffect
		{
			id = "broken",
			name = "Broken",
			about = new string[] { "His blows land weaker." },
			iconFile = "broken.png", harmful = true,
		};

		internal static readonly MCEffect HeavyArmor = new MCEffect
		{
			id = "heavy_armor",
			name = "Heavy Armor",
			about = new string[] { "Moves, jumps and climbs a little slower.",
				"Wears copper armor that never comes off or breaks." },
			iconFile = "heavy_armor.png", harmful = true,
		};

		internal static readonly MCEffect CopperMaster = new MCEffect
		{
			id = "copper_master",
			name = "Copper Master",
			about = new string[] { "Copper tools last longer in his hands." },
			iconFile = "copper_master.png", harmful = false,
		};
		// jesse's twins

		internal static readonly MCEffect HeroOfTheVillage = new MCEffect
		{
			id = "hero_of_the_village",
			name = "Hero of the Village",
			about = new string[] { "Supply crates hold a little more for him." },
			iconFile = "hero_of_the_village.png", harmful = false,
		};

		internal static readonly MCEffect Undead = new MCEffect
		{
			id = "undead",
			name = "Undead",
			about = new string[] { "Runs, jumps and climbs much slower.",
				"Climbing tires him far faster.", "Every hurt cuts deeper." },
			iconFile = "undead.png", harmful = true,
		};

		internal const float UndeadSlow = 0.65f;
		internal const float UndeadHurt = 1.25f;
		internal const float UndeadDrain = 1.5f;

		internal static readonly MCEffect Reckless = new MCEffect
		{
			id = "reckless",
			name = "Reckless",
			about = new string[] { "Thinking takes time. Jesse has none.",
				"His bones and his tools pay for it later." },
			iconFile = "reckless.png", harmful = true,
		};

		/// <summary>
		/// These are damage multipliers chosen by damage type in RecklessHurt.
		/// </summary>
		internal const float RecklessFall = 2f;
		internal const float RecklessBlast = 1.25f;
		internal const float RecklessOther = 1.15f;
		internal const float RecklessJump = 0.95f;
		internal const float ExhaustedDrain = 2f;

		internal const float RecklessWear = 2f;
		internal const float BrokenMelee = 0.75f;

		internal static readonly MCEffect Frail = new MCEffect
		{
			id = "frail",
			name = "Frail",
			about = new string[] {
				"Bones like breadsticks, arms like noodles.",
				"Fewer hearts, none of the punch."
			},
			iconFile = "frail.png", harmful = true,
		};

		internal static readonly MCEffect Nimble = new MCEffect
		{
			id = "nimble",
			name = "Nimble",
			about = new string[] {
				"Too small to catch, too quick to step on.",
				"Built for running away, mostly."
			},
			iconFile = "nimble.png", harmful = false,
		};

		internal const float FrailDrain = 1.25f;
		internal const float FrailMelee = 0.7f;
		internal const float FrailFatigue = 1.2f;
		internal const float FrailPoints = 10f;
		internal const float NimbleMove = 1.1f;
		internal const float NimbleJump = 1.07f;
		internal const float NimbleClimb = 1.07f;

		internal static readonly MCEffect ArcaneWisdom = new MCEffect
		{
			id = "arcane_wisdom",
			name = "Arcane Wisdom",
			about = new string[] {
				"The Orb took his power, not his memory.",
				"Any book he sets down still kneels to him."
			},
			iconFile = "arcane_wisdom.png", harmful = false,
		};

		internal static readonly MCEffect GlitchedHearts = new MCEffect
		{
			id = "glitched_hearts",
			name = "Better Hearts",
			about = new string[] { "Some of your hearts are better." },
			iconFile = "glitched_hearts.png", harmful = true,
		};

		// derek

		internal static readonly MCEffect EverythingAndNothing = new MCEffect
		{
			id = "everything_and_nothing",
			name = "Everything and Nothing",
			about = new string[] { "Sees creatures and items through walls",

				"from very far away." },

			iconFile = "everything_and_nothing.png", harmful = false,
		};

		internal static readonly MCEffect RhosChampion = new MCEffect
		{
			id = "rhos_champion",
			name = "Rho's Champion",
			about = new string[] { "Attacks from Herobrine barely hurt.",
				"A trade was struck." },
			// no file, Icon borrows a perk's
			iconFile = null, harmful = false,
		};

		// Herobrine's hits land at a quarter

		internal const float ChampionGuard = 0.25f;

		internal static readonly MCEffect Wither = new MCEffect
		{
			id = "wither",
			name = "Wither",
			about = new string[] { "Health drains away, through any armor." },
			iconFile = "potion_wither.png", harmful = true,
		};

		// effects with a timer, refilled by Timed
		static readonly List<(MCEffect, int)> timed =
		  new List<(MCEffect, int)>();

		/// <summary>
		/// All lists are shared. Of, OfCharacter and the caches hand out these same instances.
		/// </summary>
		static readonly List<MCEffect> none = new List<MCEffect>();
		static readonly List<MCEffect> lorlador = new List<MCEffect> { Exhausted, Broken };
		static readonly List<MCEffect> knight = new List<MCEffect> { HeavyArmor, CopperMaster };
		static readonly List<MCEffect> jesse = new List<MCEffect> { HeroOfTheVillage, Reckless };
		static readonly List<MCEffect> drowned = new List<MCEffect> { Undead };
		static readonly List<MCEffect> derek = new List<MCEffect> { EverythingAndNothing };
		static readonly List<MCEffect> bob = new List<MCEffect> { GlitchedHearts };
		static readonly List<MCEffect> archie = new List<MCEffect> { Frail, Nimble, ArcaneWisdom };
		static readonly List<MCEffect> cuprum = new List<MCEffect> { CuprumBody.SoulOfCopper, CuprumBody.Oxidizing };
		static readonly List<MCEffect> wbones = new List<MCEffect> { WBonesKit.Undead, WBonesKit.AncientTactics };
		static readonly List<MCEffect> unit = new List<MCEffect> { Unit.AncientResin, Unit.StiffLimbs };
		static readonly List<MCEffect> endpillar = new List<MCEffect> { EndPillarBody.Heavy, EndPillarBody.Rot, EndPillarBody.Bestial };
		static readonly List<MCEffect> witheromeo = new List<MCEffect> { WitheromeoKit.Storm, WitheromeoKit.Deformed, WitheromeoKit.Heavy };
		static readonly List<MCEffect> thing = new List<MCEffect> { ThingChar.Strained };

		// cached so the hidden ones are not filtered out on every draw

		static readonly Dictionary<List<MCEffect>, List<MCEffect>> shownOf =
		  new Dictionary<List<MCEffect>, List<MCEffect>>();

		internal static List<MCEffect> ShownOf(string id)
		{
			var all = OfCharacter(id);

			// When nothing is hidden, the character's own list is returned as it is.
			if (!all.Exists(e => e.hidden))
			return all;

			// The cache key is the list reference, so each character list is filtered once.
			if (!shownOf.TryGetValue(all, out var shown))
			shownOf[all] = shown = all.FindAll(e => !e.hidden);

			return shown;
		}

		static Texture2D background;
		static Texture2D infinity;
		static readonly List<MCEffect> shownList = new List<MCEffect>();

		// one row for one perk, hover pops up the name and lore

		// returns the effect under the cursor, none if the list is empty or space ran out
		internal static MCEffect DrawInInventory(float leftPos, float topPos, float imageW,
			float screenW, float mx, float my)
		{
			shownList.Clear();

			// Timed effects come first, then the player's permanent unhidden ones. A timed effect
			// that is also granted appears twice.
			foreach (var (e, _) in Timed()) shownList.Add(e);
			foreach (var e in Of(ENT_Player.playerObject)) if (!e.hidden) shownList.Add(e);

			var shown = shownList;

			if (shown.Count == 0)
				return null;

			var x = leftPos + imageW + 2f;
			var room = screenW - x;

			// Under 32 px there is not even room for one icon square, so nothing is drawn.
			if (room < 32f)
				return null;

			if (background == null)
				background = MinerPickaxe.Load(
					Path.Combine(Dir, "effect_background.png"));

			if (infinity == null)
				infinity = MinerPickaxe.Load(Path.Combine(Dir, "infinity.png"));

			// wide enough for the name and its timer

			float wide = 120f;

			foreach (var e in shown)
				wide = Mathf.Max(wide,
				Mathf.Ceil(24 + 4 + MCFont.Width(e.name) + 7));

			// one per row going down, squeezed together past five
			// icons only when there is no room for the names
			var full = room >= wide;
			// Past five rows, spacing shrinks so the last row always starts 132 px down. With
			// seven rows, that is 132 / 6 = 22 px apart, and the 32 px tiles overlap.
			var step = shown.Count > 5 ? 132f / (shown.Count - 1) : 33f;
			var y = topPos;
			MCEffect hover = null;

			foreach (var e in shown)
			{
				var w = full ? wide : 32f;

				NineSlice(background, x, y, w, 32, 4);

				MCAssets.Blit(Icon(e), x + (full ? 6 : 7), y + 7, 18f, 18f);

				if (full)
				{
					MCFont.Draw(e.name, x + 24 + 4, y + 6, Color.white, true);

					var ticks = TicksLeft(e);

					if (ticks >= 0)
						MCFont.Draw(Duration(ticks), x + 24 + 4, y + 16,
						MCAssets.Argb(0xFF7F7F7F), true);

					// the infinity symbol where a timer would be

					else Infinite(x + 24 + 4, y + 16, MCAssets.Argb(0xFF7F7F7F));
				}

				// The hit height is capped at the step, so overlapping rows never both claim the
				// cursor. The later row wins anyway.
				if (mx >= x && mx <= x + w && my >= y && my < y + Mathf.Min(step, 32))
					hover = e;

				y += step;
			}

			return hover;
		}

		// Herobrine's own hits are cut down for his champion

		[HarmonyPatch(typeof(ENT_Player), "Damage")]
		static class ChampionGuardPatch
		{
			static void Prefix(ENT_Player __instance, Damageable.DamageInfo info)
			{
				if (info == null || __instance != ENT_Player.playerObject || !Has(__instance, RhosChampion))
					return;

				// A missing type reads as empty and matches neither name.
				var type = info.type?.ToLowerInvariant() ?? "";

				if (type == "herobrine" || type == "herobrine_arrow")
					info.amount *= ChampionGuard;
			}
		}

		// frail takes double from every hurt

		[HarmonyPatch(typeof(ENT_Player), "Damage")]
		[HarmonyPriority(Priority.Low)]
		static class FrailHurtPatch
		{
			static void Prefix(ENT_Player __instance, Damageable.DamageInfo info, bool __runOriginal)
			{
				// This has low priority so it sees earlier prefixes. It does nothing when one of
				// them has already skipped the original.
				if (__runOriginal && info != null && info.amount > 0f && On(__instance, Frail))
					info.amount *= 2f;
			}
		}

		// and heals double, so the hearts are fewer, not the healing

		[HarmonyPatch(typeof(ENT_Player), "Heal")]
		static class FrailHealPatch
		{
			static void Prefix(ENT_Player __instance, ref float amount)
			{
				// Doubled hurt and doubled healing keep the ratio the same. With FrailPoints the
				// hearts are fewer, not the healing.
				if (amount > 0f && On(__instance, Frail))
					amount *= 2f;
			}
		}

		[HarmonyPatch(typeof(Inventory), "GetEncumberance")]
		static class NimbleWalk
		{
			static void Postfix(ref float __result)
			{
				if (On(ENT_Player.playerObject, Nimble))
					__result *= NimbleMove;

				if (On(ENT_Player.playerObject, LorladorOp.Operator))
					__result *= 1.25f;
			}
		}

		// jump height is put back right after the jump

		[HarmonyPatch(typeof(ENT_Player), "Jump")]
		static class NimbleJumpPatch
		{
			static void Prefix(ENT_Player __instance, out float __state)
			{
				// -1 means the height was not touched, so the postfix leaves it alone.
				__state = -1f;

				var scale = (On(__instance, Nimble) ? NimbleJump : 1f) *
					(On(__instance, LorladorOp.Operator) ? 1.25f : 1f);

				if (scale != 1f)
				{
					// The unscaled height is saved so the multiplier does not build up across
					// jumps.
					__state = __instance.jumpHeight;
					ScaleJump(__instance, scale);
				}
			}

			static void Postfix(ENT_Player __instance, float __state)
			{
				if (__state >= 0f)
					RestoreJump(__instance);
			}
		}

		// only what the climb added to the velocity gets scaled

		[HarmonyPatch(typeof(ENT_Player), "Hang")]
		static class NimbleClimbPatch
		{
			static readonly AccessTools.FieldRef<ENT_Player, Vector3> Vel =
				AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");

			static void Prefix(ENT_Player __instance, out Vector3 __state)
			{
				__state = Vel(__instance);
			}

			static void Postfix(ENT_Player __instance, Vector3 __state, ref Vector3 __result)
			{
				var scale = (On(__instance, Nimble) ? NimbleClimb : 1f) *
					(On(__instance, LorladorOp.Operator) ? 1.25f : 1f);

				if (scale == 1f)
					return;

				// Only the velocity added by this call is scaled. Momentum from before the hang
				// stays as it was.
				Vel(__instance) = __state + (Vel(__instance) - __state) * scale;
				// The return value gets the same scale, so callers see the scaled climb.
				__result *= scale;
			}
		}

		[HarmonyPatch(typeof(ENT_Player), "Damage")]
		static class UndeadHurtPatch
		{
			static void Prefix(ENT_Player __instance, Damageable.DamageInfo info)
			{
				// Undead and Frail stack, giving 1.25 * 2 = 2.5 times the hurt.
				if (info != null && UndeadOn(__instance))
					info.amount *= UndeadHurt;
			}
		}

		[HarmonyPatch(typeof(Inventory), "GetEncumberance")]
		static class UndeadWalk
		{
			static void Postfix(ref float __result)
			{
				if (UndeadOn(ENT_Player.playerObject))
					__result *= UndeadSlow;
			}
		}

		[HarmonyPatch(typeof(ENT_Player), "Jump")]
		static class UndeadJump
		{
			static void Prefix(ENT_Player __instance, out float __state)
			{
				__state = -1f;

				if (UndeadOn(__instance))
				{
					__state = __instance.jumpHeight;
					ScaleJump(__instance, UndeadSlow);
				}
			}

			static void Postfix(ENT_Player __instance, float __state)
			{
				if (__state >= 0f)
					RestoreJump(__instance);
			}
		}

		[HarmonyPatch(typeof(ENT_Player), "Hang")]
		static class UndeadClimb
		{
			static readonly AccessTools.FieldRef<ENT_Player, Vector3> Vel =
				AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");

			static void Prefix(ENT_Player __instance, out Vector3 __state)
			{
				__state = Vel(__instance);
			}

			static void Postfix(ENT_Player __instance, Vector3 __state, ref Vector3 __result)
			{
				if (!UndeadOn(__instance))
					return;

				Vel(__instance) = __state + (Vel(__instance) - __state) * UndeadSlow;
				__result *= UndeadSlow;
			}
		}

		// falls hurt most, blasts next, everything else a little

		[HarmonyPatch(typeof(ENT_Player), "Damage")]
		static class RecklessHurt
		{
			static void Prefix(ENT_Player __instance, Damageable.DamageInfo info)
			{
				if (info == null || __instance != ENT_Player.playerObject || !Has(__instance, Reckless))
					return;

				var type = (info.type ?? "").ToLowerInvariant();

				// Falling is matched exactly. A blast is recognised by "explo" in the type or an
				// explosion tag. Every other positive or negative amount is scaled by 1.15.
				info.amount *= type == "falling" ? RecklessFall
					: type.Contains("explo") || info.HasTag("explosion") ? RecklessBlast
					: RecklessOther;
			}
		}

		[HarmonyPatch(typeof(ENT_Player), "Jump")]
		static class RecklessJumpPatch
		{
			static void Prefix(ENT_Player __instance, out float __state)
			{
				__state = -1f;

				if (__instance == ENT_Player.playerObject && Has(__instance, Reckless))
				{
					__state = __instance.jumpHeight;
					ScaleJump(__instance, RecklessJump);
				}
			}

			static void Postfix(ENT_Player __instance, float __state)
			{
				if (__state >= 0f)
					RestoreJump(__instance);
			}
		}

		// grip drained while hanging

		[HarmonyPatch(typeof(ENT_Player), "HandStamina")]
		static class HangDrain
		{
			static void Prefix(ENT_Player.Hand curhand, out float __state)
			{
				// A missing hand saves 0, and the postfix skips it anyway.
				__state = curhand != null ? curhand.gripStrength : 0f;
			}

			static void Postfix(ENT_Player __instance, ENT_Player.Hand curhand, float __state)
			{
				if (curhand != null && __instance == ENT_Player.playerObject)
					Again(curhand, __state, ExtraDrain(__instance));
			}
		}

		// grip drained by a jump, every hand

		[HarmonyPatch(typeof(ENT_Player), "Jump")]
		static class JumpDrain
		{
			static void Prefix(ENT_Player __instance, out float[] __state)
			{
				__state = null;

				if (__instance?.hands == null)
					return;

				// One saved value per hand slot. A missing hand is stored as 0 and skipped
				// afterwards.
				__state = new float[__instance.hands.Length];

				for (int i = 0; i < __state.Length; i++)
					__state[i] = __instance.hands[i] != null ? __instance.hands[i].gripStrength : 0f;
			}

			static void Postfix(ENT_Player __instance, float[] __state)
			{
				if (__state == null || __instance != ENT_Player.playerObject)
					return;

				var extra = ExtraDrain(__instance);

				// Only slots present both before and after are touched, even if the hand array
				// changed size.
				for (int i = 0; i < __state.Length && i < __instance.hands.Length; i++)
					if (__instance.hands[i] != null)
						Again(__instance.hands[i], __state[i], extra);
			}
		}

		// the player's melee hits pass through MeleeScale

		[HarmonyPatch(typeof(Damageable.DamageInfo), "CreateDamageInfo",
			new Type[] { typeof(float), typeof(string), typeof(List<string>), typeof(GameEntity) })]
		static class BrokenBlows
		{
			static void Postfix(string type, GameEntity sourceEntity, Damageable.DamageInfo __result)
			{
				// The type match is case sensitive, so only "Melee" from the local player is
				// scaled.
				if (__result != null && type == "Melee" && sourceEntity != null
					&& sourceEntity == ENT_Player.playerObject)
					__result.amount *= MeleeScale(ENT_Player.playerObject);
			}
		}
	}
}
