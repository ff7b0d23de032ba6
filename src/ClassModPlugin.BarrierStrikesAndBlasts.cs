/*
 * Loads embedded PNG effect textures into cached materials and builds flat rune quads from them,
 * and runs the barrier rules: HP setup, stamina-driven recovery, redirecting monster attacks onto
 * barrier walls, and stopping blasts, beams and bomb heads at barriers. The authored effect cache
 * and the shared quad persist until ReleaseAuthoredVfx destroys them. The barrier helpers share
 * each shield's CombatState, whose BarrierRuntime holds per-monster traces. Aim and look hooks
 * lock a strike point on a wall that is then checked again when the hit lands. Blast records keep
 * the wall sets that shield players from them, filled both when players are tested and when the
 * barrier itself is struck.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Prefers Sprites/Default and falls back to the legacy alpha-blended particle shader;
        /// returns null when neither exists or is supported, so callers must handle null.
        /// </summary>
        private static UnityEngine.Shader RuneAlphaShader()
        {
            var shader = UnityEngine.Shader.Find("Sprites/Default");
            if (!shader || !shader.isSupported) shader = UnityEngine.Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            return shader && shader.isSupported ? shader : null;
        }
        /// <summary>
        /// Cached by (name, alphaBlend), so one PNG can yield two materials with different shaders.
        /// Returns null when no shader works, the resource is missing or decoding fails; failures
        /// are not cached, so a later call repeats the whole lookup.
        /// </summary>
        private UnityEngine.Material AuthoredVfxMaterial(string name, bool alphaBlend = false)
        {
            var key = (name, alphaBlend);
            if (authoredVfx.TryGetValue(key, out var resource)) return resource.Material;
            var shader = alphaBlend ? RuneAlphaShader() : UnityEngine.Shader.Find("Legacy Shaders/Particles/Additive");
            // Only when the alpha route found nothing does it try additive; the next check still
            // rejects an unsupported additive shader.
            if (!shader && alphaBlend) shader = UnityEngine.Shader.Find("Legacy Shaders/Particles/Additive");
            if (!shader || !shader.isSupported) shader = UnityEngine.Shader.Find("Sprites/Default");
            if (!shader || !shader.isSupported) return null;
            // The resource name is built from the asset name, e.g. "support-ward-sigil-halo"
            // becomes "RepoClassMod.Assets.Vfx.support-ward-sigil-halo.png".
            using var stream = typeof(ClassModPlugin).Assembly.GetManifestResourceStream("RepoClassMod.Assets.Vfx." + name + ".png");
            if (stream == null) return null;
            using var data = new MemoryStream();
            stream.CopyTo(data);
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            // Mipmaps are requested here.
            var texture = new UnityEngine.Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = name,
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            var readableRamp = UsesDarkTextureRamp(name);
            var preserveAnimationPadding = name == "support-ward-sigil-halo";
            // The last argument makes the texture non-readable after upload, so it is withheld for
            // textures whose pixels are edited or recolored afterwards.
            if (!ImageConversion.LoadImage(texture, data.ToArray(), !readableRamp && !preserveAnimationPadding))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            if (preserveAnimationPadding)
            {
                var pixels = texture.GetPixels32();
                // Fade width is max(2, shorter side / 64): a 512x256 image gets 4 pixels, a 64x64
                // image gets 2.
                FadeVfxTextureBorder(pixels, texture.width, texture.height, Mathf.Max(2, Mathf.Min(texture.width, texture.height) / 64));
                texture.SetPixels32(pixels);
                // Rebuilds mipmaps from the faded pixels and only then drops CPU access, unless
                // the ramp recolor below still needs to read them.
                texture.Apply(true, !readableRamp);
            }
            if (readableRamp) RecolorDarkSpellTexture(texture, name);
            // Alpha-blended materials get maximum anisotropy and a negative mip bias to keep fine
            // detail sharp at grazing angles.
            if (alphaBlend)
            {
                texture.anisoLevel = 16;
                texture.mipMapBias = -0.35f;
            }
            var material = new UnityEngine.Material(shader)
            {
                name = name,
                mainTexture = texture
            };
            // From here the cache owns both objects until ReleaseAuthoredVfx destroys them.
            authoredVfx.Add(key, (texture, material));
            return material;
        }
        /// <summary>
        /// Edge is the pixel's distance to the nearest image border; pixels closer than
        /// borderPixels get alpha scaled by smoothstep(edge / border). With border 4, edge 0
        /// becomes transparent, edge 2 keeps half its alpha, edge 4 and beyond are untouched.
        /// Indexing is row-major to match GetPixels32.
        /// </summary>
        private static void FadeVfxTextureBorder(UnityEngine.Color32[] pixels, int width, int height, int borderPixels)
        {
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var edge = Mathf.Min(Mathf.Min(x, width - 1 - x), Mathf.Min(y, height - 1 - y));
                if (edge >= borderPixels) continue;
                var index = y * width + x;
                var pixel = pixels[index];
                pixel.a = (byte)(pixel.a * Mathf.SmoothStep(0f, 1f, (float)edge / borderPixels));
                pixels[index] = pixel;
            }
        }
        /// <summary>
        /// Yields null whenever the material could not be built; the asset name becomes the
        /// object's label.
        /// </summary>
        private MeshRenderer NewRunePlane(UnityEngine.Transform parent, string asset, bool alphaBlend = false)
        {
            var material = AuthoredVfxMaterial(asset, alphaBlend);
            if (!material) return null;
            var plane = NewRunePlane(parent, material, asset);
            return plane;
        }
        private MeshRenderer NewRunePlane(UnityEngine.Transform parent, UnityEngine.Material material, string label)
        {
            // One unit quad is built lazily and shared by every plane; it lies flat in the local
            // XZ plane from -0.5 to 0.5, so the transform's scale sets its world size. Unity's
            // destroyed-object check makes this rebuild after ReleaseAuthoredVfx.
            if (!runeQuad)
            {
                runeQuad = new UnityEngine.Mesh { name = "World space rune plane" };
                runeQuad.vertices = new[] { new UnityEngine.Vector3(-.5f, 0, -.5f), new UnityEngine.Vector3(.5f, 0, -.5f), new UnityEngine.Vector3(.5f, 0, .5f), new UnityEngine.Vector3(-.5f, 0, .5f) };
                runeQuad.uv = new[] { UnityEngine.Vector2.zero, UnityEngine.Vector2.right, UnityEngine.Vector2.one, UnityEngine.Vector2.up };
                // Opaque white vertex colors leave the texture unchanged in shaders that multiply
                // by vertex color, so tint comes only from the property block.
                runeQuad.colors32 = new[] { new UnityEngine.Color32(255, 255, 255, 255), new UnityEngine.Color32(255, 255, 255, 255), new UnityEngine.Color32(255, 255, 255, 255), new UnityEngine.Color32(255, 255, 255, 255) };
                runeQuad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                runeQuad.RecalculateBounds();
            }
            var rune = new UnityEngine.GameObject(label);
            // Passing false keeps the local transform at identity, so the plane starts at the
            // parent's origin.
            rune.transform.SetParent(parent, false);
            rune.AddComponent<MeshFilter>().sharedMesh = runeQuad;
            var plane = rune.AddComponent<MeshRenderer>();
            // Planes share the cached material, so any edit to sharedMaterial affects every plane
            // using that asset.
            plane.sharedMaterial = material;
            plane.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            plane.receiveShadows = false;
            return plane;
        }
        /// <summary>
        /// Builds a two-layer sigil from "&lt;asset&gt;-ink" (alpha-blended) and
        /// "&lt;asset&gt;-glow" (additive, child of the ink). Returns null and a null glow when the
        /// ink fails; the glow may be null even when the ink exists. Queue 3000 for glow and 3001
        /// for ink draws the glow first with the ink over it, and the 0.001 downward offset avoids
        /// z-fighting. These queue and texture edits land on the shared cached material and
        /// texture.
        /// </summary>
        private MeshRenderer NewDetailedFireSigil(UnityEngine.Transform parent, string asset, out MeshRenderer glow)
        {
            var ink = NewRunePlane(parent, asset + "-ink", true);
            glow = null;
            if (!ink) return null;
            ink.sharedMaterial.renderQueue = 3001;
            ink.sharedMaterial.mainTexture.mipMapBias = -0.65f;
            glow = NewRunePlane(ink.transform, asset + "-glow", false);
            if (glow)
            {
                glow.sharedMaterial.renderQueue = 3000;
                glow.sharedMaterial.mainTexture.anisoLevel = 16;
                glow.transform.localPosition = UnityEngine.Vector3.down * 0.001f;
            }
            return ink;
        }
        /// <summary>
        /// Reuses one property block, overwriting its values each call. Opacity is clamped to 0..1
        /// into alpha, and both color properties get the same value so either shader property picks
        /// up the tint.
        /// </summary>
        private void TintRune(MeshRenderer plane, UnityEngine.Color color, float opacity)
        {
            if (!plane) return;
            runeTint ??= new MaterialPropertyBlock();
            color.a = Mathf.Clamp01(opacity);
            runeTint.SetColor(VfxTintColor, color);
            runeTint.SetColor(VfxColor, color);
            plane.SetPropertyBlock(runeTint);
        }
        /// <summary>
        /// Releases floating sigils first, then destroys every cached material and texture and
        /// clears the cache so later requests rebuild from the embedded resources.
        /// </summary>
        private void ReleaseAuthoredVfx()
        {
            ReleaseFloatingSigils();
            foreach (var resource in authoredVfx.Values)
            {
                UnityEngine.Object.Destroy(resource.Material);
                UnityEngine.Object.Destroy(resource.Texture);
            }
            authoredVfx.Clear();
            if (runeQuad) UnityEngine.Object.Destroy(runeQuad);
        }
        private void InitializeBarrierSettings()
        {
            // Max HP defaults to 300 and is limited to the range 1 to 10000.
            barrierMaxHp = Config.Bind("Balance", "BarrierMaxHP", 300f, new BepInEx.Configuration.ConfigDescription("방어막의 최대 체력입니다.", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 10000f)));
        }
        /// <summary>
        /// HP is only filled the first time, so preparing again keeps a damaged barrier's HP.
        /// Colliders include inactive children, and the new BarrierRuntime drops any earlier
        /// monster traces before monsters are refreshed.
        /// </summary>
        private void PrepareBarrier(CombatState state)
        {
            if (!state.HasBarrierHp) { state.BarrierHp = barrierMaxHp.Value; state.HasBarrierHp = true; }
            state.BarrierVolumes = state.Barrier.GetComponentsInChildren<Collider>(true);
            state.BarrierWalls = BuildBarrierWalls(state.Barrier);
            state.BarrierRuntime = new BarrierRuntime();
            RefreshBarrierMonsters();
        }
        /// <summary>
        /// Only a RangedSupport actor with Toggle off and initialized HP below the maximum can
        /// recover.
        /// </summary>
        private bool BarrierCanRecover(CombatState state) => state != null && state.Role == Role.RangedSupport && !state.Toggle && state.HasBarrierHp && state.BarrierHp < barrierMaxHp.Value;
        private bool LocalBarrierCanRecover() => CombatAvailable && BarrierCanRecover(GetState(LocalActor));
        /// <summary>
        /// Stamina is only accumulated here; FlushBarrierRecovery sends it in batches.
        /// </summary>
        private void RecordBarrierRecovery(float stamina) { if (stamina > 0 && LocalBarrierCanRecover()) pendingBarrierStamina += stamina; }
        /// <summary>
        /// Sends pending stamina at most every 0.25 s unless forced: a send at 10.0 sets the next
        /// to 10.25, a call at 10.1 holds, one at 10.3 sends the total. When recovery isn't
        /// possible the pending amount is discarded so it can't be sent later.
        /// </summary>
        private void FlushBarrierRecovery(PlayerController player, double now, bool force = false)
        {
            if (!LocalBarrierCanRecover())
            { pendingBarrierStamina = 0f; return; }
            if (pendingBarrierStamina <= 0f || !force && now < nextBarrierRecovery) return;
            var stamina = pendingBarrierStamina; pendingBarrierStamina = 0f; nextBarrierRecovery = now + .25;
            SendAction("barrier-recovery", player, held: stamina);
        }
        /// <summary>
        /// Converts 40% of reported stamina into barrier HP, clamped to the maximum, and syncs only
        /// when something was added. The local actor's claim is used directly; remote claims are
        /// capped by a credit bucket.
        /// </summary>
        private void RecoverBarrier(int actor, PlayerAvatar player, CombatState state, float stamina, double now)
        {
            if (!BarrierCanRecover(state) || !float.IsFinite(stamina) || stamina <= 0f) return;
            var amount = stamina * .4f;
            if (actor != LocalActor)
            {
                var playerController = PlayerController.instance;
                var sprintRest = playerController ? SprintRechargeAmount(playerController) : 2f;
                var crouchRest = CrouchRestUpgrade(player);
                var steamId = SemiFunc.PlayerGetSteamID(player);
                if (StatsManager.instance && !string.IsNullOrEmpty(steamId) && StatsManager.instance.playerUpgradeCrouchRest.TryGetValue(steamId, out var upgrade))
                    crouchRest = Mathf.Max(crouchRest, upgrade);
                // Remote cap rate is (sprint recharge, default 2 without a local controller, times
                // 5 in arena, + 1 + crouch-rest upgrade) x 0.4. With sprint 2, no arena and no
                // upgrade that is 1.2 HP per second, so after 1 s a claim of 10 stamina (4 HP)
                // yields 1.2 HP.
                var maximumRate = (sprintRest * (SemiFunc.RunIsArena() ? 5f : 1f) + 1f + crouchRest) * .4f;
                // Elapsed time is clamped to 0..1.25 s, so long gaps or a backwards clock can't
                // grant a burst; credit never exceeds 1.25 s worth of rate.
                var elapsed = Mathf.Clamp((float)(now - state.BarrierRecoveryAt), 0f, 1.25f);
                state.BarrierRecoveryAt = now;
                state.BarrierRecoveryCredit = Mathf.Min(maximumRate * 1.25f, state.BarrierRecoveryCredit + elapsed * maximumRate);
                amount = Mathf.Min(amount, state.BarrierRecoveryCredit);
                state.BarrierRecoveryCredit -= amount;
            }
            if (amount > 0f)
            {
                state.BarrierHp = Mathf.Min(barrierMaxHp.Value, state.BarrierHp + amount);
                SyncState(actor, state);
            }
        }

        /// <summary>
        /// Authority only: the enemy must be active, tracked by this shield's runtime, not frozen
        /// by DashCutFrozen, and pass SpawnedMonster. A shield without a runtime yields false
        /// through the null-conditional.
        /// </summary>
        private bool TryBarrierAttackTrace(CombatState shield, Enemy enemy, out BarrierMonsterTrace trace)
        {
            trace = null;
            if (!CombatAvailable || !IsAuthority || !enemy || !enemy.gameObject.activeInHierarchy || shield.BarrierRuntime?.Monsters.TryGetValue(enemy, out trace) != true || DashCutFrozen(enemy)) return false;
            return SpawnedMonster(enemy);
        }
        /// <summary>
        /// The trace stored a bounds center and root when captured; the center is shifted by how
        /// far the enemy has moved since. Contact means the point lies within 0.75 units of those
        /// bounds (9 x 0.0625 = 0.5625 = 0.75 squared).
        /// </summary>
        private static bool NearBarrierContact(Enemy enemy, BarrierMonsterTrace trace, UnityEngine.Vector3 point)
        {
            var center = trace.Center + (enemy.transform.position - trace.Root);
            var bounds = new Bounds(center, trace.Size);
            return (bounds.ClosestPoint(point) - point).sqrMagnitude <= 9f * .0625f;
        }
        /// <summary>
        /// A strike is kept while its windup window is open, the locked point is still in reach and
        /// the enemy is still on the same side of the barrier as when traced.
        /// </summary>
        private static bool RetainBarrierStrike(CombatState shield, Enemy enemy, BarrierMonsterTrace trace, float now) =>
            now < trace.AttackUntil && NearBarrierContact(enemy, trace, trace.AttackPoint)
            && trace.Inside == InsideBarrier(shield, enemy.transform.position);
        /// <summary>
        /// Locks the current obstruction wall and point as the strike target for one windup period;
        /// the player may be null.
        /// </summary>
        private static void AimBarrierStrike(BarrierMonsterTrace trace, PlayerAvatar player, float now)
        {
            trace.AttackPlayer = player;
            trace.AttackWall = trace.ObstructionWall;
            trace.AttackPoint = trace.ObstructionPoint;
            trace.AttackUntil = now + BarrierAttackWindupSeconds;
        }
        /// <summary>
        /// This route may start a new strike.
        /// </summary>
        private static UnityEngine.Vector3 BarrierAttackAim(UnityEngine.Vector3 original, Enemy enemy, PlayerAvatar player)
        {
            return BarrierStrikeTarget(original, enemy, player, true);
        }
        /// <summary>
        /// This route only follows a strike that already exists.
        /// </summary>
        private static UnityEngine.Vector3 BarrierStrikeLook(UnityEngine.Vector3 original, Enemy enemy, PlayerAvatar player)
        {
            return BarrierStrikeTarget(original, enemy, player, false);
        }
        /// <summary>
        /// Static hook entry that works through the Active instance and returns the original target
        /// unless that instance is the authority, the player is alive and not cloaked. Among
        /// shields separating the enemy from the player, it starts a strike when allowed and the
        /// obstruction was seen within 0.8 s and is still in contact, or otherwise keeps a retained
        /// strike against the same player. The candidate nearest the enemy wins, and the result is
        /// projected onto its wall.
        /// </summary>
        private static UnityEngine.Vector3 BarrierStrikeTarget(UnityEngine.Vector3 original, Enemy enemy, PlayerAvatar player, bool canStartStrike, float? strikeHeight = null)
        {
            var mod = Active;
            if (mod?.IsAuthority != true || !enemy || !Alive(player) || mod.Cloaked(player)) return original;
            var now = UnityEngine.Time.unscaledTime;
            var enemyPoint = enemy.transform.position;
            var chosenDistance = float.PositiveInfinity;
            BarrierMonsterTrace chosenTrace = null;
            var starts = false;
            foreach (var (_, shield) in mod.ActiveBarriers())
            {
                // Skips shields where enemy and player are on the same side, since such a barrier
                // does not stand between them.
                if (!mod.TryBarrierAttackTrace(shield, enemy, out var trace) || trace.Inside == InsideBarrier(shield, player.transform.position)) continue;
                var starting = canStartStrike && now - trace.LastObstruction <= .8f && NearBarrierContact(enemy, trace, trace.ObstructionPoint);
                if (!starting && (trace.AttackPlayer != player || !RetainBarrierStrike(shield, enemy, trace, now))) continue;
                var point = starting ? trace.ObstructionPoint : trace.AttackPoint;
                var distance = (point - enemyPoint).sqrMagnitude;
                if (distance >= chosenDistance) continue;
                chosenDistance = distance;
                chosenTrace = trace;
                starts = starting;
            }
            if (chosenTrace == null) return original;
            if (starts) AimBarrierStrike(chosenTrace, player, now);
            // A strike started here has just copied the obstruction point into AttackPoint, so
            // both paths read the locked point.
            return BarrierStrikePosition(chosenTrace, strikeHeight ?? original.y);
        }
        /// <summary>
        /// Replaces the height and then clamps onto the wall, so the returned point always lies on
        /// the wall surface.
        /// </summary>
        private static UnityEngine.Vector3 BarrierStrikePosition(BarrierMonsterTrace trace, float height)
        {
            var point = trace.AttackPoint;
            point.y = height;
            return trace.AttackWall.ClosestPoint(point);
        }
        /// <summary>
        /// Picks the nearest barrier obstruction that is recent (within 4 s), non-zero, within 3
        /// units of the enemy's center, closer than the vanilla target, in vision range when one is
        /// given and in contact. A zero vanilla target counts as infinitely far. With
        /// blockedTarget, shields that don't separate it from the enemy are skipped.
        /// </summary>
        private bool TryAimBarrierObstacle(Enemy enemy, UnityEngine.Vector3 vanilla, out BarrierMonsterTrace chosen, UnityEngine.Vector3? visionOrigin = null, float visionRange = 0f, UnityEngine.Vector3? blockedTarget = null)
        {
            chosen = null;
            if (!IsAuthority || !enemy) return false;
            var now = UnityEngine.Time.unscaledTime;
            var enemyPoint = enemy.CenterTransform ? enemy.CenterTransform.position : enemy.transform.position;
            var originalDistance = vanilla == UnityEngine.Vector3.zero ? float.PositiveInfinity : (vanilla - enemyPoint).sqrMagnitude;
            var chosenDistance = float.PositiveInfinity;
            foreach (var (_, shield) in ActiveBarriers())
            {
                if (!TryBarrierAttackTrace(shield, enemy, out var trace)) continue;
                if (blockedTarget.HasValue && trace.Inside == InsideBarrier(shield, blockedTarget.Value)) continue;
                var point = trace.ObstructionPoint;
                var distance = (point - enemyPoint).sqrMagnitude;
                if (now - trace.LastObstruction > 4f || point == UnityEngine.Vector3.zero || distance > 3f * 3f || distance >= originalDistance || distance >= chosenDistance) continue;
                if (visionOrigin.HasValue && (point - visionOrigin.Value).sqrMagnitude > visionRange * visionRange) continue;
                if (!NearBarrierContact(enemy, trace, point)) continue;
                chosenDistance = distance;
                chosen = trace;
            }
            if (chosen == null) return false;
            // Re-locks with no player when the window expired, no player is locked, or the locked
            // point has drifted more than 0.5 units (0.25 squared) from the obstruction.
            if (now >= chosen.AttackUntil || !chosen.AttackPlayer || (chosen.AttackPoint - chosen.ObstructionPoint).sqrMagnitude > .25f)
                AimBarrierStrike(chosen, null, now);
            return true;
        }
        /// <summary>
        /// Projects the retained point, at the hitbox center's height, onto the locked wall and
        /// reports the locked player; true only when the hitbox comes within 0.2 units (0.04
        /// squared) of that wall point.
        /// </summary>
        private bool TryBarrierStrikePoint(CombatState shield, Enemy enemy, Collider hitbox, out UnityEngine.Vector3 edge, out PlayerAvatar target)
        {
            edge = default; target = null;
            if (!TryBarrierAttackTrace(shield, enemy, out var trace) || !RetainBarrierStrike(shield, enemy, trace, UnityEngine.Time.unscaledTime)) return false;
            var toward = trace.AttackPoint;
            toward.y = hitbox.bounds.center.y;
            edge = trace.AttackWall.ClosestPoint(toward);
            target = trace.AttackPlayer;
            return (hitbox.ClosestPoint(edge) - edge).sqrMagnitude <= .04f;
        }
        /// <summary>
        /// A retained strike on this player deals 10 only once that attacker's cycle cooldown has
        /// passed; otherwise an intersection test decides whether a 10-point strike is attempted.
        /// </summary>
        private void HitBarrierWithScream(Enemy enemy, PlayerAvatar player)
        {
            if (TryGetRetainedBarrierStrike(enemy, player, out var retained, out var trace))
            {
                var now = Now;
                var cycle = retained.Item2.BarrierRuntime.Attackers.GetOrCreateValue(enemy);
                if (now >= cycle.Next) ApplyBarrierStrike(retained.Item1, retained.Item2, cycle, 10, false, trace.AttackPoint, now);
            }
            else if (TryMonsterBarrierIntersection(enemy, player, out var shieldTarget, out var edge))
                TryApplyBarrierStrike(shieldTarget, enemy, 10, edge);
        }
        /// <summary>
        /// Chooses, across shields, the retained strike aimed at this target whose locked point is
        /// nearest the enemy.
        /// </summary>
        private bool TryGetRetainedBarrierStrike(Enemy enemy, PlayerAvatar target, out (int actor, CombatState state) chosenShield, out BarrierMonsterTrace chosenTrace)
        {
            chosenShield = default; chosenTrace = null;
            if (!IsAuthority || !enemy) return false;
            var now = UnityEngine.Time.unscaledTime;
            var enemyPoint = enemy.transform.position;
            var chosenDistance = float.PositiveInfinity;
            foreach (var shieldTarget in ActiveBarriers())
            {
                if (!TryBarrierAttackTrace(shieldTarget.State, enemy, out var trace) || trace.AttackPlayer != target || !RetainBarrierStrike(shieldTarget.State, enemy, trace, now)) continue;
                var distance = (trace.AttackPoint - enemyPoint).sqrMagnitude;
                if (distance >= chosenDistance) continue;
                chosenDistance = distance;
                chosenShield = shieldTarget;
                chosenTrace = trace;
            }
            return chosenTrace != null;
        }
        /// <summary>
        /// Builds wall sets lazily and records each active barrier's walls by barrier object,
        /// overwriting any earlier entry for the same barrier.
        /// </summary>
        private void CaptureBlastBarriers(BangBarrierBlast blast)
        {
            foreach (var (_, shield) in ActiveBarriers())
            {
                shield.BarrierWalls ??= BuildBarrierWalls(shield.Barrier);
                blast.ProtectedWalls[shield.Barrier] = shield.BarrierWalls;
            }
        }
        /// <summary>
        /// Returns false only for attacks that aren't tracked blasts; true means handled, with
        /// blocked telling whether any recorded wall lies between blast and player. Persistent
        /// blasts use their current position and clear old walls first. One-shot blasts use the
        /// stored origin and keep walls recorded earlier.
        /// </summary>
        private bool TryBlockBangBarrierHit(HurtCollider attack, PlayerAvatar player, out bool blocked)
        {
            blocked = false;
            if (!BangBarrierBlasts.TryGetValue(attack, out var blast)) return false;
            if (!CombatAvailable || !player) return true;
            var origin = blast.Persistent ? attack.transform.position : blast.Origin;
            if (blast.Persistent) blast.ProtectedWalls.Clear();
            CaptureBlastBarriers(blast);
            var point = PlayerBarrierTarget(player);
            foreach (var protectedWalls in blast.ProtectedWalls)
                if (BlastCrossesWalls(origin, point, protectedWalls.Value)) { blocked = true; break; }
            return true;
        }
        /// <summary>
        /// A zero-length path (under 0.0001) never counts as crossing; otherwise any wall hit
        /// within the distance plus BarrierStopSkin does.
        /// </summary>
        private static bool BlastCrossesWalls(UnityEngine.Vector3 origin, UnityEngine.Vector3 target, BarrierWall[] walls)
        {
            var direction = target - origin;
            var distance = direction.magnitude;
            if (distance < .0001f) return false;
            direction /= distance;
            foreach (var wall in walls)
                if (wall.RayIntersection(origin, direction, out var hitDistance) && hitDistance <= distance + BarrierStopSkin) return true;
            return false;
        }
        /// <summary>
        /// Returns true for every tracked blast, even when no damage is applied, and false only for
        /// other attacks. The struck wall is the one nearest the hitbox center that the hitbox
        /// actually touches.
        /// </summary>
        private bool TryHandleBangBarrierHit(HurtCollider attack)
        {
            if (!BangBarrierBlasts.TryGetValue(attack, out var blast)) return false;
            if (!CombatAvailable || !IsAuthority || (!blast.Persistent && blast.HitBarrier) || Now < blast.NextHit || !attack.playerLogic || attack.playerDamage <= 0) return true;
            var hitbox = AttackCollider(attack);
            if (!hitbox || !hitbox.enabled || !hitbox.gameObject.activeInHierarchy) return true;
            var bounds = hitbox.bounds;
            var point = bounds.center;
            (int actor, CombatState state)? chosenShield = null;
            UnityEngine.Vector3 edge = default;
            var chosenDistance = float.PositiveInfinity;
            foreach (var candidate in ActiveBarriers())
            {
                var actor = candidate.Actor;
                var shield = candidate.State;
                var runtime = shield.BarrierRuntime;
                if (runtime == null) continue;
                var walls = shield.BarrierWalls;
                if (walls == null) continue;
                for (var wallIndex = 0; wallIndex < walls.Length; wallIndex++)
                {
                    var wall = walls[wallIndex];
                    var toward = wall.ClosestPoint(point);
                    var distance = (toward - point).sqrMagnitude;
                    if (distance >= chosenDistance) continue;
                    // Only walls the hitbox actually reaches count, compared as squared distance
                    // against 0.0001.
                    if ((hitbox.ClosestPoint(toward) - toward).sqrMagnitude > .0001f) continue;
                    chosenShield = (actor, shield); chosenDistance = distance;
                    edge = toward;
                }
            }
            var target = chosenShield?.state.BarrierRuntime;
            if (target != null)
            {
                var cycle = target.Attackers.GetOrCreateValue(blast.Source);
                // A persistent blast waits for both the attacker's cycle and its own cooldown, and
                // never hits again when the cooldown is zero or less. A one-shot blast is marked
                // so it strikes the barrier once.
                if (blast.Persistent && Now < cycle.Next) return true;
                if (blast.Persistent) blast.NextHit = attack.playerDamageCooldown > 0 ? Now + attack.playerDamageCooldown : double.PositiveInfinity;
                else blast.HitBarrier = true;
                // Recording the struck barrier makes later player checks for this blast treat that
                // barrier as blocking.
                blast.ProtectedWalls[chosenShield.Value.state.Barrier] = chosenShield.Value.state.BarrierWalls;
                ApplyBarrierStrike(chosenShield.Value.actor, chosenShield.Value.state, cycle, attack.playerDamage, false, edge, Now);
            }
            return true;
        }
        private static bool IsBeamerLaser(HurtCollider attack) => BeamerBeams.TryGetValue(attack, out _);
        /// <summary>
        /// True when a barrier separates enemy and player, a barrier segment lies between beam
        /// origin and player, exactly one of player and enemy is in the beam's stop room, or the
        /// beam stops before reaching the player.
        /// </summary>
        private static bool BeamerLaserCrossesBarrier(HurtCollider attack, PlayerAvatar player)
        {
            var mod = Active;
            if (mod == null || !player || !BeamerBeams.TryGetValue(attack, out var beam)) return false;
            var target = player.transform.position;
            if (mod.SeparatedByBarrier(beam.Enemy, player) ||
                mod.TryBarrierSegment(beam.Origin, target, out _, out _)) return true;
            var stopRoom = beam.StopRoom;
            if (stopRoom && beam.Enemy && RoomAt(target) == stopRoom != (RoomAt(beam.Enemy.transform.position) == stopRoom)) return true;
            return beam.TryStopAt(target, out _);
        }
        /// <summary>
        /// Keeps a moving body's bounds from passing through barrier walls, using the root and
        /// bounds stored from the previous call. With no active barrier it only records the current
        /// state.
        /// </summary>
        private void StopBombHeadAtBarriers(UnityEngine.Rigidbody body, Bounds bounds, BombHeadMotion previous)
        {
            var start = body.position;
            if (!HasActiveBarrier()) { previous.Root = start; previous.Bounds = bounds; return; }
            var center = bounds.center;
            var radius = UnityEngine.Vector3.Max(previous.Bounds.extents, bounds.extents);
            var velocity = body.isKinematic ? UnityEngine.Vector3.zero : body.linearVelocity;
            // Up to three passes take the earliest wall hit of the sweep from the previous bounds
            // to the current center and apply its push.
            for (var pass = 0; pass < 3; pass++)
            {
                var nearest = float.PositiveInfinity;
                var adjustment = default(UnityEngine.Vector3);
                foreach (var (_, shield) in ActiveBarriers())
                {
                    shield.BarrierWalls ??= BuildBarrierWalls(shield.Barrier);
                    foreach (var wall in shield.BarrierWalls)
                        if (wall.Sweep(previous.Bounds.center, previous.Root, center, radius, out var fraction, out var push, out _) && fraction < nearest)
                        { nearest = fraction; adjustment = push; }
                }
                if (adjustment == UnityEngine.Vector3.zero) break;
                center += adjustment;
                var normal = adjustment.normalized;
                // Removes only the velocity part heading into the wall: velocity (0,0,-5) against
                // normal (0,0,1) gives dot -5 and becomes zero, while motion away from the wall is
                // kept.
                velocity -= normal * Mathf.Min(0f, UnityEngine.Vector3.Dot(velocity, normal));
            }
            var next = start + (center - bounds.center);
            foreach (var (_, shield) in ActiveBarriers())
            {
                shield.BarrierVolumes ??= shield.Barrier.GetComponentsInChildren<Collider>(true);
                // If the result would cross into or out of any barrier volume, the body is sent
                // back to its previous root and stopped.
                if (InsideBarrier(shield, previous.Root) != InsideBarrier(shield, next)) { next = previous.Root; velocity = UnityEngine.Vector3.zero; break; }
            }
            if (next != start)
            {
                body.position = next;
                body.transform.position = next;
                if (!body.isKinematic) body.linearVelocity = velocity;
            }
            // Bounds is a value type, so this shifts only the copy kept for the next call's sweep.
            bounds.center += next - start;
            previous.Root = next;
            previous.Bounds = bounds;
        }
    }
}
