/*
 * Draws spell milestone badges and their ready sparks, builds gray dormant copies of spell icons,
 * and recolors "dark-" spell textures through heat palettes. It also tracks held-object stealth
 * aggro. Collisions between enemies and items held by cloaked players are stored per enemy in
 * heldObjectAggro, and refresh passes drop contacts that are no longer active. Once a holder has
 * no active contact left with an enemy, that enemy's stealth target is cleared and the release
 * helpers run. On the authority, a release is applied locally and then sent reliably to other
 * clients as a "stealth-release" event. Receivers accept it only from the master client, with a
 * matching protocol, combat stamp and plausible timing. Release bookkeeping is reset whenever the
 * combat stamp or the active scene changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Drawing order matters, because each layer covers the one before it: the burst star, then
        /// the framed halo, then the icon, then the flash star, then the sparks. Step 8 uses the
        /// larger 68-unit badge, and other steps use 54 units, both scaled by size.
        /// </summary>
        private void DrawSpellMilestone(Vector2 center, float size, int step, bool dark,
            bool reached, bool ready, float age, Color accent, Color core)
        {
            bool meteor = step == 8;
            float outer = (meteor ? 68f : 54f) * size;
            float radius = outer * 0.5f;
            // age counts time since the milestone was reached, and flash fades from 1 to 0 over
            // 0.85s for step 8 or 0.42s otherwise. It is then squared so it drops quickly, e.g.
            // age 0.21 on a 0.42s badge gives 0.5, squared to 0.25.
            float flash = reached ? 1f - Mathf.Clamp01(age / (meteor ? 0.85f : .42f)) : 0f;
            flash *= flash;
            Rect halo = new Rect(center.x - radius, center.y - radius, outer, outer);
            Color frame = reached ? accent : new Color(0.44f, 0.46f, 0.49f);
            frame.a = reached ? .82f : 0.53f;
            // A ready badge keeps a faint burst at 0.23 alpha even after the flash is gone, and
            // the flash raises that alpha by up to 0.65 more.
            if (ready || flash > 0f)
            {
                Color burst = Color.Lerp(accent, core, flash);
                burst.a = 0.23f + .65f * flash;
                DrawCastStar(center, outer * (1.45f + 0.35f * flash), burst, false, true);
            }
            GUI.DrawTexture(halo, HudFrameTexture(halo, 1.1f, radius,
                new Color(0.034f, .027f, 0.046f, .77f), frame));
            // focus is the point of the icon, as a fraction of its size, that is placed on the
            // badge center, and scale sets icon size relative to the badge. Each step and dark
            // pair has its own values, and every other case uses the default.
            int icon = CasterIcon(step, dark);
            (Vector2 focus, float scale) = (step, dark) switch
            {
                (2, true) => (new Vector2(0.498f, 0.487f), 0.98f),
                (2, false) => (new Vector2(0.495f, 0.491f), 0.98f),
                (4, false) => (new Vector2(0.5f, 0.489f), 0.88f),
                (4, true) => (new Vector2(0.501f, 0.493f), 0.85f),
                (8, false) => (new Vector2(0.495f, 0.516f), 0.87f),
                _ => (new Vector2(0.5f, 0.518f), 0.85f)
            };
            float iconSize = outer * scale;
            // For example, with outer 54 and scale 0.98, iconSize is 52.92, and a focus x of 0.495
            // puts the icon's left edge about 26.2 units left of center.
            Vector2 origin = center - focus * iconSize;
            Rect full = new Rect(origin.x, origin.y, iconSize, iconSize);
            if (reached)
                DrawHudGlyph(full, icon, false);
            else
            {
                // The plain icon is used only when no dormant copy has been cached for this id. In
                // that case it is drawn with a gray tint instead.
                Texture2D plain = HudIcon(icon);
                if (dormantSpellIcons.TryGetValue(icon, out Texture2D dormant))
                    GUI.DrawTexture(full, dormant, ScaleMode.ScaleToFit, true);
                else
                {
                    GUI.DrawTexture(full, plain, ScaleMode.ScaleToFit, true,
                        0f, new Color(0.36f, 0.36f, 0.36f), 0f, 0f);
                }
            }
            if (flash > 0f)
            {
                Color pulse = core;
                pulse.a = flash * 0.86f;
                // As the flash fades, the pulse star grows from 1.15 to 1.65 times the badge size
                // while its alpha drops toward 0.
                DrawCastStar(center, outer * (1.15f + (1f - flash) * 0.5f), pulse, false, true);
            }
            if (ready) DrawSpellReadySparks(center, size * (meteor ? 0.6f : .42f), accent, core, meteor);
        }

        /// <summary>
        /// Each spark loops its progress from 0 to 1 over time, and the 0.37 phase offset per spark
        /// keeps them out of step. Their base angles are 2.4 radians apart, and they drift outward
        /// from 46 to 64 units times size. Alpha follows sin(progress·π), so it is 0 at both ends
        /// and the wrap back to 0 never pops.
        /// </summary>
        private void DrawSpellReadySparks(Vector2 center, float size,
            Color accent, Color core, bool meteor)
        {
            float now = Time.unscaledTime;
            int count = meteor ? 7 : 4;
            for (int n = 0; n < count; n++)
            {
                float progress = Mathf.Repeat(now * (meteor ? 1.24f : 0.94f) + n * 0.37f, 1f);
                float angle = n * 2.4f + progress * 0.59f;
                float distance = (46f + progress * 18) * size;
                Vector2 point = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * distance;
                Color color = Color.Lerp(core, accent, progress);
                color.a = Mathf.Sin(progress * Mathf.PI);
                DrawCastStar(point, (meteor ? 26f : 22) * size, color, true, true);
            }
        }

        /// <summary>
        /// Resamples the source into a 128×128 texture, sampling at pixel centers. It reads mip
        /// level 3, or the last mip when the source has fewer levels, so a single-level source uses
        /// mip 0. Gray values are squeezed into 0.3–0.73 and alpha is cut to 78%, and the result
        /// replaces any earlier entry under this id.
        /// </summary>
        private void CacheDormantSpellIcon(int id, Texture2D source)
        {
            const int size = 128;
            Color32[] pixels = new Color32[size * size];
            int mip = Mathf.Min(3, source.mipmapCount - 1);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    Color color = source.GetPixelBilinear((x + 0.5f) / size, (y + 0.5f) / size, mip);
                    float value = 0.3f + color.grayscale * .43f;
                    pixels[y * size + x] = new Color(value, value, value, color.a * 0.78f);
                }
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = "Dormant spell HUD icon",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear
            };
            texture.SetPixels32(pixels);
            // Apply(true, true) rebuilds the mipmaps and marks the texture non-readable, so its
            // pixels cannot be read back on the CPU afterwards.
            texture.Apply(true, true);
            dormantSpellIcons[id] = texture;
        }

        private static string SpellVfxAsset(string asset, bool dark)
        {
            return dark ? "dark-" + asset : asset;
        }

        private static Color SpellVfxColor(Color fire, bool dark)
        {
            if (!dark) return fire;
            // The fire color is reduced to one heat value with weights 0.27/0.62/0.11, which sum
            // to 1, and looked up in the dark palette. The original alpha is kept.
            Color color = DarkHeatColor(fire.r * 0.27f + fire.g * .62f + fire.b * 0.11f);
            color.a = fire.a;
            return color;
        }

        /// <summary>
        /// The dark tint pins blue at 1 and lifts red and green toward 1, e.g. fire (1, 0.5, 0)
        /// becomes (1, 0.825, 1).
        /// </summary>
        private static Color SpellTextureTint(Color fire, bool dark)
        {
            return dark
                ? new Color(0.86f + .14f * fire.r, .65f + 0.35f * fire.g, 1f, fire.a)
                : fire;
        }

        private static Color32 DarkHeatColor(float heat)
        {
            return SampleDarkHeatColor(DarkHeatColors, heat);
        }

        private static Color32 DarkProjectileHeatColor(float heat)
        {
            return SampleDarkHeatColor(DarkProjectileHeatColors, heat);
        }

        /// <summary>
        /// Assumes stops in ascending heat order. The loop picks the first stop whose key is not
        /// below heat and blends toward it from the previous stop. For example, with stops (0,A),
        /// (0.5,B), (1,C), heat 0.75 gives t = 0.5 between B and C. Heat above the last key, or a
        /// one-entry palette, returns the last color.
        /// </summary>
        private static Color32 SampleDarkHeatColor(ValueTuple<float, Color32>[] palette, float heat)
        {
            heat = Mathf.Clamp01(heat);
            for (int index = 1; index < palette.Length; index++)
            {
                ValueTuple<float, Color32> stop = palette[index];
                if (!(heat > stop.Item1))
                {
                    ValueTuple<float, Color32> previous = palette[index - 1];
                    return Color32.Lerp(previous.Item2, stop.Item2,
                        (heat - previous.Item1) / (stop.Item1 - previous.Item1));
                }
            }
            return palette[palette.Length - 1].Item2;
        }

        /// <summary>
        /// The ramp has 256 entries, so a byte luminance indexes it directly. entry/255 maps index
        /// 0 to heat 0 and index 255 to heat 1.
        /// </summary>
        private static Color32[] BuildDarkTextureRamp(ValueTuple<float, Color32>[] palette)
        {
            Color32[] ramp = new Color32[256];
            for (int entry = 0; entry < ramp.Length; entry++)
                ramp[entry] = SampleDarkHeatColor(palette, entry / 255f);
            return ramp;
        }

        private static bool UsesDarkTextureRamp(string name)
        {
            return name.StartsWith("dark-", StringComparison.Ordinal)
                && name != "dark-meteor-stone";
        }

        /// <summary>
        /// Needs a CPU-readable texture for GetPixels32. The final Apply(true, true) makes the
        /// texture non-readable, so each texture can be recolored only once.
        /// </summary>
        private static void RecolorDarkSpellTexture(Texture2D texture, string name)
        {
            bool impactFlame = name == "dark-fire-impact-flame-atlas"
                || name == "dark-fire-impact-flame-tongue-atlas";
            bool dart = name == "dark-fire-dart";
            Color32[] ramp = dart ? DarkDartTextureRamp : DarkTextureRamp;
            bool additive = name.EndsWith("-glow", StringComparison.Ordinal)
                || name == "dark-fire-impact-afterglow";
            Color32[] pixels = texture.GetPixels32();
            // Pixels are read row by row starting at the bottom. The meteor fire atlas therefore
            // starts at the row three quarters of the way up and leaves its lower rows unchanged,
            // e.g. a 512×512 atlas starts at index 384·512.
            int meteorDebris = name == "dark-meteor-fire-atlas" ? texture.height * 3 / 4 * texture.width : 0;
            for (int index = meteorDebris; index < pixels.Length; index++)
            {
                Color32 source = pixels[index];
                // The weights 77+128+51 add up to 256, so shifting right by 8 keeps luminance in
                // 0–255, a valid ramp index.
                int luminance = (source.r * 77 + source.g * 128 + source.b * 51) >> 8;
                // Impact flames are brightened by 4/3 and capped at 255, e.g. 200 becomes 266,
                // which is capped to 255.
                if (impactFlame) luminance = Math.Min(255, luminance * 4 / 3);
                Color32 mapped = ramp[luminance];
                int alpha = source.a;
                // Both curves keep alpha 0 and 255 unchanged and lower the middle of the range.
                // With alpha 128, the additive or dart curve gives 91 and the impact-flame curve
                // gives 105.
                if (additive || dart) alpha = alpha * (110 + alpha * 145 / 255) / 255;
                else if (impactFlame) alpha = alpha * (166 + alpha * 89 / 255) / 255;
                mapped.a = (byte)alpha;
                pixels[index] = mapped;
            }
            texture.SetPixels32(pixels);
            texture.Apply(true, true);
        }

        /// <summary>
        /// HasHeldObjectAggro is false off the authority, so on other clients a cloak alone hides
        /// the player.
        /// </summary>
        private static bool IsHiddenFrom(Enemy enemy, PlayerAvatar player)
        {
            return IsStealthTarget(player)
                && !HasHeldObjectAggro(enemy, player);
        }

        private static bool HasHeldObjectAggro(Enemy enemy, PlayerAvatar player)
        {
            ClassModPlugin plugin = Active;
            if (!enemy || !player || plugin is null || !plugin.IsAuthority
                || !plugin.heldObjectAggro.TryGetValue(enemy, out List<HeldObjectAggro> contacts))
                return false;
            foreach (HeldObjectAggro contact in contacts)
                if (contact.Holder == player && plugin.ContactActive(contact)) return true;
            return false;
        }

        /// <summary>
        /// A contact counts as active only when every condition holds. It must have recorded
        /// collider pairs and an item that is active in the hierarchy. Both rigidbodies must still
        /// detect collisions, and the holder must still be cloaked and still grabbing the item. The
        /// holder's current UltimateUntil must equal the one stored when the contact was recorded,
        /// so a new cloak window voids old contacts. At least one collider pair must also have both
        /// colliders enabled and active.
        /// </summary>
        private bool ContactActive(HeldObjectAggro contact)
        {
            bool itemActive = contact.Pairs.Count > 0 && contact.Item
                && contact.Item.gameObject.activeInHierarchy;
            bool bodyActive = contact.EnemyRigidbody && contact.EnemyRigidbody.detectCollisions
                && contact.ItemRigidbody && contact.ItemRigidbody.detectCollisions;
            bool holding = contact.Item && contact.Item.playerGrabbing.Exists(grabber =>
                grabber && grabber.playerAvatar == contact.Holder);
            if (!itemActive || !bodyActive || !Cloaked(contact.Holder)
                || GetState(Actor(contact.Holder))?.UltimateUntil != contact.StealthUntil || !holding)
                return false;
            foreach ((Collider enemy, Collider item) in contact.Pairs.Values)
                if (enemy && enemy.enabled && enemy.gameObject.activeInHierarchy
                    && item && item.enabled && item.gameObject.activeInHierarchy)
                    return true;
            return false;
        }

        private void RecordHeldObjectContact(Enemy enemy, Collision collision) => RecordHeldObjectContact(enemy,
            collision.gameObject, collision.thisRigidbody, collision.rigidbody, collision.thisCollider, collision.collider);

        /// <summary>
        /// Only objects tagged "Phys Grab Object" are recorded, and items carrying a PlayerTumble
        /// are skipped. One record is kept per cloaked grabber that has a combat state. Records are
        /// matched on holder, item, cloak window and both rigidbodies, and each new collider pair
        /// is added to the matching record.
        /// </summary>
        private void RecordHeldObjectContact(Enemy enemy, GameObject other, Rigidbody enemyBody, Rigidbody itemBody,
            Collider enemyCollider, Collider itemCollider)
        {
            if (!enemy || !other || !other.CompareTag("Phys Grab Object")) return;
            if (!enemyBody || !itemBody || !enemyCollider || !itemCollider) return;
            PhysGrabObject item = other.GetComponentInParent<PhysGrabObject>();
            if (!item || item.GetComponent<PlayerTumble>()) return;
            heldObjectAggro.TryGetValue(enemy, out List<HeldObjectAggro> contacts);
            foreach (PhysGrabber grabber in item.playerGrabbing)
            {
                if (!grabber || !Cloaked(grabber.playerAvatar)) continue;
                CombatState state = GetState(Actor(grabber.playerAvatar));
                if (state == null) continue;
                // The enemy's list is created and stored only when the first qualifying grabber is
                // found, so holds by uncloaked players never leave empty lists behind.
                contacts ??= heldObjectAggro[enemy] = new List<HeldObjectAggro>();
                PlayerAvatar holder = grabber.playerAvatar;
                HeldObjectAggro contact = null;
                foreach (HeldObjectAggro existing in contacts)
                    if (existing.Holder == holder && existing.Item == item
                        && existing.StealthUntil == state.UltimateUntil
                        && existing.EnemyRigidbody == enemyBody
                        && existing.ItemRigidbody == itemBody)
                    {
                        contact = existing;
                        break;
                    }
                if (contact == null)
                    contacts.Add(contact = new HeldObjectAggro(
                        holder, item, enemyBody, itemBody, state.UltimateUntil));
                contact.Remember(enemyCollider, itemCollider);
            }
        }

        /// <summary>
        /// Authority only. When releasedItem is given, only contacts for that item are checked.
        /// Changes are collected first and applied after the loop, because the dictionary cannot be
        /// modified while it is being enumerated.
        /// </summary>
        private void RefreshHeldObjectAggro(PhysGrabObject releasedItem = null)
        {
            if (!IsAuthority || heldObjectAggro.Count == 0) return;
            List<Enemy> stale = null;
            foreach (KeyValuePair<Enemy, List<HeldObjectAggro>> pair in heldObjectAggro)
            {
                // A destroyed enemy is still a usable dictionary key, so it is collected here and
                // removed later by RefreshEnemyHeldObjectAggro.
                if (!pair.Key) { (stale ??= new List<Enemy>()).Add(pair.Key); continue; }
                foreach (HeldObjectAggro contact in pair.Value)
                    if (!releasedItem || contact.Item == releasedItem)
                        if (!ContactActive(contact))
                        {
                            (stale ??= new List<Enemy>()).Add(pair.Key);
                            // Stopping at the first inactive contact adds each enemy to the stale
                            // list only once.
                            break;
                        }
            }
            if (stale == null) return;
            foreach (Enemy enemy in stale)
                if (heldObjectAggro.TryGetValue(enemy, out List<HeldObjectAggro> contacts))
                    RefreshEnemyHeldObjectAggro(enemy, contacts);
        }

        /// <summary>
        /// Walking the list backwards lets RemoveAt run without skipping the next element. The
        /// enemy's entry is dropped once its list is empty.
        /// </summary>
        private void RefreshEnemyHeldObjectAggro(
            Enemy enemy, List<HeldObjectAggro> contacts)
        {
            if (!enemy) { heldObjectAggro.Remove(enemy); return; }
            List<HeldObjectAggro> stale = null;
            for (int index = contacts.Count - 1; index >= 0; index--)
            {
                HeldObjectAggro contact = contacts[index];
                if (ContactActive(contact)) continue;
                contacts.RemoveAt(index);
                (stale ??= new List<HeldObjectAggro>()).Add(contact);
            }
            if (contacts.Count == 0) heldObjectAggro.Remove(enemy);
            if (stale == null) return;
            HashSet<PlayerAvatar> released = new HashSet<PlayerAvatar>();
            foreach (HeldObjectAggro contact in stale)
            {
                PlayerAvatar player = contact.Holder;
                // A release happens only when the holder is still cloaked in the same window and
                // has no other active contact with this enemy. The HashSet makes sure each player
                // is released once, even when several of their contacts went stale.
                if (Cloaked(player)
                    && GetState(Actor(player))?.UltimateUntil == contact.StealthUntil
                    && !HasHeldObjectAggro(enemy, player) && released.Add(player))
                {
                    ClearStealthTarget(enemy, player);
                    ReleaseSpeciesContactTarget(enemy, player);
                }
            }
        }

        private static void ReleaseSpeciesContactTarget(Enemy enemy, PlayerAvatar holder)
        {
            if (!StealthCanRelease(enemy, holder)) return;
            ReleaseStealthAttackTargets(enemy, holder);
        }

        private static bool IsStealthTarget(PlayerAvatar player)
        {
            return Active?.Cloaked(player) == true;
        }

        private static bool SkipStealthPlayer(PlayerAvatar player)
        {
            return StealthPlayerDisabled(player) || IsStealthTarget(player);
        }

        /// <summary>
        /// Resets this player's vision count, triggered flag and on-screen observer flag, all keyed
        /// by photon view ID. Values are written only for keys that already exist, so no new
        /// entries are added.
        /// </summary>
        private static void ClearStealthVision(Enemy enemy, PlayerAvatar player)
        {
            EnemyVision vision = StealthVision(enemy);
            if (vision && StealthVisionPlayer(vision) == player) StealthVisionPlayer(vision) = null;
            if (!player.photonView) return;
            int viewID = player.photonView.ViewID;
            if (vision)
            {
                if (StealthVisionCount(vision).ContainsKey(viewID))
                    StealthVisionCount(vision)[viewID] = 0;
                if (StealthVisionTriggered(vision).ContainsKey(viewID))
                    StealthVisionTriggered(vision)[viewID] = false;
            }
            EnemyOnScreen enemyOnScreen = StealthOnScreen(enemy);
            if (enemyOnScreen && StealthObservers(enemyOnScreen).ContainsKey(viewID))
                StealthObservers(enemyOnScreen)[viewID] = false;
        }

        /// <summary>
        /// Returns true when the player is not hidden, so the caller carries on. Otherwise it
        /// forces result to false and returns false. With the default null enemy, a cloak alone
        /// counts as hidden.
        /// </summary>
        private static bool StealthGazePrefix(PlayerAvatar player, ref bool result,
            Enemy enemy = null)
        {
            if (!IsHiddenFrom(enemy, player)) return true;
            result = false;
            return false;
        }

        /// <summary>
        /// Returns true only if there is at least one valid grabber and every valid grabber is
        /// cloaked. An empty list, or one holding only null entries, gives false.
        /// </summary>
        private static bool OnlyStealthedGrabbers(List<PhysGrabber> grabbers)
        {
            bool found = false;
            foreach (PhysGrabber grabber in grabbers)
            {
                if (!grabber || !grabber.playerAvatar) continue;
                if (!IsStealthTarget(grabber.playerAvatar)) return false;
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Tries four lookups in order and stops at the first that finds a player: a PlayerTrigger
        /// on the collider, a parent PlayerController, a parent PlayerAvatar, then a parent
        /// PlayerTumble.
        /// </summary>
        private static PlayerAvatar HunterColliderPlayer(Collider collider)
        {
            if (!collider) return null;
            if (collider.TryGetComponent(out PlayerTrigger trigger)
                && trigger.PlayerAvatar) return trigger.PlayerAvatar;
            PlayerController controller = collider.GetComponentInParent<PlayerController>();
            if (controller && controller.playerAvatarScript) return controller.playerAvatarScript;
            PlayerAvatar avatar = collider.GetComponentInParent<PlayerAvatar>();
            if (avatar) return avatar;
            PlayerTumble tumble = collider.GetComponentInParent<PlayerTumble>();
            return tumble ? TumblePlayer(tumble) : null;
        }

        private static void ClearSpecialStealthTargets(Enemy enemy, PlayerAvatar player)
        {
            ReleaseStealthAttackTargets(enemy, player);
        }

        /// <summary>
        /// Runs only on the authority while combat is available. A player who is no longer cloaked,
        /// or whose held object still touches the enemy, is handed to ResumeStealthVictim and
        /// refused. While a contact probe is still pending, the release is just postponed, without
        /// resuming the victim.
        /// </summary>
        private static bool StealthCanRelease(Enemy enemy, PlayerAvatar player)
        {
            ClassModPlugin plugin = Active;
            if (!enemy || !player || plugin is not { IsAuthority: true, CombatAvailable: true }) return false;
            if (!IsStealthTarget(player))
            {
                plugin.ResumeStealthVictim(enemy, player);
                return false;
            }
            if (AwaitStealthHeldContact(player)) return false;
            if (!HasHeldObjectAggro(enemy, player)) return true;
            plugin.ResumeStealthVictim(enemy, player);
            return false;
        }
        /// <summary>
        /// Callers reach this only after IsStealthTarget has passed, so the player's state is
        /// expected to exist. The check gives the physics step a chance to report collisions from a
        /// held item before a release goes ahead.
        /// </summary>
        private static bool AwaitStealthHeldContact(PlayerAvatar player)
        {
            StealthContactProbe probe = StealthContactProbes.GetValue(player,
                _ => new StealthContactProbe());
            double until = Active.GetState(Active.Actor(player)).UltimateUntil;
            PhysGrabber grabber = player.physGrabber;
            PhysGrabObject item = grabber && grabber.grabbed ? HeldObject(player) : null;
            // A new cloak window restarts the probe with whatever the player holds now. Pending is
            // set only when an item is held.
            if (probe.Until != until)
            {
                probe.Until = until;
                probe.StartedFixedTime = Time.fixedTimeAsDouble;
                probe.Item = item;
                probe.Pending = item;
            }
            if (!probe.Pending) return false;
            if (!probe.Item || item != probe.Item)
            {
                probe.Pending = false;
                probe.Item = null;
                return false;
            }
            // While the same item is still held, the release waits if a fixed step is running or
            // fixed time has not moved past the probe's start. After that the probe ends and the
            // release is allowed.
            if (Time.inFixedTimeStep || Time.fixedTimeAsDouble <= probe.StartedFixedTime) return true;
            probe.Pending = false;
            probe.Item = null;
            return false;
        }

        private static void ReleaseStealthAttackTargets(Enemy enemy, PlayerAvatar player)
        {
            StealthMeleeRelease.Release(enemy, player);
            StealthCaptureRelease.Release(enemy, player);
            StealthSpecialRelease.Release(enemy, player);
            StealthRangedRelease.Release(enemy, player);
            StealthMiscRelease.Release(enemy, player);
        }

        /// <summary>
        /// Acts only when the enemy is chasing this player and the release is allowed. The chase is
        /// cleared locally before the release is published.
        /// </summary>
        private static void ReleaseCommonStealthTarget(Enemy enemy, PlayerAvatar player)
        {
            if (ChaseTarget(enemy) != player || !StealthCanRelease(enemy, player)) return;
            ClearPeerStealthChase(enemy, player);
            PublishStealthRelease(enemy, player);
        }

        private static void ClearPeerStealthChase(Enemy enemy, PlayerAvatar player)
        {
            if (ChaseTarget(enemy) != player) return;
            // Attack, grab and item-hold states fall back to SearchEnd, so the enemy does not stay
            // in an attack with no target. Other states are left as they are.
            if (ChaseState(enemy) is EnemyState.Attack or EnemyState.Attack2
                or EnemyState.Grab or EnemyState.ItemHold or EnemyState.Attack3)
                ChaseState(enemy) = EnemyState.SearchEnd;
            ChaseTarget(enemy) = null;
            ChaseView(enemy) = 0;
        }

        /// <summary>
        /// The release, received and sent tables are cleared whenever the combat stamp or the
        /// active scene handle changes.
        /// </summary>
        private void EnsureStealthReleaseScope()
        {
            int scene = SceneManager.GetActiveScene().handle;
            if (stealthReleaseStamp == CombatStamp && stealthReleaseScene == scene) return;
            releasedStealthVictims.Clear();
            receivedStealthReleases.Clear();
            sentStealthReleases.Clear();
            stealthReleaseStamp = CombatStamp;
            stealthReleaseScene = scene;
        }

        private static void PublishStealthRelease(Enemy enemy, PlayerAvatar player)
        {
            ClassModPlugin plugin = Active;
            if (plugin is not { IsAuthority: true, CombatAvailable: true }) return;
            // A missing state gives 0, and an already expired cloak also stops here, so nothing is
            // applied or sent.
            double until = plugin.GetState(plugin.Actor(player))?.UltimateUntil ?? 0;
            if (until <= plugin.Now) return;
            plugin.ApplyStealthPeerRelease(enemy, player, until);
            plugin.SendStealthReleaseMessage("stealth-release", enemy, player, until);
        }

        private void SendStealthReleaseMessage(string kind, Enemy enemy,
            PlayerAvatar player, double until, int targetActor = 0)
        {
            if (room == null || !enemy.TryGetComponent(out PhotonView enemyView)
                || enemyView.ViewID <= 0 || !player.photonView || player.photonView.ViewID <= 0) return;
            EnsureStealthReleaseScope();
            (int enemyID, int playerID) pair = (enemyView.ViewID, player.photonView.ViewID);
            // Send times rise strictly for each enemy and player pair. If Now is not later than
            // the last send, it becomes previous + 0.000001, e.g. 10.0 becomes 10.000001, because
            // receivers drop any send time that is not newer.
            double sent = Now;
            if (sentStealthReleases.TryGetValue(pair, out double previous) && sent <= previous)
                sent = previous + 0.000001;
            sentStealthReleases[pair] = sent;
            // The 7-item payload matches the layout that ReceiveStealthRelease checks. It goes to
            // one actor when targetActor is positive and to all other clients otherwise.
            PhotonNetwork.RaiseEvent(173, new object[]
            {
                Protocol, kind, enemyView.ViewID, player.photonView.ViewID,
                until, sent, CombatStamp
            }, targetActor > 0 ? new RaiseEventOptions { TargetActors = new[] { targetActor } }
                : new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            SendOptions.SendReliable);
        }

        private void ReceiveStealthRelease(int sender, object[] payload)
        {
            double now = Now;
            bool resume = payload.Length > 1 && payload[1] is string kind && kind == "stealth-resume";
            // A resume must carry until = 0. A release needs until later than now and at most
            // 30.5s ahead, and no more than 30.5s after sent. sent must fall between now−2 and
            // now+0.5. For example, with now 100 and sent 99.5, until 120 is accepted but until
            // 131 is rejected.
            if (!CombatAvailable || room == null || sender != room.MasterClientId
                || payload.Length != 7 || payload[0] as string != Protocol
                || payload[1] as string is not ("stealth-release" or "stealth-resume")
                || payload[2] is not int enemyID || enemyID <= 0
                || payload[3] is not int playerID || playerID <= 0
                || payload[4] is not double until || !double.IsFinite(until)
                || (resume ? until != 0 : until <= now || until > now + 30.5)
                || payload[5] is not double sent || !double.IsFinite(sent)
                || sent < now - 2 || sent > now + 0.5
                || !resume && (until < sent || until - sent > 30.5)
                || payload[6] as string != CombatStamp) return;
            EnsureStealthReleaseScope();
            (int enemyID, int playerID) pair = (enemyID, playerID);
            // Duplicate or out-of-order messages for the same pair are dropped here by comparing
            // send times.
            if (receivedStealthReleases.TryGetValue(pair, out double previous) && sent <= previous) return;
            PhotonView enemyView = PhotonView.Find(enemyID), playerView = PhotonView.Find(playerID);
            // Only messages for spawned monsters and players in the RangedSupport role are
            // applied. When the views cannot be resolved, the send time is not recorded.
            if (!enemyView || !playerView || !enemyView.TryGetComponent(out Enemy enemy)
                || !playerView.TryGetComponent(out PlayerAvatar player) || !SpawnedMonster(enemy)
                || roster.RoleOf(Actor(player)) != Role.RangedSupport) return;
            receivedStealthReleases[pair] = sent;
            // A resume only forgets the recorded release and leaves the chase state as it is.
            if (resume)
            {
                releasedStealthVictims.Remove((enemy, player));
                return;
            }
            ApplyStealthPeerRelease(enemy, player, until);
        }

        private void ApplyStealthPeerRelease(Enemy enemy, PlayerAvatar player, double until)
        {
            EnsureStealthReleaseScope();
            // A later release for the same enemy and player pair overwrites the stored until. The
            // chase is cleared before each release helper runs.
            releasedStealthVictims[(enemy, player)] = until;
            ClearPeerStealthChase(enemy, player);
            StealthMeleeRelease.ApplyPeerRelease(enemy, player);
            StealthCaptureRelease.ApplyPeerRelease(enemy, player);
            StealthSpecialRelease.ApplyPeerRelease(enemy, player);
            StealthRangedRelease.ApplyPeerRelease(enemy, player);
            StealthMiscRelease.ApplyPeerRelease(enemy, player);
        }
    }
}
