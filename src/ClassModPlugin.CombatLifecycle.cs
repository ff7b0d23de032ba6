/*
 * Runs the combat side of the class mod. It installs the Harmony patches and publishes this
 * instance through the static Active property so patched game code can reach it. It keeps time on
 * a clock shared in multiplayer and decides each frame whether combat features are available. It
 * builds and caches HUD icon textures, either from embedded images or drawn procedurally. It
 * applies role passives and recovery and movement multipliers to the local player. UpdateCombat
 * clears per-level state when the scene changes or combat ends, runs host-only world updates, and
 * turns local key presses into SendAction requests; InitializeCombat must run first and OnDestroy
 * undoes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using static RepoClassMod.ClassModRuntime;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Set only after PatchAll succeeds in InitializeCombat. It is cleared in OnDestroy only
        /// while it still points at this instance. Static hooks such as BarrierRecoveryThreshold
        /// and ScaleNaturalRecovery fall back to neutral values when it is null.
        /// </summary>
        internal static ClassModPlugin Active { get; private set; }

        /// <summary>
        /// Inside a room this uses PhotonNetwork.Time, so deadlines like UltimateUntil and
        /// PenaltyUntil compare against a clock shared by every client. Offline it uses unscaled
        /// local time, which keeps running when timeScale changes.
        /// </summary>
        private double Now => room != null ? PhotonNetwork.Time : Time.unscaledTimeAsDouble;

        /// <summary>
        /// True only inside a finished, generated level: a game is loaded, a LevelGenerator exists,
        /// the run is on a level and generation is done.
        /// </summary>
        private static bool InCombat => HasGame && LevelGenerator.Instance && SemiFunc.RunIsLevel() && SemiFunc.LevelGenDone();

        /// <summary>
        /// Also needs the patches to be installed and, in multiplayer, a known room; single player
        /// needs no room.
        /// </summary>
        private bool CombatAvailable => combatHarmony != null && InCombat && (room != null || !GameManager.Multiplayer());

        /// <summary>
        /// Null when no game is loaded or when a multiplayer room is not yet known. Otherwise it is
        /// the roster's role for the local actor, which may itself be null.
        /// </summary>
        private Role? LocalRole => !HasGame || (room == null && GameManager.Multiplayer()) ? null : roster.RoleOf(LocalActor);

        /// <summary>
        /// Returns one cached texture per icon id and builds each only once. Ids with an embedded
        /// asset are decoded from the assembly. Ids 0–4 draw a mascot for the Role with that value,
        /// id 5 draws a star, and any other id without an asset draws a wavy-topped badge.
        /// </summary>
        private Texture2D HudIcon(int id)
        {
            if (hudIcons.TryGetValue(id, out var existing)) return existing;
            // Reveal icons use ids 22 to 22 + RevealIconAssets.Length - 1; for example id 24 reads
            // RevealIconAssets[2]. The roleIcon arm comes first in the switch, so it wins over the
            // fixed ids 27 and 28 whenever the reveal array is long enough to reach them.
            bool roleIcon = id >= 22 && id < 22 + RevealIconAssets.Length;
            bool casterSpell = id >= FirstCasterIcon && id < FirstCasterIcon + CasterIconAssets.Length;
            string resource = id switch
            {
                _ when roleIcon => "RoleReveal." + RevealIconAssets[id - 22],
                7 => "tank_defense.png",
                8 => "tank_ultimate.png",
                27 => "tank_tracking.png",
                28 => "melee_dash.png",
                9 => "melee_buff.png",
                10 => "melee_ultimate.png",
                17 => "support_barrier.png",
                18 => "support_stealth.png",
                19 => "healer_single_heal.png",
                20 => "healer_area_heal.png",
                21 => "healer_mass_revive.png",
                _ when casterSpell => CasterIconAssets[id - FirstCasterIcon],
                _ => null
            };
            if (resource != null)
            {
                // Some melee ids also have an alternate asset under HudGlass. That one is tried
                // first, and the plain asset is used when the manifest has no such resource.
                string refinedResource = id switch
                {
                    28 => "melee-dash.png",
                    9 => "melee-buff.png",
                    10 => "melee-ultimate.png",
                    24 => "melee-role.png",
                    _ => null
                };
                var assembly = typeof(ClassModPlugin).Assembly;
                using var stream = (refinedResource == null ? null : assembly.GetManifestResourceStream("RepoClassMod.Assets.HudGlass." + refinedResource))
                    ?? assembly.GetManifestResourceStream("RepoClassMod.Assets." + resource);
                if (stream != null)
                {
                    using var memory = new MemoryStream();
                    stream.CopyTo(memory);
                    // Created at 2x2 because LoadImage resizes it to the decoded image. Mipmaps
                    // plus trilinear filtering keep the icon smooth when it is drawn small on the
                    // HUD.
                    var loaded = new Texture2D(2, 2, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
                    // For id 7 and TankTrackingIcon, StyleTankHexagonIcon returns a new texture.
                    // The decoded original is destroyed so only the styled copy stays in the
                    // cache.
                    bool magentaKey = id == 7 || id == TankTrackingIcon;
                    if (loaded.LoadImage(memory.ToArray()))
                    {
                        if (magentaKey)
                        {
                            var hexagon = StyleTankHexagonIcon(loaded, id == TankTrackingIcon);
                            UnityEngine.Object.Destroy(loaded);
                            loaded = hexagon;
                        }
                        // These pixel edits and bound scans must run before Apply below, which
                        // makes the texture unreadable. Role icons record into the role bounds and
                        // every other loaded icon into the ability bounds.
                        if (id == 21) RestoreReviveGoldRim(loaded);
                        if (casterSpell) CacheDormantSpellIcon(id, loaded);
                        if (roleIcon) CacheRoleIconBounds(loaded);
                        else CacheAbilityIconBounds(loaded);
                        // Uploads without regenerating mipmaps and drops the CPU copy, so no pixel
                        // reads or writes are possible afterwards.
                        loaded.Apply(false, true);
                        // A negative bias picks sharper mip levels; ability icons are sharpened
                        // more than role icons.
                        loaded.mipMapBias = roleIcon ? -0.28f : -0.52f;
                        hudIcons[id] = loaded;
                        return loaded;
                    }
                    UnityEngine.Object.Destroy(loaded);
                }
                // Reached when the asset is missing or fails to decode. A reveal icon falls back
                // to its mascot (id - 22); any other icon falls back to the star (5) if it is a
                // skill, or to the badge (6).
                return roleIcon ? HudIcon(id - 22) : HudIcon(IsSkillIcon(id) ? 5 : 6);
            }

            // Drawn on a 96x96 grid with every pixel mapped into a 64-unit design space; for
            // example pixel 48 maps to 32, the mascot's horizontal centre.
            var pixels = new Color32[96 * 96];
            // Accent is the role colour for mascots, gold for the star, and light violet for the
            // badge and any other procedural id.
            var accent = id < 5 ? RoleColor((Role)id) : id == 5 ? HudGold : new Color(0.9f, .65f, 1f);
            for (int y = 0; y < 96; y++)
                for (int x = 0; x < 96; x++)
                {
                    Color pixel = Color.clear;
                    if (id < 5)
                    {
                        float px = x * 64f / 96f, py = y * 64f / 96f;
                        // Body ellipse centred at (32,25) with radii 24 and 26. Values above 0.82,
                        // or rows below 10, form the ink outline; the interior shades toward the
                        // accent as py rises.
                        float bubble = Mathf.Pow((px - 32f) / 24f, 2f) + Mathf.Pow((py - 25f) / 26f, 2f);
                        if (bubble <= 1f && py >= 7f)
                            pixel = bubble > .82f || py < 10f ? HudInk : Color.Lerp(HudInk, accent, 0.57f + py / 115f);
                        // Draws two eyes at x = 23 and x = 42; the step of 19 ends the loop after
                        // the second. Each layer (ink ring, cream, offset pupil, highlight)
                        // overwrites the one before it.
                        for (int eye = 23; eye <= 42; eye += 19)
                        {
                            float distance = (px - eye) * (px - eye) + (py - 30) * (py - 30);
                            if (distance < 86f) pixel = HudInk;
                            if (distance < 62f) pixel = new Color(1f, 0.98f, 0.88f);
                            if ((px - eye - 2f) * (px - eye - 2f) + (py - 30) * (py - 30) < 13f) pixel = HudInk;
                            if ((px - eye - 3f) * (px - eye - 3f) + (py - 31f) * (py - 31f) < 1.5f) pixel = Color.white;
                        }
                        // Drawn last so the accessory sits over the body and eyes.
                        pixel = MascotAccessory((Role)id, px, py, pixel, accent);
                    }
                    else
                    {
                        // Centring on 31.5 makes the grid symmetric about its middle for the
                        // radial and mirrored shapes below.
                        var cell = new Vector2(x * 64f / 96f - 31.5f, y * 64f / 96f - 31.5f);
                        if (id == 5)
                        {
                            float angle = Mathf.Atan2(cell.y, cell.x);
                            // |cos(4θ)|^7 peaks every 45°, giving an eight-pointed star whose
                            // radius ranges from 16 to 16 + 13. The outer
                            // 2 units are drawn as the ink outline.
                            float size = 16 + Mathf.Pow(Mathf.Abs(Mathf.Cos(angle * 4f)), 7f) * 13f;
                            if (cell.magnitude < size)
                                pixel = cell.magnitude < size - 2f ? Color.Lerp(accent, Color.white, Mathf.Clamp01(cell.y / 37f)) : HudInk;
                        }
                        else
                        {
                            // The badge's top edge waves between 7 and 23 with |cos(0.16x)|. It
                            // spans |x| <= 24 from y = -17 upward. The outer rows and columns are
                            // ink, the band between -14 and -8 is gold, and the rest fades from
                            // accent toward white.
                            float rim = 7f + Mathf.Abs(Mathf.Cos(cell.x * 0.16f)) * 16;
                            if (Mathf.Abs(cell.x) <= 24f && cell.y >= -17f && cell.y < rim)
                                pixel = cell.y < -14f || Mathf.Abs(cell.x) > 22 || cell.y > rim - 2f ? HudInk : cell.y < -8f ? HudGold : Color.Lerp(accent, Color.white, Mathf.Clamp01(cell.y / 36f));
                        }
                    }
                    pixels[y * 96 + x] = pixel;
                }
            var icon = new Texture2D(96, 96, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            icon.SetPixels32(pixels);
            // Only the star and badge record ability bounds here; mascots 0–4 record none.
            if (id >= 5 && id <= 6) CacheAbilityIconBounds(icon);
            icon.Apply(false, true);
            hudIcons.Add(id, icon);
            return icon;
        }

        /// <summary>
        /// Adds a role accessory to a mascot pixel in design space. Healer gets a ring with a green
        /// cross, and Caster gets a hat brim with a cone whose apex is at (34,63). Every other role
        /// gets a band with an ink diamond; the band is accent for Tank and gold otherwise. Pixels
        /// outside the accessory come back unchanged.
        /// </summary>
        private static Color MascotAccessory(Role role, float x, float y, Color pixel, Color accent)
        {
            switch (role)
            {
                case Role.Healer:
                    float torus = Mathf.Pow((x - 32f) / 18, 2f) + Mathf.Pow((y - 48f) / 12f, 2f);
                    if (torus <= 1f && y >= 43)
                    {
                        // Cross centred at (32,51) with arms 4 units thick and 12 long.
                        if (Mathf.Abs(x - 32f) < 2f && Mathf.Abs(y - 51f) < 6f || Mathf.Abs(x - 32f) < 6f && Mathf.Abs(y - 51f) < 2f) return new Color(0.26f, 0.64f, 0.46f);
                        if (torus <= 0.74f && y >= 45f) return new Color(1f, 0.97f, .84f);
                        return HudInk;
                    }
                    break;
                case Role.Caster:
                    float hat = Mathf.Pow((x - 31f) / 27f, 2f) + Mathf.Pow((y - 42f) / 5f, 2f);
                    float top = 63f - Mathf.Abs(x - 34f) * 1.15f;
                    if (hat <= 1f || y >= 42f && y <= top)
                    {
                        if (y >= 44f && y <= 47f && y < top - 2f) return HudGold;
                        // Outer ring of the brim ellipse and the cone's last 2 units form the ink
                        // outline.
                        if (hat > 0.66f && hat <= 1f || y >= top - 2f) return HudInk;
                        return Color.Lerp(new Color(0.35f, 0.15f, 0.64f), accent, y / 85f);
                    }
                    break;
                default:
                    if (y >= 43 && y <= 48f && Mathf.Abs(x - 32f) <= 21f)
                        return y >= 47f ? HudInk : role == Role.Tank ? accent : HudGold;
                    if (Mathf.Abs(x - 33f) + Mathf.Abs(y - 47f) < 6f) return HudInk;
                    break;
            }
            return pixel;
        }

        /// <summary>
        /// Decides which generic icon replaces a failed asset. Caster icons come in groups of
        /// three, and the third of each group (offset % 3 == 2) is not a skill; for example
        /// FirstCasterIcon + 2 falls back to the badge.
        /// </summary>
        private static bool IsSkillIcon(int icon)
        {
            if (icon is 5 or 7 or 9 or 17 or 19 or 20 or 27 or 28) return true;
            return icon >= FirstCasterIcon && icon < FirstCasterIcon + CasterIconAssets.Length && (icon - FirstCasterIcon) % 3 != 2;
        }

        /// <summary>
        /// Destroys every generated texture and clears the caches. The bounds tables are cleared as
        /// well because they describe textures being destroyed.
        /// </summary>
        private void ReleaseHudIcons()
        {
            abilityIconBounds.Clear();
            roleIconBounds.Clear();
            foreach (Texture2D icon in dormantSpellIcons.Values) Destroy(icon);
            dormantSpellIcons.Clear();
            if (castRingTexture) Destroy(castRingTexture); castRingTexture = null;
            if (castStarTexture) Destroy(castStarTexture); castStarTexture = null;
            if (castCaptionStarTexture) Destroy(castCaptionStarTexture); castCaptionStarTexture = null;
            if (spellCastStarTexture) Destroy(spellCastStarTexture); spellCastStarTexture = null;
            if (spellCaptionStarTexture) Destroy(spellCaptionStarTexture); spellCaptionStarTexture = null;
            foreach (var texture in castGlassTextures.Values) Destroy(texture);
            castGlassTextures.Clear();
            ReleaseGlassHud();
            ReleaseHudFrames();
            if (hudGlyphAtlas) Destroy(hudGlyphAtlas);
            foreach (var icon in hudIcons.Values) Destroy(icon);
            hudIcons.Clear();
        }

        /// <summary>
        /// Runs every frame and applies bonuses as deltas. energyBonus remembers what is already
        /// added, so a bonus moving from 0 to 10 adds 10 to EnergyStart and to EnergyCurrent,
        /// clamped to the new maximum. A new controller resets the tracker because nothing has been
        /// applied to it yet.
        /// </summary>
        private void ApplyLocalPassives(PlayerController player)
        {
            if (!InGame || StatsManager.instance == null || OriginalMoveSpeed(player) <= 0f) return;
            PlayerAvatar avatar = player.playerAvatarScript;
            string steamId = SemiFunc.PlayerGetSteamID(avatar);
            if (string.IsNullOrEmpty(steamId)) return;
            Role? role = LocalRole;
            if (player != passiveController) { passiveController = player; energyBonus = 0f; }
            float energyBonusNow = RoleEnergyBonus(role, StaminaUpgradeCount(steamId));
            float energyDelta = energyBonusNow - energyBonus;
            if (energyDelta != 0f)
            {
                energyBonus = energyBonusNow;
                player.EnergyStart += energyDelta;
                player.EnergyCurrent = Mathf.Clamp(player.EnergyCurrent + energyDelta, 0f, player.EnergyStart);
            }
            ApplyStrength(avatar, role);
            PlayerHealth health = avatar.playerHealth;
            // Health is rewritten only for a live, ready avatar, and in multiplayer only by the
            // client that owns the health view.
            if (!Alive(avatar) || !HealthReady(health) || (GameManager.Multiplayer() && (HealthView(health) == null || !HealthView(health).IsMine))) return;
            int baseHealth = 100 + StatsManager.instance.GetPlayerMaxHealth(steamId);
            int current = MaxHealth(health);
            // A marker records health that currently carries the tank boost. A non-tank without a
            // marker has nothing to undo, so it returns here.
            if (!tankHealth.TryGetValue(health, out var tankMarker) && role != Role.Tank) return;
            // Example: base 120 makes the tank maximum 180. WriteHealth shifts current health by
            // the same difference, so 90/120 becomes 150/180, and losing the role reverses it;
            // Math.Max keeps at least 1.
            int desired = role == Role.Tank ? baseHealth * 3 / 2 : baseHealth;
            if (role == Role.Tank) tankHealth.GetOrCreateValue(health); else tankHealth.Remove(health);
            if (current != desired) WriteHealth(avatar, Math.Max(1, Health(health) + desired - current), desired);
        }

        /// <summary>
        /// Same delta scheme kept per grabber: Melee adds 0.6 grab strength, and any other role
        /// subtracts whatever the marker says was added.
        /// </summary>
        private void ApplyStrength(PlayerAvatar avatar, Role? role)
        {
            PhysGrabber grabber = avatar.physGrabber;
            if (grabber == null) return;
            var marker = strengthMarkers.GetOrCreateValue(grabber);
            float desired = role == Role.Melee ? 0.6f : 0f;
            if (marker.Bonus != desired) { grabber.grabStrength += desired - marker.Bonus; marker.Bonus = desired; }
        }

        /// <summary>
        /// A RangedSupport player is cloaked until UltimateUntil. For the local player,
        /// localStealthBroken ends the cloak early on this client alone; remote players follow only
        /// the synced deadline.
        /// </summary>
        private bool Cloaked(PlayerAvatar player)
        {
            if (player && CombatAvailable && GetState(Actor(player)) is {} state && state.Role == Role.RangedSupport && Now < state.UltimateUntil)
                return Actor(player) != LocalActor || !localStealthBroken;
            return false;
        }

        /// <summary>
        /// Does nothing unless a support ultimate is running, so no redundant sync is sent. Zeroing
        /// UltimateUntil ends the cloak everywhere once SyncState shares it.
        /// </summary>
        private void EndStealth(int actor, CombatState state)
        {
            if (state.Role != Role.RangedSupport || Now >= state.UltimateUntil) return;
            state.UltimateUntil = 0;
            SyncState(actor, state);
        }

        /// <summary>
        /// Only the authority breaks stealth on weapon use, so the change reaches others through
        /// SyncState.
        /// </summary>
        private void OnWeaponUse(PlayerAvatar attacker)
        {
            if (!attacker || !IsAuthority || !CombatAvailable)
                return;

            if (GetState(Actor(attacker)) is { } item)
                EndStealth(Actor(attacker), item);
        }

        /// <summary>
        /// Multiplier applied to natural stamina recovery through ScaleNaturalRecovery. Switch arms
        /// are checked in order, so a Healer who is healing gets 0 before the general Healer 0.5.
        /// Likewise a Caster mid-cast gets 0 before the penalty value of 0.4.
        /// </summary>
        private float RecoveryMultiplier()
        {
            if (!InGame) return 1f;
            CombatState state = GetState(LocalActor);
            return LocalRole switch
            {
                Role.Healer when CombatAvailable && ((state != null && state.SkillUntil > Now) || (localHealing && localSingleHealUntil > Now)) => 0f,
                Role.Healer => 0.5f,
                Role.Tank when state != null && state.Toggle => 0.5f,
                Role.RangedSupport when state != null && state.Toggle => 0f,
                Role.Melee when state != null && Now < state.PenaltyUntil => 0.4f,
                Role.Caster when localCastStarted >= 0 => 0f,
                Role.Caster when state != null && Now < state.PenaltyUntil => 0.4f,
                _ => 1f,
            };
        }
        /// <summary>
        /// Caster moves at 0.8 and drops to 0.8 × 0.2 = 0.16 while casting in combat. RangedSupport
        /// gets 1.2 while cloaked and 0.8 during a penalty; both together give 0.96.
        /// </summary>
        private float MovementMultiplier()
        {
            if (!InGame) return 1f;
            if (LocalRole == Role.Caster)
                return 0.8f * (localCastStarted >= 0 && CombatAvailable ? .2f : 1f);
            if (LocalRole != Role.RangedSupport) return 1f;
            PlayerAvatar local = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
            float cloaked = local && Cloaked(local) ? 1.2f : 1f;
            CombatState state = GetState(LocalActor);
            return cloaked * (state != null && Now < state.PenaltyUntil ? 0.8f : 1f);
        }

        /// <summary>
        /// Lifts the threshold one unit above cap while the local barrier can recover; otherwise,
        /// including when no plugin is active, it returns cap unchanged.
        /// </summary>
        private static float BarrierRecoveryThreshold(float cap) =>
            Active?.LocalBarrierCanRecover() == true ? cap + 1f : cap;
        /// <summary>
        /// Scales recovery first and then records the scaled amount, so barrier bookkeeping sees
        /// what the player actually regained.
        /// </summary>
        private static float ScaleNaturalRecovery(float recovery)
        {
            ClassModPlugin plugin = Active;
            recovery *= plugin?.RecoveryMultiplier() ?? 1f;
            plugin?.RecordBarrierRecovery(recovery);
            return recovery;
        }

        /// <summary>
        /// Binds the three keys with defaults R, F and C before patching. If patching throws,
        /// partial patches are removed and combatHarmony is set to null. That makes CombatAvailable
        /// false and sends UpdateCombat down its early-return path.
        /// </summary>
        private void InitializeCombat()
        {
            skillKey = Config.Bind("Input", "ClassSkill", Key.R, "전용 스킬 키입니다. 게임에서 사용하지 않는 키를 선택합니다.");
            ultimateKey = Config.Bind("Input", "ClassUltimate", Key.F, "궁극기 키입니다. 캐스터는 두 번째 마법 충전에 사용합니다. 게임에서 사용하지 않는 키를 선택합니다.");
            meleeDashKey = Config.Bind("Input", "MeleeDash", Key.C, "근딜 돌진 키입니다.");
            InitializeTankTracking();
            InitializeBarrierSettings();
            InitializeCastSettings();
            try
            {
                var harmony = new Harmony("local.repoclassmod.combat");
                combatHarmony = harmony;
                harmony.PatchAll(typeof(ClassModPlugin).Assembly);
                Active = this;
                Physics.ContactEvent += OnHeldObjectContacts;
            }
            catch (Exception exception)
            {
                combatHarmony?.UnpatchSelf();
                combatHarmony = null;
                Logger.LogError("전투 기능을 적용하지 못했습니다. " + exception);
            }
        }

        /// <summary>
        /// Tears down everything InitializeCombat and the feature code created. The contact
        /// callback is removed before heldObjectAggro is cleared.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseSkillAudioSettings();
            ClearMonsterReactions();
            Physics.ContactEvent -= OnHeldObjectContacts;
            heldObjectAggro.Clear();
            ClearDashCutInterrupts();
            ReleaseSkillWarmup();
            combatHarmony?.UnpatchSelf();
            ReleaseCastAudio();
            if (immunityAudio) Destroy(immunityAudio);
            if (immunityPing) Destroy(immunityPing);
            ReleaseTankVisuals();
            ReleaseHealerGlyphs();
            ReleaseMeleeVisuals();
            ReleaseClassEffects();
            ClearRemoteCasterChargeVisuals();
            ReleaseMediumAura();
            StopCasterCircles();
            if (casterCircleMaterial) Destroy(casterCircleMaterial);
            ReleaseFireAssets();
            ReleaseSupportEffects();
            ReleaseCinematicMaterials();
            ReleaseAuthoredVfx();
            ReleaseLuminousVfx();
            ReleaseHudIcons();
            ReleaseLobbyCursor();
            ResetDashMotion();
            ResetMeleeDashRuns();
            ResetTankReflection();
            ClearDashHeldCollisionModes();
            if (guideFont) Destroy(guideFont);
            if (Active == this) Active = null;
        }

        /// <summary>
        /// Full reset that also drops every CombatState. Setting combatScene to -1 forces
        /// UpdateCombat's scene-change branch on the next frame.
        /// </summary>
        private void ResetCombat()
        {
            ClearMonsterReactions();
            ResetWorldEffectStateSync();
            ClearRemoteCasterChargeVisuals();
            ResetTankTracking();
            ResetDashMotion();
            ResetMeleeDashRuns();
            ClearDashCutInterrupts();
            spellAggro.Clear();
            heldObjectAggro.Clear();
            reviveProtectionUntil.Clear();
            lastBlockCue.Clear();
            ClearHealerGlyphs();
            ClearBarrierDisplay();
            ClearStealthDisplay();
            ClearTankVisuals();
            ClearMeleeVisuals();
            combat.Clear();
            localMeleeDashUntil = 0f;
            nextTankGuardDrain = 0d;
            ClearBarrierMonsters(null);
            reviveHealth.Clear();
            combatScene = -1;
            lastInCombat = false;
            stopRequested = false;
            pendingBarrierStamina = 0f;
            nextBarrierRecovery = 0d;
            localBarrierHitUntil = 0f;
            localBarrierContactUntil = 0f;
            localStealthBroken = false;
            localReviveCastUntil = 0d;
            CancelLocalCast(false);
        }

        /// <summary>
        /// Changed actors are collected first because a Dictionary cannot be modified while it is
        /// enumerated. A removed local actor also loses its local guard, stop and cast state.
        /// </summary>
        private void RemoveChangedCombatRoles()
        {
            List<int> changed = null;
            foreach (KeyValuePair<int, CombatState> entry in combat)
            {
                if (roster.RoleOf(entry.Key) != entry.Value.Role)
                    (changed ??= new List<int>()).Add(entry.Key);
            }
            if (changed == null) return;
            foreach (int actor in changed)
            {
                combat.Remove(actor);
                if (actor == LocalActor)
                {
                    nextTankGuardDrain = 0d;
                    stopRequested = false;
                    localReviveCastUntil = 0d;
                    CancelLocalCast(false);
                }
            }
        }

        private void UpdateCombat()
        {
            if (combatHarmony == null || !HasGame)
            {
                ClearMonsterReactions();
                ClearDashCutInterrupts();
                ResetTankTracking();
                return;
            }
            int scene = SceneManager.GetActiveScene().handle;
            bool available = CombatAvailable;
            // On a scene change or when leaving combat, CombatState entries are kept but every
            // transient timer, barrier and cast field is cleared. A Tank whose guard was on gets a
            // 5-second skill cooldown from now.
            if (combatScene != scene || (lastInCombat && !available))
            {
                ClearMonsterReactions();
                ResetWorldEffectStateSync();
                ClearRemoteCasterChargeVisuals();
                ResetTankTracking();
                ResetDashMotion();
                ResetMeleeDashRuns();
                ResetTankReflection();
                ClearDashCutInterrupts();
                spellAggro.Clear();
                heldObjectAggro.Clear();
                reviveProtectionUntil.Clear();
                lastBlockCue.Clear();
                ClearHealerGlyphs();
                combatScene = scene;
                ClearBarrierMonsters(null);
                reviveHealth.Clear();
                localHealing = false;
                nextTankGuardDrain = 0d;
                localSingleHealUntil = 0d;
                localNextHealHold = 0d;
                foreach (CombatState state in combat.Values)
                {
                    if (state.Toggle && state.Role == Role.Tank) state.SkillReady = Now + 5d;
                    state.Toggle = false;
                    state.SkillUntil = 0d;
                    state.UltimateUntil = 0d;
                    state.ReviveCastUntil = 0d;
                    state.Barrier = null;
                    state.BarrierVolumes = null;
                    state.BarrierWalls = null;
                    state.BarrierRecoveryAt = Now;
                    state.BarrierRecoveryCredit = 0f;
                    state.CastMedium = null;
                    state.CastUsesMedium = false;
                    state.CastStarted = -1d;
                    state.CastVisualLease = 0d;
                    state.CastMediumViewId = 0;
                    state.CastGrabRevision = 0;
                    state.HealHoldUntil = 0d;
                    state.NextHeal = 0d;
                }
                stopRequested = false;
                pendingBarrierStamina = 0f;
                nextBarrierRecovery = 0d;
                localBarrierHitUntil = 0f;
                localBarrierContactUntil = 0f;
                nextHeartbeat = 0d;
                nextWorldTick = 0d;
                localNextHeal = 0d;
                localReviveCastUntil = 0d;
                CancelLocalCast(false);
            }
            lastInCombat = available;
            PlayerController controller = PlayerController.instance;
            if (controller && controller.playerAvatarScript) ApplyLocalPassives(controller);
            // Keys count only when no text field is being typed into.
            bool inputAllowed = available && SemiFunc.NoTextInputsActive();
            if (!available) return;
            double now = Now;
            UpdateWorldEffectStateSync();
            if (IsAuthority)
            {
                RefreshHeldObjectAggro(null);
                UpdateHostWorld(now);
            }
            // A dead local player has no role here, so tracking, pending barrier stamina and any
            // cast are cancelled.
            Role? localRole = controller && Alive(controller.playerAvatarScript) ? LocalRole : null;
            if (!localRole.HasValue)
            {
                if (trackingUntil > 0f) StopTankTracking(Time.unscaledTime);
                pendingBarrierStamina = 0f;
                localReviveCastUntil = 0d;
                CancelLocalCast(false);
                return;
            }
            Role role = localRole.Value;
            CombatState local = GetState(LocalActor);
            if (role == Role.Tank) UpdateTankTracking(controller.playerAvatarScript, inputAllowed);
            else if (trackingUntil > 0f || trackingReady > 0f) ResetTankTracking();
            // Healer and Caster do not use the skill key here: Caster goes through UpdateLocalCast
            // and Healer through its heal routines.
            bool skillPressed = inputAllowed && role != Role.Healer && role != Role.Caster && Pressed(skillKey.Value);
            if (role == Role.RangedSupport) FlushBarrierRecovery(controller, now, skillPressed);
            // Upkeep for an active toggle. Tank pays through PayTankGuardDrain, and RangedSupport
            // drains 2 energy per second. When it runs out, "stop" is sent once (stopRequested
            // blocks repeats); otherwise "lease" is sent at most once per second.
            if (local != null && local.Toggle && (role == Role.Tank || role == Role.RangedSupport))
            {
                bool exhausted = false;
                if (!stopRequested)
                {
                    if (role == Role.Tank)
                        exhausted = !PayTankGuardDrain(controller);
                    else
                    {
                        controller.EnergyCurrent = Mathf.Max(0f, controller.EnergyCurrent - 2f * Time.deltaTime);
                        exhausted = controller.EnergyCurrent <= 0f;
                    }
                }
                if (exhausted)
                {
                    stopRequested = true;
                    SendAction("stop", controller, 0, default(Vector3), 0f);
                }
                else if (now >= nextHeartbeat && !stopRequested)
                {
                    nextHeartbeat = now + 1d;
                    SendAction("lease", controller, 0, default(Vector3), 0f);
                }
            }
            // Without input a running cast is finished as cancelled, along with any revive cast.
            if (!inputAllowed)
            {
                if (localCastStarted >= 0d) FinishLocalCast(controller, "cast-cancel");
                CancelLocalReviveCast(controller);
                return;
            }
            if (role == Role.Caster) UpdateLocalCast(controller);
            else if (skillPressed) SendAction("skill", controller, 0, default(Vector3), 0f);
            if (role == Role.Melee && Pressed(meleeDashKey.Value))
                SendAction("melee-dash", controller, 0, MeleeDashDirection(controller), 0f);
            if (role == Role.Healer)
            {
                UpdateLocalReviveCast(controller);
                UpdateLocalHealing(controller);
                return;
            }
            // Healer already returned above and Caster is excluded, so only Tank, Melee and
            // RangedSupport send "ultimate" from this key.
            if (role != Role.Caster && Pressed(ultimateKey.Value))
                SendAction("ultimate", controller, 0, LocalAim(controller.playerAvatarScript), 0f);
        }

        /// <summary>
        /// Offline every avatar maps to actor 1, matching the single local player. An avatar
        /// without a photonView maps to 0.
        /// </summary>
        private int Actor(PlayerAvatar player)
        {
            if (room == null) return 1;
            return player.photonView ? player.photonView.OwnerActorNr : 0;
        }
    }
}
