using System;
using BepInEx;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    // The caster's charge visuals: circles and fire designs at the caster's feet, the aura on the
    // held medium and the meteor-ready signal. Everything reads the charge being drawn through
    // CurrentCasterChargeVisuals, so one code path serves the local and the remote casters.
    private const int CasterCircleSamples = 65;
    private const int FireChargeOrbitSamples = 17;
    // Scratch buffers for the orbit meshes; every orbit has FireChargeOrbitSamples * 2 vertices.
    private static readonly Vector3[] fireChargeOrbitVertices = new Vector3[FireChargeOrbitSamples * 2];
    private static readonly Color32[] fireChargeOrbitColors = new Color32[FireChargeOrbitSamples * 2];

    /// <summary>
    /// The meteor-ready aura of the charge being drawn, for its darkness; null until prepared.
    /// </summary>
    private MeteorReadyVisual CurrentMeteorReadyAura => meteorReadyAuras[ChargeVisualDark ? 1 : 0];

    /// <summary>
    /// Builds the meteor-ready aura for one darkness once (the warm-up calls it ahead of use).
    /// It draws its ribbons with a copy of the circle material and its glow with the halo.
    /// </summary>
    private void PrepareMeteorReadyAura(bool dark)
    {
        int slot = dark ? 1 : 0;
        if (meteorReadyAuras[slot] != null) return;
        Material glow = EffectHaloMaterial();
        Material ink = CasterCircleMaterial();
        if (!glow || !ink) return;
        meteorReadyAuras[slot] = new MeteorReadyVisual(this, glow, ink, dark);
    }

    /// <summary>
    /// Plain white alpha-blended material for the crisp circle lines; OnDestroy destroys it.
    /// </summary>
    private Material CasterCircleMaterial()
    {
        if (casterCircleMaterial) return casterCircleMaterial;
        Shader shader = RuneAlphaShader();
        if (!shader) return null;
        // Drawn after the ground designs (3000/3001), so the lines stay on top.
        casterCircleMaterial = new Material(shader)
        {
            name = "Caster charge circles",
            mainTexture = Texture2D.whiteTexture,
            renderQueue = 3005
        };
        return casterCircleMaterial;
    }

    private void UpdateMediumAura(PlayerAvatar avatar, PhysGrabObject medium, float elapsed)
    {
        int stage = CastRules.Stage(elapsed, ChargeVisualUltimatePose, ChargeVisualSpellStage);
        // The meteor-ready signal shows ahead of the caster once the meteor charge is reached.
        if (stage != 8 || !UpdateMeteorReadyAura(avatar, medium))
            CurrentMeteorReadyAura?.SetVisible(false);
        if (!medium || medium.dead)
        {
            StopCrystalMediumAura(false);
            return;
        }
        bool dark = ChargeVisualDark;
        Vector3 center = medium.centerPoint;
        if (!mediumAura || !mediumCloud || !mediumAuraLight)
        {
            StopCrystalMediumAura(true);
            BuildMediumAura(medium, center, dark);
        }
        // The emitters follow the medium; the cast-break sound is placed at mediumAura.
        mediumAura.transform.position = center;
        mediumCloud.transform.position = center;
        mediumAuraLight.transform.position = center;

        float progress = Mathf.Clamp01(elapsed / ChargeVisualCap);
        Vector3 extents = MediumExtents(medium);
        if (stage == 8)
        {
            // One burst outlines the medium when the meteor charge is reached.
            if (mediumReadyAt < 0f)
            {
                mediumReadyAt = elapsed;
                EmitMeteorReadyBurst(center, extents, medium.transform.rotation,
                    FireColor(dark, false), FireColor(dark, true));
            }
        }
        else mediumReadyAt = -1f;

        float flare = mediumReadyAt >= 0f ? 2.4f * Mathf.Exp(-(elapsed - mediumReadyAt) / 0.25f) : 0f;
        mediumAuraLight.intensity = Mathf.Lerp(0.35f, 1.9f, progress) *
                                    (0.9f + 0.1f * Mathf.Sin(elapsed * 21f)) + flare;
        mediumAuraLight.range = 1.6f + 1.4f * progress;

        // Sparks are drawn in from a shell around the medium, faster as the charge fills.
        if (elapsed < nextMediumAuraParticle) return;
        nextMediumAuraParticle = elapsed + Mathf.Lerp(0.09f, 0.03f, progress);
        float reach = Mathf.Max(extents.x, Mathf.Max(extents.y, extents.z));
        int count = 2 + Mathf.RoundToInt(2f * progress);
        for (int i = 0; i < count; i++)
        {
            float life = Random.Range(0.28f, 0.46f);
            Vector3 start = center + Random.onUnitSphere * (reach * Mathf.Lerp(1.9f, 1.3f, progress));
            Emit(mediumAura, start, (center - start) / life, FireColor(dark, i == 0),
                Mathf.Lerp(0.035f, 0.06f, progress), life);
        }
        Color haze = FireColor(dark, false);
        haze.a = Mathf.Lerp(0.18f, 0.4f, progress);
        Emit(mediumCloud, center + Random.insideUnitSphere * (reach * 0.6f), Vector3.up * 0.12f, haze,
            reach * Mathf.Lerp(0.9f, 1.6f, progress), 0.65f);
    }

    /// <summary>
    /// A valuable medium uses the game's crystal particle materials; anything else, or a missing
    /// material, gets the fire ember material.
    /// </summary>
    private void BuildMediumAura(PhysGrabObject medium, Vector3 center, bool dark)
    {
        Material sparks = null, cloud = null;
        if (medium.GetComponent<ValuableObject>())
        {
            ResolveCrystalAuraMaterials();
            sparks = crystalSparkMaterial ? crystalSparkMaterial : crystalActivationMaterial;
            cloud = crystalCloudMaterial ? crystalCloudMaterial : crystalActivationMaterial;
        }
        mediumAura = NewFireEmitter("Casting medium sparks", center, sparks);
        mediumCloud = NewFireEmitter("Casting medium cloud", center, cloud);
        mediumAuraLight = NewFireDartLight(new GameObject("Casting medium light"), 1.6f, dark);
        mediumAuraLight.intensity = 0f;
        nextMediumAuraParticle = 0f;
        mediumReadyAt = -1f;
    }

    /// <summary>
    /// Half the size of the medium's colliders together; a quarter metre without any.
    /// </summary>
    private static Vector3 MediumExtents(PhysGrabObject medium)
    {
        Bounds bounds = default;
        bool any = false;
        foreach (Collider collider in medium.GetComponentsInChildren<Collider>())
        {
            if (any) bounds.Encapsulate(collider.bounds);
            else bounds = collider.bounds;
            any = true;
        }
        return any ? bounds.extents : Vector3.one * 0.25f;
    }

    /// <summary>
    /// Ends the medium aura. Cleared particles vanish at once; otherwise the emitters stop
    /// receiving particles and go once the last ones have faded. A later update rebuilds.
    /// </summary>
    private void StopCrystalMediumAura(bool clearParticles)
    {
        foreach (ParticleSystem emitter in new[] { mediumAura, mediumCloud })
        {
            if (!emitter) continue;
            if (clearParticles) Destroy(emitter.gameObject);
            else Destroy(emitter.gameObject, 0.7f);
        }
        if (mediumAuraLight) Destroy(mediumAuraLight.gameObject);
        mediumAura = null;
        mediumCloud = null;
        mediumAuraLight = null;
        nextMediumAuraParticle = 0f;
        mediumReadyAt = -1f;
    }

    private void UpdateCasterCircles(PlayerAvatar avatar, float elapsed)
    {
        if (!avatar) return;
        if (!casterCircles || casterCircles.transform.parent != avatar.transform)
            BuildCasterCircles(avatar);
        bool dark = ChargeVisualDark;
        Transform root = casterCircles.transform;
        // Level on the floor under the caster, whatever the avatar's tilt.
        root.SetPositionAndRotation(avatar.transform.position + Vector3.up * 0.025f, Quaternion.identity);
        float progress = Mathf.Clamp01(elapsed / ChargeVisualCap);
        float ignition = Mathf.SmoothStep(0f, 1f, elapsed / 0.3f);

        // A new ground stage cross-fades from the old design over FireChargeUpgradeDuration.
        int stage = GetCasterGroundStage(ChargeVisualSpellStage, ChargeVisualUltimatePose, elapsed);
        float targetSize = 1.6f + 0.75f * stage;
        if (stage != fireChargeGroundStage)
        {
            if (fireChargeGroundStage >= 0)
            {
                outgoingFireChargeStage = fireChargeGroundStage;
                outgoingFireChargeGroundSize = fireChargeGroundSize;
                // A fade cut short leaves from the opacity it had reached.
                outgoingFireChargeOpacity = fireChargeGroundBlend;
                fireChargeGroundBlend = 0f;
                fireChargeUpgradeAt = elapsed;
            }
            else fireChargeGroundSize = targetSize;
            fireChargeGroundStage = stage;
        }
        if (fireChargeGroundBlend < 1f)
            fireChargeGroundBlend = Mathf.Clamp01((elapsed - fireChargeUpgradeAt) / FireChargeUpgradeDuration);
        float blend = Mathf.SmoothStep(0f, 1f, fireChargeGroundBlend);
        bool upgrading = outgoingFireChargeStage >= 0;
        fireChargeGroundSize = Mathf.Lerp(upgrading ? outgoingFireChargeGroundSize : targetSize, targetSize, blend);
        float flash = upgrading ? Mathf.Sin(Mathf.PI * fireChargeGroundBlend) : 0f;
        float size = fireChargeGroundSize * Mathf.Lerp(0.55f, 1f, ignition);
        Quaternion spin = Quaternion.Euler(0f, FireChargeGroundRotation(elapsed), 0f);
        float glow = 0.45f + 0.55f * progress + 0.6f * flash;

        DrawFireChargeDesign(fireChargeGround[stage], stage, spin, size, 0.012f,
            ignition * Mathf.Lerp(0.35f, 1f, blend), glow);
        if (upgrading)
        {
            if (fireChargeGroundBlend >= 1f) outgoingFireChargeStage = -1;
            else DrawFireChargeDesign(fireChargeGround[outgoingFireChargeStage], outgoingFireChargeStage, spin,
                outgoingFireChargeGroundSize * (1f + 0.18f * blend), 0.008f, outgoingFireChargeOpacity * (1f - blend), glow);
        }
        for (int i = 0; i < fireChargeGround.Length; i++)
            SetCasterChargeDesignVisible(fireChargeGround[i], i == stage || i == outgoingFireChargeStage);
        // The trace only runs while climbing to a higher design.
        AnimateFireChargeUpgrade(spin, stage, size, fireChargeGroundBlend,
            upgrading && stage > outgoingFireChargeStage ? flash : 0f);

        float padded = size * FireChargeDetailPadding;
        if (casterGroundRune)
        {
            casterGroundRune.transform.SetLocalPositionAndRotation(Vector3.up * 0.004f, Quaternion.identity);
            casterGroundRune.transform.localScale = Vector3.one * (padded * (1f + 0.04f * Mathf.Sin(elapsed * 6f)));
            TintRune(casterGroundRune, SpellVfxColor(FireDartGold, dark),
                ignition * (0.18f + 0.32f * progress + 0.4f * flash));
        }
        DrawCasterCircleLines(avatar, padded * 0.5f, progress, ignition, elapsed, dark);

        fireChargeOrbitSpread = Mathf.Lerp(0.55f, FireChargeOrbitPadding, Mathf.SmoothStep(0f, 1f, progress)) + 0.12f * flash;
        AnimateFireChargeOrbits(elapsed, size, ignition * Mathf.Lerp(0.35f, 1f, progress));
        AnimateFireChargeMarks(elapsed, padded,
            CasterChargeUsesGlyph ? ignition * Mathf.Lerp(0.4f, 1f, progress) : 0f);

        if (fireChargeIgnitionLight)
        {
            fireChargeIgnitionLight.intensity = ignition * (0.5f + 1.7f * progress) *
                (0.92f + 0.08f * Mathf.Sin(elapsed * 17f)) + 2.2f * flash;
            fireChargeIgnitionLight.range = 2.2f + size;
        }
        // Embers rise from the rim, more often as the charge fills.
        if (elapsed < nextFireChargeSparks) return;
        nextFireChargeSparks = elapsed + Mathf.Lerp(0.11f, 0.035f, progress);
        for (int s = 0; s < 2; s++)
        {
            float angle = Random.Range(0f, 2f * Mathf.PI);
            Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            Emit(fireChargeSparks, root.position + outward * (padded * 0.5f * Random.Range(0.75f, 1f)),
                Vector3.up * Random.Range(0.5f, 1.3f) + outward * 0.15f, FireColor(dark, s == 0),
                Random.Range(0.025f, 0.05f), Random.Range(0.4f, 0.75f));
        }
    }

    /// <summary>
    /// Builds the charge circles under the avatar for the current darkness; a missing asset just
    /// leaves its part out.
    /// </summary>
    private void BuildCasterCircles(PlayerAvatar avatar)
    {
        // Clears leftovers, such as a set whose avatar was destroyed with it.
        StopCasterCircles();
        bool dark = ChargeVisualDark;
        casterCircles = new GameObject(dark ? "Dark caster charge circles" : "Caster charge circles");
        Transform parent = casterCircles.transform;
        parent.SetParent(avatar.transform, false);

        // A thin rim and a thicker arc that fills with the charge.
        Material line = CasterCircleMaterial();
        casterCircleLines = line
            ? new[] { NewEnergyLine(parent, line, 0.016f), NewEnergyLine(parent, line, 0.03f) }
            : Array.Empty<LineRenderer>();
        foreach (LineRenderer circle in casterCircleLines)
            circle.positionCount = CasterCircleSamples;
        casterGroundRune = NewRunePlane(parent, SpellVfxAsset("fire-impact-afterglow", dark), false);

        fireChargeGround = new (MeshRenderer designs, MeshRenderer mark)[FireChargeGroundAssets.Length];
        for (int i = 0; i < fireChargeGround.Length; i++)
        {
            string asset = SpellVfxAsset(FireChargeGroundAssets[i], dark);
            MeshRenderer designs = NewDetailedFireSigil(parent, asset, out MeshRenderer mark)
                                   ?? NewRunePlane(parent, asset + "-glow", false);
            fireChargeGround[i] = (designs, mark);
            SetCasterChargeDesignVisible(fireChargeGround[i], false);
        }

        fireChargeOrbits = new (MeshRenderer, Mesh, Color32[], float[], Vector3[])[FireChargeOrbitArt.Length];
        for (int i = 0; i < fireChargeOrbits.Length; i++)
        {
            var art = FireChargeOrbitArt[i];
            Material material = AuthoredVfxMaterial(SpellVfxAsset(
                art.Flame ? "caster-fire-charge-orbit-outer" : "caster-fire-charge-orbit-inner", dark), dark);
            if (!material) continue;
            // Top and Outer are the arc's start and sweep in degrees, Hot pushes it outward.
            Mesh mesh = BuildFireChargeArc("Fire charge orbit", art.Top, art.Outer, FireChargeOrbitSamples, art.Hot);
            Vector3[] rest = mesh.vertices;
            var baseColors = new Color32[rest.Length];
            var phase = new float[rest.Length];
            Color heat = Color.Lerp(Color.white, SpellVfxColor(FireDartGold, dark), Mathf.Clamp01(art.Hot * 6f));
            for (int v = 0; v < rest.Length; v++)
            {
                // Two vertices per sample; the arc's ends are feathered to nothing.
                phase[v] = v / 2 / (FireChargeOrbitSamples - 1f);
                Color color = heat;
                color.a = Mathf.Clamp01(Mathf.Min(phase[v], 1f - phase[v]) * FireChargeOrbitFeather);
                baseColors[v] = color;
            }
            mesh.colors32 = baseColors;
            fireChargeOrbits[i] = (NewFireChargeArcRenderer(parent, mesh, material), mesh, baseColors, phase, rest);
        }

        Material markers = AuthoredVfxMaterial(SpellVfxAsset("caster-fire-charge-orbit-markers", dark), true);
        fireChargeMarks = new (MeshRenderer, Mesh)[markers ? FireChargeMarkSpeeds.Length : 0];
        for (int i = 0; i < fireChargeMarks.Length; i++)
        {
            // Together the marks cover the marker ring; each then turns at its own speed.
            float sweep = 360f / fireChargeMarks.Length;
            Mesh mesh = BuildFireChargeArc("Fire charge mark", i * sweep, sweep, 9);
            fireChargeMarks[i] = (NewFireChargeArcRenderer(parent, mesh, markers), mesh);
        }

        fireChargeUpgradeTrace = NewFireDartStrands(parent, 1, 0.012f, false, dark, true);
        SetFireChargeStrandsVisible(fireChargeUpgradeTrace, 0f);
        var lamp = new GameObject("Caster charge light");
        lamp.transform.SetParent(parent, false);
        lamp.transform.localPosition = Vector3.up * 0.35f;
        fireChargeIgnitionLight = NewFireDartLight(lamp, 3.2f, dark);
        fireChargeIgnitionLight.intensity = 0f;
        fireChargeSparks = NewFireEmitter("Caster charge sparks", parent.position, AuthoredVfxMaterial("rune-star", false));
        if (fireChargeSparks) fireChargeSparks.transform.SetParent(parent, true);
    }

    private static MeshRenderer NewFireChargeArcRenderer(Transform parent, Mesh mesh, Material material)
    {
        var arc = new GameObject(mesh.name);
        arc.transform.SetParent(parent, false);
        arc.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = arc.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return renderer;
    }

    /// <summary>
    /// Line 0 is the rim; line 1 starts at the caster's facing and closes the ring as the charge
    /// fills, then pulses while the charge is full.
    /// </summary>
    private void DrawCasterCircleLines(PlayerAvatar avatar, float radius, float progress, float ignition,
                                       float elapsed, bool dark)
    {
        if (casterCircleLines.Length < 2) return;
        Vector3 facing = avatar.transform.forward;
        float start = Mathf.Atan2(facing.z, facing.x);
        Color color = SpellVfxColor(FireDartGold, dark);
        float full = progress >= 1f ? 0.75f + 0.25f * Mathf.Sin(elapsed * 9f) : 1f;
        for (int line = 0; line < 2; line++)
        {
            LineRenderer circle = casterCircleLines[line];
            float sweep = line == 0 ? 2f * Mathf.PI : 2f * Mathf.PI * progress;
            circle.enabled = sweep > 0.01f;
            if (!circle.enabled) continue;
            float ring = radius * (line == 0 ? 1f : 0.96f);
            for (int i = 0; i < CasterCircleSamples; i++)
            {
                float angle = start + sweep * i / (CasterCircleSamples - 1f);
                circle.SetPosition(i, new Vector3(Mathf.Cos(angle) * ring, 0.015f, Mathf.Sin(angle) * ring));
            }
            color.a = ignition * (line == 0 ? 0.35f : 0.85f * full);
            circle.startColor = circle.endColor = color;
        }
    }

    /// <summary>
    /// Spins each orbit at its own period (Inner hundredths of a second per turn, flames the
    /// other way) and runs a heat pulse along it, phased by End.
    /// </summary>
    private void AnimateFireChargeOrbits(float time, float size, float strength)
    {
        for (int i = 0; i < fireChargeOrbits.Length; i++)
        {
            var (renderer, mesh, baseColors, phase, orientation) = fireChargeOrbits[i];
            if (!renderer) continue;
            var art = FireChargeOrbitArt[i];
            float turn = (art.Flame ? 1f : -1f) * time * 36000f / art.Inner;
            renderer.transform.SetLocalPositionAndRotation(Vector3.up * (0.02f + 0.002f * i), Quaternion.Euler(0f, turn, 0f));
            // At full spread an orbit is Width ground sizes across.
            renderer.transform.localScale = Vector3.one * (size * fireChargeOrbitSpread * art.Width / FireChargeOrbitPadding);
            for (int v = 0; v < orientation.Length; v++)
            {
                float wave = 2f * Mathf.PI * (phase[v] - time * 0.9f + art.End);
                Color32 color = baseColors[v];
                color.a = (byte)(color.a * Mathf.Clamp01(strength * (0.55f + 0.45f * Mathf.Sin(wave))));
                fireChargeOrbitColors[v] = color;
                // A small radial lick that travels with the pulse.
                fireChargeOrbitVertices[v] = orientation[v] * (1f + 0.025f * Mathf.Sin(wave + time * 5f));
            }
            mesh.vertices = fireChargeOrbitVertices;
            mesh.colors32 = fireChargeOrbitColors;
        }
    }

    /// <summary>
    /// Destroys everything UpdateCasterCircles built, meshes included, and resets the stage
    /// state, so the next update starts a fresh set.
    /// </summary>
    private void StopCasterCircles()
    {
        if (fireChargeOrbits != null)
            foreach (var orbit in fireChargeOrbits)
                if (orbit.mesh) Destroy(orbit.mesh);
        if (fireChargeMarks != null)
            foreach (var mark in fireChargeMarks)
                if (mark.mesh) Destroy(mark.mesh);
        if (casterCircles) Destroy(casterCircles);
        casterCircles = null;
        casterCircleLines = null;
        casterGroundRune = null;
        fireChargeGround = null;
        fireChargeOrbits = null;
        fireChargeMarks = null;
        fireChargeUpgradeTrace = null;
        fireChargeIgnitionLight = null;
        fireChargeSparks = null;
        fireChargeGroundStage = outgoingFireChargeStage = -1;
        fireChargeGroundBlend = outgoingFireChargeOpacity = 1f;
        fireChargeGroundSize = outgoingFireChargeGroundSize = 0f;
        fireChargeUpgradeAt = nextFireChargeSparks = fireChargeOrbitSpread = 0f;
    }
}
