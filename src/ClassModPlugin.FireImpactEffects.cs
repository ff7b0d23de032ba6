/*
 * Draws the fire dart's release and impact effects: a short-lived sigil with orbiting strands and
 * a point light, and an impact volume of flame, tongue, flash, ember and wisp particles plus arcs.
 * The impact runs in two phases: PlayFireImpactVolume builds every emitter and immediately fires
 * converging gather particles and a core flash. It then starts AnimateFireImpactVolume, which
 * waits out the stage's compression time before playing the sound, burst, flame pulses, drifting
 * embers, arcs and wisps. Each coroutine stops early when its root is gone, combat is unavailable
 * or the active scene changes. Impact roots are tracked in fireImpactVolumes until the animation
 * removes and destroys them.
 */
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
  /// <summary>
  /// Backdating began by age lets a caller start the sigil partway through. The impact variant
  /// holds for the stage-2 compression time (0.072 s) before its live clock starts, so its duration
  /// is 0.63 + 0.072 = 0.702 s; the release variant lasts 0.56 s.
  /// </summary>
  private IEnumerator ShowFireDartSigil(Vector3 center, Vector3 normal, float age, float size, bool impact, bool dark)
  {
    // The scene handle is captured so the loop ends if the active scene changes.
    int scene = SceneManager.GetActiveScene().handle;
    float began = Time.unscaledTime - age;
    float compression = impact ? FireImpactCompressionTime(2) : 0f;
    float duration = impact ? 0.63f + compression : 0.56f;
    GameObject root = new GameObject(impact ? "Fire dart impact sigil" : "Fire dart release sigil");
    root.transform.position = center;
    string asset = SpellVfxAsset("fire-dart-sigil", dark);
    MeshRenderer glow;
    // Falls back to a plain rune plane when the detailed sigil returns null; glow keeps whatever
    // the detailed call set in its out parameter.
    MeshRenderer sigil = NewDetailedFireSigil(root.transform, asset, out glow)
      ?? NewRunePlane(root.transform, asset, false);
    // Without a sigil the release variant is dropped entirely, while the impact variant carries on
    // because its light is still wanted.
    if (!sigil && !impact)
    {
      Destroy(root);
      yield break;
    }

    // Axes from -normal span the plane perpendicular to the normal; LookRotation(up, normal) then
    // lays the sigil flat in that plane with the normal as its up.
    FireDartAxes(-normal, out Vector3 right, out Vector3 up);
    if (sigil) sigil.transform.rotation = Quaternion.LookRotation(up, normal);
    Light light = NewFireDartLight(root, impact ? 6.5f : 2.8f, dark);
    if (impact)
    {
      // Impact lights are forced to per-pixel and registered in the shared spellFogLights list.
      light.renderMode = LightRenderMode.ForcePixel;
      spellFogLights.Add(light);
    }
    if (impact && !dark) light.color = new Color(1f, 0.57f, 0.28f);
    // Impact gets no strands, so the arc loop below runs zero times; the release gets 3 pairs (6
    // renderers), giving 3 arcs.
    LineRenderer[] strands = impact
      ? Array.Empty<LineRenderer>() : NewFireDartStrands(root.transform, 3, 0.009f, false, dark, true);
    // One 27-point buffer is refilled for each arc every frame.
    Vector3[] points = new Vector3[27];
    while (root && CombatAvailable && SceneManager.GetActiveScene().handle == scene)
    {
      age = Time.unscaledTime - began;
      if (age >= duration) break;
      // live stays 0 during compression, so ease is 0 and the sigil sits at its smallest scale
      // until the compression ends.
      float live = Mathf.Max(0f, age - compression);
      float ease = Mathf.SmoothStep(0f, 1f, live / (impact ? 0.14f : 0.12f));
      // Alpha fades between live 0.17 and the end. For the release, 0.56 − 0.17 = 0.39 s of fade,
      // so at live 0.365 alpha is 0.5.
      float alpha = 1f - Mathf.SmoothStep(0f, 1f, (live - 0.17f) / (duration - compression - 0.17f));
      // Scale grows from 0.57 (impact) or 0.76 (release) of size to 1.08 of size over 0.14 or 0.12
      // s.
      float scale = size * Mathf.Lerp(impact ? 0.57f : 0.76f, 1.08f, ease);
      if (sigil) sigil.transform.localScale = Vector3.one * scale;
      Color tint = impact && !dark ? ImpactRingTint : Color.white;
      // The impact tint uses its own burst curve, fading between live 0.11 and 0.37; the release
      // reuses alpha.
      float burst = impact ? 1f - Mathf.SmoothStep(0f, 1f, (live - 0.11f) / 0.26f) : alpha;
      TintRune(sigil, tint, burst * (impact ? 0.12f : Mathf.Lerp(0.78f, 1f, ease)));
      TintRune(glow, tint, burst * (impact ? 0.036f : Mathf.Lerp(0.4f, 0.65f, ease)));
      for (int arc = 0; arc < strands.Length / 2; arc++)
      {
        // Arcs are spaced 1.67 rad apart and spin at 4.7 rad/s; spans for arcs 0, 1 and 2 are
        // 0.82, 1.11 and 1.40 rad.
        float faceAngle = arc * 1.67f + age * 4.7f;
        float span = 0.82f + (arc % 3) * 0.29f;
        for (int index = 0; index < points.Length; index++)
        {
          float along = (float)index / (points.Length - 1);
          float angle = faceAngle + along * span;
          // Radius runs from 0.43 to 0.52 of scale with a small sine wobble, plus an outward drift
          // of 0.18 × size per second. The normal term lifts the points from 0.025 to 0.085 of
          // size off the plane.
          float arcRadius = scale * (0.43f + 0.09f * along +
            0.04f * Mathf.Sin(angle + arc)) + size * age * 0.18f;
          points[index] = (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) *
            arcRadius + normal * (size * (0.025f + along * 0.06f));
        }
        DrawFireDartStrand(strands, arc, points, alpha * Mathf.Lerp(0.5f, 0.93f, ease));
      }
      // Impact light ramps from 0.14 to 0.58 during compression, then decays as two terms: 3.1
      // over 0.39 s plus 2 over 0.1 s, about 5.1 at live 0. The release fades from 0.94 over 0.34
      // s. Dark variants are scaled by 0.65.
      light.intensity = (impact
        ? age < compression
          ? Mathf.Lerp(0.14f, 0.58f, age / compression)
          : 3.1f * (1f - Mathf.SmoothStep(0f, 1f, live / 0.39f)) +
            2f * (1f - Mathf.SmoothStep(0f, 1f, live / 0.1f))
        : 0.94f * (1f - Mathf.SmoothStep(0f, 1f, age / 0.34f))) * (dark ? 0.65f : 1f);
      yield return null;
    }
    // The loop can also exit because root was already destroyed, hence the check.
    if (root) Destroy(root);
  }

  /// <summary>
  /// Builds a basis perpendicular to direction. The reference switches to forward when |dot| with
  /// up exceeds 0.96, so the cross product never nears zero. up is unit length only when direction
  /// is.
  /// </summary>
  private static void FireDartAxes(Vector3 direction, out Vector3 right, out Vector3 up)
  {
    Vector3 reference = Mathf.Abs(Vector3.Dot(direction, Vector3.up)) > 0.96f
      ? Vector3.forward : Vector3.up;
    right = Vector3.Cross(reference, direction).normalized;
    up = Vector3.Cross(direction, right);
  }

  /// <summary>
  /// Returns 2 × count renderers, with the core at even and the glow at odd indices;
  /// DrawFireDartStrand depends on this layout. Returns an empty array when the halo material is
  /// missing, so callers looping over Length / 2 do nothing.
  /// </summary>
  private LineRenderer[] NewFireDartStrands(Transform parent, int count, float width, bool impact = false,
    bool dark = false, bool crisp = false)
  {
    Material halo = EffectHaloMaterial();
    if (!halo) return Array.Empty<LineRenderer>();
    // Fade curve is thin at both ends and peaks at 0.78 along the strand.
    AnimationCurve hairFade = new AnimationCurve(
      new Keyframe(0f, 0.01f), new Keyframe(0.38f, 0.31f),
      new Keyframe(0.78f, 1f), new Keyframe(1f, 0.02f));
    // Dark crisp strands use the ribbon material when available, otherwise halo.
    Material layerMaterial = dark && crisp ? DarkProjectileRibbonMaterial() ?? halo : halo;
    LineRenderer[] strands = new LineRenderer[count * 2];
    for (int index = 0; index < count; index++)
    {
      // Core widths taper by index: for count 3, the factors are 1, 0.903 and 0.806.
      LineRenderer core = NewEnergyLine(parent, layerMaterial, width * Mathf.Lerp(1f, 0.71f, (float)index / count));
      LineRenderer glow = NewEnergyLine(parent, halo, width * (dark ? 2.2f : 3.25f));
      Color to = impact ? (Color)FireHeatColor(0.35f, dark) : SpellVfxColor(FireDartAmber, dark);
      // The first strand gets the brighter tip colour.
      Color tip = impact ? (Color)FireHeatColor(index == 0 ? (dark ? 0.96f : 0.66f) : 0.56f, dark)
        : SpellVfxColor(index == 0 ? FireDartIvory : FireDartGold, dark);
      if (dark && crisp)
        SetDarkProjectileRibbon(core, hairFade, 0.5f + 0.07f * (index % 3));
      else
        SetEnergyGradient(core, hairFade, to, tip);
      // Glow uses one colour end to end.
      SetEnergyGradient(glow, hairFade, to, to);
      core.enabled = glow.enabled = true;
      strands[2 * index] = core;
      strands[2 * index + 1] = glow;
    }
    return strands;
  }

  private void DrawFireDartStrand(LineRenderer[] strands, int index, Vector3[] points, float gain)
  {
    UpdateEnergyLine(strands[2 * index], points, gain, 1.3f);
    // The glow layer is driven at 0.31 of the core's gain.
    UpdateEnergyLine(strands[2 * index + 1], points, gain * 0.31f, 1f);
  }

  /// <summary>
  /// Shadowless point light; dark variants also shrink range to 82%.
  /// </summary>
  private static Light NewFireDartLight(GameObject root, float range, bool dark = false)
  {
    Light light = root.AddComponent<Light>();
    light.type = LightType.Point;
    light.color = dark ? DarkSpellLight : new Color(1f, 0.43f, 0.13f);
    light.range = dark ? range * 0.82f : range;
    light.shadows = LightShadows.None;
    return light;
  }

  /// <summary>
  /// Returns null when the core material is missing; the glow falls back to the core material.
  /// </summary>
  private FireDartVisual NewFireDartVisual(Transform parent, bool dark)
  {
    string asset = SpellVfxAsset("fire-dart", dark);
    Material coreMaterial = AuthoredVfxMaterial(asset, true);
    if (!coreMaterial) return null;
    Material glowMaterial = AuthoredVfxMaterial(asset, false);
    return new FireDartVisual(parent, coreMaterial, glowMaterial ? glowMaterial : coreMaterial, dark);
  }

  /// <summary>
  /// Stage 4 is the large impact and gathers for longer: 0.108 s versus 0.072 s for any other
  /// stage.
  /// </summary>
  private static float FireImpactCompressionTime(int stage)
  {
    return stage == 4 ? 0.108f : 0.072f;
  }

  private void PlayFireImpactVolume(Vector3 center, Vector3 normal, bool onSurface, int stage, int mask, bool dark,
    int ownerActor)
  {
    bool large = stage == 4;
    float radius = CastRules.Radius(stage, dark);
    // Surface hits lift the origin 4.5 cm along the normal.
    Vector3 origin = onSurface ? center + normal * 0.045f : center;
    GameObject root = new GameObject("Fire impact particles");
    root.transform.position = center;
    // Render queues order the layers: afterglow 3001, flame atlas 3002, tongues 3003, hot core
    // 3004.
    Material flameAtlas = ImpactParticleMaterial("fire-impact-flame-atlas", 3002, dark, true);
    Material tongueAtlas = ImpactParticleMaterial("fire-impact-flame-tongue-atlas", 3003, dark, true);
    Material hotCore = ImpactParticleMaterial("fire-impact-hot-core", 3004, dark, false);
    ParticleSystem gather = NewImpactFlameEmitter(root.transform, flameAtlas, large, dark, true, false);
    ParticleSystem flames = NewImpactFlameEmitter(root.transform, flameAtlas, large, dark, false, false);
    ParticleSystem tongues = NewImpactFlameEmitter(root.transform, tongueAtlas, large, dark, false, true);
    ParticleSystem flash = NewFireEmitter("Fire impact core", center, hotCore);
    // Reparenting keeps the world position and ties the flash's lifetime to root, so destroying
    // root removes it.
    flash.transform.SetParent(root.transform, true);
    ParticleSystem.ColorOverLifetimeModule flashLifetime = flash.colorOverLifetime;
    Gradient flashGradient = new Gradient();
    flashGradient.SetKeys(
      new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
      new[] { new GradientAlphaKey(0.47f, 0f), new GradientAlphaKey(1f, 0.15f),
      new GradientAlphaKey(0.91f, 0.46f), new GradientAlphaKey(0f, 1f) });
    flashLifetime.color = flashGradient;
    ParticleSystem embers = NewImpactEmbers(root.transform, large, dark);
    ParticleSystem driftingEmbers = NewImpactDriftingEmbers(root.transform, large, dark);
    FireDartAxes(normal, out Vector3 right, out Vector3 up);
    float compression = FireImpactCompressionTime(stage);
    EmitImpactGather(gather, origin, normal, right, up, onSurface, radius, large, compression, mask);
    // This flash lives exactly the compression time, so it only glows during the gather.
    Emit(flash, origin, Vector3.zero, dark ? Color.white : new Color(1f, 0.86f, 0.63f),
      radius * (large ? 0.076f : 0.16f), compression);
    LineRenderer[] arcs = NewFireDartStrands(root.transform, large ? 4 : 3,
      radius * (large ? 0.0065f : 0.0088f), true, dark, false);
    // Arcs stay hidden until AnimateFireImpactVolume reaches its first pulse.
    foreach (LineRenderer arc in arcs) arc.enabled = false;
    (Vector3, float)[,] arcPaths = BuildImpactArcs(arcs.Length / 2, origin, normal, right, up, onSurface, radius, mask);
    Material afterglow = ImpactParticleMaterial("fire-impact-afterglow", 3001, dark, false);
    // wisps is null without the afterglow material; every later use goes through ?.
    FireImpactWisps wisps = afterglow ? new FireImpactWisps(root, afterglow, radius, large, dark) : null;
    fireImpactVolumes.Add(root, wisps);
    base.StartCoroutine(AnimateFireImpactVolume(root, flames, tongues, flash, embers, driftingEmbers, wisps, arcs,
      arcPaths, origin, normal, right, up, onSurface, stage, radius, compression, mask, dark, ownerActor));
  }

  /// <summary>
  /// A material already carrying the queue is returned untouched, so the atlas texture tweak
  /// (bilinear filtering, negative mip bias) is applied only while the queue is being set.
  /// </summary>
  private Material ImpactParticleMaterial(string asset, int queue, bool dark, bool atlas = false)
  {
    Material material = AuthoredVfxMaterial(SpellVfxAsset(asset, dark), true);
    if (material && material.renderQueue != queue)
    {
      material.renderQueue = queue;
      if (atlas)
      {
        material.mainTexture.filterMode = FilterMode.Bilinear;
        material.mainTexture.mipMapBias = -0.75f;
      }
    }
    return material;
  }

  /// <summary>
  /// age is measured from the end of compression, so it is negative during the gather and nothing
  /// is emitted then.
  /// </summary>
  private IEnumerator AnimateFireImpactVolume(GameObject root, ParticleSystem flames, ParticleSystem tongues,
    ParticleSystem flash, ParticleSystem embers, ParticleSystem driftingEmbers, FireImpactWisps wisps,
    LineRenderer[] arcs, (Vector3, float)[,] arcPaths, Vector3 origin, Vector3 normal, Vector3 right, Vector3 up,
    bool onSurface, int stage, float radius, float compression, int mask, bool dark, int ownerActor)
  {
    int scene = SceneManager.GetActiveScene().handle;
    float began = Time.unscaledTime;
    bool large = stage == 4;
    // Durations count from after compression: 0.89 s for stage 4, 0.63 s otherwise.
    float duration = large ? 0.89f : 0.63f;
    float waveDuration = large ? 0.72f : 0.5f;
    int pulseCount = large ? 4 : 3;
    float pulseGap = large ? 0.039f : 0.028f;
    int pulse = 0;
    int emberPulse = 0;
    Vector3[] arcPoints = new Vector3[ImpactArcSamples];
    while (root && CombatAvailable && SceneManager.GetActiveScene().handle == scene)
    {
      float age = Time.unscaledTime - began - compression;
      if (age >= duration) break;
      if (age >= 0f)
      {
        // This block runs once: the pulse loop below raises pulse to at least 1 in the same frame.
        if (pulse == 0)
        {
          PlaySpellImpactSound(root.transform.position, stage, dark, ownerActor);
          Emit(flash, origin, normal * 0.12f, dark ? (Color)DarkHeatColor(0.82f) : new Color(1f, 0.82f, 0.53f),
            radius * (large ? 0.17f : 0.28f), large ? 0.28f : 0.21f);
          Emit(flash, origin, normal * 0.13f, Color.white, radius * (large ? 0.093f : 0.16f), large ? 0.235f : 0.183f);
          EmitFireImpactEmbers(embers, origin, normal, onSurface, radius, large, mask, dark);
          foreach (LineRenderer arc in arcs) arc.enabled = true;
        }
        // Pulses fire at pulse × gap: large at 0, 0.039, 0.078 and 0.117 s; small at 0, 0.028 and
        // 0.056 s. A long frame catches up several in one pass.
        while (pulse < pulseCount && age >= pulse * pulseGap)
        {
          EmitImpactFlamePulse(flames, tongues, root.transform, wisps, origin, normal, right, up, onSurface, radius,
            large, pulse, age, mask, dark);
          pulse++;
        }
        // At most two drifting-ember bursts; emberPulse advances even when wisps is null.
        while (emberPulse < 2 && age >= FireImpactWispCurve.EmberTime(large, emberPulse))
        {
          wisps?.EmitEmbers(driftingEmbers, root.transform.position, normal, onSurface, radius, large, emberPulse,
            age, duration - age, mask);
          emberPulse++;
        }
        DrawImpactArcs(arcs, arcPaths, arcPoints, age, radius, waveDuration);
        wisps?.Draw(age, root.transform.position, normal, onSurface, radius);
      }
      yield return null;
    }
    // ReferenceEquals tests the real reference, so a root Unity has already destroyed still gets
    // removed from the dictionary; it is destroyed here only if Remove succeeds.
    if (!ReferenceEquals(root, null) && fireImpactVolumes.Remove(root)) DestroyFireImpactVolume(root, wisps);
  }

  /// <summary>
  /// Builds one of three flame variants: gathering, turbulent or outward-curling tongues.
  /// </summary>
  private ParticleSystem NewImpactFlameEmitter(Transform root, Material material, bool large, bool dark,
    bool gathering, bool tongue = false)
  {
    ParticleSystem flame = NewFireEmitter(gathering ? "Gathering impact flame"
      : tongue ? "Outward curling flames" : "Turbulent impact flame", root.position, material);
    flame.transform.SetParent(root, true);
    ParticleSystemRenderer renderer = flame.GetComponent<ParticleSystemRenderer>();
    renderer.sortMode = ParticleSystemSortMode.Distance;
    ParticleSystem.MainModule main = flame.main;
    // Tongues stretch along their velocity; the other variants get a random rotation over the full
    // circle.
    if (tongue)
    {
      renderer.renderMode = ParticleSystemRenderMode.Stretch;
      renderer.lengthScale = large ? 2.16f : 1.53f;
      renderer.velocityScale = large ? 0.035f : 0.024f;
    }
    else main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
    ParticleSystem.SizeOverLifetimeModule sizeLifetime = flame.sizeOverLifetime;
    sizeLifetime.enabled = true;
    // Gathering flames shrink from 0.86 to 0.18 as they converge; the others swell to full size at
    // 0.23 of their life, then shrink to 0.25.
    sizeLifetime.size = new ParticleSystem.MinMaxCurve(1f, gathering
      ? new AnimationCurve(new Keyframe(0f, 0.86f), new Keyframe(0.78f, 0.43f), new Keyframe(1f, 0.18f))
      : new AnimationCurve(new Keyframe(0f, 0.46f), new Keyframe(0.23f, 1f),
        new Keyframe(0.54f, 0.85f), new Keyframe(1f, 0.25f)));
    ParticleSystem.ColorOverLifetimeModule lifetime = flame.colorOverLifetime;
    Gradient gradient = new Gradient();
    // Stays white until mid-life, then shifts to violet (dark) or ember; alpha peaks at 0.14 and
    // fades out.
    gradient.SetKeys(
      new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 0.49f),
      new GradientColorKey(dark ? new Color(0.47f, 0.13f, 0.88f) : new Color(0.66f, 0.31f, 0.18f), 1f) },
      new[] { new GradientAlphaKey(0.48f, 0f), new GradientAlphaKey(1f, 0.14f), new GradientAlphaKey(0.93f, 0.46f),
      new GradientAlphaKey(0.27f, 0.78f), new GradientAlphaKey(0f, 1f) });
    lifetime.color = gradient;
    if (material)
    {
      ParticleSystem.TextureSheetAnimationModule sheet = flame.textureSheetAnimation;
      sheet.enabled = true;
      // A 4 × 4 sheet whose frames advance over 90% of it across each particle's lifetime.
      sheet.numTilesX = sheet.numTilesY = 4;
      sheet.animation = ParticleSystemAnimationType.WholeSheet;
      sheet.timeMode = ParticleSystemAnimationTimeMode.Lifetime;
      sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 0.9f));
      sheet.startFrame = new ParticleSystem.MinMaxCurve(0f, 0.1f);
    }
    // Gathering particles get no noise, so their straight inward velocity lands them on the
    // origin.
    if (!gathering)
    {
      ParticleSystem.NoiseModule noise = flame.noise;
      noise.enabled = true;
      noise.strength = large ? 0.31f : 0.105f;
      noise.frequency = large ? 1.25f : 2.5f;
      noise.scrollSpeed = 0.63f;
      noise.rotationAmount = tongue ? 0.12f : 0.35f;
      noise.damping = true;
    }
    return flame;
  }

  /// <summary>
  /// Ember trails outlive their particles and stay in world space, leaving streaks behind.
  /// </summary>
  private ParticleSystem NewImpactEmbers(Transform root, bool large, bool dark)
  {
    ParticleSystem embers = NewFireEmitter("Impact embers with fading trails", root.position,
      AuthoredVfxMaterial("rune-star", false));
    embers.transform.SetParent(root, true);
    ParticleSystemRenderer renderer = embers.GetComponent<ParticleSystemRenderer>();
    renderer.renderMode = ParticleSystemRenderMode.Stretch;
    renderer.velocityScale = large ? 0.02f : 0.012f;
    renderer.lengthScale = large ? 1.72f : 1.32f;
    Material halo = EffectHaloMaterial();
    if (halo)
    {
      renderer.trailMaterial = halo;
      ParticleSystem.TrailModule trails = embers.trails;
      trails.enabled = true;
      trails.ratio = large ? 0.47f : 0.34f;
      trails.lifetime = large ? 0.23f : 0.145f;
      trails.minVertexDistance = large ? 0.042f : 0.018f;
      trails.dieWithParticles = false;
      trails.worldSpace = true;
      trails.inheritParticleColor = true;
      trails.sizeAffectsWidth = false;
      trails.sizeAffectsLifetime = false;
      trails.widthOverTrail = new ParticleSystem.MinMaxCurve(large ? 0.075f : 0.035f,
        AnimationCurve.Linear(0f, 1f, 1f, 0f));
      Gradient gradient = new Gradient();
      gradient.SetKeys(
        new[] { new GradientColorKey(dark ? Color.white : new Color(1f, 0.66f, 0.36f), 0f),
        new GradientColorKey(dark ? new Color(0.55f, 0.18f, 0.94f) : new Color(0.74f, 0.23f, 0.07f), 1f) },
        new[] { new GradientAlphaKey(0.74f, 0f), new GradientAlphaKey(0.29f, 0.35f), new GradientAlphaKey(0f, 1f) });
      trails.colorOverTrail = gradient;
    }
    return embers;
  }

  private ParticleSystem NewImpactDriftingEmbers(Transform root, bool large, bool dark)
  {
    ParticleSystem drifting = NewFireEmitter("Drifting embers", root.position, AuthoredVfxMaterial("rune-star", false));
    drifting.transform.SetParent(root, true);
    ParticleSystem.MainModule main = drifting.main;
    // Drifting embers are capped at 32 for stage 4 and 16 otherwise.
    main.maxParticles = large ? 32 : 16;
    drifting.GetComponent<ParticleSystemRenderer>().sortMode = ParticleSystemSortMode.Distance;
    Gradient gradient = new Gradient();
    gradient.SetKeys(
      new[] { new GradientColorKey(Color.white, 0f),
      new GradientColorKey(SpellTextureTint(new Color(1f, 0.6f, 0.32f), dark), 1f) },
      new[] { new GradientAlphaKey(0.32f, 0f), new GradientAlphaKey(1f, 0.14f),
      new GradientAlphaKey(0.72f, 0.42f), new GradientAlphaKey(0f, 1f) });
    ParticleSystem.ColorOverLifetimeModule lifetime = drifting.colorOverLifetime;
    lifetime.color = gradient;
    return drifting;
  }

  /// <summary>
  /// Spreads count directions with a golden-angle spiral (2.399963 rad per index). Heights run
  /// evenly from −1 (or 0.025 on a surface, keeping a hemisphere) to 1. Example: count 12 in air
  /// gives index 0 a height of −1 + 2 × 0.5 / 12 ≈ −0.917.
  /// </summary>
  private static Vector3 ImpactParticleDirection(int index, int count, float phase, Vector3 normal, Vector3 right,
    Vector3 up, bool onSurface)
  {
    float angle = index * 2.399963f + phase;
    float height = Mathf.Lerp(onSurface ? 0.025f : -1f, 1f, (index + 0.5f) / count);
    return normal * height + (right * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * Mathf.Sqrt(1f - height * height);
  }

  /// <summary>
  /// Each gather particle starts at the returned travel distance and moves back at −offset /
  /// compression, so it reaches the origin just as its compression-long life ends. Example: a 0.3 m
  /// offset with 0.072 s gives 4.17 m/s inward. Directions with travel ≤ 0.03 are skipped.
  /// </summary>
  private static void EmitImpactGather(ParticleSystem fire, Vector3 origin, Vector3 normal, Vector3 right, Vector3 up,
    bool onSurface, float radius, bool large, float compression, int mask)
  {
    int count = large ? 19 : 12;
    float phase = UnityEngine.Random.Range(0f, 6.2831855f);
    for (int index = 0; index < count; index++)
    {
      Vector3 direction = ImpactParticleDirection(index, count, phase, normal, right, up, onSurface);
      float distance = radius * (large ? UnityEngine.Random.Range(0.075f, 0.17f) : UnityEngine.Random.Range(0.16f, 0.4f));
      float travel = SpellVisualTravel(origin, direction, distance, mask, default, default);
      if (travel <= 0.03f) continue;
      Vector3 offset = direction * travel;
      float size = radius * (large ? UnityEngine.Random.Range(0.055f, 0.095f) : UnityEngine.Random.Range(0.11f, 0.23f));
      Emit(fire, origin + offset, -offset / compression, Color.white, size, compression);
    }
  }

  private void EmitImpactFlamePulse(ParticleSystem fire, ParticleSystem tongues, Transform root, FireImpactWisps wisps,
    Vector3 origin, Vector3 normal, Vector3 right, Vector3 up, bool onSurface, float radius, bool large, int pulse,
    float age, int mask, bool dark)
  {
    // The first pulse is densest: 21 or 15 flames, then 14 or 9.
    int count = large ? (pulse == 0 ? 21 : 14) : (pulse == 0 ? 15 : 9);
    float phase = UnityEngine.Random.Range(0f, 6.2831855f);
    for (int index = 0; index < count; index++)
    {
      Vector3 direction = ImpactParticleDirection(index, count, phase, normal, right, up, onSurface);
      float size = radius * (large ? UnityEngine.Random.Range(0.1f, 0.21f) : UnityEngine.Random.Range(0.24f, 0.46f));
      // Reach shrinks 13% per pulse and subtracts half the particle's size, so the sprite edge
      // stays near the reach.
      float reach = radius * UnityEngine.Random.Range(0.43f, 0.94f) * (1f - 0.13f * pulse) - size * 0.48f;
      float travel = SpellVisualTravel(origin, direction, reach, mask, default, default);
      if (travel <= 0.035f) continue;
      // Short, clipped paths cap the size at 70% of travel.
      size = Mathf.Min(size, 0.7f * travel);
      float life = large ? UnityEngine.Random.Range(0.24f, 0.49f) : UnityEngine.Random.Range(0.16f, 0.33f);
      Vector3 swirl = Vector3.Cross(direction, index % 2 == 0 ? up : right) * UnityEngine.Random.Range(-0.11f, 0.11f);
      // Scaling by travel / life moves a particle about 0.85 of its travel over its life, plus a
      // small sideways swirl and upward drift.
      Vector3 velocity = (direction * 0.85f + swirl + Vector3.up * 0.064f) * (travel / life);
      Color tint = Color.Lerp(Color.white, (Color)FireHeatColor(0.47f, dark), UnityEngine.Random.Range(0f, 0.16f));
      Emit(fire, origin + direction * (0.058f * travel), velocity, tint, size, life);
    }

    // Tongues use phase + 1.7, so their spiral is rotated against the flames'.
    int tongueCount = large ? (pulse == 0 ? 7 : 4) : (pulse == 0 ? 5 : 3);
    for (int index = 0; index < tongueCount; index++)
    {
      Vector3 direction = ImpactParticleDirection(index, tongueCount, phase + 1.7f, normal, right, up, onSurface);
      float width = radius * (large ? UnityEngine.Random.Range(0.15f, 0.22f) : UnityEngine.Random.Range(0.15f, 0.24f));
      float reach = radius * (large ? UnityEngine.Random.Range(0.71f, 0.98f) : UnityEngine.Random.Range(0.55f, 0.92f)) *
        (1f - 0.12f * pulse) - width * (large ? 1.02f : 0.75f);
      float travel = SpellVisualTravel(origin, direction, reach, mask, default, default);
      if (travel <= 0.045f) continue;
      float life = large ? UnityEngine.Random.Range(0.19f, 0.39f) : UnityEngine.Random.Range(0.13f, 0.25f);
      Vector3 curl = Vector3.Cross(direction, up) * UnityEngine.Random.Range(-0.14f, 0.14f);
      Vector3 velocity = (direction * 0.87f + curl + Vector3.up * 0.038f) * (travel / life);
      Vector3 start = origin + direction * ((large ? 0.15f : 0.046f) * travel);
      Emit(tongues, start, velocity, Color.white, Mathf.Min(width, travel * 0.53f), life);
      // Selected tongues leave a wisp, stored by its start position relative to root.
      if (FireImpactWispCurve.LeavesWisp(pulse, index))
        wisps?.Add(start - root.position, velocity, life, age, phase + index * 2.399963f, large, index);
    }
  }
}
