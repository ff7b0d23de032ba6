using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
    /// <summary>
    /// Keeps a blue contour over every renderer under the tank body. While the guard is visible
    /// (opacity above 0.006), it rescans at most every 0.8 s. Each surface's pose follows the body
    /// every frame, but its emission colours are repainted only on a 24 Hz tick.
    /// </summary>
    private void UpdateTankGuardContour(TankGuardVisual guard, Transform body, Vector3 eye, float time, float opacity, float phase)
    {
        if (body && opacity > .006f && time >= guard.NextContourScan)
        {
            guard.NextContourScan = time + 0.8f;
            var streak = TankGuardStreakMaterial();
            if (streak)
            {
                // Walks backwards so RemoveAt does not skip the entry that slides into the freed
                // slot. Source fails the Unity null test once its renderer is destroyed, so only
                // orphaned surfaces are torn down here.
                for (int i = guard.Contour.Count - 1; i >= 0; i--)
                {
                    var stale = guard.Contour[i];
                    if (stale.Source) continue;
                    Destroy(stale.Glow.gameObject);
                    Destroy(stale.Mesh);
                    guard.Contour.RemoveAt(i);
                }
                foreach (var renderer in body.GetComponentsInChildren<Renderer>(true))
                {
                    // Skips renderers that already have a surface, so repeated scans never create
                    // a second overlay for the same renderer.
                    if (guard.Contour.Exists(known => known.Source == renderer)) continue;
                    var added = NewEmissionSurface(guard.Root.transform, renderer, streak, "Tank guard blue contour", 0.005f);
                    // NewEmissionSurface can return null, and such renderers are simply left
                    // uncovered until the next scan tries again.
                    if (added != null) guard.Contour.Add(added);
                }
            }
        }
        bool refresh = time >= guard.NextContourPaint;
        // The paint tick is 1/24 s, about 0.0417 s. A refresh at time 10.0 sets the next one for
        // about 10.042, and frames in between only move the overlays.
        if (refresh) guard.NextContourPaint = time + 1f / 24f;
        foreach (var surface in guard.Contour)
        {
            var source = surface.Source;
            var glow = surface.Glow;
            // The glow mirrors the source's actual visibility. A disabled, force-hidden or
            // inactive renderer hides its overlay instead of leaving a floating outline.
            glow.enabled = opacity > .006f && source && source.enabled
                && !source.forceRenderingOff && source.gameObject.activeInHierarchy;
            if (!glow.enabled) continue;
            // A surface with no colours yet is painted at once, so newly added surfaces do not
            // stay blank until the next 24 Hz tick.
            bool repaint = refresh || surface.Colors.Count == 0;
            surface.UpdatePose(repaint, 0.005f);
            if (repaint) PaintTankEmissionSurface(surface, eye, phase, false);
            TintRune(glow, new Color(0.68f, 0.92f, 1f), opacity);
        }
    }

    /// <summary>
    /// Builds a weightless, shadowless particle emitter under the parent, or returns null when no
    /// material is given, so callers must check the result. With followBody, local simulation
    /// carries live particles along with the parent. Otherwise they stay where they were emitted.
    /// </summary>
    private ParticleSystem NewGuardEmitter(Transform parent, string name, Material material,
        int capacity, bool followBody)
    {
        if (!material) return null;
        var emitter = NewFireEmitter(name, parent.position, material);
        emitter.transform.SetParent(parent, false);
        var main = emitter.main;
        main.maxParticles = capacity;
        main.startSize3D = true;
        main.gravityModifier = 0f;
        main.simulationSpace = followBody ? ParticleSystemSimulationSpace.Local : ParticleSystemSimulationSpace.World;
        var color = emitter.colorOverLifetime;
        var gradient = new Gradient();
        // Alpha starts at 0.75, reaches full by 14% of lifetime, holds until 60%, then fades to
        // zero at death. Colour stays white, so each particle's start colour supplies the hue.
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0.75f, 0f), new GradientAlphaKey(1f, 0.14f),
                new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
        color.color = gradient;
        var renderer = emitter.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.VerticalBillboard;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return emitter;
    }

    /// <summary>
    /// Spawns the guard's opening burst of upward streaks on a ring around the floor point during
    /// the first 0.24 s of age, one burst per 0.075 s. The burst fires 5 particles while NextBurst
    /// still equals Started and 7 afterwards.
    /// </summary>
    private void EmitGuardOpening(TankGuardVisual guard, Vector3 floor, float time, float age,
        float colorPhase)
    {
        if (!guard.Rise || age >= 0.24f || time < guard.NextBurst) return;
        int count = guard.NextBurst == guard.Started ? 5 : 7;
        guard.NextBurst = time + 0.075f;
        for (int i = 0; i < count; i++)
        {
            float distance = TankVisualRange(0.34f, 0.63f);
            float angle = TankVisualRange(0f, Mathf.PI * 2f);
            // Each particle lands 0.34 to 0.63 units from the floor point at a random angle,
            // lifted 0.02 units.
            var position = floor + GuardRadial(angle, distance, 0.02f);
            // Indices 0 and 5 are starbursts. A 5-particle burst has one, a 7-particle burst has
            // two, and they are taller and shifted 63% toward white.
            bool starburst = i % 5 == 0;
            float height = starburst ? TankVisualRange(0.11f, 0.23f) : TankVisualRange(0.036f, 0.098f);
            float motif = TankColorWave(angle, colorPhase);
            // Ordinary streaks move at most 29% toward white, scaled by the colour wave at their
            // angle, so the ring's tint varies around its circumference.
            var color = Color.Lerp(TankGuardSustainBlue, TankEnergyWhite, starburst ? 0.63f : motif * 0.29f);
            EmitGuardParticle(guard.Rise, position, TankVisualRange(1.6f, 3.4f),
                TankVisualRange(0.009f, 0.015f), height, TankVisualRange(0.15f, 0.33f), color);
        }
    }

    /// <summary>
    /// Gives a point on a horizontal circle. For example, angle 0 with radius 0.5 yields (0.5,
    /// height, 0), and angle π/2 yields (0, height, 0.5).
    /// </summary>
    private static Vector3 GuardRadial(float angle, float radius, float height)
    {
        return new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius);
    }

    /// <summary>
    /// Emits exactly one particle moving straight up at the given speed. Width is used for both x
    /// and z of the 3D size and height for y, giving a thin vertical streak.
    /// </summary>
    private static void EmitGuardParticle(ParticleSystem particles, Vector3 position, float speed,
        float width, float height, float lifetime, Color color)
    {
        particles.Emit(new ParticleSystem.EmitParams {
            position = position, velocity = Vector3.up * speed,
            startSize3D = new Vector3(width, height, width), startLifetime = lifetime,
            startColor = color
        }, 1);
    }

    /// <summary>
    /// Tears down the guard visuals and always clears visual.Guard, even when there was nothing to
    /// destroy. Runtime-created meshes are not freed when their GameObjects are destroyed, so the
    /// circle, shell, fragment and contour meshes are destroyed explicitly before the root.
    /// </summary>
    private void ClearTankGuard(TankActorVisual visual)
    {
        var guard = visual.Guard;
        if (guard != null)
        {
            if (guard.Root) guard.Root.SetActive(false);
            if (guard.CircleMesh) Destroy(guard.CircleMesh);
            Destroy(guard.Shell.Mesh);
            foreach (var piece in guard.Fragments.Pieces)
            {
                // Item2 of each fragment entry is the object destroyed here.
                Destroy(piece.Item2);
            }

            foreach (var surface in guard.Contour)
            {
                Destroy(surface.Mesh);
            }

            if (guard.Root) Destroy(guard.Root);
        }
        visual.Guard = null;
    }

    /// <summary>
    /// Runs only for a live avatar the local client owns in multiplayer, and only while that
    /// actor's Tank guard toggle is on. The hit is marked locally first, so the sender never waits
    /// on the network for its own effect.
    /// </summary>
    private void PublishTankGuardHit(PlayerAvatar avatar)
    {
        if (!CombatAvailable || !Alive(avatar) ||
            (GameManager.Multiplayer() && (!avatar.photonView || !avatar.photonView.IsMine))) return;
        int actor = Actor(avatar);
        var state = GetState(actor);
        if (state == null || state.Role != Role.Tank || !state.Toggle) return;
        MarkTankGuardHit(avatar);
        if (room == null) return;
        // With no room the mark stays local. The authority broadcasts straight to the other
        // clients, while any other client sends to the master client, which relays through
        // ReceiveTankGuardHit.
        SendTankGuardHit(actor, IsAuthority ? ReceiverGroup.Others : ReceiverGroup.MasterClient);
    }

    private void SendTankGuardHit(int actor, ReceiverGroup receivers)
    {
        // The payload has four entries with the actor at index 2 and the combat stamp at index 3,
        // which is exactly the shape ReceiveTankGuardHit checks.
        PhotonNetwork.RaiseEvent(173, new object[] { Protocol, "tank-guard-hit", actor, CombatStamp },
            new RaiseEventOptions { Receivers = receivers }, SendOptions.SendReliable);
    }

    /// <summary>
    /// Accepts only events whose stamp equals the current CombatStamp and whose actor is a Tank
    /// with the toggle on. A message from the master client is a relay and marks every avatar
    /// except the local one, which already marked itself. Otherwise only the authority acts, and
    /// only when the sender reports its own actor, before rebroadcasting to Others.
    /// </summary>
    private void ReceiveTankGuardHit(int sender, object[] payload)
    {
        if (room == null || !CombatAvailable ||
            payload.Length != 4 || !(payload[2] is int actor) || !(payload[3] is string stamp) || stamp != CombatStamp) return;
        var state = GetState(actor);
        if (state == null || state.Role != Role.Tank || !state.Toggle) return;
        if (sender == room.MasterClientId)
        {
            if (actor != LocalActor)
            {
                var avatar = FindActor(actor);
                if (avatar != null && Alive(avatar)) MarkTankGuardHit(avatar);
            }
            return;
        }
        if (!IsAuthority || sender != actor || !IsPresent(sender)) return;
        var owner = FindActor(actor);
        if (owner == null || !Alive(owner)) return;
        MarkTankGuardHit(owner);
        SendTankGuardHit(actor, ReceiverGroup.Others);
    }

    /// <summary>
    /// Builds a new mipmapped RGBA32 copy of the icon with the tank shading applied. GetPixels32
    /// returns a copy, so the source texture is left unchanged, and Apply(true) uploads the pixels
    /// and regenerates the mip chain.
    /// </summary>
    private static Texture2D StyleTankHexagonIcon(Texture2D source, bool tracking)
    {
        int width = source.width, height = source.height;
        var pixels = source.GetPixels32();
        ShadeTankHexagonIcon(pixels, width, height, tracking);
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, true) {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear
        };
        texture.SetPixels32(pixels);
        texture.Apply(true);
        return texture;
    }

    /// <summary>
    /// Works in two passes. The first remaps each visible pixel from its luminance onto a dark, mid
    /// and white ramp and records highlight strength in light. The second blurs that light and adds
    /// it as a blue halo only where the icon is not already opaque.
    /// </summary>
    private static void ShadeTankHexagonIcon(Color32[] pixels, int width, int height, bool tracking)
    {
        var shadow = new Color(0.25f, 0.62f, 0.90f);
        var white = new Color(0.96f, 0.99f, 1f);
        var shade = new Color(0.11f, 0.23f, 0.37f); var mid = new Color(0.32f, 0.52f, 0.68f);
        var light = new float[pixels.Length];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                var p = pixels[index];
                // Fully transparent pixels are skipped, so their light value stays 0 and only
                // blurred light from neighbours can reach them.
                if (p.a == 0) continue;
                float alpha = p.a / 255f;
                // The weights sum to 1, keeping luma in 0..1. A pixel with luma 0.82 gets
                // highlight smoothstep(0.5) = 0.5 and body 1, so it sits halfway between the mid
                // colour and white.
                float luma = (0.24f * p.r + 0.63f * p.g + 0.13f * p.b) / 255f;
                float highlight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.70f, 0.94f, luma));
                float body = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.34f, 0.66f, luma));
                float coverage = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.30f, 0.80f, alpha));
                var material = Color.Lerp(Color.Lerp(shade, mid, body), white, highlight);
                var color = Color.Lerp(shadow, material, coverage);
                // Thin edges keep 54–96% of their alpha in tracking mode and 70–100% otherwise, so
                // tracking icons read slightly more translucent.
                color.a = alpha * Mathf.Lerp(tracking ? 0.54f : 0.70f, tracking ? 0.96f : 1f, coverage);
                pixels[index] = color;
                light[index] = highlight * (tracking ? color.a : alpha);
            }
        }

        var blurred = new float[pixels.Length];
        // The halo radius scales with height. For a 256-pixel icon it is round(7.42) = 7 normally
        // and round(10.24) = 10 in tracking mode, never below 1.
        int halo = Mathf.Max(1, Mathf.RoundToInt(height * (tracking ? 0.040f : 0.029f)));
        // Each blur call writes its output transposed, so swapping width and height on the next
        // call blurs the other axis and restores the layout. Two horizontal and vertical rounds
        // smooth the box falloff, and the final result ends up back in light.
        BlurTankHudLight(light, blurred, width, height, halo);
        BlurTankHudLight(blurred, light, height, width, halo);
        BlurTankHudLight(light, blurred, width, height, halo);
        BlurTankHudLight(blurred, light, height, width, halo);
        for (int i = 0; i < pixels.Length; i++)
        {
            Color original = pixels[i];
            // The glow is weighted by 1 - alpha, so opaque pixels gain nothing and fully
            // transparent ones gain up to 57% of the blurred light.
            float lit = light[i] * 0.57f * (1f - original.a);
            float alpha = original.a + lit;
            if (alpha <= 0f) continue;
            // lit/alpha is the glow's share of the new alpha. A transparent pixel with lit 0.3
            // gets alpha 0.3 and becomes pure shadow blue, while opaque pixels keep their colour.
            var color = Color.Lerp(original, shadow, lit / alpha);
            color.a = alpha;
            pixels[i] = color;
        }
    }

    /// <summary>
    /// Box-blurs each row with a running sum over a 2·radius+1 window and writes the result to the
    /// transposed position x·height+y. The sum always divides by the full window size, so values
    /// near the row ends fade because the window is clipped there.
    /// </summary>
    private static void BlurTankHudLight(float[] input, float[] output, int width, int height, int radius)
    {
        float scale = 1f / (radius * 2 + 1);
        for (int y = 0; y < height; y++)
        {
            int row = y * width;
            float sum = 0f;
            for (int x = 0; x <= radius && x < width; x++) sum += input[row + x];
            for (int x = 0; x < width; x++)
            {
                output[x * height + y] = sum * scale;
                // Removing the sample that leaves the window and adding the one that enters keeps
                // the cost per pixel constant. At x = radius, input[0] drops out and
                // input[2·radius+1] comes in.
                if (x >= radius) sum -= input[row + x - radius];
                if (x + radius + 1 < width) sum += input[row + x + radius + 1];
            }
        }
    }

    /// <summary>
    /// This is true only while ApplyTankReflection is inside the enemy's Hurt call. It stops
    /// reflected damage from being captured or reflected again and marks when
    /// FinishTankReflectionDamage should act.
    /// </summary>
    private static bool IsTankReflection
    {
        get { return tankReflectionDepth > 0; }
    }

    /// <summary>
    /// Snapshots a hit before damage applies, returning HP, time and the enemy source, plus that
    /// enemy's index and view id for later rechecking. It is eligible only for a positive, non-heal
    /// hit on the locally owned, unprotected Tank with the guard toggled on. Ineligible results
    /// still carry HP and time.
    /// </summary>
    private TankReflectionHit CaptureTankReflection(PlayerHealth health, int rawDamage, bool hurtByHeal, int enemyIndex)
    {
        int hp = Health(health);
        double now = Now;
        var avatar = HealthOwner(health);
        if (!CombatAvailable || IsTankReflection || tankDamageSourceSuppressed || rawDamage <= 0 ||
            hurtByHeal || hp <= 0 || !avatar) return new TankReflectionHit(hp, null, false, now, -1, 0);
        if (GameManager.Multiplayer() && (!HealthView(health) || !HealthView(health).IsMine)) return new TankReflectionHit(hp, null, false, now, -1, 0);
        if (RoleFor(avatar) != Role.Tank) return new TankReflectionHit(hp, null, false, now, -1, 0);
        var state = GetState(Actor(avatar));
        if (state == null || state.Role != Role.Tank || !state.Toggle || stopRequested ||
            PlayerProtected(avatar)) return new TankReflectionHit(hp, null, false, now, -1, 0);
        var source = TankReflectionEnemyFromIndex(enemyIndex);
        // The enemy resolved from the passed index takes priority. tankDamageSource is used only
        // when that index resolves to nothing.
        if (!source) source = tankDamageSource;
        if (!source || !TryTankReflectionIdentity(source, out int sourceIndex, out int sourceViewId))
            return new TankReflectionHit(hp, null, false, now, -1, 0);
        return new TankReflectionHit(hp, source, true, now, sourceIndex, sourceViewId);
    }

    /// <summary>
    /// Runs after damage lands and reflects only HP actually lost.
    /// </summary>
    private void ReflectTankGuardHit(PlayerAvatar avatar, TankReflectionHit hit, int currentHp)
    {
        if (!hit.Eligible || !CombatAvailable || IsTankReflection || !avatar ||
            hit.HpBefore <= 0 || !hit.Source) return;
        // Example: HpBefore 100 with current HP 70 gives a loss of 30. Current HP of -5 clamps to
        // 0, so the loss is 100. Healing to 120 gives a negative loss, which becomes 0 and aborts.
        long actualLoss = (long)hit.HpBefore - Math.Max(0, currentHp);
        int loss = (int)Math.Min(hit.HpBefore, Math.Max(0L, actualLoss));
        if (loss <= 0 || GameManager.Multiplayer() &&
            (!avatar.photonView || !avatar.photonView.IsMine)) return;
        int sourceViewId;
        // The enemy is resolved again, and a change of index or view id since capture, such as a
        // despawn or reshuffle, cancels the reflection.
        if (!TryTankReflectionIdentity(hit.Source, out int sourceIndex, out sourceViewId) ||
            sourceIndex != hit.NativeIndex || sourceViewId != hit.SourceViewId) return;
        // Each reflection gets a fresh, increasing sequence. The authority rejects any sequence
        // not above the last one it accepted for that actor, so repeats and out-of-order arrivals
        // are dropped.
        long sequence = ++tankReflectionSequence;
        if (IsAuthority)
        {
            ApplyTankReflection(LocalActor, sourceViewId, sourceIndex, sequence,
                loss, hit.At, CombatStamp);
            return;
        }
        // The eight-entry payload matches ReceiveTankReflection's type checks exactly: sequence as
        // long and hit time as double.
        PhotonNetwork.RaiseEvent(173, new object[] { Protocol, "tank-reflection",
            sourceViewId, sourceIndex, sequence, loss, hit.At, CombatStamp },
            new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
            SendOptions.SendReliable);
    }

    /// <summary>
    /// Only the authority handles this event. The Photon sender is used as the actor, so a client
    /// can only request reflections for itself.
    /// </summary>
    private void ReceiveTankReflection(int sender, object[] payload)
    {
        if (!IsAuthority || !CombatAvailable || payload.Length != 8 ||
            !(payload[2] is int viewId) || !(payload[3] is int index) ||
            !(payload[4] is long sequence) || !(payload[5] is int amount) ||
            !(payload[6] is double hitAt) || !(payload[7] is string hitStamp)) return;
        ApplyTankReflection(sender, viewId, index, sequence, amount, hitAt, hitStamp);
    }

    /// <summary>
    /// Validates everything the authority can check before hurting the enemy. The stamp must match
    /// the current combat, the hit time must fall within 5 s before and 0.5 s after Now, and the
    /// guard window must cover it. The sequence must be new, the loss must not exceed max health,
    /// and the index, view id and Photon view must all resolve to the same enemy.
    /// </summary>
    private void ApplyTankReflection(int actor, int viewId, int index, long sequence,
        int actualLoss, double hitAt, string stamp)
    {
        if (!IsAuthority || !CombatAvailable || IsTankReflection || !IsPresent(actor) ||
            stamp != CombatStamp || sequence <= 0L || actualLoss <= 0 ||
            !double.IsFinite(hitAt) || hitAt < Now - 5d || hitAt > Now + 0.5 ||
            roster.RoleOf(actor) != Role.Tank) return;
        var state = GetState(actor);
        if (state == null || state.Role != Role.Tank || !TankReflectionGuardWindow(state, hitAt) ||
            lastTankReflectionSequence.TryGetValue(actor, out long previous) && sequence <= previous) return;
        var avatar = FindActor(actor);
        if (!avatar || !avatar.playerHealth || actualLoss > Math.Max(0,
            MaxHealth(avatar.playerHealth))) return;
        var enemy = TankReflectionEnemyFromIndex(index);
        if (!enemy || !TryTankReflectionIdentity(enemy, out int checkedIndex, out int checkedViewId) ||
            checkedIndex != index || checkedViewId != viewId ||
            room != null && (viewId <= 0 || PhotonView.Find(viewId) == null ||
                PhotonView.Find(viewId).GetComponent<Enemy>() != enemy)) return;
        var health = MonsterHealth(enemy);
        if (!health || HealthEnemy(health) != enemy) return;
        // The sequence is recorded only once every check has passed, so rejected attempts do not
        // block later valid ones.
        lastTankReflectionSequence[actor] = sequence;

        // Reflects 60% of the loss, rounded, and at least 1. A loss of 30 gives 18, a loss of 3
        // gives 2, and a loss of 1 gives 0.6, rounded to 1.
        int amount = Math.Max(1, Mathf.RoundToInt(actualLoss * 0.6f));
        var direction = enemy.transform.position - avatar.transform.position;
        if (!float.IsFinite(direction.sqrMagnitude))
            direction = Vector3.zero;
        else if (direction.sqrMagnitude > 0.000001f) direction.Normalize();

        // The reflection globals are saved and restored in finally, so nested reflections and
        // exceptions thrown by Hurt both leave the outer state intact.
        int hpBefore = MonsterHp(health), depth = tankReflectionDepth;
        var previousTarget = tankReflectionTarget;
        int previousInput = tankReflectionInput;
        bool previousFinalPending = tankReflectionFinalPending;
        tankReflectionDepth = depth + 1;
        tankReflectionTarget = health;
        tankReflectionInput = amount;
        tankReflectionFinalPending = true;
        try { health.Hurt(amount, direction); }
        finally {
            tankReflectionDepth = depth;
            tankReflectionTarget = previousTarget;
            tankReflectionInput = previousInput;
            tankReflectionFinalPending = previousFinalPending;
        }
        // hpBefore is read before Hurt, letting the knockdown check whether the reflected damage
        // actually landed.
        TryTankReflectionKnockdown(enemy, health, hpBefore, direction);
    }

    /// <summary>
    /// Only a spawned, unfrozen enemy that survived and lost HP can be knocked down, with a 10%
    /// chance: Range(0, 100) yields 0–99, and 10 of those values pass. The topple coroutine starts
    /// only if the 3 s stun actually set a positive timer.
    /// </summary>
    private void TryTankReflectionKnockdown(Enemy source, EnemyHealth health, int hpBefore,
        Vector3 direction)
    {
        if (!source || !health || !SpawnedMonster(source) || DashCutFrozen(source)) return;
        int after = MonsterHp(health);
        var stun = MonsterStunState(source);
        if (after <= 0 || after >= hpBefore || !stun || UnityEngine.Random.Range(0, 100) >=
            10) return;
        StartMonsterStun(stun, 3f);
        if (stun.stunTimer <= 0f) return;
        StartCoroutine(ToppleTankReflectionEnemy(source, health, stun, direction));
    }

    /// <summary>
    /// Waits one fixed step at a time until the enemy's rigidbody is no longer kinematic. It then
    /// suspends position and rotation following for the remaining time and applies a single torque
    /// impulse about a horizontal axis perpendicular to the flattened direction.
    /// </summary>
    private IEnumerator ToppleTankReflectionEnemy(Enemy source, EnemyHealth health,
        EnemyStateStunned stun, Vector3 direction)
    {
        var body = MonsterBody(source);
        if (!body || !(MonsterRigidbody(body) is { } rb) || !rb) yield break;
        var scene = SceneManager.GetActiveScene().handle;
        string stamp = CombatStamp;
        float until = Time.time + 3f;
        direction.y = 0f;
        // When the tank-to-enemy direction is vertical or zero, the enemy's own flattened forward
        // is used instead, and world forward is the last fallback.
        if (direction.sqrMagnitude < 0.000001f)
        {
            direction = source.transform.forward;
            direction.y = 0f;
        }
        direction = direction.sqrMagnitude > 0.000001f ? direction.normalized : Vector3.forward;
        var step = new WaitForFixedUpdate();
        // Any change ends the wait without torque: a new combat stamp, a scene switch, death, the
        // stun ending, losing authority, or 3 s passing.
        while (CombatAvailable && IsAuthority && !stopRequested && stamp == CombatStamp &&
            scene == SceneManager.GetActiveScene().handle &&
            SpawnedMonster(source) && health && MonsterHealth(source) == health &&
            MonsterHp(health) > 0 && stun && stun.stunTimer > 0f &&
            !DashCutFrozen(source) && body && rb && Time.time < until)
        {
            if (!rb.isKinematic)
            {
                float remaining = until - Time.time;
                body.DisableFollowPosition(remaining, 2f);
                body.DisableFollowRotation(remaining, 2f);
                rb.AddTorque(Vector3.Cross(Vector3.up, direction) * 3.5f,
                    ForceMode.VelocityChange);
                yield break;
            }
            yield return step;
        }
    }

    /// <summary>
    /// The hit time must not precede the guard start. While the toggle is on, there is no upper
    /// bound. Otherwise a positive, finite end time must exist, so with start 10 and end 12, a hit
    /// at 11.5 passes and one at 12.5 fails.
    /// </summary>
    private static bool TankReflectionGuardWindow(CombatState state, double at)
    {
        return double.IsFinite(state.TankGuardStartedAt) && at >= state.TankGuardStartedAt &&
            (state.Toggle || state.TankGuardEndedAt > 0d && double.IsFinite(state.TankGuardEndedAt) &&
                at <= state.TankGuardEndedAt);
    }

    /// <summary>
    /// Returns an enemy only when the director's spawned list and the SemiFunc index lookup agree
    /// on the same object at that index. IndexOf rejects a parent that also appears earlier in the
    /// list, and any disagreement yields null.
    /// </summary>
    private static Enemy TankReflectionEnemyFromIndex(int index)
    {
        var director = EnemyDirector.instance;
        if (index < 0 || !director) return null;
        var spawned = TankReflectionSpawnedEnemies(director);
        if (spawned == null || index >= spawned.Count) return null;
        var directorParent = spawned[index];
        if (!directorParent || spawned.IndexOf(directorParent) != index) return null;
        var directorEnemy = ParentEnemy(directorParent);
        // The == null test catches a missing reference, and the Unity bool test catches a
        // destroyed object.
        if (directorEnemy == null || !directorEnemy) return null;
        var sdkEnemy = SemiFunc.EnemyGetFromIndex(index);
        if (!sdkEnemy || sdkEnemy != directorEnemy || SemiFunc.EnemyGetIndex(sdkEnemy) != index)
            return null;
        return sdkEnemy;
    }

    /// <summary>
    /// On failure, index is -1 and viewId is 0. Offline (no room) a view id of 0 is accepted, but
    /// online a positive view id is required.
    /// </summary>
    private bool TryTankReflectionIdentity(Enemy enemy, out int index, out int viewId)
    {
        index = -1;
        viewId = 0;
        var director = EnemyDirector.instance;
        if (!enemy || !director || TankReflectionSpawnedEnemies(director) == null) return false;
        index = SemiFunc.EnemyGetIndex(enemy);
        if (index < 0 || TankReflectionEnemyFromIndex(index) != enemy) return false;
        var identity = enemy.GetComponent<PhotonView>();
        viewId = identity ? identity.ViewID : 0;
        return room == null || viewId > 0;
    }

    /// <summary>
    /// Acts only on the first damage calculation for the current reflection target and clears the
    /// pending flag, so later hits in the same Hurt call pass through unchanged. When the target's
    /// resistance is finite and below 1, the result is raised to at least 1, so 0 becomes 1.
    /// </summary>
    private static int FinishTankReflectionDamage(int damage, EnemyHealth target)
    {
        if (!IsTankReflection || !tankReflectionFinalPending || target != tankReflectionTarget)
            return damage;
        tankReflectionFinalPending = false;
        if (tankReflectionInput <= 0 || !tankReflectionTarget) return damage;
        float resistance = TankReflectionResistance(tankReflectionTarget);
        if (!float.IsFinite(resistance) || resistance >= 1f) return damage;
        return Math.Max(1, damage);
    }

    /// <summary>
    /// After clearing, any positive sequence from any actor is accepted again.
    /// </summary>
    private void ResetTankReflection()
    {
        lastTankReflectionSequence.Clear();
    }

    private string TankTrackingGuide
    {
        // The help text embeds the current target-change key and TankTrackingDuration formatted
        // without decimals.
        get { return "동료 한 명의 방향을 화살표로 표시.\n화살표는 탱커 본인에게만 보인다.\n" +
            $"{trackingTargetKey.Value}로 대상 변경 가능.\n" +
            $"최대 {TankTrackingDuration:0}초 유지. 종료 후 2초 후 재사용 가능."; }
    }

    private void InitializeTankTracking()
    {
        // Both keys are bound in the Input section with defaults C and Z. A value already saved in
        // the config file takes precedence over the default.
        trackingKey = Config.Bind("Input", "TankTracking", Key.C, "탱커 추적을 켜거나 끕니다.");
        trackingTargetKey = Config.Bind("Input", "TankTrackingNextTeammate", Key.Z, "추적 중 대상 동료를 바꿉니다.");
    }

    /// <summary>
    /// trackingUntil is the tracking state: 0 or less means off, otherwise it is the expiry time,
    /// all measured in unscaled time. The activation key toggles tracking, the cooldown blocks
    /// restarts until trackingReady, and the target key cycles teammates while active.
    /// </summary>
    private void UpdateTankTracking(PlayerAvatar tank, bool inputAvailable)
    {
        float now = Time.unscaledTime;
        bool changeTarget = inputAvailable && trackingUntil > now && Pressed(trackingTargetKey.Value);
        // Expiry stops tracking at the scheduled expiry time rather than at the current frame
        // time.
        if (trackingUntil > 0f && now >= trackingUntil) StopTankTracking(trackingUntil);

        if (inputAvailable && Pressed(trackingKey.Value))
        {
            if (trackingUntil > 0f)
            {
                StopTankTracking(now);
                return;
            }
            if (now < trackingReady)
            {
                SetStatus("추적 재사용 대기 중");
                // The cooldown message stays up exactly until tracking becomes usable again.
                statusUntil = trackingReady;
                return;
            }
            // A still-valid previous target is kept. Otherwise the search starts from 0.
            if (!TrackingTeammateAvailable()) trackingTarget = FindTrackingTeammate(tank, 0);
            if (!trackingTarget)
            {
                SetStatus("추적할 수 있는 동료가 없습니다.");
                return;
            }
            trackingUntil = now + TankTrackingDuration;
            trackingNameUntil = now + 2f;
            trackingNextTrailUpdate = 0f;
            ShowAbilityHint(AbilityHint.Tracking);
        }
        if (trackingUntil <= 0f) return;

        var previousTarget = trackingTarget;
        if (!TrackingTeammateAvailable()) trackingTarget = FindTrackingTeammate(tank, 0);
        else if (changeTarget) trackingTarget = FindTrackingTeammate(tank, Actor(trackingTarget));
        if (!trackingTarget)
        {
            StopTankTracking(now);
            return;
        }
        // A target change shows the name again for 2 s and forces an immediate trail update.
        if (trackingTarget != previousTarget)
        {
            trackingNameUntil = now + 2f;
            trackingNextTrailUpdate = 0f;
        }
        DrawTrackingArrow(tank, TrackingTeammatePosition(trackingTarget), now);
    }

    /// <summary>
    /// A dead teammate stays trackable as long as the avatar is in the player list and the actor is
    /// present.
    /// </summary>
    private bool TrackingTeammateAvailable()
    {
        return IsTrackableTeammate(trackingTarget) && SemiFunc.PlayerGetList().Contains(trackingTarget) &&
            IsPresent(Actor(trackingTarget));
    }

    private static bool IsTrackableTeammate(PlayerAvatar teammate)
    {
        return teammate && (Dead(teammate) || Alive(teammate));
    }

    /// <summary>
    /// For a dead teammate, the arrow points at the death head while it is active and not parked at
    /// the AssetManager's disabled position. Otherwise it falls back to the avatar transform.
    /// </summary>
    private static Vector3 TrackingTeammatePosition(PlayerAvatar teammate)
    {
        var fallback = teammate.transform.position;
        if (!Dead(teammate)) return fallback;
        var head = DeathHead(teammate);
        if (!head || !head.gameObject.activeInHierarchy) return fallback;
        var headPosition = head.transform.position;
        var assets = AssetManager.instance;
        return assets && headPosition == DisabledHeadPosition(assets) ? fallback : headPosition;
    }
    }
}
