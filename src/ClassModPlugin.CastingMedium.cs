/*
 * Builds the casting-medium side of the plugin: particle bursts and auras, crack and shatter
 * sounds synthesised at runtime, the value cost taken from a held valuable, the animated
 * fire-charge ground design, and the meteor aftershock sequence. Crystal particle materials are
 * found lazily and cached in fields until ReleaseMediumAura destroys them. The value a grab starts
 * with is recorded per grabber, so the cost compares against that figure rather than the live one.
 * The many ref properties route every charge-visual read and write into whichever
 * CurrentCasterChargeVisuals object is current.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks {
    /// <summary>
    /// Emits 64 particles, 32 on each of two rings. Every fourth particle (8 per ring) takes the
    /// core colour and the larger 0.23 value in place of 0.15.
    /// </summary>
    void EmitMeteorReadyBurst(Vector3 center, Vector3 bounds, Quaternion rotation, Color glow, Color core) {
        // Two oppositely tilted rings give the signal a full-body outline.
        for (int ring = 0; ring < 2; ring++) {
            Quaternion helix = rotation * Quaternion.Euler(ring == 0 ? 58f : -48f, 0f, ring * 35f);
            for (int i = 0; i < 32; i++) {
                float angle = 2 * Mathf.PI * i / 32f;
                Vector3 outward = helix * new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // The ring radius follows the wider horizontal extent. With bounds (0.4, 1.8, 0.6)
                // it is 0.6, so the inner ring starts at 0.528 and the outer ring at 0.672.
                float outline = Mathf.Max(bounds.x, bounds.z);
                Vector3 start = center + outward * outline * (ring == 0 ? 0.88f : 1.12f);
                Emit(mediumAura, start,
                     outward * (ring == 0 ? 1.8f : 1.24f) + Vector3.up * .28f,
                     i % 4 == 0 ? core : glow,
                     i % 4 == 0 ? 0.23f : 0.15f,
                     Random.Range(0.38f, 0.64f));
            }
        }
    }
    // REPO's own crystal effects make the charge physically consistent with
    // the medium that is about to be cast.
    void ResolveCrystalAuraMaterials() {
        // The activation material is resolved on its own, before the early return below, so it is
        // filled even when the spark and cloud materials are already cached.
        if (!crystalActivationMaterial) {
            Material ignitionSource = FindNativeParticleMaterial(Resources.Load<GameObject>("Items/Item Power Crystal"));
            // Fall back to the explosion prefab's particle material.
            if (!ignitionSource) ignitionSource = FindNativeParticleMaterial(
                Resources.Load<GameObject>("Effects/Part Prefab Explosion"));
            crystalActivationMaterial = CopyNativeParticleMaterial(ignitionSource);
        }
        // The spark and cloud slots are filled independently. The search stops as soon as both are
        // present, and each later step is only a fallback for whatever is still missing.
        if (crystalSparkMaterial && crystalCloudMaterial) return;
        // Read the level presets first; the exhaustive scan below remains a
        // fallback.
        var crystalPrefab = FindEnergyCrystalPrefab();
        if (crystalPrefab) {
            ReadCrystalParticleMaterials(crystalPrefab);
        }
        if (crystalSparkMaterial && crystalCloudMaterial) return;

        // FindObjectsOfTypeAll also returns inactive and asset-backed instances, so crystals that
        // are not spawned in the scene can still supply materials. Different crystals may supply
        // the spark and the cloud.
        foreach (var crystal in Resources.FindObjectsOfTypeAll<ValuableDesertEnergyCrystalChunk>()) {
            ReadCrystalParticleMaterials(crystal);
            if (crystalSparkMaterial && crystalCloudMaterial) return;
        }
    }
    /// <summary>
    /// Walks every level's valuable presets. Within a preset the size lists are tried in a fixed
    /// order, from tiny to veryTall. Returns the chunk component of the first matching prefab,
    /// searching inactive children too. Returns null when there is no run manager or no preset
    /// yields a crystal.
    /// </summary>
    static ValuableDesertEnergyCrystalChunk FindEnergyCrystalPrefab() {
        RunManager runs = RunManager.instance;
        if (!runs) return null;
        foreach (Level level in runs.levels) {
            if (!level || level.ValuablePresets == null) continue;
            foreach (LevelValuables preset in level.ValuablePresets) {
                if (!preset) continue;
                PrefabRef entry = FindCrystalEntry(preset.tiny) ??
                    FindCrystalEntry(preset.small) ?? FindCrystalEntry(preset.medium) ??
                    FindCrystalEntry(preset.big) ?? FindCrystalEntry(preset.wide) ??
                    FindCrystalEntry(preset.tall) ?? FindCrystalEntry(preset.veryTall);
                GameObject prefab = entry?.Prefab;
                if (!prefab) continue;
                ValuableDesertEnergyCrystalChunk crystal =
                    prefab.GetComponentInChildren<ValuableDesertEnergyCrystalChunk>(true);
                if (crystal) return crystal;
            }
        }
        return null;
    }
    /// <summary>
    /// Matching is a case-insensitive substring test on the resource path. A null list or no match
    /// gives null, which lets the caller's ?? chain move on to the next size list.
    /// </summary>
    static PrefabRef FindCrystalEntry(System.Collections.Generic.List<PrefabRef> entries) =>
        entries?.Find(entry => entry != null &&
            entry.ResourcePath.IndexOf("Item Valuable Desert Crystal", StringComparison.OrdinalIgnoreCase) >= 0);
    /// <summary>
    /// Copies only into empty slots, so repeated calls over several crystals never replace a
    /// material that is already cached.
    /// </summary>
    void ReadCrystalParticleMaterials(ValuableDesertEnergyCrystalChunk crystal) {
        // Keep one copy of each native particle material.
        if (!crystalSparkMaterial && crystal.crystalParticles)
            crystalSparkMaterial = CopyNativeParticleMaterial(FindNativeParticleMaterial(crystal.crystalParticles.gameObject));
        if (!crystalCloudMaterial && crystal.chargeCloudParticles)
            crystalCloudMaterial = CopyNativeParticleMaterial(FindNativeParticleMaterial(crystal.chargeCloudParticles.gameObject));
    }
    /// <summary>
    /// Hides the current meteor-ready aura and forwards clearParticles to the crystal aura stop.
    /// </summary>
    void StopMediumAura(bool clearParticles = false) {
        CurrentMeteorReadyAura?.SetVisible(false);
        StopCrystalMediumAura(clearParticles);
    }
    /// <summary>
    /// Full teardown. Every meteor-ready aura is disposed and its slot nulled. The copied materials
    /// are destroyed, and a destroyed Unity object tests as false, so a later
    /// ResolveCrystalAuraMaterials call builds fresh copies.
    /// </summary>
    void ReleaseMediumAura() {
        ClearRemoteCasterChargeVisuals();
        StopMediumAura();
        for (int i = 0; i < meteorReadyAuras.Length; i++) { meteorReadyAuras[i]?.Dispose(); meteorReadyAuras[i] = null; }
        if (crystalSparkMaterial) Destroy(crystalSparkMaterial);
        if (crystalCloudMaterial) Destroy(crystalCloudMaterial);
        if (crystalActivationMaterial) Destroy(crystalActivationMaterial);
    }
    static AudioClip MakeValuableCue(bool shatter) => MakeCastClip(
        shatter ? "Casting medium shatter" : "Casting medium crack", ValuableCueSamples(shatter));
    /// <summary>
    /// Builds mono samples at 22050 Hz: about 10804 for a shatter (0.49 s) and 3748 for a crack
    /// (0.17 s). The fixed seeds make each cue produce the same waveform on every call.
    /// </summary>
    static float[] ValuableCueSamples(bool shatter) {
        // Mineral chips and wider glass fractures with a separate low thud.
        const float Rate = 22050f;
        int total = (int)(Rate * (shatter ? 0.49f : 0.17f));
        float[] audio = new float[total];
        var random = new System.Random(shatter ? 9421 : 3863);
        float previous = 0, filtered = 0;
        for (int i = 0; i < total; i++) {
            float time = i / Rate;
            float raw = (float)random.NextDouble() * 2 - 1;
            // Differencing successive noise values emphasises high frequencies, and the 0.32/0.68
            // one-pole blend then smooths the result. This shared grit feeds every CrackBurst call
            // in the sample.
            filtered = filtered * 0.32f + (raw - previous) * 0.68f;
            previous = raw;
            float mineral = CrackBurst(time, 1f, shatter ? 0.75f : 1f, filtered);
            if (shatter) {
                // CrackBurst returns zero for negative time, so these bursts stay silent until 23
                // ms and 52 ms into the cue.
                mineral += CrackBurst(time - 0.023f, 0.6f, 1.21f, filtered);
                mineral += CrackBurst(time - 0.052f, 0.34f, 1.57f, filtered);
                // A decaying noise wash that fades in over roughly 1 ms, because the ramp factor
                // reaches 1 at t = 1/950 s.
                mineral += 0.38f * filtered * Mathf.Exp(-time * 24f) * Mathf.Min(1f, time * 950f);
                // The phase term 465t − 480t² gives an instantaneous frequency of 465 − 960t Hz, a
                // falling tone (465 Hz at the start, about 273 Hz at 0.2 s) that forms the
                // separate low thud.
                mineral += .28f * Mathf.Sin(2 * Mathf.PI * (465f - 480f * time) * time) * Mathf.Exp(-time * 28f);
            } else {
                mineral += CrackBurst(time - 0.018f, 0.41f, 1.48f, filtered);
                mineral += CrackBurst(time - 0.032f, 0.24f, 1.19f, filtered);
            }
            audio[i] = mineral;
        }
        // Adds 18 seeded chips. Raising the random value to the power 1.56 skews the delays toward
        // the early part of the 25–355 ms window. Even the latest start, about sample 7827, lies
        // inside the 10804-sample buffer.
        if (shatter) {
            for (int chip = 0; chip < 18; chip++) {
                float delay = 0.025f + 0.33f * Mathf.Pow((float)random.NextDouble(), 1.56f);
                int start = (int)(delay * Rate);
                float pitch = 1.05f + (float)random.NextDouble() * 1.9f;
                // Later chips are quieter: exp(−3.5·delay) scales a chip by about 0.92 at 25 ms
                // and about 0.29 at 355 ms.
                float chipGain = (0.08f + (float)random.NextDouble() * 0.25f) * Mathf.Exp(-delay * 3.5f);
                // Each chip lasts at most 1378 samples (about 62 ms), clamped to the buffer end.
                // Passing zero grit leaves only the tonal fracture partials.
                int end = Math.Min(start + 1378, audio.Length);
                for (int i = start; i < end; i++)
                    audio[i] += CrackBurst((i - start) / Rate, chipGain, pitch, 0);
            }
        }
        // Starting the peak at 0.01 bounds the gain at 92 when the buffer is near silent.
        float loudest = 0.01f;
        foreach (float sample in audio) loudest = Mathf.Max(loudest, Mathf.Abs(sample));
        float scale = (shatter ? .92f : 0.78f) / loudest;
        for (int i = 0; i < audio.Length; i++)
            audio[i] *= scale * Mathf.Min(1f, (audio.Length - 1 - i) / 352.80002f);
        return audio;
    }
    /// <summary>
    /// Returns zero for time ≤ 0 so callers can pass delayed offsets. The attack reaches full level
    /// after about 0.32 ms (t·3100 = 1). The noise terms decay within a few milliseconds, and the
    /// three partials sit at 1113, 2127 and 3547 Hz times pitch. Pitch 0.75, for example, gives
    /// about 835, 1595 and 2660 Hz.
    /// </summary>
    static float CrackBurst(float time, float gain, float pitch, float grit) {
        if (time <= 0f) return 0f;
        float carrier = 2 * Mathf.PI * time * pitch;
        float impact = 0.63f * grit * Mathf.Exp(-time * 156f);
        float body = 0.15f * grit * Mathf.Exp(-time * 73f);
        float fracture = 0.25f * Mathf.Sin(carrier * 1113f) * Mathf.Exp(-time * 84f) +
                         0.24f * Mathf.Sin(carrier * 2127f) * Mathf.Exp(-time * 56f) +
                         0.13f * Mathf.Sin(carrier * 3547f) * Mathf.Exp(-time * 100f);
        return gain * Mathf.Min(1f, time * 3100f) * (impact + body + fracture);
    }
    /// <summary>
    /// Gives 0 when the player has no grabber.
    /// </summary>
    static int CurrentCastGrabRevision(PlayerAvatar player) =>
        player.physGrabber ? GripRevision(player.physGrabber) : 0;
    /// <summary>
    /// HeldObject is only consulted while the grabber reports an active grab.
    /// </summary>
    static PhysGrabObject HeldCastMedium(PlayerAvatar player) =>
        player.physGrabber && player.physGrabber.grabbed ? HeldObject(player) : null;
    /// <summary>
    /// Reports whether a running cast may continue. The grab revision must equal the one captured
    /// when the cast began, and a dark cast also needs a dark medium.
    /// </summary>
    static bool CastMediumStillHeld(PlayerAvatar player, PhysGrabObject medium, int revision,
                                    int spellStage, bool dark = false) {
        if (CurrentCastGrabRevision(player) != revision || (dark && !IsDarkMedium(medium))) return false;
        // With no medium, only a non-dark spell stage 2 passes, and only while the player holds
        // nothing.
        if (medium == null) return !dark && spellStage == 2 &&
                                   !HeldCastMedium(player);
        // Otherwise the same medium object must still be the one held, with the grab still active.
        return IsMedium(medium) && HeldCastMedium(player) == medium &&
               player.physGrabber && player.physGrabber.grabbed;
    }
    /// <summary>
    /// Returns the value the valuable had when this grip was first observed. The record is reset
    /// only when the medium or the grip revision changes. For example, a grab starting at 1000 that
    /// is then damaged to 800 still reports 1000. If the value is not yet set, the live value is
    /// returned and nothing is recorded.
    /// </summary>
    float CaptureValuableGrip(PhysGrabber grabber, PhysGrabObject medium, ValuableObject valuable) {
        float measured = ValueNow(valuable);
        if (!ValueSet(valuable)) return measured;
        int revision = GripRevision(grabber);
        ValuableGrip grip = valuableGrips.GetValue(grabber, _ => new ValuableGrip());
        if (grip.Medium != medium || grip.Revision != revision) {
            grip.Medium = medium;
            grip.Revision = revision;
            grip.Value = measured;
        }
        return grip.Value;
    }
    /// <summary>
    /// Records the starting value as soon as a grab on a living valuable is seen, so a later cost
    /// uses the pre-damage figure.
    /// </summary>
    void ObserveValuableGrip(PhysGrabber grabber) {
        if (!CombatAvailable || !grabber || !grabber.grabbed) return;
        PhysGrabObject medium = PhysicalGrab(grabber);
        if (medium != null && medium && !medium.dead &&
            medium.TryGetComponent(out ValuableObject value))
            CaptureValuableGrip(grabber, medium, value);
    }
    /// <summary>
    /// Takes the cost of a cast from the held valuable. An ultimate, a remainder below 100, or a
    /// random 15% roll shatters it. A remainder lower than the live value is written back, through
    /// an RPC to every client when a view exists in multiplayer and locally otherwise. A remainder
    /// at or above the live value changes nothing.
    /// </summary>
    void ApplyValuableCost(PlayerAvatar player, PhysGrabObject medium, bool ultimate) {
        if (!medium || medium.dead || !medium.TryGetComponent(out ValuableObject valuable)) return;
        float before = ValueNow(valuable);
        float remainder = CastRules.ValuableRemainder(before, CaptureValuableGrip(player.physGrabber, medium, valuable));
        var point = medium.centerPoint;
        if (ultimate || remainder < 100f || Random.value < 0.15f) {
            ShatterCasterValuable(medium, Actor(player));
        }
        else if (remainder < before) {
            if (GameManager.Multiplayer() && ValueView(valuable))
                ValueView(valuable).RPC("DollarValueSetRPC", RpcTarget.All, remainder);
            else valuable.DollarValueSetRPC(remainder, default);
            PublishClassEffect(ClassEffect.ValuableCrack, point, default, default, Actor(player));
        }
    }
    /// <summary>
    /// Setting dead first makes the dead checks in ApplyValuableCost and ObserveValuableGrip skip
    /// this object. The effect is published while centerPoint is still valid, before the object is
    /// destroyed.
    /// </summary>
    void ShatterCasterValuable(PhysGrabObject medium, int ownerActor) {
        medium.dead = true;
        PublishClassEffect(ClassEffect.ValuableShatter, medium.centerPoint, default, default, ownerActor);
        medium.DestroyPhysGrabObject();
    }
    /// <summary>
    /// Returns true only when the valuable had a value below 100 and was shattered, the same
    /// threshold ApplyValuableCost uses.
    /// </summary>
    bool BreakDepletedCastMedium(PhysGrabObject medium, ValuableObject valuable, int ownerActor) {
        if (!ValueSet(valuable) || ValueNow(valuable) >= 100f) return false;
        ShatterCasterValuable(medium, ownerActor);
        return true;
    }
    /// <summary>
    /// These ref properties alias fields of CurrentCasterChargeVisuals, so assignments through them
    /// change whichever caster's visuals are current at that moment.
    /// </summary>
    ref GameObject casterCircles => ref CurrentCasterChargeVisuals.Circles;
    ref LineRenderer[] casterCircleLines => ref CurrentCasterChargeVisuals.CircleLines;
    ref MeshRenderer casterGroundRune => ref CurrentCasterChargeVisuals.GroundRune;
    ref (MeshRenderer designs, MeshRenderer mark)[] fireChargeGround => ref CurrentCasterChargeVisuals.Ground;
    ref int fireChargeGroundStage => ref CurrentCasterChargeVisuals.GroundStage;
    ref int outgoingFireChargeStage => ref CurrentCasterChargeVisuals.OutgoingStage;
    ref float fireChargeUpgradeAt => ref CurrentCasterChargeVisuals.UpgradeAt;
    ref float fireChargeGroundSize => ref CurrentCasterChargeVisuals.GroundSize;
    ref float outgoingFireChargeGroundSize => ref CurrentCasterChargeVisuals.OutgoingGroundSize;
    ref float fireChargeGroundBlend => ref CurrentCasterChargeVisuals.GroundBlend;
    ref float outgoingFireChargeOpacity => ref CurrentCasterChargeVisuals.OutgoingOpacity;
    ref Light fireChargeIgnitionLight => ref CurrentCasterChargeVisuals.IgnitionLight;
    ref ParticleSystem fireChargeSparks => ref CurrentCasterChargeVisuals.Sparks;
    ref float nextFireChargeSparks => ref CurrentCasterChargeVisuals.NextSparks;
    ref (MeshRenderer renderer, Mesh mesh, Color32[] baseColors, float[] phase, Vector3[] orientation)[]
        fireChargeOrbits => ref CurrentCasterChargeVisuals.Orbits;
    ref float fireChargeOrbitSpread => ref CurrentCasterChargeVisuals.OrbitSpread;
    ref (MeshRenderer renderer, Mesh mesh)[] fireChargeMarks => ref CurrentCasterChargeVisuals.Marks;
    ref LineRenderer[] fireChargeUpgradeTrace => ref CurrentCasterChargeVisuals.UpgradeTrace;
    /// <summary>
    /// Not a ref, but writes to the array's elements still land in the shared trace-point buffer.
    /// </summary>
    Vector3[] fireChargeTracePoints => CurrentCasterChargeVisuals.TracePoints;
    /// <summary>
    /// Offset from FirstCasterIcon: dark adds 3, stage 8 adds 2, stage 4 adds 1. A dark stage-4
    /// cast therefore uses FirstCasterIcon + 4.
    /// </summary>
    static int CasterIcon(int stage, bool dark) =>
        FirstCasterIcon + (dark ? 3 : 0) + (stage == 8 ? 2 : stage == 4 ? 1 : 0);
    static bool CasterVisualDark(PhysGrabObject medium) => medium && IsDarkMedium(medium);
    bool CasterChargeUsesGlyph => ChargeVisualSpellStage == 4 || ChargeVisualUltimatePose;
    /// <summary>
    /// Meteor pose gives ground stage 2, a stage-4 charge held for at least 3 s gives 1, and
    /// anything else gives 0.
    /// </summary>
    static int GetCasterGroundStage(int spellStage, bool meteorPose, float elapsed) =>
        meteorPose ? 2 : spellStage == 4 && elapsed >= 3f ? 1 : 0;
    /// <summary>
    /// During a local cast the darkness latched at cast start is used. Otherwise it is judged from
    /// what the local player holds, and is false when there is no player.
    /// </summary>
    bool CurrentCasterVisualDark() {
        if (localCastStarted >= 0) return localCastDark;
        PlayerController controller = PlayerController.instance;
        PlayerAvatar player = controller ? controller.playerAvatarScript : null;
        return CasterVisualDark(player ? HeldObject(player) : null);
    }
    static void SetCasterChargeDesignVisible((MeshRenderer designs, MeshRenderer mark) design, bool visible) {
        if (design.designs) design.designs.gameObject.SetActive(visible);
        if (design.mark) design.mark.gameObject.SetActive(visible);
    }
    /// <summary>
    /// The angle builds up over three phases: an accelerating hold (elapsed 1 within the hold gives
    /// 120 + 19.5 = 139.5), a linear upgrade phase up to 3 s plus an eased term, and a slower drift
    /// after 3 s. Each phase term is zero when its phase starts, so the angle never jumps.
    /// </summary>
    float FireChargeGroundRotation(float elapsed) {
        float holdDuration = CastRules.ChargeSeconds(ChargeVisualSpellStage);
        float hold = Mathf.Min(elapsed, holdDuration);
        float upgrade = Mathf.Clamp(elapsed - holdDuration, 0, 3f - holdDuration);
        float upgradeVisual = Mathf.Max(0f, elapsed - 3f);
        return 120f * hold + 19.5f * hold * hold + 32f * upgrade + 38.18f * (1f - Mathf.Exp(-upgrade / 0.23f)) +
               12f * upgradeVisual + 4.6f * (1f - Mathf.Exp(-upgradeVisual / 0.23f));
    }
    /// <summary>
    /// Does nothing without a designs renderer. Stages above 0 are drawn 12% larger. The designs
    /// are tinted white when a mark exists and in the gold spell colour otherwise, while the mark's
    /// strength is clarity times glow.
    /// </summary>
    void DrawFireChargeDesign((MeshRenderer designs, MeshRenderer mark) design, int stage,
                              Quaternion rotation, float size, float height, float clarity, float glow) {
        var (designs, mark) = design;
        if (!designs) return;
        designs.transform.SetLocalPositionAndRotation(Vector3.up * height, rotation);
        designs.transform.localScale = Vector3.one * (stage > 0 ? size * 1.12f : size);
        TintRune(designs, mark ? Color.white : SpellVfxColor(FireDartGold, ChargeVisualDark), clarity);
        TintRune(mark, Color.white, clarity * glow);
    }
    /// <summary>
    /// Returns false for a null or empty array so callers can skip drawing. Strength at or below
    /// 0.01 hides both the object and the renderer.
    /// </summary>
    static bool SetFireChargeStrandsVisible(LineRenderer[] strands, float strength) {
        if (strands == null || strands.Length == 0) return false;
        bool visible = strength > 0.01f;
        foreach (LineRenderer trace in strands) {
            trace.gameObject.SetActive(visible);
            trace.enabled = visible;
        }
        return visible;
    }
    /// <summary>
    /// Builds a flat ring strip in the XZ plane. Each sample adds an inner and an outer vertex, and
    /// each segment adds two triangles, so samples must be at least 2. For example, 3 samples give
    /// 6 vertices and 12 indices. The UVs use the unshifted radii, so offset moves the geometry
    /// without moving the texture mapping.
    /// </summary>
    static Mesh BuildFireChargeArc(string name, float start, float sweep, int samples, float offset = 0) {
        var vertices = new Vector3[samples * 2];
        var uv = new Vector2[vertices.Length];
        var triangles = new int[(samples - 1) * 6];
        for (int i = 0; i < samples; i++) {
            float angle = (start + sweep * i / (samples - 1f)) * Mathf.Deg2Rad;
            var direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            int inner = i * 2, outer = inner + 1;
            vertices[inner] = direction * (FireChargeArcInnerRadius + offset);
            vertices[outer] = direction * (0.5f + offset);
            uv[inner] = new Vector2(direction.x * FireChargeArcInnerRadius + 0.5f,
                                    direction.z * FireChargeArcInnerRadius + 0.5f);
            uv[outer] = new Vector2(direction.x * 0.5f + 0.5f,
                                    direction.z * 0.5f + 0.5f);
            if (i == samples - 1) continue;
            int t = i * 6;
            triangles[t + 0] = inner; triangles[t + 1] = outer + 2; triangles[t + 2] = outer;
            triangles[t + 3] = inner; triangles[t + 4] = inner + 2; triangles[t + 5] = outer + 2;
        }
        var mesh = new Mesh { name = name, vertices = vertices, uv = uv, triangles = triangles };
        return mesh;
    }
    /// <summary>
    /// Each mark spins about Y at its own speed from FireChargeMarkSpeeds, which needs an entry for
    /// every mark. The (i − 1.5)·16 term staggers four marks by −24, −8, 8 and 24 degrees.
    /// </summary>
    void AnimateFireChargeMarks(float time, float size, float strength) {
        if (fireChargeMarks == null) return;
        for (int i = 0; i < fireChargeMarks.Length; i++) {
            MeshRenderer running = fireChargeMarks[i].renderer;
            if (!running) continue;
            running.enabled = strength > 0.01f;
            running.gameObject.SetActive(running.enabled);
            if (!running.enabled) continue;
            float wordOffset = (i - 1.5f) * 16;
            running.transform.SetLocalPositionAndRotation(
                Vector3.up * 0.063f,
                Quaternion.Euler(0, Mathf.Repeat(time * FireChargeMarkSpeeds[i] + wordOffset, 360f), 0));
            running.transform.localScale = Vector3.one * size;
            TintRune(running, Color.white, strength);
        }
    }
    /// <summary>
    /// Draws the upgrade trace only while flash exceeds 0.01. As progress eases in, the arc widens
    /// from 1.9 to 6.22 rad and its start advances by up to 4.2 rad.
    /// </summary>
    void AnimateFireChargeUpgrade(Quaternion rotation, int stage, float size, float progress, float flash) {
        LineRenderer[] upgrade = fireChargeUpgradeTrace;
        if (!SetFireChargeStrandsVisible(upgrade, flash)) return;
        const float StepSweep = Mathf.PI / 4f;
        float sweep = Mathf.Lerp(1.9f, 6.22f, Mathf.SmoothStep(0, 1, progress));
        float start = -2.261947f + progress * 4.2f;
        float blend = Mathf.SmoothStep(0, 1, progress);
        for (int i = 0; i < fireChargeTracePoints.Length; i++) {
            float around = i / (fireChargeTracePoints.Length - 1f);
            float angle = start + around * sweep;
            float radius = Mathf.Lerp(0.419f, 0.435f, blend);
            if (stage == 2) {
                // For stage 2 the radius morphs toward a regular octagon. Dividing the apothem
                // 0.4375·cos(π/8) by the cosine of the angle from a side's centre traces the
                // straight edge: about 0.404 at mid-side and 0.4375 at each corner.
                float centered = Mathf.Repeat(angle + StepSweep / 2f, StepSweep) - StepSweep / 2f;
                float steppedRadius = 0.4375f * Mathf.Cos(StepSweep / 2f) / Mathf.Cos(centered);
                radius = Mathf.Lerp(0.435f, steppedRadius, blend);
            }
            // The height arches by 0.023 above the 0.075 base, peaking halfway along the strand.
            fireChargeTracePoints[i] = rotation * new Vector3(
                Mathf.Cos(angle) * radius * size,
                0.075f + 0.023f * Mathf.Sin(Mathf.PI * around),
                Mathf.Sin(angle) * radius * size);
        }
        DrawFireDartStrand(upgrade, 0, fireChargeTracePoints, flash * 0.88f);
    }
    /// <summary>
    /// Fires one immediate column of eruptions, then one ring of three bursts per beat as the beat
    /// times pass. Runs while both emitters exist, combat is available and the scene handle is
    /// unchanged, and ends 0.62 s after the last beat. The emitters are destroyed on every exit
    /// path.
    /// </summary>
    IEnumerator PlayMeteorAftershocks(Vector3 center, bool dark, Vector3 origin, Vector3 forward, int scene) {
        var bursts = NewFireEmitter("Meteor chained eruptions", center, SpellFlameMaterial());
        var sparks = NewFireEmitter("Meteor chained sparks", center, null);
        var movingSparkRenderer = sparks.GetComponent<ParticleSystemRenderer>();
        movingSparkRenderer.renderMode = ParticleSystemRenderMode.Stretch;
        movingSparkRenderer.velocityScale = 0.05f;
        movingSparkRenderer.lengthScale = 2.3f;
        float started = Time.unscaledTime;
        int beat = 0;
        int mask = (int)SemiFunc.LayerMaskGetVisionObstruct();
        var right = Vector3.Cross(Vector3.up, forward);
        float ceiling = MeteorTerrain.CeilingHeight(center, 6.6f);
        // Put one vertical stack of immediate eruptions up to the measured
        // ceiling.
        for (int level = 1; level <= 12 && ceiling > 0.15f; level++) {
            float lift = ceiling * level / 12f;
            Emit(bursts, center + Vector3.up * lift, Vector3.up * 0.4f,
                 FireColor(dark, level < 6), Mathf.Lerp(1.55f, 0.48f, level / 12f),
                 Mathf.Lerp(0.47f, 0.27f, level / 12f));
        }
        while (bursts && sparks && CombatAvailable && SceneManager.GetActiveScene().handle == scene) {
            float time = Time.unscaledTime - started;
            if (beat < MeteorAftershockBeats.Length && time >= MeteorAftershockBeats[beat]) {
                // Later beats reach further: beat 2 uses radius 4.7, so its first burst aims at
                // 4.7 and the other two at about 3.06. The angles advance by 2.4 rad per beat,
                // with the three bursts 120° apart.
                float radius = 2.2f + 1.25f * beat;
                for (int burst = 0; burst < 3; burst++) {
                    float angle = 2.4f * beat + burst * Mathf.PI * 2 / 3;
                    var direction = Mathf.Cos(angle) * forward + Mathf.Sin(angle) * right;
                    float distance = SpellVisualTravel(center, direction,
                        radius * (burst == 0 ? 1f : .65f), mask, origin, forward);
                    // Bursts whose allowed travel is under 0.4 are skipped, and the rest are
                    // snapped 0.08 above the ground when a floor is found.
                    if (distance < 0.4f) continue;
                    var target = center + direction * distance;
                    if (MeteorTerrain.TryGroundEffectFloor(target, out var aftershockGround))
                        target = aftershockGround.point + Vector3.up * 0.08f;
                    for (int ray = 0; ray < 11; ray++) {
                        float around = ray * 2 * Mathf.PI / 11;
                        var outward = new Vector3(Mathf.Cos(around), 0, Mathf.Sin(around));
                        float burstSpeed = 1.8f + 0.25f * (ray % 4);
                        Emit(bursts, target, outward * burstSpeed + Vector3.up * (1.5f + ray % 4),
                             FireColor(dark, ray % 3 != 0), .65f + (ray % 4) * 0.27f, 0.29f + (ray % 3) * 0.11f);
                        Emit(sparks, target, outward * burstSpeed * 2.5f + Vector3.up * (3f + ray % 5),
                             FireColor(dark, true), 0.12f, 0.26f + (ray % 4) * .055f);
                    }
                }
                beat++;
            }
            // Reads the last beat time, so MeteorAftershockBeats must not be empty. At most one
            // beat is handled per frame.
            if (time > MeteorAftershockBeats[MeteorAftershockBeats.Length - 1] + .62f) break;
            yield return null;
        }
        if (bursts) Destroy(bursts.gameObject);
        if (sparks) Destroy(sparks.gameObject);
    }
    /// <summary>
    /// Exclusions are checked first, so cart cannons, valuables, grenades, mines and large cannon
    /// parts are rejected even if they also carry a weapon component. Pistol and shotgun item types
    /// pass next. Otherwise any listed tool component on the object or a parent qualifies.
    /// </summary>
    static bool IsCasterWeaponObject(GameObject item) {
        var itemAttributes = item.GetComponentInParent<ItemAttributes>();
        if (item.GetComponentInParent<ItemCartCannon>() || item.GetComponentInParent<ItemCartCannonMain>() ||
            item.GetComponentInParent<ValuableObject>() || item.GetComponentInParent<ItemGrenade>() ||
            item.GetComponentInParent<ItemMine>() || item.GetComponentInParent<ItemMineStun>() ||
            (itemAttributes && IsLargeCartCannonPart(CasterPhysicalItemType(itemAttributes)))) return false;
        if (itemAttributes) {
            var type = CasterPhysicalItemType(itemAttributes);
            if (type == SemiFunc.itemType.gun_pistol ||
                type == SemiFunc.itemType.gun_shotgun || type == SemiFunc.itemType.gun_shotgun_pump)
                return true;
        }
        // Concrete weapon/tool components identify caster equipment.
        return item.GetComponentInParent<ItemGun>() || item.GetComponentInParent<ItemMelee>() ||
               item.GetComponentInParent<ItemStaffTorque>() || item.GetComponentInParent<ItemStaffVoid>() ||
               item.GetComponentInParent<ItemStaffZeroGravity>() || item.GetComponentInParent<ItemCartLaser>() ||
               item.GetComponentInParent<ItemLeafBlower>() || item.GetComponentInParent<ItemRubberDuck>();
    }
}
