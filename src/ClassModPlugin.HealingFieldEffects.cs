/*
 * Builds, animates and removes the healer's sustained field visuals, and also holds the
 * glyph-atlas HUD text, cached rounded HUD frames, hit protection checks, the immunity ping sound
 * and the lobby cursor. UpdateHealingWaves runs once per update. It creates a field in
 * healingFields for each living healer whose skill is running, then passes every tracked field to
 * UpdateHealingField. Fields that report a finished fade are removed after the loop.
 * DropHealingField owns teardown of each field's root and its per-field meshes. The HUD code loads
 * its atlas on the first draw, and frame textures share a pixel budget with least-recently-used
 * eviction.
 */
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
	/// <summary>
	/// Builds every visual part of one field under a new root placed at the floor under the healer.
	/// Each tinted renderer gets a Clone() of a shared cached tint, and that clone's Mesh is put on
	/// the renderer. DropHealingField destroys those meshes later.
	/// </summary>
	private HolyField NewHealingField(PlayerAvatar healer)
	{
		Vector3 position = SupportFloor(healer.transform.position);
		HolyField holyField = new HolyField(healer, NewHolyRoot("Sustained healing field", position));
		Transform fieldRoot = holyField.Root.transform;
		// All seal tint and glow setup depends on this disk existing; if it is missing, the field
		// is built without seal or glow.
		holyField.Seal = HolyDisk(fieldRoot, "healer-field", 3f, 0.014f, alphaBlend: true);
		if ((bool)holyField.Seal)
		{
			Texture2D sealTexture = holyField.Seal.sharedMaterial.mainTexture as Texture2D;
			if (sealTexture != null)
			{
				// A negative mip bias makes sampling pick sharper mip levels, so the seal stays
				// crisp at shallow viewing angles.
				sealTexture.mipMapBias = -0.65f;
			}
			// Interior light (2999), glow (3000) and seal (3001) get rising queues, so the seal
			// draws last, on top of the other two.
			holyField.Seal.sharedMaterial.renderQueue = 3001;
			// The seal gradient tint is built once and kept for every later field; only clones
			// reach renderers.
			healingSealTint ??= new HealingSigilTint(BuildSigilColorGrid("Healing seal color gradient", 33));
			holyField.SealTint = healingSealTint.Clone();
			holyField.Seal.GetComponent<MeshFilter>().sharedMesh = holyField.SealTint.Mesh;
			holyField.SealGlow = HolyDisk(fieldRoot, "healer-field-glow", 3f, 0.011f, alphaBlend: false);
			if ((bool)holyField.SealGlow)
			{
				holyField.SealGlow.sharedMaterial.renderQueue = 3000;
				holyField.SealGlow.sharedMaterial.mainTexture.anisoLevel = 16;
			}
		}
		for (int i = 0; i < holyField.Floating.Length; i++)
		{
			// HealingFloatingParts is indexed by floating slot, so it needs at least
			// Floating.Length entries.
			var (shape, radiusOffset, strengthScale, color) = HealingFloatingParts[i];
			MeshRenderer floatingSigil = holyField.Floating[i] = NewFloatingSigil(fieldRoot, "healer-field", 0.014f + radiusOffset, shape, halo: true);
			if (!floatingSigil)
			{
				continue;
			}
			MeshFilter sigilFilter = floatingSigil.GetComponent<MeshFilter>();
			HealingSigilTint source;
			// The per-slot tint cache is built from the first field's sigil mesh and reused by all
			// later fields.
			HealingSigilTint cachedTint = source = (healingFloatingTints[i] ??= new HealingSigilTint(sigilFilter.sharedMesh, color));
			HealingSigilTint fieldTint = holyField.FloatingTints[i] = source.Clone();
			sigilFilter.sharedMesh = fieldTint.Mesh;
		}
		for (int j = 0; j < holyField.RimGlints.Length; j++)
		{
			MeshRenderer rimGlint = NewRunePlane(fieldRoot, "healer-field-rim-glint");
			holyField.RimGlints[j] = rimGlint;
			// Glints start invisible; UpdateHealingRimGlints sets their tint every frame.
			TintRune(rimGlint, Color.white, 0f);
		}
		holyField.InteriorLight = HolyDisk(fieldRoot, "healer-field-interior", 3f, .006f, alphaBlend: false);
		if ((bool)holyField.InteriorLight)
		{
			holyField.InteriorLight.sharedMaterial.renderQueue = 2999;
		}
		holyField.Particles = NewHolyParticles(fieldRoot, crosses: true);
		holyField.Caster = NewHolyAura(fieldRoot, position, 0.74f, halo: false, 2, ground: false, 0.76f, HealingFieldAuraGlow);
		holyField.Light = NewHolyLight(fieldRoot, 3.36f);
		holyField.Light.color = HealingGold;
		holyField.Light.transform.localPosition = Vector3.up * 0.94f;
		for (int k = 0; k < holyField.Columns.Length; k++)
		{
			// The two size arguments cycle by k%3 and k%4. For example, k = 5 gives 0.4 + 0.14·2 =
			// 0.68 and 1.24 + 0.31·1 = 1.55.
			holyField.Columns[k] = HolyUpright(fieldRoot, "healer-shaft", 0.4f + .14f * (float)(k % 3), 1.24f + 0.31f * (float)(k % 4), alphaBlend: false);
		}
		return holyField;
	}

	/// <summary>
	/// Outside a room nothing happens. Otherwise the remote start cue plays locally and Photon
	/// event 173 goes reliably to the other clients only. Receivers must read the seven payload
	/// items in exactly this order.
	/// </summary>
	private void PublishHealingFieldStart(int healer, Vector3 position, double started)
	{
		if (room != null)
		{
			PlayRemoteHealingStartCue(healer, position, started);
			PhotonNetwork.RaiseEvent(173, new object[7] { Protocol, "heal-visual", healer, false, CombatStamp, position, started }, new RaiseEventOptions
			{
				Receivers = ReceiverGroup.Others
			}, SendOptions.SendReliable);
		}
	}

	/// <summary>
	/// The first pass creates or replaces fields for healers whose skill is running. The second
	/// pass animates every tracked field. A field counts as active only if its actor is still a
	/// healer, the skill time has not run out, and the tracked avatar is alive and still that
	/// actor's current avatar. Removals are collected in expiredHealingFields because the
	/// dictionary cannot change while it is being enumerated.
	/// </summary>
	private void UpdateHealingWaves()
	{
		if (!CombatAvailable)
		{
			// When combat is unavailable, all fields are destroyed at once, with no fade.
			ClearHealingFields();
			return;
		}
		double combatNow = Now;
		foreach (int healerActor in roster.OwnersOf(Role.Healer))
		{
			CombatState state = GetState(healerActor);
			// The avatar is looked up only while SkillUntil lies after the current combat time;
			// otherwise healer stays null.
			PlayerAvatar healer = ((state != null && state.SkillUntil > combatNow) ? FindActor(healerActor) : null);
			if (!Alive(healer))
			{
				continue;
			}
			if (healingFields.TryGetValue(healerActor, out var existingField))
			{
				// A field survives only if it belongs to the same avatar and has not started
				// ending.
				if (existingField.Healer == healer && existingField.Ended < 0f)
				{
					continue;
				}
				// A stale or fading field is destroyed at once, so a recast during the fade starts
				// from a fresh field.
				DropHealingField(existingField);
			}
			healingFields[healerActor] = NewHealingField(healer);
			if (healerActor == LocalActor)
			{
				PlayHealingStartCue(healer.transform.position);
			}
		}
		// Field animation uses unscaled time, so fades and pulses ignore Time.timeScale, while
		// skill expiry uses the combat clock Now.
		float unscaledNow = Time.unscaledTime;
		foreach (KeyValuePair<int, HolyField> healingField in healingFields)
		{
			HolyField trackedField = healingField.Value;
			int fieldActor = healingField.Key;
			Role? role = roster.RoleOf(fieldActor);
			bool stillActive = false;
			if (role == Role.Healer)
			{
				CombatState ownerState = GetState(fieldActor);
				if (ownerState != null && ownerState.SkillUntil > combatNow && Alive(trackedField.Healer))
				{
					stillActive = FindActor(fieldActor) == trackedField.Healer;
				}
			}
			if (!UpdateHealingField(trackedField, stillActive, unscaledNow))
			{
				expiredHealingFields.Add(healingField.Key);
			}
		}
		foreach (int expiredHealingField in expiredHealingFields)
		{
			healingFields.Remove(expiredHealingField);
		}
		expiredHealingFields.Clear();
	}

	/// <summary>
	/// Returns false once the field has fully faded and been destroyed. Ended is set on the first
	/// inactive call, and fade then falls from 1 to 0 over 0.25 s along a smoothstep. For example,
	/// 0.125 s after the end, smoothstep(0.5) = 0.5, so fade = 0.5.
	/// </summary>
	private bool UpdateHealingField(HolyField field, bool active, float now)
	{
		if (!active && field.Ended < 0f)
		{
			field.Ended = now;
		}
		float fade = ((field.Ended >= 0f) ? (1f - Mathf.SmoothStep(0f, 1f, (now - field.Ended) / 0.25f)) : 1f);
		if (fade <= 0f)
		{
			DropHealingField(field);
			return false;
		}
		float age = now - field.Began;
		if (active)
		{
			// While active, the age goes through field.Opening.Advance with the 0.37 s opening
			// length. After the field ends, the raw time since Began is used.
			age = field.Opening.Advance(age, 0.37f);
		}
		float opening = Mathf.SmoothStep(0f, 1f, age / 0.37f);
		// The radius grows from 0.48 to 3; at opening 0.5 it is 3·lerp(0.16, 1, 0.5) = 1.74.
		float fieldRadius = 3f * Mathf.Lerp(0.16f, 1f, opening);
		// Pulse that is 0 at both the start and the end of the opening and peaks at 1 halfway,
		// when opening is 0.5.
		float openingPulse = Mathf.Sin(MathF.PI * opening);
		Vector3 fieldCenter = field.Root.transform.position;
		bool healerAlive = Alive(field.Healer);
		// When called from UpdateHealingWaves, active already requires a living healer. The zero
		// fallback is therefore only reached while inactive, and localPoint is unused then.
		Vector3 localPoint = (healerAlive ? field.Healer.transform.position : Vector3.zero);
		if (active)
		{
			// The field follows the healer only while active; once ended it fades where it
			// stopped.
			field.Root.transform.position = (fieldCenter = SupportFloor(localPoint));
		}
		Camera camera = Camera.main;
		Quaternion facing = HolyFacing(fieldCenter, camera);
		SizeHolyDisk(field.Seal, fieldRadius);
		SizeHolyDisk(field.SealGlow, fieldRadius);
		SizeHolyDisk(field.InteriorLight, fieldRadius);
		float emission = age * 1.15f;
		field.SealTint?.Animate(emission);
		TintRune(field.Seal, Color.white, fade);
		// Glow alpha is 0.43 at the start and end of the opening and peaks at 0.55 halfway
		// through.
		TintRune(field.SealGlow, HealingGold, fade * (.43f + 0.12f * openingPulse));
		for (int i = 0; i < field.Floating.Length; i++)
		{
			var (shape, radiusOffset, strengthScale, color) = HealingFloatingParts[i];
			MeshRenderer floatingRenderer = field.Floating[i];
			// Each floating sigil's animation is offset by 0.49 per index, so the sigils do not
			// cycle in step.
			field.FloatingTints[i]?.Animate(emission + (float)i * 0.49f);
			SizeHolyDisk(floatingRenderer, fieldRadius);
			TintRune(floatingRenderer, Color.white, fade * opening * strengthScale);
		}
		UpdateHealingRimGlints(field, fieldRadius, age, fade);
		TintRune(field.InteriorLight, Color.white, fade * (opening * 0.17f + openingPulse * 0.07f));
		// Intensity is 0.25 when fully open. Halfway through the opening the pulse lifts it
		// slightly above that: 0.04 + 0.105 + 0.11 = 0.255.
		field.Light.intensity = fade * (0.04f + opening * 0.21f + openingPulse * 0.11f);
		for (int j = 0; j < field.Columns.Length; j++)
		{
			// Columns are spread evenly around the circle, rotated by 0.31 rad. Every third column
			// sits at 0.66 of the radius and the rest at 0.92, with heights stepping from 0.6 to
			// 1.02.
			float columnAngle = (float)j * MathF.PI * 2f / (float)field.Columns.Length + 0.31f;
			Vector3 direction = new Vector3(Mathf.Cos(columnAngle), 0f, Mathf.Sin(columnAngle)) * (fieldRadius * ((j % 3 == 0) ? 0.66f : .92f));
			Vector3 position = fieldCenter + direction + Vector3.up * (0.6f + .14f * (float)(j % 4));
			AimHolyUpright(field.Columns[j], position, facing);
			MeshRenderer column = field.Columns[j];
			// Each column gets its own frequency and phase, so shimmer runs 0–1 out of sync across
			// columns. Alpha then spans 0.07–0.19 times fade·opening.
			float shimmer = 0.5f + 0.5f * Mathf.Sin(age * (2.4f + .18f * (float)j) + (float)j * 1.61f);
			TintRune(column, Color.white, fade * opening * (0.07f + shimmer * 0.12f));
		}
		if (healerAlive)
		{
			UpdateHolyAura(field.Caster, field.Healer, field.Particles, camera, now, fade, castFocus: true);
		}
		else
		{
			field.Caster.Root.SetActive(value: false);
		}
		if (active)
		{
			// While active, living teammates in range other than the healer get an aura, created
			// on first entry. Anyone who leaves or dies has their aura root dropped after the
			// loop, through expiredHolyAuras.
			EmitFieldLights(field, fieldCenter, fieldRadius, now);
			List<PlayerAvatar> players = SemiFunc.PlayerGetList();
			foreach (PlayerAvatar teammate in players)
			{
				if (InHolyField(field, localPoint, teammate))
				{
					if (!field.Allies.TryGetValue(teammate, out var allyAura))
					{
						allyAura = (field.Allies[teammate] = NewHolyAura(field.Root.transform, teammate.transform.position, .62f, halo: false, 2, ground: true, .62f, HealingFieldAuraGlow));
					}
					UpdateHolyAura(allyAura, teammate, field.Particles, camera, now, fade, castFocus: false);
				}
			}
			foreach (KeyValuePair<PlayerAvatar, HolyAura> ally in field.Allies)
			{
				if (!InHolyField(field, localPoint, ally.Key))
				{
					expiredHolyAuras.Add(ally.Key);
				}
			}
			foreach (PlayerAvatar expiredHolyAura in expiredHolyAuras)
			{
				DropHolyRoot(field.Allies[expiredHolyAura].Root);
				field.Allies.Remove(expiredHolyAura);
			}
			expiredHolyAuras.Clear();
		}
		else
		{
			// While fading there is no range test; existing ally auras fade with the field, and
			// dead allies' auras are hidden.
			foreach (KeyValuePair<PlayerAvatar, HolyAura> fadingAlly in field.Allies)
			{
				if (Alive(fadingAlly.Key))
				{
					UpdateHolyAura(fadingAlly.Value, fadingAlly.Key, field.Particles, camera, now, fade, castFocus: true);
				}
				else
				{
					fadingAlly.Value.Root.SetActive(value: false);
				}
			}
		}
		return true;
	}

	/// <summary>
	/// Destroying the root does not free Mesh assets, so the cloned tint meshes are destroyed
	/// separately. The caller must still remove the field from healingFields.
	/// </summary>
	private void DropHealingField(HolyField field)
	{
		DropHolyRoot(field.Root);
		HealingSigilTint sealTint = field.SealTint;
		if (sealTint != null)
		{
			UnityEngine.Object.Destroy(sealTint.Mesh);
		}
		HealingSigilTint[] floatingTints = field.FloatingTints;
		foreach (HealingSigilTint healingSigilTint in floatingTints)
		{
			if (healingSigilTint != null)
			{
				UnityEngine.Object.Destroy(healingSigilTint.Mesh);
			}
		}
	}

	private void ClearHealingFields()
	{
		foreach (HolyField field in healingFields.Values)
		{
			DropHealingField(field);
		}
		healingFields.Clear();
	}

	/// <summary>
	/// Glints use six angular slots. Indices from 6 on form a second set, rotated 40° instead of
	/// 16° and phase-shifted, and HealingRimAngleNudges needs six entries.
	/// </summary>
	private void UpdateHealingRimGlints(HolyField field, float radius, float age, float fade)
	{
		for (int i = 0; i < field.RimGlints.Length; i++)
		{
			MeshRenderer glint = field.RimGlints[i];
			if (!glint)
			{
				continue;
			}
			int slot = i % 6;
			bool secondSet = i >= 6;
			// For example, i = 7 is slot 1 in the second set, so phaseOffset = 0.79 + 0.3 + 0.08 =
			// 1.17 s.
			float phaseOffset = (float)slot * 0.79f + (secondSet ? (0.3f + (float)(slot % 3) * 0.08f) : (.06f * (float)(slot % 2)));
			float visibleSeconds = 1.53f + (float)(i % 3) * .14f;
			// Each glint repeats every 4.86 s and shows only for its first visibleSeconds, from 1.53
			// s upward. The offset phaseOffset staggers the glints.
			float cycleTime = Mathf.Repeat(age - phaseOffset, 4.86f);
			glint.enabled = cycleTime < visibleSeconds;
			if (glint.enabled)
			{
				float visibleProgress = cycleTime / visibleSeconds;
				// Envelope fades in over the first 38% and out over the last 48% of the visible
				// window, and reaches 1 at its middle. At progress 0.5, both smoothsteps clamp to
				// 1.
				float envelope = Mathf.SmoothStep(0f, 1f, visibleProgress / 0.38f) * Mathf.SmoothStep(0f, 1f, (1f - visibleProgress) / 0.48f);
				float diagnosticNudgeDegrees = HealingRimAngleNudges[slot];
				// Degrees become radians. Slot 0 in the first set sits at −90 + 16 = −74° plus its
				// nudge.
				float slotAngle = (-90f + (float)slot * 60f + (secondSet ? 40f : 16) + diagnosticNudgeDegrees) * (MathF.PI / 180f);
				// The negated sine makes increasing angles run clockwise when seen from above.
				Vector3 glintDirection = new Vector3(Mathf.Cos(slotAngle), 0f, 0f - Mathf.Sin(slotAngle));
				float glintLength = (((i % 2 == 0) ? 6.5f : HealingRimLongGlint) * (0.89f + 0.11f * envelope));
				// Glint layout is written in art units and scaled by radius / HealingRimArtRadius,
				// so it tracks the seal as the field opens.
				float artScale = radius / HealingRimArtRadius;
				glint.transform.localPosition = glintDirection * ((190.5f + 0.215f * glintLength) * artScale) + Vector3.up * 0.022f;
				glint.transform.localRotation = Quaternion.LookRotation(glintDirection, Vector3.up);
				glint.transform.localScale = new Vector3(5f * artScale, 1f, 1.86f * glintLength * artScale);
				TintRune(glint, HealingRimGlintTint, fade * envelope);
			}
		}
	}

	/// <summary>
	/// The healer and dead players never count; otherwise range is decided by InAreaHealRange from
	/// the given center.
	/// </summary>
	private static bool InHolyField(HolyField field, Vector3 center, PlayerAvatar ally)
	{
		if (ally != field.Healer && Alive(ally))
		{
			return InAreaHealRange(center, ally.transform.position);
		}
		return false;
	}

	/// <summary>
	/// Two independent timers with random intervals. Each time one comes due it fires once and
	/// reschedules, so a long frame gap does not produce catch-up bursts.
	/// </summary>
	private void EmitFieldLights(HolyField field, Vector3 center, float radius, float now)
	{
		if (now >= field.NextMote)
		{
			field.NextMote = now + HolyRange(0.029f, 0.051f);
			for (int i = 0; i < 2; i++)
			{
				EmitHolyMotes(field.Particles, center, radius * 0.98f, HolyRange(0.05f, 0.52f), HolyRange(0.44f, 1.45f), bright: true);
			}
		}
		if (now >= field.NextCross)
		{
			field.NextCross = now + HolyRange(0.11f, 0.23f);
			EmitHolyCross(field.Particles, center, radius * HolyRange(0.33f, 0.96f), HolyRange(0.09f, .56f), HolyRange(0.23f, 0.41f));
		}
	}

	/// <summary>
	/// The tried flag is set first, so a missing or bad resource is not retried on every draw. Each
	/// metrics line holds a decimal character code and an advance. Cells are 128 px in a 16-column
	/// grid counted from the top-left, and y is flipped because UVs start at the bottom. For
	/// example, cell 17 maps to x = 128/width, y = 1 − 256/height.
	/// </summary>
	private void LoadHudGlyphAtlas()
	{
		triedHudGlyphAtlas = true;
		Assembly assembly = typeof(ClassModPlugin).Assembly;
		using Stream atlasImage = assembly.GetManifestResourceStream("RepoClassMod.Assets.HudGlyphs.png");
		using Stream atlasMetrics = assembly.GetManifestResourceStream("RepoClassMod.Assets.HudGlyphs.txt");
		if (atlasImage == null || atlasMetrics == null)
		{
			return;
		}
		using MemoryStream destination = new MemoryStream();
		atlasImage.CopyTo(destination);
		Texture2D atlas = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true)
		{
			wrapMode = TextureWrapMode.Clamp,
			filterMode = FilterMode.Trilinear
		};
		// LoadImage resizes the 2×2 placeholder to the image's size; non-readable drops the CPU
		// pixel copy.
		if (!atlas.LoadImage(destination.ToArray(), markNonReadable: true))
		{
			UnityEngine.Object.Destroy(atlas);
			return;
		}
		hudGlyphAtlas = atlas;
		using StreamReader streamReader = new StreamReader(atlasMetrics);
		int cell = 0;
		while (streamReader.ReadLine() is string text)
		{
			string[] fields = text.Split(' ');
			float x = (float)(cell % 16 * 128) / (float)atlas.width;
			float y = 1f - (float)(cell / 16 + 1) * 128f / (float)atlas.height;
			hudGlyphs[(char)int.Parse(fields[0])] = (new Rect(x, y, 128f / (float)atlas.width, 128f / (float)atlas.height), int.Parse(fields[1]));
			cell++;
		}
	}

	/// <summary>
	/// Returns false so the caller can fall back to other text drawing: no atlas, empty text, any
	/// character missing from the atlas, or no room. Scale is size/42, capped so the total advance
	/// fits width − 5. For example, size 21 with advance 300 in a 105-wide rect gives min(0.5,
	/// 100/300) ≈ 0.333.
	/// </summary>
	private bool DrawHudDisplayText(Rect rect, string text, Color tint, int size, TextAnchor anchor, bool shadow)
	{
		if (!triedHudGlyphAtlas)
		{
			LoadHudGlyphAtlas();
		}
		if (!hudGlyphAtlas || text.Length == 0)
		{
			return false;
		}
		int totalAdvance = 0;
		foreach (char character in text)
		{
			if (!hudGlyphs.TryGetValue(character, out (Rect, int) glyph))
			{
				return false;
			}
			totalAdvance += glyph.Item2;
		}
		float glyphScale = Mathf.Min((float)size / 42f, (rect.width - 5f) / (float)Mathf.Max(1, totalAdvance));
		if (glyphScale <= 0f)
		{
			return false;
		}
		float textWidth = (float)totalAdvance * glyphScale;
		float alignedX;
		switch (anchor)
		{
		case TextAnchor.MiddleRight:
			alignedX = rect.xMax - textWidth - 2f;
			break;
		case TextAnchor.MiddleLeft:
			alignedX = rect.x + 1f;
			break;
		default:
			alignedX = rect.center.x - textWidth * 0.5f;
			break;
		}
		float penX = alignedX;
		float glyphTop = rect.center.y - 22 * glyphScale;
		Matrix4x4 savedMatrix = GUI.matrix;
		Color savedColor = GUI.color;
		Matrix4x4 shear = Matrix4x4.identity;
		// The shear maps x to x − 0.13·(y − centerY), slanting glyphs like italics around the
		// rect's middle line. Rows above the middle shift right and rows below shift left.
		shear.m01 = -0.13f;
		shear.m03 = rect.center.y * 0.13f;
		GUI.matrix = savedMatrix * shear;
		if (shadow)
		{
			// The shadow offset is 2.5% of the size, clamped to 0.55–1.65; size 42 gives 1.05.
			float shadowOffset = Mathf.Clamp((float)size * 0.025f, 0.55f, 1.65f);
			GUI.color = new Color(HudInk.r, HudInk.g, HudInk.b, savedColor.a * .92f);
			DrawHudGlyphs(text, penX + shadowOffset * 0.35f, glyphTop + shadowOffset, glyphScale);
		}
		GUI.color = new Color(tint.r, tint.g, tint.b, tint.a * savedColor.a);
		DrawHudGlyphs(text, penX, glyphTop, glyphScale);
		// The GUI matrix and color are restored so later IMGUI drawing is unaffected.
		GUI.matrix = savedMatrix;
		GUI.color = savedColor;
		return true;
	}

	/// <summary>
	/// Characters are looked up without a check, so this relies on DrawHudDisplayText having
	/// confirmed every character first. Spaces draw nothing but still advance the pen.
	/// </summary>
	private void DrawHudGlyphs(string text, float x, float y, float scale)
	{
		foreach (char character in text)
		{
			var (sourceRect, advance) = hudGlyphs[character];
			if (character != ' ')
			{
				GUI.DrawTextureWithTexCoords(new Rect(x - 4f * scale, y, 64f * scale, 64f * scale), hudGlyphAtlas, sourceRect);
			}
			x += (float)advance * scale;
		}
	}

	/// <summary>
	/// Draws a rounded rectangle into a texture at twice the rect size, clamped to 2–2048 px.
	/// Border and radius are rounded to 1/16 in the cache key. A hit refreshes the entry's frame
	/// stamp. On a miss, the least recently used textures are evicted until the new one fits the
	/// budget or the cache is empty, so an oversized frame is still made.
	/// </summary>
	private Texture2D HudFrameTexture(Rect rect, float border, float radius, Color32 fill, Color32 edge)
	{
		int textureWidth = Mathf.Clamp(Mathf.RoundToInt(rect.width * 2f), 2, 2048);
		int textureHeight = Mathf.Clamp(Mathf.RoundToInt(rect.height * 2f), 2, 2048);
		int borderKey = Mathf.RoundToInt(border * 16);
		int radiusKey = Mathf.RoundToInt(radius * 16);
		var cacheKey = (textureWidth, textureHeight, borderKey, radiusKey, fill, edge);
		if (hudFrames.TryGetValue(cacheKey, out (Texture2D, int) cached))
		{
			hudFrames[cacheKey] = (cached.Item1, Time.frameCount);
			return cached.Item1;
		}
		while (hudFrames.Count > 0 && hudFramePixels + textureWidth * textureHeight > HudFramePixelBudget)
		{
			var (oldestKey, _) = hudFrames.OrderBy((KeyValuePair<(int, int, int, int, Color32, Color32), (Texture2D, int)> pair) => pair.Value.Item2).First();
			Texture2D oldestTexture = hudFrames[oldestKey].Item1;
			hudFramePixels -= oldestTexture.width * oldestTexture.height;
			UnityEngine.Object.Destroy(oldestTexture);
			hudFrames.Remove(oldestKey);
		}
		Color32[] pixels = new Color32[textureWidth * textureHeight];
		float halfRectWidth = rect.width * 0.5f;
		float halfRectHeight = rect.height * 0.5f;
		float cornerRadius = Mathf.Min(radius, halfRectWidth, halfRectHeight);
		float unitsPerPixelX = rect.width / (float)textureWidth;
		float unitsPerPixelY = rect.height / (float)textureHeight;
		float fillAlpha = (float)(int)fill.a / 255f;
		float edgeAlpha = (float)(int)edge.a / 255f;
		float feather = 0.72f;
		for (int i = 0; i < textureHeight; i++)
		{
			// The signed distance to a rounded box is negative inside and zero on the outline.
			float insetY = Mathf.Abs(((float)i + 0.5f) * unitsPerPixelY - halfRectHeight) - (halfRectHeight - cornerRadius);
			for (int j = 0; j < textureWidth; j++)
			{
				float insetX = Mathf.Abs(((float)j + 0.5f) * unitsPerPixelX - halfRectWidth) - (halfRectWidth - cornerRadius);
				float outsideX = Mathf.Max(insetX, 0f);
				float outsideY = Mathf.Max(insetY, 0f);
				float signedDistance = Mathf.Sqrt(outsideX * outsideX + outsideY * outsideY) + Mathf.Min(Mathf.Max(insetX, insetY), 0f) - cornerRadius;
				// Coverage is 0.5 exactly on the outline and blends over 0.72 units for
				// antialiasing. The inner shape is the outline moved inward by border, and the gap
				// between the two is the edge band. For example, at distance 0 with border 1,
				// outer = 0.5 and inner = 0.
				float outerCoverage = Mathf.Clamp01(0.5f - signedDistance / feather);
				float innerCoverage = Mathf.Clamp01(0.5f - (signedDistance + border) / feather);
				float fillShare = innerCoverage * fillAlpha;
				float edgeShare = Mathf.Max(0f, outerCoverage - innerCoverage) * edgeAlpha;
				float totalAlpha = fillShare + edgeShare;
				if (totalAlpha <= 0f)
				{
					// Transparent pixels carry the edge color, so bilinear sampling at the outline
					// blends toward that color rather than black.
					pixels[i * textureWidth + j] = new Color32(edge.r, edge.g, edge.b, 0);
					continue;
				}
				// Color goes from fill to edge by the edge's share of the alpha, and alpha is the
				// sum of both shares.
				float t = edgeShare / totalAlpha;
				pixels[i * textureWidth + j] = new Color32((byte)Mathf.RoundToInt(Mathf.Lerp(fill.r, edge.r, t)), (byte)Mathf.RoundToInt(Mathf.Lerp(fill.g, edge.g, t)), (byte)Mathf.RoundToInt(Mathf.Lerp(fill.b, edge.b, t)), (byte)Mathf.RoundToInt(totalAlpha * 255f));
			}
		}
		Texture2D frameTexture = new Texture2D(textureWidth, textureHeight, TextureFormat.RGBA32, mipChain: false)
		{
			name = "Smooth class HUD frame",
			filterMode = FilterMode.Bilinear,
			wrapMode = TextureWrapMode.Clamp
		};
		frameTexture.SetPixels32(pixels);
		frameTexture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
		hudFrames.Add(cacheKey, (frameTexture, Time.frameCount));
		hudFramePixels += textureWidth * textureHeight;
		return frameTexture;
	}

	private void ReleaseHudFrames()
	{
		foreach (var (frameTexture, _) in hudFrames.Values)
		{
			UnityEngine.Object.Destroy(frameTexture);
		}
		hudFrames.Clear();
		hudFramePixels = 0;
	}

	/// <summary>
	/// Protection holds during invincibility, during revive protection, while a Tank's ultimate
	/// lasts, and for a RangedSupport until 27 s before UltimateUntil. For example, with
	/// UltimateUntil = now + 30 that support is protected for 3 more seconds.
	/// </summary>
	private bool PlayerProtected(PlayerAvatar player)
	{
		if (!CombatAvailable || !Alive(player))
		{
			return false;
		}
		int protectedActor = Actor(player);
		double now = Now;
		if (Invincible(player.playerHealth) > 0f || (reviveProtectionUntil.TryGetValue(protectedActor, out var protectedUntil) && now < protectedUntil))
		{
			return true;
		}
		Role? role = RoleFor(player);
		CombatState state = GetState(protectedActor);
		if (state != null)
		{
			Role? heldRole = role;
			Role tankRole = Role.Tank;
			if ((heldRole.GetValueOrDefault() == tankRole) & heldRole.HasValue && now < state.UltimateUntil)
			{
				return true;
			}
			if (role == Role.RangedSupport && now < state.UltimateUntil - 27.0)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Returns true whenever the player is protected. The cue is sent only for the local actor or
	/// by the authority, and only once per actor and sustained flag within 0.48 s for sustained
	/// hits or 0.11 s otherwise.
	/// </summary>
	private bool BlockProtectedHit(PlayerAvatar player, bool sustained = false)
	{
		if (!PlayerProtected(player))
		{
			return false;
		}
		int hitActor = Actor(player);
		if (hitActor != LocalActor && !IsAuthority)
		{
			return true;
		}
		float unscaledNow = Time.unscaledTime;
		var cueKey = (hitActor, sustained);
		if (!lastBlockCue.TryGetValue(cueKey, out var lastCue) || unscaledNow - lastCue >= (sustained ? 0.48f : 0.11f))
		{
			lastBlockCue[cueKey] = unscaledNow;
			OwnerEffect(hitActor, "immune-ping");
		}
		return true;
	}

	/// <summary>
	/// Pings closer than 0.1 s apart are dropped. The 2D AudioSource is added on first use.
	/// </summary>
	private void PlayImmunityPing()
	{
		float unscaledNow = Time.unscaledTime;
		if (unscaledNow - lastPlayedImmunityPing < .1f)
		{
			return;
		}
		lastPlayedImmunityPing = unscaledNow;
		if (!immunityAudio)
		{
			immunityAudio = base.gameObject.AddComponent<AudioSource>();
			immunityAudio.playOnAwake = false;
			immunityAudio.spatialBlend = 0f;
		}
		SetSkillAudioVolume(immunityAudio, 1f, meleeDash: false, LocalActor);
		immunityAudio.PlayOneShot(ImmunityPing(), .62f);
	}

	/// <summary>
	/// Synthesised once: 6000 samples at 24 kHz is 0.25 s. It has two tones (1420 and 2117 Hz)
	/// decaying at e^−19t and a 3250 Hz overtone decaying at e^−72t. A linear attack reaches full
	/// level after 1/1350 s.
	/// </summary>
	private AudioClip ImmunityPing()
	{
		if (!immunityPing)
		{
			float[] pingSamples = new float[6000];
			for (int i = 0; i < pingSamples.Length; i++)
			{
				float seconds = (float)i / 24000f;
				float phase = MathF.PI * 2f * seconds;
				float tones = (0.55f * Mathf.Sin(phase * 1420f) + 0.21f * Mathf.Sin(phase * 2117f)) * Mathf.Exp((0f - seconds) * 19f);
				float overtone = 0.13f * Mathf.Sin(phase * 3250f) * Mathf.Exp((0f - seconds) * 72f);
				pingSamples[i] = Mathf.Clamp01(seconds * 1350f) * (tones + overtone);
			}
			immunityPing = AudioClip.Create("Invulnerability ping", pingSamples.Length, 1, 24000, stream: false);
			immunityPing.SetData(pingSamples, 0);
		}
		return immunityPing;
	}

	/// <summary>
	/// With no active plugin, hits are never rejected. extendAlreadyTumbling is passed on as the
	/// sustained flag.
	/// </summary>
	private static bool RejectProtectedHit(PlayerAvatar player, bool extendAlreadyTumbling = false)
	{
		ClassModPlugin plugin = Active;
		if (plugin == null)
		{
			return false;
		}
		return plugin.BlockProtectedHit(player, extendAlreadyTumbling);
	}

	/// <summary>
	/// Works only on Repaint events. The native cursor is restored whenever the pointer leaves the
	/// panel or the native cursor is unavailable, inactive, mouse-less or locked. Otherwise its
	/// renderers are turned off, and only the ones this code switched off are recorded.
	/// </summary>
	private void DrawLobbyCursor(Rect panel, float panelScale)
	{
		if (Event.current.type != EventType.Repaint)
		{
			return;
		}
		Vector2 mousePosition = Event.current.mousePosition;
		MenuCursor instance = MenuCursor.instance;
		GameObject cursorMesh = (instance ? NativeCursorMesh(instance) : null);
		if (!panel.Contains(mousePosition) || !cursorMesh || !cursorMesh.activeInHierarchy || UnityEngine.InputSystem.Mouse.current == null || Cursor.lockState != CursorLockMode.None)
		{
			RestoreLobbyCursor();
			return;
		}
		if (hiddenLobbyCursorMesh != cursorMesh)
		{
			RestoreLobbyCursor();
			hiddenLobbyCursorMesh = cursorMesh;
			Renderer[] cursorRenderers = cursorMesh.GetComponentsInChildren<Renderer>(includeInactive: true);
			foreach (Renderer cursorRenderer in cursorRenderers)
			{
				if (!cursorRenderer.forceRenderingOff)
				{
					cursorRenderer.forceRenderingOff = true;
					hiddenLobbyCursorRenderers.Add(cursorRenderer);
				}
			}
		}
		if (!lobbyCursorTexture)
		{
			lobbyCursorTexture = CreateLobbyCursorTexture();
		}
		float inverseScale = 1f / panelScale;
		// Size is 3.8% of screen height clamped to 27–47 px, then divided by panelScale; 1080 px
		// gives about 41. The hotspot sits 3/32 and 1/16 of the size from the top-left.
		float cursorSize = Mathf.Clamp((float)Screen.height * 0.038f, 27f, 47f) * inverseScale;
		GUI.DrawTexture(new Rect(mousePosition.x - cursorSize * 3f / 32f, mousePosition.y - cursorSize * 0.0625f, cursorSize, cursorSize), lobbyCursorTexture, ScaleMode.StretchToFill, alphaBlend: true);
	}
}
