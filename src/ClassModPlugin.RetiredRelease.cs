/*
 * Makes enemies give up pursuit of a player, one enemy kind at a time, using Harmony accessors to
 * private fields and methods. Release picks a handler by component. Bang and Gnome units are
 * released as a group through their director, and the other kinds are released one by one. Each
 * handler checks StealthCanRelease, moves the enemy out of its pursuit or attack states through
 * UpdateState, and calls PublishStealthRelease. ApplyPeerRelease makes the same kind of change by
 * writing state fields directly. Prefixes on UpdateState, Throw and OnVision keep releasable
 * enemies from going back into attacks or seeing hidden players.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RepoClassMod;

public sealed partial class ClassModPlugin
{
    private static partial class StealthMiscRelease
    {
        /// <summary>
        /// Each FieldRef returns a ref to the named private field, so it can be read and also
        /// assigned, as the group releases and ApplyPeerRelease do with targets, items and impulse
        /// flags.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyBang, Enemy> BangEnemy =
            AccessTools.FieldRefAccess<EnemyBang, Enemy>("enemy");
        private static readonly AccessTools.FieldRef<EnemyGnome, Enemy> GnomeEnemy =
            AccessTools.FieldRefAccess<EnemyGnome, Enemy>("enemy");
        private static readonly AccessTools.FieldRef<EnemyDuck, Enemy> DuckEnemy =
            AccessTools.FieldRefAccess<EnemyDuck, Enemy>("enemy");
        private static readonly AccessTools.FieldRef<EnemyValuableThrower, Enemy> ThrowerEnemy =
            AccessTools.FieldRefAccess<EnemyValuableThrower, Enemy>("enemy");
        private static readonly AccessTools.FieldRef<EnemySpinny, Enemy> SpinnyEnemy =
            AccessTools.FieldRefAccess<EnemySpinny, Enemy>("enemy");
        private static readonly AccessTools.FieldRef<EnemyVirus, Enemy> VirusEnemy =
            AccessTools.FieldRefAccess<EnemyVirus, Enemy>("enemy");
        /// <summary>
        /// The head controller's field is named "Enemy" with a capital letter, unlike the other
        /// "enemy" fields.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyHeadController, Enemy> HeadEnemy =
            AccessTools.FieldRefAccess<EnemyHeadController, Enemy>("Enemy");
        private static readonly AccessTools.FieldRef<EnemyBangDirector, PlayerAvatar> BangTarget =
            AccessTools.FieldRefAccess<EnemyBangDirector, PlayerAvatar>("playerTarget");
        private static readonly AccessTools.FieldRef<EnemyGnomeDirector, PlayerAvatar> GnomeTarget =
            AccessTools.FieldRefAccess<EnemyGnomeDirector, PlayerAvatar>("playerTarget");
        private static readonly AccessTools.FieldRef<EnemyBangDirector, List<EnemyBang>> BangUnits =
            AccessTools.FieldRefAccess<EnemyBangDirector, List<EnemyBang>>("units");
        private static readonly AccessTools.FieldRef<EnemyGnomeDirector, List<EnemyGnome>> GnomeUnits =
            AccessTools.FieldRefAccess<EnemyGnomeDirector, List<EnemyGnome>>("gnomes");
        private static readonly AccessTools.FieldRef<EnemyDuck, PlayerAvatar> DuckTarget =
            AccessTools.FieldRefAccess<EnemyDuck, PlayerAvatar>("playerTarget");
        private static readonly AccessTools.FieldRef<EnemyValuableThrower, PlayerAvatar> ThrowerTarget =
            AccessTools.FieldRefAccess<EnemyValuableThrower, PlayerAvatar>("playerTarget");
        private static readonly AccessTools.FieldRef<EnemyValuableThrower, PhysGrabObject> ThrowerItem =
            AccessTools.FieldRefAccess<EnemyValuableThrower, PhysGrabObject>("valuableTarget");
        private static readonly AccessTools.FieldRef<EnemySpinny, PlayerAvatar> SpinnyTarget =
            AccessTools.FieldRefAccess<EnemySpinny, PlayerAvatar>("playerTarget");
        private static readonly AccessTools.FieldRef<EnemyVirus, PlayerAvatar> VirusTarget =
            AccessTools.FieldRefAccess<EnemyVirus, PlayerAvatar>("targetPlayer");
        /// <summary>
        /// The stateImpulse flags are set together with a direct currentState write in
        /// ApplyPeerRelease, which bypasses UpdateState.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyBang, bool> BangImpulse =
            AccessTools.FieldRefAccess<EnemyBang, bool>("stateImpulse");
        private static readonly AccessTools.FieldRef<EnemyGnome, bool> GnomeImpulse =
            AccessTools.FieldRefAccess<EnemyGnome, bool>("stateImpulse");
        private static readonly AccessTools.FieldRef<EnemyDuck, bool> DuckImpulse =
            AccessTools.FieldRefAccess<EnemyDuck, bool>("stateImpulse");
        private static readonly AccessTools.FieldRef<EnemyValuableThrower, bool> ThrowerImpulse =
            AccessTools.FieldRefAccess<EnemyValuableThrower, bool>("stateImpulse");
        private static readonly AccessTools.FieldRef<EnemySpinny, bool> SpinnyImpulse =
            AccessTools.FieldRefAccess<EnemySpinny, bool>("stateImpulse");
        private static readonly AccessTools.FieldRef<EnemyVirus, bool> VirusImpulse =
            AccessTools.FieldRefAccess<EnemyVirus, bool>("stateImpulse");

        /// <summary>
        /// These delegates are bound to the private UpdateState methods. Harmony patches the method
        /// itself, so calls through ChangeBang and ChangeGnome still go through BangReentry and
        /// GnomeReentry below. Those prefixes let Despawn through because it is not an offensive
        /// state.
        /// </summary>
        private static readonly System.Action<EnemyBang, EnemyBang.State> ChangeBang =
            AccessTools.MethodDelegate<System.Action<EnemyBang, EnemyBang.State>>(
                AccessTools.Method(typeof(EnemyBang), "UpdateState"));
        private static readonly System.Action<EnemyGnome, EnemyGnome.State> ChangeGnome =
            AccessTools.MethodDelegate<System.Action<EnemyGnome, EnemyGnome.State>>(
                AccessTools.Method(typeof(EnemyGnome), "UpdateState"));
        private static readonly System.Action<EnemyDuck, EnemyDuck.State> ChangeDuck =
            AccessTools.MethodDelegate<System.Action<EnemyDuck, EnemyDuck.State>>(
                AccessTools.Method(typeof(EnemyDuck), "UpdateState"));
        private static readonly System.Action<EnemyValuableThrower, EnemyValuableThrower.State> ChangeThrower =
            AccessTools.MethodDelegate<System.Action<EnemyValuableThrower, EnemyValuableThrower.State>>(
                AccessTools.Method(typeof(EnemyValuableThrower), "UpdateState"));
        private static readonly System.Action<EnemySpinny, EnemySpinny.State> ChangeSpinny =
            AccessTools.MethodDelegate<System.Action<EnemySpinny, EnemySpinny.State>>(
                AccessTools.Method(typeof(EnemySpinny), "UpdateState"));
        private static readonly System.Action<EnemyVirus, EnemyVirus.State> ChangeVirus =
            AccessTools.MethodDelegate<System.Action<EnemyVirus, EnemyVirus.State>>(
                AccessTools.Method(typeof(EnemyVirus), "UpdateState"));
        private static readonly System.Action<EnemyBangDirector, EnemyBangDirector.State> ChangeBangDirector =
            AccessTools.MethodDelegate<System.Action<EnemyBangDirector, EnemyBangDirector.State>>(
                AccessTools.Method(typeof(EnemyBangDirector), "UpdateState"));
        private static readonly System.Action<EnemyGnomeDirector, EnemyGnomeDirector.State> ChangeGnomeDirector =
            AccessTools.MethodDelegate<System.Action<EnemyGnomeDirector, EnemyGnomeDirector.State>>(
                AccessTools.Method(typeof(EnemyGnomeDirector), "UpdateState"));
        /// <summary>
        /// Binds UpdatePlayerTarget, which ReleaseSpinny calls with -1 after it publishes the
        /// release.
        /// </summary>
        private static readonly System.Action<EnemySpinny, int> SetSpinnyTarget =
            AccessTools.MethodDelegate<System.Action<EnemySpinny, int>>(
                AccessTools.Method(typeof(EnemySpinny), "UpdatePlayerTarget"));

        /// <summary>
        /// Components are checked in a fixed order and the first match is acted on. A Bang or Gnome
        /// with no live director does not return; it falls through to the later checks and can
        /// still reach the EnemyHeadController case.
        /// </summary>
        internal static void Release(Enemy enemy, PlayerAvatar player)
        {
            if (enemy.TryGetComponent<EnemyBang>(out var bang))
            {
                var director = EnemyBangDirector.instance;
                // Both tests are needed: is not null catches a real null reference, and Unity's
                // implicit bool also rejects a destroyed director.
                if (director is not null && director)
                {
                    ReleaseBangGroup(director, player);
                    return;
                }
            }

            if (enemy.TryGetComponent<EnemyGnome>(out var gnome))
            {
                var director = EnemyGnomeDirector.instance;
                if (director is not null && director)
                {
                    ReleaseGnomeGroup(director, player);
                    return;
                }
            }

            if (enemy.TryGetComponent<EnemyDuck>(out var duck)) { ReleaseDuck(duck, enemy, player); return; }
            if (enemy.TryGetComponent<EnemyValuableThrower>(out var thrower)) { ReleaseThrower(thrower, enemy, player); return; }
            if (enemy.TryGetComponent<EnemySpinny>(out var spinny)) { ReleaseSpinny(spinny, enemy, player); return; }
            if (enemy.TryGetComponent<EnemyVirus>(out var virus)) { ReleaseVirus(virus, enemy, player); return; }
            // Enemies with only a head controller take the shared release path, with no per-type
            // state change.
            if (enemy.TryGetComponent<EnemyHeadController>(out _))
                ReleaseCommonStealthTarget(enemy, player);
        }

        /// <summary>
        /// On the authority, group and unit releases and the reentry prefixes all require the
        /// director to be in one of these two states.
        /// </summary>
        private static bool BangPlayerAttack(EnemyBangDirector director) =>
            director.currentState is EnemyBangDirector.State.Attack or EnemyBangDirector.State.Instant1;

        private static bool GnomePlayerAttack(EnemyGnomeDirector director) =>
            director.currentState is EnemyGnomeDirector.State.Attack or EnemyGnomeDirector.State.Instant1;

        /// <summary>
        /// These are the offensive states for a Bang unit. Only units in one of them are despawned,
        /// and BangReentry blocks switching into them.
        /// </summary>
        private static bool BangOffensive(EnemyBang.State state) =>
            state is EnemyBang.State.Attack1 or EnemyBang.State.Attack2 or EnemyBang.State.Attack2Start
                or EnemyBang.State.Attack2Shoot or EnemyBang.State.Attack2Stuck
                or EnemyBang.State.Attack2StuckMouth or EnemyBang.State.Attack2Reposition;

        private static bool GnomeOffensive(EnemyGnome.State state) =>
            state is EnemyGnome.State.Instant or EnemyGnome.State.Delay or EnemyGnome.State.Flick
                or EnemyGnome.State.HurtStart or EnemyGnome.State.Chase
                or EnemyGnome.State.Notice or EnemyGnome.State.Attack or EnemyGnome.State.Own;

        /// <summary>
        /// A unit already outside the offensive states is left alone, and no release is published
        /// for it.
        /// </summary>
        private static void ReleaseBangUnit(EnemyBang bang, PlayerAvatar player)
        {
            var enemy = BangEnemy(bang);
            if (!StealthCanRelease(enemy, player) || !BangOffensive(bang.currentState))
                return;
            ChangeBang(bang, EnemyBang.State.Despawn);
            PublishStealthRelease(enemy, player);
        }

        private static void ReleaseGnomeUnit(EnemyGnome gnome, PlayerAvatar player)
        {
            var enemy = GnomeEnemy(gnome);
            if (!StealthCanRelease(enemy, player) || !GnomeOffensive(gnome.currentState))
                return;
            ChangeGnome(gnome, EnemyGnome.State.Despawn);
            PublishStealthRelease(enemy, player);
        }

        /// <summary>
        /// Runs only on the authority, and nothing happens when Active is null. It also needs the
        /// player to be the director's current target, the director to be attacking, and
        /// IsStealthTarget to hold for that player.
        /// </summary>
        private static void ReleaseBangGroup(EnemyBangDirector director, PlayerAvatar player)
        {
            if (Active?.IsAuthority != true || BangTarget(director) != player || !BangPlayerAttack(director) || !IsStealthTarget(player))
                return;

            // Every releasable unit is despawned, but a single unreleasable active unit keeps the
            // director on its target. Example: three active units where the second fails
            // StealthCanRelease give two despawns and blocked true, and the director stays in
            // Attack.
            var blocked = false;
            foreach (var unit in BangUnits(director))
            {
                // Units that are null, destroyed or inactive are skipped and cannot block the
                // group.
                if (unit is null || !unit || !unit.gameObject.activeInHierarchy)
                    continue;
                if (!StealthCanRelease(BangEnemy(unit), player))
                    blocked = true;
                else
                    ReleaseBangUnit(unit, player);
            }

            if (blocked)
                return;

            // This is reached only when no active unit blocked. The director drops its target and
            // goes back to Roam.
            BangTarget(director) = null;
            ChangeBangDirector(director, EnemyBangDirector.State.Roam);
        }

        /// <summary>
        /// Follows the same rules as ReleaseBangGroup, applied to the gnome director and its gnomes
        /// list.
        /// </summary>
        private static void ReleaseGnomeGroup(EnemyGnomeDirector director, PlayerAvatar player)
        {
            if (Active?.IsAuthority != true || GnomeTarget(director) != player || !GnomePlayerAttack(director) || !IsStealthTarget(player))
                return;

            var blocked = false;
            foreach (var unit in GnomeUnits(director))
            {
                if (unit is null || !unit || !unit.gameObject.activeInHierarchy)
                    continue;
                if (!StealthCanRelease(GnomeEnemy(unit), player))
                    blocked = true;
                else
                    ReleaseGnomeUnit(unit, player);
            }

            if (blocked)
                return;

            GnomeTarget(director) = null;
            ChangeGnomeDirector(director, EnemyGnomeDirector.State.Roam);
        }

        private static bool DuckAttack(EnemyDuck.State state) =>
            state is EnemyDuck.State.LookUnder or EnemyDuck.State.Jumpscare
                or EnemyDuck.State.PlungerStart or EnemyDuck.State.Plunge or EnemyDuck.State.PlungeEnd;

        /// <summary>
        /// Maps a pursuit state to the state the duck ends in. Attack states go to Investigate, and
        /// Chase and Vision go to Idle. Anything else goes to Despawn, which among DuckPursuit
        /// states means Noticed or Stunned. Example: Plunge gives Investigate, and Noticed gives
        /// Despawn.
        /// </summary>
        private static EnemyDuck.State DuckEndState(EnemyDuck.State state) =>
            DuckAttack(state) ? EnemyDuck.State.Investigate
            : state is EnemyDuck.State.Chase or EnemyDuck.State.Vision ? EnemyDuck.State.Idle
            : EnemyDuck.State.Despawn;

        private static bool DuckPursuit(EnemyDuck.State state) =>
            DuckAttack(state) || state is EnemyDuck.State.Vision or EnemyDuck.State.Noticed
                or EnemyDuck.State.Stunned or EnemyDuck.State.Chase;

        /// <summary>
        /// The duck must be targeting this player. States outside DuckPursuit are left unchanged,
        /// but the release is still published, and the duck's target field is not cleared here.
        /// </summary>
        private static void ReleaseDuck(EnemyDuck duck, Enemy enemy, PlayerAvatar player)
        {
            if (DuckTarget(duck) != player || !StealthCanRelease(enemy, player))
                return;
            if (DuckPursuit(duck.currentState))
                ChangeDuck(duck, DuckEndState(duck.currentState));
            PublishStealthRelease(enemy, player);
        }

        private static bool ThrowerPursuit(EnemyValuableThrower.State state) =>
            state is EnemyValuableThrower.State.Chase or EnemyValuableThrower.State.ValuableScan
                or EnemyValuableThrower.State.ValuableCarry or EnemyValuableThrower.State.ValuableThrow
                or EnemyValuableThrower.State.ValuableUnable or EnemyValuableThrower.State.ValuableReady1;

        private static void ReleaseThrower(EnemyValuableThrower thrower, Enemy enemy, PlayerAvatar player)
        {
            if (ThrowerTarget(thrower) != player || !StealthCanRelease(enemy, player))
                return;
            // While the thrower holds or is about to throw an item, ResetMass and
            // ResetIndestructible are called on that item. The item reference itself is kept here.
            if (thrower.currentState is EnemyValuableThrower.State.ValuableCarry
                or EnemyValuableThrower.State.ValuableThrow or EnemyValuableThrower.State.ValuableReady1)
            {
                var item = ThrowerItem(thrower);
                if (item is not null && item)
                {
                    item.ResetMass();
                    item.ResetIndestructible();
                }
            }
            // ValuableScan goes back to Roaming. Every other pursuit state, including the carry
            // and throw states, goes to Deactivate.
            if (ThrowerPursuit(thrower.currentState))
                ChangeThrower(thrower, thrower.currentState == EnemyValuableThrower.State.ValuableScan
                    ? EnemyValuableThrower.State.Roaming : EnemyValuableThrower.State.Deactivate);
            PublishStealthRelease(enemy, player);
        }

        private static bool SpinnyRoulette(EnemySpinny.State state) =>
            state is EnemySpinny.State.RouletteStart or EnemySpinny.State.Roulette
                or EnemySpinny.State.RouletteRotate or EnemySpinny.State.RouletteStop
                or EnemySpinny.State.RouletteResult;

        private static void ReleaseSpinny(EnemySpinny spinny, Enemy enemy, PlayerAvatar player)
        {
            if (SpinnyTarget(spinny) != player || !StealthCanRelease(enemy, player))
                return;
            // Roulette states end through RouletteEnd, and Investigate and Chase fall back to
            // Roaming. Any other state keeps running.
            if (SpinnyRoulette(spinny.currentState))
                ChangeSpinny(spinny, EnemySpinny.State.RouletteEnd);
            else if (spinny.currentState is EnemySpinny.State.Investigate or EnemySpinny.State.Chase)
                ChangeSpinny(spinny, EnemySpinny.State.Roaming);
            PublishStealthRelease(enemy, player);
            // Runs for every release that passed the checks, whatever the state was, after
            // PublishStealthRelease.
            SetSpinnyTarget(spinny, -1);
        }

        private static bool VirusPursuit(EnemyVirus.State state) =>
            state is EnemyVirus.State.Vision or EnemyVirus.State.Noticed
                or EnemyVirus.State.Chase or EnemyVirus.State.KillPlayer;

        private static void ReleaseVirus(EnemyVirus virus, Enemy enemy, PlayerAvatar player)
        {
            if (VirusTarget(virus) != player || !StealthCanRelease(enemy, player))
                return;
            // Every pursuit state, KillPlayer included, goes to Reset.
            if (VirusPursuit(virus.currentState))
                ChangeVirus(virus, EnemyVirus.State.Reset);
            PublishStealthRelease(enemy, player);
        }

        /// <summary>
        /// This is the peer-side counterpart of Release. It writes currentState and stateImpulse
        /// directly instead of calling UpdateState, so neither StealthCanRelease nor the reentry
        /// prefixes are involved. It uses an else-if chain, so a Bang or Gnome does not fall
        /// through to the later types.
        /// </summary>
        internal static void ApplyPeerRelease(Enemy enemy, PlayerAvatar player)
        {
            if (enemy.TryGetComponent<EnemyBang>(out var bang))
            {
                var director = EnemyBangDirector.instance;
                // Unlike Release, each Bang unit is despawned on its own here. This happens when
                // the director exists, is not in Cooldown, and targets this player or no live
                // player. The director's own target and state are not changed.
                if (director && director.currentState != EnemyBangDirector.State.Cooldown &&
                    (BangTarget(director) == player || !BangTarget(director)) &&
                    BangOffensive(bang.currentState))
                {
                    bang.currentState = EnemyBang.State.Despawn;
                    BangImpulse(bang) = true;
                }
            }
            else if (enemy.TryGetComponent<EnemyGnome>(out var gnome))
            {
                var director = EnemyGnomeDirector.instance;
                if (director && director.currentState != EnemyGnomeDirector.State.Cooldown &&
                    (GnomeTarget(director) == player || !GnomeTarget(director)) &&
                    GnomeOffensive(gnome.currentState))
                {
                    gnome.currentState = EnemyGnome.State.Despawn;
                    GnomeImpulse(gnome) = true;
                }
            }
            else if (enemy.TryGetComponent<EnemyDuck>(out var duck) && DuckTarget(duck) == player)
            {
                if (DuckPursuit(duck.currentState))
                {
                    duck.currentState = DuckEndState(duck.currentState);
                    DuckImpulse(duck) = true;
                }
                // The target is cleared even when the duck was in no pursuit state.
                DuckTarget(duck) = null;
            }
            else if (enemy.TryGetComponent<EnemyValuableThrower>(out var thrower) &&
                     ThrowerTarget(thrower) == player)
            {
                if (ThrowerPursuit(thrower.currentState))
                {
                    thrower.currentState = thrower.currentState == EnemyValuableThrower.State.ValuableScan
                        ? EnemyValuableThrower.State.Roaming : EnemyValuableThrower.State.Deactivate;
                    ThrowerImpulse(thrower) = true;
                }
                // Unlike ReleaseThrower, the item reference is cleared here without calling
                // ResetMass or ResetIndestructible.
                ThrowerItem(thrower) = null;
                ThrowerTarget(thrower) = null;
            }
            else if (enemy.TryGetComponent<EnemySpinny>(out var spinny) && SpinnyTarget(spinny) == player)
            {
                // Uses the same mapping as ReleaseSpinny: roulette states go to RouletteEnd, and
                // Investigate and Chase go to Roaming.
                if (SpinnyRoulette(spinny.currentState) || spinny.currentState is EnemySpinny.State.Investigate or EnemySpinny.State.Chase)
                {
                    spinny.currentState = SpinnyRoulette(spinny.currentState)
                        ? EnemySpinny.State.RouletteEnd : EnemySpinny.State.Roaming;
                    SpinnyImpulse(spinny) = true;
                }
                SpinnyTarget(spinny) = null;
            }
            else if (enemy.TryGetComponent<EnemyVirus>(out var virus) && VirusTarget(virus) == player)
            {
                if (VirusPursuit(virus.currentState))
                {
                    virus.currentState = EnemyVirus.State.Reset;
                    VirusImpulse(virus) = true;
                }
                VirusTarget(virus) = null;
            }
        }

        /// <summary>
        /// Returns true for a Gnome unless it is in Own, for a Duck unless it is in a DuckAttack
        /// state, and for a Virus unless it is in KillPlayer. Any other enemy, including a Bang,
        /// gives false. Example: a duck in Chase gives true, and one in Plunge gives false.
        /// </summary>
        internal static bool BlocksRetiredMeleeHit(Enemy enemy)
        {
            if (enemy.TryGetComponent<EnemyGnome>(out var gnome))
                return gnome.currentState != EnemyGnome.State.Own;
            if (enemy.TryGetComponent<EnemyDuck>(out var duck))
                return !DuckAttack(duck.currentState);
            return enemy.TryGetComponent<EnemyVirus>(out var virus) &&
                virus.currentState != EnemyVirus.State.KillPlayer;
        }

        /// <summary>
        /// Dispatches on the runtime type of the instance. Directors release their whole group for
        /// their own target. Bang and Gnome units act only while their director is attacking, and
        /// they use the director's target. The other kinds use their own target field.
        /// </summary>
        private static void Prefix(object __instance)
        {
            switch (__instance)
            {
                case EnemyBangDirector bangDirector:
                {
                    var player = BangTarget(bangDirector);
                    // Using is not null together with the implicit bool rejects both a missing
                    // player and a destroyed one.
                    if (player is not null && player)
                        ReleaseBangGroup(bangDirector, player);
                    return;
                }
                case EnemyGnomeDirector gnomeDirector:
                {
                    var player = GnomeTarget(gnomeDirector);
                    if (player is not null && player)
                        ReleaseGnomeGroup(gnomeDirector, player);
                    return;
                }
                case EnemyBang bang:
                {
                    var director = EnemyBangDirector.instance;
                    if (director is null || !director || !BangPlayerAttack(director))
                        return;
                    var player = BangTarget(director);
                    if (player is not null && player)
                        ReleaseBangUnit(bang, player);
                    return;
                }
                case EnemyGnome gnome:
                {
                    var director = EnemyGnomeDirector.instance;
                    if (director is null || !director || !GnomePlayerAttack(director))
                        return;
                    var player = GnomeTarget(director);
                    if (player is not null && player)
                        ReleaseGnomeUnit(gnome, player);
                    return;
                }
                case EnemyDuck duck:
                {
                    var player = DuckTarget(duck);
                    if (player is not null && player)
                        ReleaseDuck(duck, DuckEnemy(duck), player);
                    return;
                }
                case EnemyValuableThrower thrower:
                {
                    var player = ThrowerTarget(thrower);
                    if (player is not null && player)
                        ReleaseThrower(thrower, ThrowerEnemy(thrower), player);
                    return;
                }
                case EnemySpinny spinny:
                {
                    var player = SpinnyTarget(spinny);
                    if (player is not null && player)
                        ReleaseSpinny(spinny, SpinnyEnemy(spinny), player);
                    return;
                }
                case EnemyVirus virus:
                {
                    var player = VirusTarget(virus);
                    if (player is not null && player)
                        ReleaseVirus(virus, VirusEnemy(virus), player);
                    return;
                }
                case EnemyHeadController head:
                {
                    var enemy = HeadEnemy(head);
                    if (!enemy)
                        return;
                    // The head controller's target comes from ChaseTarget. Unlike the Release
                    // path, StealthCanRelease is checked here before ReleaseCommonStealthTarget is
                    // called.
                    var player = ChaseTarget(enemy);
                    if (player is not null && player && StealthCanRelease(enemy, player))
                        ReleaseCommonStealthTarget(enemy, player);
                    return;
                }
            }
        }

        [HarmonyPatch(typeof(EnemyBang), "UpdateState")]
        private static class BangReentry
        {
            /// <summary>
            /// Returning false skips UpdateState. The change is skipped only when the requested
            /// state is offensive, the director exists and is attacking, and StealthCanRelease
            /// allows this unit and the director's target. A missing director always lets the
            /// original run.
            /// </summary>
            private static bool Prefix(EnemyBang __instance, EnemyBang.State __0, Enemy ___enemy)
            {
                var director = EnemyBangDirector.instance;
                return !BangOffensive(__0) || !director || !BangPlayerAttack(director) ||
                    !StealthCanRelease(___enemy, BangTarget(director));
            }
        }

        [HarmonyPatch(typeof(EnemyGnome), "UpdateState")]
        private static class GnomeReentry
        {
            /// <summary>
            /// Follows the same rule for gnomes. The instance is not needed because the director
            /// holds the target.
            /// </summary>
            private static bool Prefix(EnemyGnome.State __0, Enemy ___enemy)
            {
                var director = EnemyGnomeDirector.instance;
                return !GnomeOffensive(__0) || !director || !GnomePlayerAttack(director) ||
                    !StealthCanRelease(___enemy, GnomeTarget(director));
            }
        }

        [HarmonyPatch(typeof(EnemyValuableThrower), "Throw")]
        private static class DelayedThrow
        {
            /// <summary>
            /// Throw runs normally when the target is missing or not releasable. Otherwise the
            /// thrower is released instead, which resets a held item in the carry states, and Throw
            /// is skipped.
            /// </summary>
            private static bool Prefix(EnemyValuableThrower __instance, Enemy ___enemy)
            {
                var player = ThrowerTarget(__instance);
                if (!player || !StealthCanRelease(___enemy, player))
                    return true;
                ReleaseThrower(__instance, ___enemy, player);
                return false;
            }
        }
    }

    [HarmonyPatch]
    private static class StealthSharedMonsterVision
    {
        /// <summary>
        /// Patches OnVision on both Bang and Gnome with the single prefix below.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemyBang), "OnVision");
            yield return AccessTools.Method(typeof(EnemyGnome), "OnVision");
        }

        /// <summary>
        /// OnVision runs normally when StealthVision yields nothing. It is skipped only when
        /// IsHiddenFrom reports that the player from StealthVisionPlayer is hidden from this enemy.
        /// </summary>
        static bool Prefix(Enemy ___enemy)
        {
            var vision = StealthVision(___enemy);
            return !vision || !IsHiddenFrom(___enemy, StealthVisionPlayer(vision));
        }
    }
}
