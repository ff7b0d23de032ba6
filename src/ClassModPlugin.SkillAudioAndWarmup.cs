/*
 * Draws the shop's role rows, runs the healer's single-target heal beam, scales skill sound
 * volumes for each listener, and prepares skill renderers, audio and sigil assets ahead of use.
 * Heal visuals are kept in singleHealing, one HolyLink per healer actor: PlayHealVisual and
 * ShowSingleHealLink create or extend a link, and UpdateSingleHealing animates each link and drops
 * the ones that expire. SetSkillAudioVolume records each source's base volume, dash flag and owner
 * in skillAudioSources so that UpdateSkillAudioVolumes can reapply the volume settings later.
 * Warmup work is a lazy sequence of actions that AdvanceSkillWarmup runs a few at a time under a
 * short time budget.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine.Rendering;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
	private void DrawShopRandomRoleRow(float y, bool available, GlassTheme theme)
	{
		GlassLabel(new Rect(23f, y + 4f, 49f, 49f), "?", GlassKeyColor(theme), 33, TextAnchor.MiddleCenter, true, false, 0f, 0.15f);
		GlassLabel(new Rect(83f, y + 12f, 103f, 30f), "랜덤", GlassAccent(theme), 24, TextAnchor.MiddleLeft, true, false, 0f, 0.1f);
		GlassLabel(new Rect(188f, y + 13f, 188f, 28f), available ? "선택 가능" : "선택할 직업 없음", GlassKeyColor(theme), 16, TextAnchor.MiddleLeft, true, false, 0f, 0.1f);
	}

	private void DrawShopRoleShortcut(float x, float y, Key key, string label, GlassTheme theme)
	{
		DrawCrestGuideKey(new Rect(x, y, 34f, 21f), key.ToString(), 15f, theme);
		GlassLabel(new Rect(x + 43f, y, 83f, 21f), label, GlassTextWhite, 15, TextAnchor.MiddleLeft, true, false, 0f, 0.1f);
	}

	/// <summary>
	/// GetComponentInParent checks the weapon object itself first and then its parents, so the
	/// toggle and grab object can sit anywhere up that chain.
	/// </summary>
	private static PlayerAvatar ShopWeaponUser(GameObject weapon)
	{
		return WeaponUser(weapon.GetComponentInParent<ItemToggle>(), weapon.GetComponentInParent<PhysGrabObject>());
	}

	/// <summary>
	/// Plays the visual locally first. Only when in a room does it send event 173 to the other
	/// clients, with reliable delivery; the payload repeats this call's target, single flag and
	/// healer, plus CombatStamp.
	/// </summary>
	private void PublishSingleHealVisual(int healer, int target)
	{
		PlayHealVisual(target, true, healer);
		if (room != null)
		{
			PhotonNetwork.RaiseEvent(173, new object[6] { "local.repoclassmod.v3", "heal-visual", target, true, CombatStamp, healer }, new RaiseEventOptions
			{
				Receivers = ReceiverGroup.Others
			}, SendOptions.SendReliable);
		}
	}

	/// <summary>
	/// Calls that are not single do nothing. Target actor 0 means stop: the healer's link end time
	/// is pulled back to now, so UpdateSingleHealLink fades it out over 0.2 s instead of cutting it
	/// off. Otherwise the tick cue and link appear only when both avatars are alive and are
	/// different players, so healing yourself draws no beam.
	/// </summary>
	private void PlayHealVisual(int actor, bool single, int healerActor)
	{
		if (!single)
		{
			return;
		}
		float unscaledTime = Time.unscaledTime;
		if (actor == 0)
		{
			if (singleHealing.TryGetValue(healerActor, out var link))
			{
				// Min keeps an end time that is already earlier than now.
				link.Until = Mathf.Min(link.Until, unscaledTime);
			}
			return;
		}
		PlayerAvatar healerAvatar = FindActor(healerActor);
		PlayerAvatar targetAvatar = FindActor(actor);
		if (Alive(healerAvatar) && Alive(targetAvatar) && healerAvatar != targetAvatar)
		{
			PlayClassCue(ClassEffect.SingleHealTick, HolyNeck(targetAvatar), true, healerActor);
			ShowSingleHealLink(healerAvatar, targetAvatar);
		}
	}

	/// <summary>
	/// Keeps one link per healer actor. The link is reused while the healer and target stay the
	/// same; otherwise the old root is destroyed and a new link is built. Each call sets the end to
	/// 1.15 s from now, so steady heal ticks keep the beam alive. An actor number of 0 or below
	/// gets no link.
	/// </summary>
	private void ShowSingleHealLink(PlayerAvatar healer, PlayerAvatar target)
	{
		int healerActor = Actor(healer);
		if (healerActor > 0)
		{
			if (!singleHealing.TryGetValue(healerActor, out var link) || link.Healer != healer || link.Target != target)
			{
				// When the lookup fails, link is null, so there is nothing to drop.
				if (link != null)
				{
					DropHolyRoot(link.Root);
				}
				link = (singleHealing[healerActor] = NewHolyLink(healer, target));
			}
			link.Until = Time.unscaledTime + 1.15f;
		}
	}

	/// <summary>
	/// Builds every visual as a child of one root placed at the healer's grab point, so
	/// DropHolyRoot can remove the whole link at once. Flashes and Threads take their lengths from
	/// HolyLink. Without the halo material, Threads becomes empty and the update loop draws no
	/// beams.
	/// </summary>
	private ClassModPlugin.HolyLink NewHolyLink(PlayerAvatar healer, PlayerAvatar target)
	{
		ClassModPlugin.HolyLink holyLink = new ClassModPlugin.HolyLink
		{
			Healer = healer,
			Target = target,
			Began = Time.unscaledTime
		};
		holyLink.Root = NewHolyRoot("Healing flow from grabber to neck", HolyGrabOrigin(healer), null);
		Transform parent = holyLink.Root.transform;
		holyLink.Aura = NewHolyAura(parent, ((Component)target).transform.position, 0.84f, true, 3, true, 0.76f, 1f);
		holyLink.Particles = NewHolyParticles(parent, true, 1f);
		holyLink.Source = HolyUpright(parent, "healer-cross", 0.21f, 0.21f, false);
		holyLink.Contact = HolyUpright(parent, "healer-cross", 0.37f, 0.37f, false);
		for (int i = 0; i < holyLink.Flashes.Length; i++)
		{
			holyLink.Flashes[i] = HolyUpright(parent, "healer-cross", 0.108f - (float)i * 0.01f, 0.108f - (float)i * 0.01f, false);
		}
		holyLink.Light = NewHolyLight(parent, 2.6f);
		Material material = EffectHaloMaterial();
		if (!material)
		{
			holyLink.Threads = Array.Empty<ClassModPlugin.HolyThread>();
		}
		else
		{
			// Width profile along each strand: thin at both ends (0.16 and 0.2) and full width at
			// 57% of the way.
			AnimationCurve taper = new AnimationCurve(new Keyframe(0f, 0.16f), new Keyframe(0.19f, 0.62f), new Keyframe(0.57f, 1f), new Keyframe(0.87f, 0.79f), new Keyframe(1f, 0.2f));
			for (int j = 0; j < holyLink.Threads.Length; j++)
			{
				// Strand 0 is drawn thicker (0.021) than the others (0.011); each glow line is 5.3
				// times the width of its core.
				float width = ((j == 0) ? 0.021f : 0.011f);
				ClassModPlugin.HolyThread thread = new ClassModPlugin.HolyThread
				{
					Core = NewEnergyLine(parent, material, width),
					Glow = NewEnergyLine(parent, material, width * 5.3f)
				};
				thread.Core.widthCurve = (thread.Glow.widthCurve = taper);
				thread.Core.startColor = new Color(1f, 0.84f, 0.53f, 0.44f);
				thread.Core.endColor = new Color(1f, 0.97f, 0.78f, 1f);
				thread.Glow.startColor = new Color(1f, 0.57f, 0.15f, 0.21f);
				thread.Glow.endColor = new Color(1f, 0.77f, 0.32f, 0.68f);
				holyLink.Threads[j] = thread;
			}
			return holyLink;
		}
		return holyLink;
	}

	/// <summary>
	/// Uses the grab beam's origin point when the whole chain exists. Otherwise it estimates a
	/// point 0.19 in front of the neck and 0.22 below it.
	/// </summary>
	private static Vector3 HolyGrabOrigin(PlayerAvatar healer)
	{
		PhysGrabber physGrabber = healer.physGrabber;
		if ((bool)physGrabber && (bool)physGrabber.physGrabBeamComponent && (bool)physGrabber.physGrabBeamComponent.PhysGrabPointOrigin)
		{
			return physGrabber.physGrabBeamComponent.PhysGrabPointOrigin.position;
		}
		return HolyNeck(healer) + ((Component)healer).transform.forward * 0.19f - Vector3.up * 0.22f;
	}

	/// <summary>
	/// Expired keys are collected and removed after the loop because a Dictionary cannot be changed
	/// while it is being enumerated.
	/// </summary>
	private void UpdateSingleHealing()
	{
		float unscaledTime = Time.unscaledTime;
		foreach (KeyValuePair<int, ClassModPlugin.HolyLink> entry in singleHealing)
		{
			if (!UpdateSingleHealLink(entry.Value, unscaledTime))
			{
				expiredSingleHealing.Add(entry.Key);
			}
		}
		foreach (int linkActor in expiredSingleHealing)
		{
			singleHealing.Remove(linkActor);
		}
		expiredSingleHealing.Clear();
	}

	private bool UpdateSingleHealLink(ClassModPlugin.HolyLink link, float now)
	{
		// fade stays 1 until Until and then falls to 0 over 0.2 s, because SmoothStep clamps its
		// input. For example, now = Until + 0.1 gives an input of 0.5, so fade is 0.5; any time
		// before Until gives fade 1.
		float fade = 1f - Mathf.SmoothStep(0f, 1f, (now - link.Until) / 0.2f);
		// Any of these conditions ends the link: its objects are destroyed, and returning false
		// makes UpdateSingleHealing remove the entry.
		if (!CombatAvailable || RoleFor(link.Healer) != Role.Healer || !Alive(link.Healer) || !Alive(link.Target) || fade <= 0f)
		{
			DropHolyRoot(link.Root);
			return false;
		}
		float age = now - link.Began;
		// The beam fades in over the link's first 0.16 s and fades out with fade.
		float beamAlpha = fade * Mathf.SmoothStep(0f, 1f, age / 0.16f);
		Vector3 grabOrigin = HolyGrabOrigin(link.Healer);
		Vector3 neck = HolyNeck(link.Target);
		Vector3 delta = neck - grabOrigin;
		// This is the horizontal side direction across the beam. It becomes zero when the target
		// is directly above or below the origin.
		Vector3 lateral = Vector3.Cross(Vector3.up, delta).normalized;
		// The arc height is 16% of the distance, clamped to 0.09–0.42. For example, 2 m gives
		// 0.32, and 5 m gives 0.8, which is clamped to 0.42.
		float lift = Mathf.Clamp(delta.magnitude * 0.16f, 0.09f, 0.42f);
		link.Root.transform.position = grabOrigin;
		Camera camera = Camera.main;
		UpdateHolyAura(link.Aura, ((Component)link.Target).transform.position, neck.y, link.Particles, camera, now, fade, false);
		AimHolyUpright(link.Source, grabOrigin, HolyFacing(grabOrigin, camera));
		AimHolyUpright(link.Contact, neck, HolyFacing(neck, camera));
		TintRune(link.Source, Color.white, beamAlpha * 0.56f);
		TintRune(link.Contact, Color.white, beamAlpha * (0.87f + 0.12f * Mathf.Sin(age * 14f)));
		((Component)link.Light).transform.position = neck;
		link.Light.intensity = beamAlpha * (0.74f + 0.2f * Mathf.Sin(age * 8f));
		for (int i = 0; i < link.Threads.Length; i++)
		{
			ClassModPlugin.HolyThread thread = link.Threads[i];
			for (int j = 0; j < thread.Points.Length; j++)
			{
				// along runs from 0 to 1 over the points, so each thread needs at least two
				// points.
				float along = (float)j / (float)(thread.Points.Length - 1);
				float envelope = Mathf.Sin(along * (float)Math.PI);
				// Strand i is shifted sideways by (i-1) times an offset that wobbles around 0.055
				// ± 0.027. Strand 1 follows the centre path, and the others sit on either side of
				// it. Because the envelope sin(π·along) is zero at both ends, every strand meets
				// the others at the hand and at the neck.
				thread.Points[j] = HealStreamPoint(delta, lateral, lift, along) + lateral * ((float)(i - 1) * (0.055f + 0.027f * Mathf.Sin(along * 12f - age * 7f + (float)i))) * envelope;
			}
			((Renderer)thread.Core).enabled = (((Renderer)thread.Glow).enabled = beamAlpha > 0.015f);
			UpdateEnergyLine(thread.Core, thread.Points, beamAlpha * ((i == 0) ? 0.95f : 0.74f), 1.55f);
			UpdateEnergyLine(thread.Glow, thread.Points, beamAlpha * ((i == 0) ? 0.7f : 0.4f), 1f);
		}
		for (int k = 0; k < link.Flashes.Length; k++)
		{
			// Each flash travels the whole path once every 1/1.41 ≈ 0.71 s, offset by 0.202 of a
			// cycle per index. Its alpha peaks at the middle of the path.
			float flashProgress = Mathf.Repeat(age * 1.41f + (float)k * 0.202f, 1f);
			Vector3 flashPosition = grabOrigin + HealStreamPoint(delta, lateral, lift, flashProgress);
			AimHolyUpright(link.Flashes[k], flashPosition, HolyFacing(flashPosition, camera));
			TintRune(link.Flashes[k], Color.white, beamAlpha * Mathf.Sin((float)Math.PI * flashProgress) * 0.93f);
		}
		// Sparks appear every 36–73 ms while fade is above 0.55, at a random point between 14% and
		// 95% along the stream.
		if (now >= link.NextSpark && fade > 0.55f)
		{
			link.NextSpark = now + HolyRange(0.036f, 0.073f);
			Vector3 sparkPosition = grabOrigin + HealStreamPoint(delta, lateral, lift, HolyRange(0.14f, 0.95f));
			EmitHolyMotes(link.Particles, sparkPosition, 0.065f, 0f, 0.3f, true);
		}
		return true;
	}

	/// <summary>
	/// Gives an offset from the origin: the straight line delta·t plus an arc that bulges up by
	/// lift and sideways by 0.095. The arc is zero at t = 0 and t = 1 and largest at t = 0.5, where
	/// the result is delta/2 + up·lift + lateral·0.095.
	/// </summary>
	private static Vector3 HealStreamPoint(Vector3 delta, Vector3 lateral, float lift, float t)
	{
		return delta * t + (Vector3.up * lift + lateral * 0.095f) * Mathf.Sin(t * (float)Math.PI);
	}

	/// <summary>
	/// Saving on every set is turned off during the migration, so the binds and removes don't each
	/// rewrite the file; the finally block restores the setting even when an exception is thrown,
	/// and one Save follows. The old keys are bound only to read them and then removed. The old
	/// general skill volume, passed through SkillAudioRules.Percentage and multiplied by 100, seeds
	/// both new settings when they have no stored value.
	/// </summary>
	private void InitializeSkillAudioSettings()
	{
		bool saveOnConfigSet = Config.SaveOnConfigSet;
		try
		{
			Config.SaveOnConfigSet = false;
			ConfigEntry<float> oldDashVolume = Config.Bind("Audio", "근딜 돌진 효과음 음량", 50f);
			Config.Remove(oldDashVolume.Definition);
			ConfigEntry<float> oldSkillVolume = Config.Bind("Audio", "스킬 효과음 음량", 100f);
			float migrated = SkillAudioRules.Percentage(oldSkillVolume.Value, 100f) * 100f;
			Config.Remove(oldSkillVolume.Definition);
			ownSkillEffectsVolume = BindListenerSkillVolume("내 스킬 효과음 음량", "자신이 사용한 직업 스킬 중 본인에게 들리는 효과음의 음량입니다. ", migrated);
			otherSkillEffectsVolume = BindListenerSkillVolume("다른 플레이어 스킬 효과음 음량", "다른 플레이어가 사용한 직업 스킬 중 본인에게 들리는 효과음의 음량입니다. ", migrated);
		}
		finally
		{
			Config.SaveOnConfigSet = saveOnConfigSet;
		}
		Config.Save();
	}

	private ConfigEntry<float> BindListenerSkillVolume(string key, string description, float migrated)
	{
		// NaN as the default shows whether the file held a value for this key.
		ConfigEntry<float> storedEntry = Config.Bind("Audio", key, float.NaN);
		// A stored value is clamped: 150 becomes 100. A missing value stays NaN and falls back to
		// the migrated volume.
		float startingVolume = (float.IsFinite(storedEntry.Value) ? Mathf.Clamp(storedEntry.Value, 0f, 100f) : migrated);
		Config.Remove(storedEntry.Definition);
		// The entry is bound again with the real default of 100 and a 0–100 range, and then the
		// value worked out above is assigned.
		ConfigEntry<float> entry = Config.Bind("Audio", key, 100f, new ConfigDescription(description + "0은 음소거, 100은 기본 음량입니다. 각 플레이어가 자신의 음량을 설정합니다.", new AcceptableValueRange<float>(0f, 100f)));
		entry.Value = startingVolume;
		return entry;
	}

	/// <summary>
	/// The unsigned subtraction maps 12 to 0 and 13 to 1, while values below 12 wrap to very large
	/// numbers. Only 12 and 13 return true.
	/// </summary>
	private static bool IsMeleeDashAudio(ClassEffect effect)
	{
		ClassEffect checkedEffect = effect;
		int effectValue = (int)checkedEffect;
		int firstDashEffect = 12;
		if ((uint)(effectValue - firstDashEffect) <= 1u)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// A destroyed or missing source is ignored. With no active plugin, the volume is computed with
	/// both settings at 100 and is not recorded. Otherwise the owner is the explicit argument, then
	/// any owner recorded before, then the local actor. The entry is stored so that later setting
	/// changes can be reapplied.
	/// </summary>
	private static void SetSkillAudioVolume(AudioSource source, float original = 1f, bool meleeDash = false, int ownerActor = 0)
	{
		if (!source)
		{
			return;
		}
		ClassModPlugin instance = Active;
		if (instance == null)
		{
			source.volume = SkillAudioRules.Volume(original, 100f, 100f, meleeDash, ownerActor, 0);
			return;
		}
		int owner = ((ownerActor != 0) ? ownerActor : (instance.skillAudioSources.TryGetValue(source, out (float, bool, int) stored) ? stored.Item3 : instance.LocalActor));
		instance.skillAudioSources[source] = (original, meleeDash, owner);
		source.volume = SkillAudioRules.Volume(original, instance.ownSkillEffectsVolume?.Value ?? 100f, instance.otherSkillEffectsVolume?.Value ?? 100f, meleeDash, owner, instance.LocalActor);
	}

	/// <summary>
	/// Every tracked source is recalculated with the current settings. Volume is written only when
	/// it actually differs. Destroyed sources are collected and removed after the loop.
	/// </summary>
	private void UpdateSkillAudioVolumes()
	{
		float ownVolume = ownSkillEffectsVolume?.Value ?? 100f;
		float otherVolume = otherSkillEffectsVolume?.Value ?? 100f;
		int localActor = LocalActor;
		expiredSkillAudioSources.Clear();
		foreach (KeyValuePair<AudioSource, (float, bool, int)> skillAudioSource in skillAudioSources)
		{
			if (!skillAudioSource.Key)
			{
				expiredSkillAudioSources.Add(skillAudioSource.Key);
				continue;
			}
			float scaledVolume = SkillAudioRules.Volume(skillAudioSource.Value.Item1, ownVolume, otherVolume, skillAudioSource.Value.Item2, skillAudioSource.Value.Item3, localActor);
			if (!Mathf.Approximately(skillAudioSource.Key.volume, scaledVolume))
			{
				skillAudioSource.Key.volume = scaledVolume;
			}
		}
		foreach (AudioSource expiredSkillAudioSource in expiredSkillAudioSources)
		{
			skillAudioSources.Remove(expiredSkillAudioSource);
		}
	}

	/// <summary>
	/// The cue source is created once on the plugin object and is non-spatial. It is always
	/// registered as owned by the local actor. PlayOneShot's volume multiplies the source volume
	/// set just before it.
	/// </summary>
	private void PlayLocalSkillCue(AudioClip clip, float volume)
	{
		if (!localSkillCueSource)
		{
			localSkillCueSource = base.gameObject.AddComponent<AudioSource>();
			localSkillCueSource.playOnAwake = false;
			localSkillCueSource.spatialBlend = 0f;
		}
		SetSkillAudioVolume(localSkillCueSource, 1f, meleeDash: false, LocalActor);
		localSkillCueSource.PlayOneShot(clip, volume);
	}

	/// <summary>
	/// Nulling the cue source makes the next PlayLocalSkillCue create a new one.
	/// </summary>
	private void ReleaseSkillAudioSettings()
	{
		skillAudioSources.Clear();
		expiredSkillAudioSources.Clear();
		if ((bool)localSkillCueSource)
		{
			UnityEngine.Object.Destroy(localSkillCueSource);
		}
		localSkillCueSource = null;
	}

	private void WarmSkillLine(Material material)
	{
		WarmSkillRenderer(material, null);
	}

	private void WarmSkillParticles(Material material, ParticleSystemRenderMode mode)
	{
		WarmSkillRenderer(material, mode);
	}

	/// <summary>
	/// Builds an inactive hidden rig at height 4096 with a disabled camera. The camera draws only
	/// layer 31 (int.MinValue sets only bit 31) into a 32×32 texture, with a 0.05–4 clip range that
	/// holds the samples at z = 1. If the texture cannot be created it throws, and
	/// WarmSkillRenderer catches that.
	/// </summary>
	private void CreateSkillRendererProbe(Material particleMaterial)
	{
		skillRendererRoot = new GameObject("Hidden skill renderer preparation")
		{
			hideFlags = HideFlags.HideAndDontSave,
			layer = 31
		};
		skillRendererRoot.SetActive(false);
		skillRendererRoot.transform.SetParent(base.transform, false);
		skillRendererRoot.transform.SetPositionAndRotation(new Vector3(0f, 4096f, 0f), Quaternion.identity);
		RenderTexture renderTexture = new RenderTexture(32, 32, 24, RenderTextureFormat.Default);
		renderTexture.name = "Skill component warmup target";
		renderTexture.hideFlags = HideFlags.HideAndDontSave;
		skillRendererTarget = renderTexture;
		if (!skillRendererTarget.Create())
		{
			throw new InvalidOperationException("Offscreen render texture creation failed.");
		}
		Camera camera = (skillRendererCamera = skillRendererRoot.AddComponent<Camera>());
		camera.enabled = false;
		camera.cameraType = CameraType.Preview;
		camera.targetTexture = skillRendererTarget;
		camera.cullingMask = int.MinValue;
		camera.useOcclusionCulling = false;
		camera.nearClipPlane = 0.05f;
		camera.farClipPlane = 4f;
		camera.clearFlags = CameraClearFlags.SolidColor;
		camera.backgroundColor = Color.clear;
		GameObject lineObject = new GameObject("Skill line sample")
		{
			layer = 31
		};
		lineObject.transform.SetParent(skillRendererRoot.transform, false);
		LineRenderer lineRenderer = (skillRendererLine = lineObject.AddComponent<LineRenderer>());
		lineRenderer.useWorldSpace = false;
		lineRenderer.widthMultiplier = 0.075f;
		lineRenderer.positionCount = 3;
		lineRenderer.numCapVertices = 2;
		lineRenderer.numCornerVertices = 2;
		lineRenderer.SetPositions(new Vector3[3]
		{
			new Vector3(-0.33f, -0.17f, 1f),
			new Vector3(0f, 0.15f, 1f),
			new Vector3(0.33f, -0.12f, 1f)
		});
		((Renderer)lineRenderer).shadowCastingMode = ShadowCastingMode.Off;
		((Renderer)lineRenderer).receiveShadows = false;
		// The particle sample uses the material from the first warmup request.
		ParticleSystem particleSystem = (skillRendererParticles = NewFireEmitter("Skill particle sample", skillRendererRoot.transform.position, particleMaterial));
		((Component)particleSystem).transform.SetParent(skillRendererRoot.transform, false);
		((Component)particleSystem).gameObject.layer = 31;
		Renderer particleRenderer = ((Component)particleSystem).GetComponent<ParticleSystemRenderer>();
		particleRenderer.shadowCastingMode = ShadowCastingMode.Off;
		particleRenderer.receiveShadows = false;
		ParticleSystem.MainModule mainModule = particleSystem.main;
		mainModule.maxParticles = 12;
		mainModule.simulationSpace = ParticleSystemSimulationSpace.Local;
		mainModule.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
	}

	/// <summary>
	/// Draws the given material once offscreen: on the line sample when particleMode is null, or on
	/// the particle sample in that mode. It does nothing when the material is missing, when an
	/// earlier attempt failed, or when there is no graphics device. The first failure tears down
	/// the rig and turns off all later attempts. The finally block hides the rig and restores the
	/// render target that was active before.
	/// </summary>
	private void WarmSkillRenderer(Material material, ParticleSystemRenderMode? particleMode)
	{
		if ((bool)material && !skillRendererWarmupFailed && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
		{
			RenderTexture active = RenderTexture.active;
			try
			{
				if (!skillRendererRoot)
				{
					CreateSkillRendererProbe(material);
				}
				Renderer lineSample = skillRendererLine;
				ParticleSystem particleSystem = skillRendererParticles;
				ParticleSystemRenderer particleRenderer = ((Component)particleSystem).GetComponent<ParticleSystemRenderer>();
				lineSample.enabled = !particleMode.HasValue;
				lineSample.sharedMaterial = material;
				((Renderer)particleRenderer).enabled = particleMode.HasValue;
				skillRendererRoot.SetActive(true);
				if (particleMode.HasValue)
				{
					ParticleSystemRenderMode requestedMode = particleMode.GetValueOrDefault();
					ParticleSystemRenderMode appliedMode = (particleRenderer.renderMode = requestedMode);
					if (appliedMode == ParticleSystemRenderMode.Mesh)
					{
						// Mesh render mode needs a mesh, so the shared diamond mesh is assigned.
						particleRenderer.mesh = luminousDiamond;
					}
					((Renderer)particleRenderer).sharedMaterial = material;
					particleRenderer.lengthScale = 1.3f;
					particleRenderer.velocityScale = 0.07f;
					particleSystem.Clear(withChildren: false);
					particleSystem.Play(withChildren: false);
					// Emits three particles at x = -0.15, 0 and 0.15 in front of the camera, then
					// simulates 22 ms so that they exist when Render runs.
					for (int i = -1; i <= 1; i++)
					{
						Emit(particleSystem, new Vector3((float)i * 0.15f, 0f, 1f), Vector3.up, Color.white, 0.23f, 0.25f);
					}
					particleSystem.Simulate(0.022f, withChildren: false, restart: false, fixedTimeStep: false);
				}
				skillRendererCamera.Render();
			}
			catch (Exception ex)
			{
				skillRendererWarmupFailed = true;
				ReleaseSkillRendererWarmup();
				base.Logger.LogWarning("일부 스킬 렌더러의 사전 준비를 건너뜁니다. " + ex.Message);
			}
			finally
			{
				if ((bool)skillRendererRoot)
				{
					skillRendererRoot.SetActive(false);
				}
				RenderTexture.active = active;
			}
		}
	}

	/// <summary>
	/// Plays 0.1 s of silence (2400 zero samples, mono, 24000 Hz) through a 3D source with linear
	/// rolloff. The clip and the object are kept in fields so that ReleaseSkillRendererWarmup can
	/// destroy them.
	/// </summary>
	private void WarmSkillAudioSource()
	{
		skillAudioProbe = new GameObject("Silent skill audio preparation")
		{
			hideFlags = HideFlags.HideAndDontSave
		};
		skillAudioProbe.transform.SetParent(base.transform, false);
		AudioSource audioSource = skillAudioProbe.AddComponent<AudioSource>();
		audioSource.playOnAwake = false;
		audioSource.spatialBlend = 1f;
		audioSource.rolloffMode = AudioRolloffMode.Linear;
		AudioClip audioClip = (skillAudioSilence = AudioClip.Create("Silent skill audio sample", 2400, 1, 24000, stream: false));
		float[] data = new float[2400];
		audioClip.SetData(data, 0);
		audioSource.PlayOneShot(audioClip);
	}

	/// <summary>
	/// The camera, line and particle sample are children of the root, so destroying the root
	/// removes them; the fields are only cleared.
	/// </summary>
	private void ReleaseSkillRendererWarmup()
	{
		if ((bool)skillRendererRoot)
		{
			UnityEngine.Object.Destroy(skillRendererRoot);
		}
		if ((bool)skillRendererTarget)
		{
			UnityEngine.Object.Destroy(skillRendererTarget);
		}
		if ((bool)skillAudioProbe)
		{
			UnityEngine.Object.Destroy(skillAudioProbe);
		}
		if ((bool)skillAudioSilence)
		{
			UnityEngine.Object.Destroy(skillAudioSilence);
		}
		skillRendererRoot = null;
		skillRendererTarget = null;
		skillRendererCamera = null;
		skillRendererLine = null;
		skillRendererParticles = null;
		skillAudioProbe = null;
		skillAudioSilence = null;
	}

	/// <summary>
	/// A lazy sequence of one action per step, so that AdvanceSkillWarmup can run only a few each
	/// frame. Each loop copies its index or asset name into a local, so every delegate captures its
	/// own value and not the loop variable.
	/// </summary>
	private IEnumerable<Action> SkillSupplementalWarmupSteps()
	{
		yield return delegate
		{
			Material material = EffectHaloMaterial();
			if ((bool)material)
			{
				WarmSkillMaterial(TankUltimateStarMaterial(material));
			}
		};
		yield return delegate
		{
			// The seal tint is built at most once, and only when the healer-field material
			// resolves.
			if (healingSealTint == null && (bool)AuthoredVfxMaterial("healer-field", true))
			{
				healingSealTint = new HealingSigilTint(BuildSigilColorGrid("Healing seal color gradient", 33), null);
			}
		};
		for (int index = 0; index < HealingFloatingParts.Length; index = checked(index + 1))
		{
			int part = index;
			yield return delegate
			{
				PrepareHealingFloatingSigil(part);
			};
		}
		string[] array = new string[2] { "support-ward-sigil", "support-stealth-sigil" };
		for (int index = 0; index < array.Length; index = checked(index + 1))
		{
			string asset = array[index];
			yield return delegate
			{
				PrepareSupportSigil(asset);
			};
		}
		yield return delegate
		{
			if (EnsureFireMaterial())
			{
				ResolveCrystalAuraMaterials();
			}
		};
	}

	/// <summary>
	/// Indices that already have a cached tint are skipped. A throwaway inactive holder receives
	/// the sigil just long enough to cache its mesh and tint, and the finally block destroys the
	/// holder even when creation throws.
	/// </summary>
	private void PrepareHealingFloatingSigil(int index)
	{
		if (healingFloatingTints[index] != null)
		{
			return;
		}
		GameObject holder = new GameObject("Healing sigil preparation");
		holder.SetActive(false);
		try
		{
			var (shape, radius, lift, tint) = HealingFloatingParts[index];
			MeshRenderer sigil = NewFloatingSigil(holder.transform, "healer-field", radius, shape, true);
			if ((bool)sigil)
			{
				healingFloatingTints[index] = new HealingSigilTint(((Component)sigil).GetComponent<MeshFilter>().sharedMesh, tint);
			}
		}
		finally
		{
			UnityEngine.Object.Destroy(holder);
		}
	}

	/// <summary>
	/// Builds a sigil only so that its line material can be warmed. The holder is destroyed in the
	/// finally block whatever happens.
	/// </summary>
	private void PrepareSupportSigil(string asset)
	{
		GameObject holder = new GameObject("Support sigil preparation");
		holder.SetActive(false);
		try
		{
			SupportSigil supportSigil = NewSupportSigil(holder.transform, asset);
			if (supportSigil != null && (bool)supportSigil.Line)
			{
				WarmSkillMaterial(((Renderer)supportSigil.Line).sharedMaterial);
			}
		}
		finally
		{
			UnityEngine.Object.Destroy(holder);
		}
	}

	/// <summary>
	/// Returns at once when no warmup is pending. In combat it runs only on every 8th frame, and
	/// not while dashing, casting, reviving or holding a skill key. It runs at most 1 step in
	/// combat and 4 otherwise, and stops early after 3 ms; a step that throws is logged and
	/// skipped.
	/// </summary>
	private void AdvanceSkillWarmup()
	{
		IEnumerator<Action> enumerator = skillWarmup;
		if (enumerator == null)
		{
			return;
		}
		bool inCombat = InCombat;
		if (inCombat && (Time.frameCount % 8 != 0 || dashTimer > 0f || localCastStarted >= 0.0 || localReviveCastUntil > Now || Pressed(skillKey.Value) || Pressed(ultimateKey.Value) || Pressed(meleeDashKey.Value) || Pressed(trackingKey.Value)))
		{
			return;
		}
		long timestamp = Stopwatch.GetTimestamp();
		// This is 3 ms in Stopwatch ticks. For example, a frequency of 10,000,000 gives 30,000
		// ticks.
		long budgetTicks = checked((long)Stopwatch.Frequency * 3L / 1000L);
		int stepLimit = (inCombat ? 1 : 4);
		for (int i = 0; i < stepLimit; i = checked(i + 1))
		{
			if (!enumerator.MoveNext())
			{
				ReleaseSkillWarmup();
				base.Logger.LogInfo("직업 스킬의 효과음과 이펙트 리소스 준비를 마쳤습니다.");
				break;
			}
			try
			{
				enumerator.Current();
			}
			catch (Exception ex)
			{
				base.Logger.LogWarning("스킬 리소스 사전 준비 중 일부 작업을 건너뜁니다. " + ex.Message);
			}
			// The budget is checked after each step, so at least one step runs even when that step
			// is slow.
			if (Stopwatch.GetTimestamp() >= timestamp + budgetTicks)
			{
				break;
			}
		}
	}
}
