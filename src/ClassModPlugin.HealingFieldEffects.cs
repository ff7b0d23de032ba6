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
	private HolyField NewHealingField(PlayerAvatar healer)
	{
		Vector3 position = SupportFloor(healer.transform.position);
		HolyField holyField = new HolyField(healer, NewHolyRoot("Sustained healing field", position));
		Transform transform = holyField.Root.transform;
		holyField.Seal = HolyDisk(transform, "healer-field", 3f, 0.014f, alphaBlend: true);
		if ((bool)holyField.Seal)
		{
			Texture2D texture2D = holyField.Seal.sharedMaterial.mainTexture as Texture2D;
			if (texture2D != null)
			{
				texture2D.mipMapBias = -0.65f;
			}
			// Queues 2999, 3000 and 3001 fix the draw order of interior, glow and seal within the
			// transparent range.
			holyField.Seal.sharedMaterial.renderQueue = 3001;
			healingSealTint ??= new HealingSigilTint(BuildSigilColorGrid("Healing seal color gradient", 33));
			// The shared tint is built once, then cloned so each field animates its own mesh.
			// DropHealingField destroys these cloned meshes.
			holyField.SealTint = healingSealTint.Clone();
			holyField.Seal.GetComponent<MeshFilter>().sharedMesh = holyField.SealTint.Mesh;
			holyField.SealGlow = HolyDisk(transform, "healer-field-glow", 3f, 0.011f, alphaBlend: false);
			if ((bool)holyField.SealGlow)
			{
				holyField.SealGlow.sharedMaterial.renderQueue = 3000;
				holyField.SealGlow.sharedMaterial.mainTexture.anisoLevel = 16;
			}
		}
		for (int i = 0; i < holyField.Floating.Length; i++)
		{
			var (shape, radiusOffset, strengthScale, color) = HealingFloatingParts[i];
			MeshRenderer meshRenderer = holyField.Floating[i] = NewFloatingSigil(transform, "healer-field", 0.014f + radiusOffset, shape, halo: true);
			if (!meshRenderer)
			{
				continue;
			}
			MeshFilter component = meshRenderer.GetComponent<MeshFilter>();
			HealingSigilTint source;
			HealingSigilTint healingSigilTint = source = (healingFloatingTints[i] ??= new HealingSigilTint(component.sharedMesh, color));
			HealingSigilTint healingSigilTint2 = holyField.FloatingTints[i] = source.Clone();
			component.sharedMesh = healingSigilTint2.Mesh;
		}
		for (int j = 0; j < holyField.RimGlints.Length; j++)
		{
			MeshRenderer meshRenderer2 = NewRunePlane(transform, "healer-field-rim-glint");
			holyField.RimGlints[j] = meshRenderer2;
			TintRune(meshRenderer2, Color.white, 0f);
		}
		holyField.InteriorLight = HolyDisk(transform, "healer-field-interior", 3f, .006f, alphaBlend: false);
		if ((bool)holyField.InteriorLight)
		{
			holyField.InteriorLight.sharedMaterial.renderQueue = 2999;
		}
		holyField.Particles = NewHolyParticles(transform, crosses: true);
		holyField.Caster = NewHolyAura(transform, position, 0.74f, halo: false, 2, ground: false, 0.76f, HealingFieldAuraGlow);
		holyField.Light = NewHolyLight(transform, 3.36f);
		holyField.Light.color = HealingGold;
		holyField.Light.transform.localPosition = Vector3.up * 0.94f;
		for (int k = 0; k < holyField.Columns.Length; k++)
		{
			holyField.Columns[k] = HolyUpright(transform, "healer-shaft", 0.4f + .14f * (float)(k % 3), 1.24f + 0.31f * (float)(k % 4), alphaBlend: false);
		}
		return holyField;
	}

	private void PublishHealingFieldStart(int healer, Vector3 position, double started)
	{
		if (room != null)
		{
			PlayRemoteHealingStartCue(healer, position, started);
			// Payload order must match what receivers unpack. Others excludes the sender. Reliable
			// so every peer sees the start.
			PhotonNetwork.RaiseEvent(173, new object[7] { Protocol, "heal-visual", healer, false, CombatStamp, position, started }, new RaiseEventOptions
			{
				Receivers = ReceiverGroup.Others
			}, SendOptions.SendReliable);
		}
	}

	private void UpdateHealingWaves()
	{
		if (!CombatAvailable)
		{
			ClearHealingFields();
			return;
		}
		double num = Now;
		foreach (int item2 in roster.OwnersOf(Role.Healer))
		{
			CombatState state = GetState(item2);
			PlayerAvatar healer = ((state != null && state.SkillUntil > num) ? FindActor(item2) : null);
			if (!Alive(healer))
			{
				continue;
			}
			if (healingFields.TryGetValue(item2, out var value))
			{
				// An active field for the same avatar is kept. A fading field, or one whose avatar
				// changed, is replaced with a fresh one.
				if (value.Healer == healer && value.Ended < 0f)
				{
					continue;
				}
				DropHealingField(value);
			}
			healingFields[item2] = NewHealingField(healer);
			if (item2 == LocalActor)
			{
				PlayHealingStartCue(healer.transform.position);
			}
		}
		float num2 = Time.unscaledTime;
		foreach (KeyValuePair<int, HolyField> healingField in healingFields)
		{
			HolyField value2 = healingField.Value;
			int key = healingField.Key;
			Role? role = roster.RoleOf(key);
			bool flag = false;
			if (role == Role.Healer)
			{
				CombatState state2 = GetState(key);
				if (state2 != null && state2.SkillUntil > num && Alive(value2.Healer))
				{
					flag = FindActor(key) == value2.Healer;
				}
			}
			if (!UpdateHealingField(value2, flag, num2))
			{
				// Keys are collected and removed after the loop, because changing the dictionary
				// while enumerating it throws.
				expiredHealingFields.Add(healingField.Key);
			}
		}
		foreach (int expiredHealingField in expiredHealingFields)
		{
			healingFields.Remove(expiredHealingField);
		}
		expiredHealingFields.Clear();
	}

	private bool UpdateHealingField(HolyField field, bool active, float now)
	{
		if (!active && field.Ended < 0f)
		{
			field.Ended = now;
		}
		// Fade factor: 1 while active, then eased to 0 over 0.25 s after Ended. For example, 0.125
		// s after ending it is 0.5.
		float num = ((field.Ended >= 0f) ? (1f - Mathf.SmoothStep(0f, 1f, (now - field.Ended) / 0.25f)) : 1f);
		if (num <= 0f)
		{
			// The field destroys itself here. The caller only removes the dictionary key.
			DropHealingField(field);
			return false;
		}
		float num2 = now - field.Began;
		if (active)
		{
			num2 = field.Opening.Advance(num2, 0.37f);
		}
		// Opening progress over 0.37 s. The radius grows from 0.48 (3 x 0.16) to 3.
		float num3 = Mathf.SmoothStep(0f, 1f, num2 / 0.37f);
		float num4 = 3f * Mathf.Lerp(0.16f, 1f, num3);
		// Pulse that is 0 at both the start and the end of the opening and peaks at 1 halfway,
		// when num3 is 0.5.
		float num5 = Mathf.Sin(MathF.PI * num3);
		Vector3 vector = field.Root.transform.position;
		bool flag = Alive(field.Healer);
		Vector3 localPoint = (flag ? field.Healer.transform.position : Vector3.zero);
		if (active)
		{
			// The field follows the healer only while active. A fading field stays where it last
			// was.
			field.Root.transform.position = (vector = SupportFloor(localPoint));
		}
		Camera main = Camera.main;
		Quaternion quaternion = HolyFacing(vector, main);
		SizeHolyDisk(field.Seal, num4);
		SizeHolyDisk(field.SealGlow, num4);
		SizeHolyDisk(field.InteriorLight, num4);
		float emission = num2 * 1.15f;
		field.SealTint?.Animate(emission);
		TintRune(field.Seal, Color.white, num);
		TintRune(field.SealGlow, HealingGold, num * (.43f + 0.12f * num5));
		for (int i = 0; i < field.Floating.Length; i++)
		{
			var (shape, radiusOffset, strengthScale, color) = HealingFloatingParts[i];
			MeshRenderer renderer = field.Floating[i];
			field.FloatingTints[i]?.Animate(emission + (float)i * 0.49f);
			SizeHolyDisk(renderer, num4);
			TintRune(renderer, Color.white, num * num3 * strengthScale);
		}
		UpdateHealingRimGlints(field, num4, num2, num);
		TintRune(field.InteriorLight, Color.white, num * (num3 * 0.17f + num5 * 0.07f));
		field.Light.intensity = num * (0.04f + num3 * 0.21f + num5 * 0.11f);
		for (int j = 0; j < field.Columns.Length; j++)
		{
			// Columns are spread evenly around the circle, shifted 0.31 rad. Every third one sits
			// at 0.66 of the radius.
			float f = (float)j * MathF.PI * 2f / (float)field.Columns.Length + 0.31f;
			Vector3 direction = new Vector3(Mathf.Cos(f), 0f, Mathf.Sin(f)) * (num4 * ((j % 3 == 0) ? 0.66f : .92f));
			Vector3 position = vector + direction + Vector3.up * (0.6f + .14f * (float)(j % 4));
			AimHolyUpright(field.Columns[j], position, quaternion);
			MeshRenderer renderer2 = field.Columns[j];
			float value = 0.5f + 0.5f * Mathf.Sin(num2 * (2.4f + .18f * (float)j) + (float)j * 1.61f);
			TintRune(renderer2, Color.white, num * num3 * (0.07f + value * 0.12f));
		}
		if (flag)
		{
			UpdateHolyAura(field.Caster, field.Healer, field.Particles, main, now, num, castFocus: true);
		}
		else
		{
			field.Caster.Root.SetActive(value: false);
		}
		if (active)
		{
			EmitFieldLights(field, vector, num4, now);
			List<PlayerAvatar> array = SemiFunc.PlayerGetList();
			foreach (PlayerAvatar val in array)
			{
				if (InHolyField(field, localPoint, val))
				{
					if (!field.Allies.TryGetValue(val, out var value2))
					{
						value2 = (field.Allies[val] = NewHolyAura(field.Root.transform, val.transform.position, .62f, halo: false, 2, ground: true, .62f, HealingFieldAuraGlow));
					}
					UpdateHolyAura(value2, val, field.Particles, main, now, num, castFocus: false);
				}
			}
			foreach (KeyValuePair<PlayerAvatar, HolyAura> ally in field.Allies)
			{
				if (!InHolyField(field, localPoint, ally.Key))
				{
					// Removal is deferred for the same reason, since Allies is being enumerated.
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
			// While fading, allies are not re-checked for range. Dead allies are hidden rather
			// than dropped until the field goes.
			foreach (KeyValuePair<PlayerAvatar, HolyAura> ally2 in field.Allies)
			{
				if (Alive(ally2.Key))
				{
					UpdateHolyAura(ally2.Value, ally2.Key, field.Particles, main, now, num, castFocus: true);
				}
				else
				{
					ally2.Value.Root.SetActive(value: false);
				}
			}
		}
		return true;
	}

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
		foreach (HolyField value in healingFields.Values)
		{
			DropHealingField(value);
		}
		healingFields.Clear();
	}

	private void UpdateHealingRimGlints(HolyField field, float radius, float age, float fade)
	{
		for (int i = 0; i < field.RimGlints.Length; i++)
		{
			MeshRenderer meshRenderer = field.RimGlints[i];
			if (!meshRenderer)
			{
				continue;
			}
			int num = i % 6;
			bool flag = i >= 6;
			float num2 = (float)num * 0.79f + (flag ? (0.3f + (float)(num % 3) * 0.08f) : (.06f * (float)(num % 2)));
			float num3 = 1.53f + (float)(i % 3) * .14f;
			// Each glint repeats every 4.86 s and shows only for its first num3 seconds, from 1.53
			// s upward. The offset num2 staggers the glints.
			float num4 = Mathf.Repeat(age - num2, 4.86f);
			meshRenderer.enabled = num4 < num3;
			if (meshRenderer.enabled)
			{
				float value = num4 / num3;
				// Envelope rises over the first 38% of the glint's visible time and falls over the
				// last 48%.
				float num5 = Mathf.SmoothStep(0f, 1f, value / 0.38f) * Mathf.SmoothStep(0f, 1f, (1f - value) / 0.48f);
				float diagnosticNudgeDegrees = HealingRimAngleNudges[num];
				// Slots sit 60 degrees apart starting at -90. Glints from index 6 onward form a
				// second set, turned 40 degrees.
				float num6 = (-90f + (float)num * 60f + (flag ? 40f : 16) + diagnosticNudgeDegrees) * (MathF.PI / 180f);
				Vector3 vector = new Vector3(Mathf.Cos(num6), 0f, 0f - Mathf.Sin(num6));
				float num7 = (((i % 2 == 0) ? 6.5f : HealingRimLongGlint) * (0.89f + 0.11f * num5));
				// Positions are authored in art units and scaled to the current field radius.
				float num8 = radius / HealingRimArtRadius;
				meshRenderer.transform.localPosition = vector * ((190.5f + 0.215f * num7) * num8) + Vector3.up * 0.022f;
				meshRenderer.transform.localRotation = Quaternion.LookRotation(vector, Vector3.up);
				meshRenderer.transform.localScale = new Vector3(5f * num8, 1f, 1.86f * num7 * num8);
				TintRune(meshRenderer, HealingRimGlintTint, fade * num5);
			}
		}
	}

	private static bool InHolyField(HolyField field, Vector3 center, PlayerAvatar ally)
	{
		if (ally != field.Healer && Alive(ally))
		{
			return InAreaHealRange(center, ally.transform.position);
		}
		return false;
	}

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

	private void LoadHudGlyphAtlas()
	{
		// Set before loading so a missing or broken atlas is not retried on every draw.
		triedHudGlyphAtlas = true;
		Assembly assembly = typeof(ClassModPlugin).Assembly;
		using Stream stream = assembly.GetManifestResourceStream("RepoClassMod.Assets.HudGlyphs.png");
		using Stream stream2 = assembly.GetManifestResourceStream("RepoClassMod.Assets.HudGlyphs.txt");
		if (stream == null || stream2 == null)
		{
			return;
		}
		using MemoryStream destination = new MemoryStream();
		stream.CopyTo(destination);
		Texture2D texture2D = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true)
		{
			wrapMode = TextureWrapMode.Clamp,
			filterMode = FilterMode.Trilinear
		};
		// markNonReadable drops the CPU-side copy once the image is uploaded.
		if (!texture2D.LoadImage(destination.ToArray(), markNonReadable: true))
		{
			UnityEngine.Object.Destroy(texture2D);
			return;
		}
		hudGlyphAtlas = texture2D;
		using StreamReader streamReader = new StreamReader(stream2);
		int num = 0;
		while (streamReader.ReadLine() is string text)
		{
			string[] array = text.Split(' ');
			// The atlas is a grid of 16 columns of 128-pixel cells, one line per cell in order,
			// each line holding a character code and an advance. UV y counts from the bottom, so
			// row 0 sits at the top. For example, cell 17 is column 1, row 1: y = 1 - 256/height.
			float x = (float)(num % 16 * 128) / (float)texture2D.width;
			float y = 1f - (float)(num / 16 + 1) * 128f / (float)texture2D.height;
			hudGlyphs[(char)int.Parse(array[0])] = (new Rect(x, y, 128f / (float)texture2D.width, 128f / (float)texture2D.height), int.Parse(array[1]));
			num++;
		}
	}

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
		int num = 0;
		foreach (char key in text)
		{
			// Any character missing from the atlas rejects the whole string and returns false, so
			// nothing is ever drawn partly.
			if (!hudGlyphs.TryGetValue(key, out (Rect, int) tuple))
			{
				return false;
			}
			num += tuple.Item2;
		}
		// Scale per advance unit is size/42, shrunk further so the total advance fits the rect
		// width minus 5. For example, size 21 gives 0.5 unless the text is too wide.
		float num2 = Mathf.Min((float)size / 42f, (rect.width - 5f) / (float)Mathf.Max(1, num));
		if (num2 <= 0f)
		{
			return false;
		}
		float num3 = (float)num * num2;
		float x;
		switch (anchor)
		{
		case TextAnchor.MiddleRight:
			x = rect.xMax - num3 - 2f;
			break;
		case TextAnchor.MiddleLeft:
			x = rect.x + 1f;
			break;
		default:
			x = rect.center.x - num3 * 0.5f;
			break;
		}
		float x2 = x;
		float num4 = rect.center.y - 22 * num2;
		Matrix4x4 matrix = GUI.matrix;
		Color color = GUI.color;
		Matrix4x4 matrix4x = Matrix4x4.identity;
		// Shear: x shifts by -0.13 per unit of y. The m03 term cancels that shift at the rect's
		// vertical centre, so the text slants about its middle line without drifting sideways.
		matrix4x.m01 = -0.13f;
		matrix4x.m03 = rect.center.y * 0.13f;
		GUI.matrix = matrix * matrix4x;
		if (shadow)
		{
			float num5 = Mathf.Clamp((float)size * 0.025f, 0.55f, 1.65f);
			GUI.color = new Color(HudInk.r, HudInk.g, HudInk.b, color.a * .92f);
			DrawHudGlyphs(text, x2 + num5 * 0.35f, num4 + num5, num2);
		}
		GUI.color = new Color(tint.r, tint.g, tint.b, tint.a * color.a);
		DrawHudGlyphs(text, x2, num4, num2);
		// GUI matrix and colour are global IMGUI state and must be restored for whatever draws
		// next.
		GUI.matrix = matrix;
		GUI.color = color;
		return true;
	}

	private void DrawHudGlyphs(string text, float x, float y, float scale)
	{
		foreach (char key in text)
		{
			var (sourceRect, num) = hudGlyphs[key];
			if (key != ' ')
			{
				// Each glyph is a 64-unit square drawn 4 units left of the pen. Spaces only
				// advance.
				GUI.DrawTextureWithTexCoords(new Rect(x - 4f * scale, y, 64f * scale, 64f * scale), hudGlyphAtlas, sourceRect);
			}
			x += (float)num * scale;
		}
	}

	private Texture2D HudFrameTexture(Rect rect, float border, float radius, Color32 fill, Color32 edge)
	{
		// Rendered at twice the rect size for crisp edges, clamped to 2..2048 pixels per side. For
		// example, a 150x40 rect becomes 300x80.
		int num = Mathf.Clamp(Mathf.RoundToInt(rect.width * 2f), 2, 2048);
		int num2 = Mathf.Clamp(Mathf.RoundToInt(rect.height * 2f), 2, 2048);
		int num3 = Mathf.RoundToInt(border * 16);
		int num4 = Mathf.RoundToInt(radius * 16);
		var key = (num, num2, num3, num4, fill, edge);
		if (hudFrames.TryGetValue(key, out (Texture2D, int) value))
		{
			// A cache hit refreshes the last-used frame, so eviction skips frames drawn recently.
			hudFrames[key] = (value.Item1, Time.frameCount);
			return value.Item1;
		}
		// Evicts the least recently used frames, by the frame they were last touched, until the
		// new texture fits the pixel budget. If the cache empties first, a single oversized
		// texture is still created.
		while (hudFrames.Count > 0 && hudFramePixels + num * num2 > HudFramePixelBudget)
		{
			var (key2, _) = hudFrames.OrderBy((KeyValuePair<(int, int, int, int, Color32, Color32), (Texture2D, int)> pair) => pair.Value.Item2).First();
			Texture2D item = hudFrames[key2].Item1;
			hudFramePixels -= item.width * item.height;
			UnityEngine.Object.Destroy(item);
			hudFrames.Remove(key2);
		}
		Color32[] array = new Color32[num * num2];
		float num5 = rect.width * 0.5f;
		float num6 = rect.height * 0.5f;
		float num7 = Mathf.Min(radius, num5, num6);
		float num8 = rect.width / (float)num;
		float num9 = rect.height / (float)num2;
		float num10 = (float)(int)fill.a / 255f;
		float num11 = (float)(int)edge.a / 255f;
		float num12 = 0.72f;
		for (int i = 0; i < num2; i++)
		{
			float num13 = Mathf.Abs(((float)i + 0.5f) * num9 - num6) - (num6 - num7);
			for (int j = 0; j < num; j++)
			{
				float num14 = Mathf.Abs(((float)j + 0.5f) * num8 - num5) - (num5 - num7);
				float num15 = Mathf.Max(num14, 0f);
				float num16 = Mathf.Max(num13, 0f);
				// Signed distance from the pixel centre to the rounded box, in rect units:
				// negative inside, zero on the outline. For example, a point exactly on the
				// outline gives 0, so the outer coverage below is 0.5.
				float num17 = Mathf.Sqrt(num15 * num15 + num16 * num16) + Mathf.Min(Mathf.Max(num14, num13), 0f) - num7;
				// Outer coverage fades over 0.72 units across the outline. Inner coverage uses the
				// same ramp pushed inward by the border width, so the band between them is the
				// edge ring.
				float num18 = Mathf.Clamp01(0.5f - num17 / num12);
				float num19 = Mathf.Clamp01(0.5f - (num17 + border) / num12);
				float num20 = num19 * num10;
				float num21 = Mathf.Max(0f, num18 - num19) * num11;
				float num22 = num20 + num21;
				if (num22 <= 0f)
				{
					// Fully transparent pixels keep the edge colour with zero alpha, so bilinear
					// filtering at the rim blends toward the edge colour instead of black.
					array[i * num + j] = new Color32(edge.r, edge.g, edge.b, 0);
					continue;
				}
				// Share of edge versus fill within this pixel's total alpha. It picks the colour
				// mix independently of the opacity.
				float t = num21 / num22;
				array[i * num + j] = new Color32((byte)Mathf.RoundToInt(Mathf.Lerp(fill.r, edge.r, t)), (byte)Mathf.RoundToInt(Mathf.Lerp(fill.g, edge.g, t)), (byte)Mathf.RoundToInt(Mathf.Lerp(fill.b, edge.b, t)), (byte)Mathf.RoundToInt(num22 * 255f));
			}
		}
		Texture2D texture2D = new Texture2D(num, num2, TextureFormat.RGBA32, mipChain: false)
		{
			name = "Smooth class HUD frame",
			filterMode = FilterMode.Bilinear,
			wrapMode = TextureWrapMode.Clamp
		};
		texture2D.SetPixels32(array);
		texture2D.Apply(updateMipmaps: false, makeNoLongerReadable: true);
		hudFrames.Add(key, (texture2D, Time.frameCount));
		hudFramePixels += num * num2;
		return texture2D;
	}

	private void ReleaseHudFrames()
	{
		foreach (var (texture2D, _) in hudFrames.Values)
		{
			UnityEngine.Object.Destroy(texture2D);
		}
		hudFrames.Clear();
		hudFramePixels = 0;
	}

	private bool PlayerProtected(PlayerAvatar player)
	{
		if (!CombatAvailable || !Alive(player))
		{
			return false;
		}
		int num = Actor(player);
		double now = Now;
		if (Invincible(player.playerHealth) > 0f || (reviveProtectionUntil.TryGetValue(num, out var value) && now < value))
		{
			return true;
		}
		Role? role = RoleFor(player);
		CombatState state = GetState(num);
		if (state != null)
		{
			Role? role2 = role;
			Role role3 = Role.Tank;
			if ((role2.GetValueOrDefault() == role3) & role2.HasValue && now < state.UltimateUntil)
			{
				return true;
			}
			// Ranged support is protected only until 27 s before UltimateUntil, that is, in the
			// early part of its ultimate.
			if (role == Role.RangedSupport && now < state.UltimateUntil - 27.0)
			{
				return true;
			}
		}
		return false;
	}

	private bool BlockProtectedHit(PlayerAvatar player, bool sustained = false)
	{
		if (!PlayerProtected(player))
		{
			return false;
		}
		int num = Actor(player);
		// Peers that are neither the owner nor the authority still block the hit but emit no cue.
		if (num != LocalActor && !IsAuthority)
		{
			return true;
		}
		float num2 = Time.unscaledTime;
		var key = (num, sustained);
		// Cue throttled per actor and kind: at most every 0.11 s for single hits, every 0.48 s for
		// sustained ones.
		if (!lastBlockCue.TryGetValue(key, out var value) || num2 - value >= (sustained ? 0.48f : 0.11f))
		{
			lastBlockCue[key] = num2;
			OwnerEffect(num, "immune-ping");
		}
		return true;
	}

	private void PlayImmunityPing()
	{
		float num = Time.unscaledTime;
		if (num - lastPlayedImmunityPing < .1f)
		{
			return;
		}
		lastPlayedImmunityPing = num;
		if (!immunityAudio)
		{
			immunityAudio = base.gameObject.AddComponent<AudioSource>();
			immunityAudio.playOnAwake = false;
			immunityAudio.spatialBlend = 0f;
		}
		SetSkillAudioVolume(immunityAudio, 1f, meleeDash: false, LocalActor);
		immunityAudio.PlayOneShot(ImmunityPing(), .62f);
	}

	private AudioClip ImmunityPing()
	{
		if (!immunityPing)
		{
			// 6000 samples at 24 kHz is 0.25 s. Tones at 1420 and 2117 Hz decay at rate 19 and a
			// 3250 Hz overtone dies faster. The attack ramp reaches full level after about 0.74
			// ms, avoiding a click.
			float[] array = new float[6000];
			for (int i = 0; i < array.Length; i++)
			{
				float num = (float)i / 24000f;
				float num2 = MathF.PI * 2f * num;
				float num3 = (0.55f * Mathf.Sin(num2 * 1420f) + 0.21f * Mathf.Sin(num2 * 2117f)) * Mathf.Exp((0f - num) * 19f);
				float num4 = 0.13f * Mathf.Sin(num2 * 3250f) * Mathf.Exp((0f - num) * 72f);
				array[i] = Mathf.Clamp01(num * 1350f) * (num3 + num4);
			}
			immunityPing = AudioClip.Create("Invulnerability ping", array.Length, 1, 24000, stream: false);
			immunityPing.SetData(array, 0);
		}
		return immunityPing;
	}

	private static bool RejectProtectedHit(PlayerAvatar player, bool extendAlreadyTumbling = false)
	{
		ClassModPlugin classModPlugin = Active;
		if (classModPlugin == null)
		{
			// With no active plugin, the hit is never blocked.
			return false;
		}
		return classModPlugin.BlockProtectedHit(player, extendAlreadyTumbling);
	}

	private void DrawLobbyCursor(Rect panel, float panelScale)
	{
		// Drawing only on Repaint keeps layout and input events from doing the work again.
		if (Event.current.type != EventType.Repaint)
		{
			return;
		}
		Vector2 mousePosition = Event.current.mousePosition;
		MenuCursor instance = MenuCursor.instance;
		GameObject gameObject = (instance ? NativeCursorMesh(instance) : null);
		if (!panel.Contains(mousePosition) || !gameObject || !gameObject.activeInHierarchy || UnityEngine.InputSystem.Mouse.current == null || Cursor.lockState != CursorLockMode.None)
		{
			RestoreLobbyCursor();
			return;
		}
		if (hiddenLobbyCursorMesh != gameObject)
		{
			RestoreLobbyCursor();
			hiddenLobbyCursorMesh = gameObject;
			Renderer[] componentsInChildren = gameObject.GetComponentsInChildren<Renderer>(includeInactive: true);
			foreach (Renderer val in componentsInChildren)
			{
				// Only renderers not already forced off are recorded, so restoring never
				// re-enables ones hidden elsewhere.
				if (!val.forceRenderingOff)
				{
					val.forceRenderingOff = true;
					hiddenLobbyCursorRenderers.Add(val);
				}
			}
		}
		if (!lobbyCursorTexture)
		{
			lobbyCursorTexture = CreateLobbyCursorTexture();
		}
		float num = 1f / panelScale;
		// Cursor size is 3.8% of screen height clamped to 27..47 px. It is divided by the panel
		// scale so it stays that size on screen.
		float num2 = Mathf.Clamp((float)Screen.height * 0.038f, 27f, 47f) * num;
		// Offset so the pointer tip, 3/32 across and 1/16 down the texture, lands on the mouse.
		GUI.DrawTexture(new Rect(mousePosition.x - num2 * 3f / 32f, mousePosition.y - num2 * 0.0625f, num2, num2), lobbyCursorTexture, ScaleMode.StretchToFill, alphaBlend: true);
	}
}
