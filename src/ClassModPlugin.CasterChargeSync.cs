/*
 * Builds the Caster's spell-charge sounds in code and keeps Caster charge state in step between
 * clients over Photon event 173. The publish methods send "caster-charge", "ready" and
 * "cast-break" payloads to the other clients. The receive methods check every field, the actor's
 * role and the combat stamp before they write into that actor's CombatState or play an effect.
 * UpdateRemoteCasterChargeVisuals turns that state into one CasterChargeVisualState per remote
 * actor. It points activeCasterChargeVisuals at each one in turn, so the shared audio, aura and
 * circle updaters draw into that actor's visuals through the ref accessors at the end. Clips are
 * mono at 22050 Hz and are cached in fields until ReleaseCastAudio destroys them.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
#nullable disable

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    /// <summary>
    /// Plays the interruption of another actor's cast at a world position: a spatial one-shot sound
    /// and then the spark burst. The spark still plays when the cast cue volume is zero.
    /// </summary>
    private void PlayRemoteCastBreak(int actor, Vector3 center, Vector3 aim, bool dark)
    {
        // Stops any ready cue still sounding from that actor's charge visuals, so the break cuts
        // it off.
        if (remoteCasterChargeVisuals.TryGetValue(actor, out var visual)
            && ((UnityEngine.Object)visual.ReadySource))
            visual.ReadySource.Stop();
        float cast = castCueVolume.Value;
        if (cast > 0f)
        {
            AudioClip clip = CastBreakClip();
            // A throwaway object carries the positional source. It is destroyed 0.1 s after the
            // clip would end, so the one-shot is not cut short.
            GameObject gameObject = new GameObject("Spell interruption sound")
            {
                transform = { position = center }
            };
            AudioSource audio = CreateSpatialCastSource(gameObject, actor);
            // The break is boosted against the cue setting and then capped. For example, a volume
            // of 0.4 plays at 0.7, and 0.6 plays at 1.
            audio.PlayOneShot(clip, Mathf.Clamp01(cast * 1.75f));
            UnityEngine.Object.Destroy(gameObject, clip.length + .1f);
        }
        PlayCastBreakSpark(center, aim, dark);
    }

    /// <summary>
    /// Returns the looping charge hum, built on first use and cached in darkChargeHum or castHum.
    /// Later calls reuse that clip.
    /// </summary>
    private AudioClip ChargeHum(bool dark)
    {
        if (dark)
        {
            if (!darkChargeHum)
                darkChargeHum = MakeDarkCue(DarkCue.Charge, 0);
            return darkChargeHum;
        }
        if (!(bool)castHum)
        {
            // 22050 samples at the 22050 Hz clip rate make one second. The phase runs once from 0
            // to 2π over the buffer, so phase*96 is a 96 Hz tone and phase*2 is a 2 Hz wobble.
            const int Count = 22050;
            float[] samples = new float[Count];
            for (int i = 0; i < Count; i++)
            {
                float phase = 2f * Mathf.PI * i / Count;
                float vib = Mathf.Sin(phase * 2f);
                // Every partial and the wobble complete a whole number of cycles in the second, so
                // the buffer ends where it began and loops without a click. The 96 Hz and 241 Hz
                // partials are frequency-wobbled; the 144 Hz one is steady.
                samples[i] = 0.24f * Mathf.Sin(phase * 96f + vib * 0.45f)
                    + 0.13f * Mathf.Sin(phase * 144f)
                    + 0.063f * Mathf.Sin(phase * 241f + vib);
            }
            castHum = MakeCastClip("Spell charge hum", samples);
        }
        return castHum;
    }

    private AudioClip CastStageCue(int stage, bool dark)
    {
        // Maps stage 2 to slot 0, stage 4 to slot 1 and every other stage, such as 8, to slot 2.
        // Dark and light cues are cached in separate arrays with the same layout.
        int i = stage == 2 ? 0 : stage == 4 ? 1 : 2;
        AudioClip[] cues = dark ? darkStageCues : castStages;
        if (!(bool)cues[i])
            cues[i] = dark ? MakeDarkCue(DarkCue.Release, stage) : MakeCastStageCue(stage);
        return cues[i];
    }

    /// <summary>
    /// The source sits on the plugin's own object with spatialBlend 0, so the local player's cues
    /// are heard flat rather than from a position.
    /// </summary>
    private AudioSource CreateCastSource(bool loop)
    {
        AudioSource audio = gameObject.AddComponent<AudioSource>();
        audio.playOnAwake = false;
        audio.spatialBlend = 0f;
        audio.loop = loop;
        SetSkillAudioVolume(audio, 1f, false, LocalActor);
        return audio;
    }

    private static AudioClip MakeCastStageCue(int stage)
    {
        // Any stage other than 2 or 4 takes the low set and the longest length. Only stage 8 also
        // takes the thunder branch below; any other value gets shimmer notes on the low set.
        float[] notes = stage switch
        {
            4 => new[] { 293.66f, 440f, 554.37f, 659.25f, 880f }, // D4 A4 C#5 E5 A5
            2 => new[] { 392f, 493.88f, 587.33f, 739.99f },       // G4 B4 D5 F#5
            _ => new[] { 49f, 65.41f, 98f, 130.81f },             // G1 C2 G2 C3
        };
        float length = stage switch { 4 => 1.25f, 2 => .92f, _ => 2.15f };
        // For example, stage 4 lasts 1.25 s and gives (int)27562.5 = 27562 samples.
        int count = (int)(22050 * length);
        float[] samples = new float[count];
        for (int i = 0; i < count; i++)
        {
            float time = i / 22050f;
            // The overall fade runs smoothly from 1 at the start to 0 at the clip's end, on top of
            // each note's own envelope.
            float envelope = 1f - Mathf.SmoothStep(0f, 1f, time / length);
            for (int j = 0; j < notes.Length; j++)
            {
                // Notes enter one after another as an arpeggio: 78 ms apart, or 90 ms for stage 8.
                // Each note's local time stays negative, and the note silent, until its turn.
                float local = time - j * (stage == 8 ? 0.09f : 0.078f);
                if (local <= 0f) continue;
                if (stage == 8)
                {
                    // Thunder: a low strike with a slow tremble instead of a bell.
                    float phase = 2f * Mathf.PI * notes[j] * local;
                    // The strike swells over 160 ms and decays slowly, and a 21-rad/s tremble
                    // scales it between 0.76 and 1.
                    float env = Mathf.SmoothStep(0f, 1f, local / 0.16f) * Mathf.Exp(-0.85f * local);
                    float shake = 0.88f + 0.12f * Mathf.Sin(local * 21f);
                    samples[i] += (Mathf.Sin(phase) + 0.29f * Mathf.Sin(phase * 2f)
                        + .1f * Mathf.Sin(phase * 3f + 0.3f * Mathf.Sin(local * 32f)))
                        * env * shake * envelope * 0.34f;
                }
                else
                {
                    // Each note repeats as two quieter echoes, 150 ms and 290 ms later, at 27% and
                    // 12% of its level.
                    samples[i] += (CastShimmer(notes[j], local)
                        + 0.27f * CastShimmer(notes[j], local - 0.15f)
                        + 0.12f * CastShimmer(notes[j], local - 0.29f))
                        * envelope * 0.27f;
                }
            }
        }
        return MakeCastClip("Spell charge stage " + stage, samples);
    }

    // One shimmering note: a tone with a 2.006× partial and a fading 2.51×
    // partial, an 88 ms swell and an exponential decay.
    private static float CastShimmer(float note, float time)
    {
        // Returns silence before onset, which also keeps the delayed echo calls quiet until their
        // offset has passed.
        if (time <= 0f) return 0f;
        float phase = 2f * Mathf.PI * note * time;
        float strike = .65f * Mathf.Sin(phase) + .22f * Mathf.Sin(phase * 2.006f)
            + 0.13f * Mathf.Sin(phase * 2.51f) * Mathf.Exp(-4.3f * time);
        return strike * Mathf.SmoothStep(0f, 1f, time / 0.088f) * Mathf.Exp(-3.5f * time);
    }

    /// <summary>
    /// Stops the local cue source before the volume check, so an interruption silences a playing
    /// stage cue even when cue volume is zero.
    /// </summary>
    private void PlayCastBreakCue()
    {
        if ((bool)castCueSource)
            castCueSource.Stop();
        float volume = castCueVolume.Value;
        if (volume <= 0f)
            return;
        if (!(bool)castCueSource)
            castCueSource = CreateCastSource(false);
        // The skill volume is applied again on every play, so a setting changed since the source
        // was made takes effect.
        SetSkillAudioVolume(castCueSource, 1f, false, LocalActor);
        castCueSource.PlayOneShot(CastBreakClip(), Mathf.Clamp01(volume * 1.75f));
    }

    private AudioClip CastBreakClip()
    {
        if (!(bool)castBreakSpark)
            castBreakSpark = MakeCastBreakCue();
        return castBreakSpark;
    }

    /// <summary>
    /// Builds a 120 ms crackle from filtered noise with no tonal part. The noise state is passed to
    /// SpellNoise by ref so each sample draws a new value.
    /// </summary>
    private static AudioClip MakeCastBreakCue()
    {
        const int Count = 2646; // 120 ms
        float[] samples = new float[Count];
        uint seed = 791609u;
        float filtered = 0f;
        float lowpass = 0f;
        for (int i = 0; i < Count; i++)
        {
            float time = i / 22050f;
            float previous = filtered;
            // Two one-pole filters: "filtered" follows the noise closely and "lowpass" follows
            // "filtered" slowly. "air" is their difference, so it keeps only the bright part.
            filtered += (SpellNoise(ref seed) - filtered) * 0.68f;
            lowpass += (filtered - lowpass) * 0.13f;
            float air = filtered - lowpass;
            // The crack adds the sample-to-sample change for a sharper edge and dies fastest. The
            // grit and the tail fade more slowly, which gives the crackle its body.
            float crack = (0.78f * air + 0.31f * (filtered - previous)) * Mathf.Exp(-143f * time);
            float grit = .43f * lowpass * Mathf.Exp(-119f * time);
            float tail = .28f * air * Mathf.Exp(-66f * time);
            float attack = Mathf.SmoothStep(0f, 1f, time / 0.0008f);
            // A 0.8 ms attack avoids a click at the start. The release fades from 70 ms to 0 at
            // 120 ms, where the buffer ends.
            float release = 1f - Mathf.SmoothStep(0f, 1f, (time - 0.07f) / (0.12f - 0.07f));
            samples[i] = (crack + grit + tail) * attack * release;
        }
        return MakeCastClip("Spell interruption spark", samples);
    }

    private static AudioClip MakeCastClip(string name, float[] samples)
    {
        // Starting the peak at 0.9 means samples are scaled only when one exceeds 0.9. For
        // example, a peak of 1.8 scales everything by 0.5, and quieter buffers are left as they
        // are.
        float peak = 0.9f;
        foreach (float sample in samples)
            peak = Mathf.Max(peak, Mathf.Abs(sample));
        if (peak > 0.9f)
        {
            float scale = 0.9f / peak;
            for (int i = 0; i < samples.Length; i++)
                samples[i] *= scale;
        }
        // Creates a mono, non-streamed clip at the same 22050 Hz rate the generators assume.
        AudioClip clip = AudioClip.Create(name, samples.Length, 1, 22050, false);
        clip.SetData(samples, 0);
        return clip;
    }

    /// <summary>
    /// Stops only the local hum. The cue source and the cached clips are kept for reuse.
    /// </summary>
    private void StopCastAudio()
    {
        if ((bool)castHumSource)
            castHumSource.Stop();
    }

    /// <summary>
    /// Tears down everything the local cast audio made: the dark audio first, then both sources,
    /// the hum, the break clip and each cached light stage cue.
    /// </summary>
    private void ReleaseCastAudio()
    {
        ReleaseDarkAudio();
        if ((bool)castHumSource)
            UnityEngine.Object.Destroy(castHumSource);
        if ((bool)castCueSource)
            UnityEngine.Object.Destroy(castCueSource);
        if ((bool)castHum)
            UnityEngine.Object.Destroy(castHum);
        if ((bool)castBreakSpark)
            UnityEngine.Object.Destroy(castBreakSpark);
        foreach (AudioClip cue in castStages)
            if ((bool)cue)
                UnityEngine.Object.Destroy(cue);
    }

    // Network view id of the cast's medium (0 if none).
    private static int CastMediumViewId(PhysGrabObject medium)
    {
        PhotonView view = (bool)medium ? medium.GetComponent<PhotonView>() : null;
        // Zero stands for "no medium". The receiver only resolves ids above zero.
        return (view != null) && (bool)view ? view.ViewID : 0;
    }

    /// <summary>
    /// Sends the full charge state of one actor. The field order here is the order
    /// ReceiveCasterCharge reads: index 2 is the actor, and index 11 is the combat stamp. The
    /// method does nothing when there is no room.
    /// </summary>
    private void PublishCasterCharge(int actor, CombatState state)
    {
        if (room == null)
            return;
        PhotonNetwork.RaiseEvent(173, new object[]
        {
            Protocol, "caster-charge", actor, state.CastStarted, state.CastSpellStage,
            state.CastDark, state.CastUltimatePose, state.CastMediumViewId,
            state.CastVisualLease, state.CastVisualAim, state.CastUsesMedium,
            CombatStamp,
        }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    /// <summary>
    /// Announces that a charge has reached a stage. The sender plays the cue itself when the actor
    /// is not the local player, because ReceiverGroup.Others keeps the event from coming back. With
    /// no room, neither happens.
    /// </summary>
    private void PublishFinalCasterStage(
        int actor, PlayerAvatar avatar, CombatState state, int stage)
    {
        if (room == null)
            return;
        if (actor != LocalActor)
            PlayRemoteReadyCue(
                RemoteCasterCharge(actor, state), avatar, stage,
                castCueVolume.Value);

        // This 7-element payload carries the string "ready" at index 3, where a charge payload has
        // its start time. That is how the receiver tells the two kinds apart.
        PhotonNetwork.RaiseEvent(173, new object[]
        {
            Protocol, "caster-charge", actor, "ready", state.CastStarted, stage,
            CombatStamp,
        }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    private void ReceiveCasterCharge(object[] payload)
    {
        // The ready cue plays only if it belongs to the charge this client already holds: the
        // start time must match exactly, and the stage must equal the stored spell stage unless it
        // is 8. A ready payload that fails any check falls through and is dropped by the length
        // test below.
        if (payload.Length == 7 && payload[3] is string readyKind
            && readyKind == "ready"
            && payload[2] is int readyActor
            && readyActor != LocalActor
            && roster.RoleOf(readyActor) == Role.Caster
            && payload[4] is double readyStarted
            && readyStarted >= 0.0
            && payload[5] is int stage
            && (stage == 2 || stage == 4 || stage == 8)
            && payload[6] is string readyStamp
            && readyStamp == CombatStamp
            && combat.TryGetValue(readyActor, out CombatState readyState)
            && readyState.CastStarted == readyStarted
            && (stage == 8 || stage == readyState.CastSpellStage)
            && FindActor(readyActor) is PlayerAvatar readyAvatar
            && Alive(readyAvatar))
        {
            PlayRemoteReadyCue(
                RemoteCasterCharge(readyActor, readyState), readyAvatar, stage,
                castCueVolume.Value);
            return;
        }

        // A start time below zero means the actor is not charging. Without a medium, the view id
        // must be 0, and an active cast may be neither dark nor stage 4. While charging, the start
        // may lie at most 0.5 s ahead of Now and the lease at most 2.5 s ahead. With Now = 100, a
        // start of 100.4 passes and 100.6 is dropped.
        if ((payload.Length != 12) ||
            (payload[2] is not int actor) ||
            actor == LocalActor ||
            roster.RoleOf(actor) != Role.Caster ||
            payload[3] is not double started || !double.IsFinite(started) ||
            payload[4] is not int spellStage ||
            (spellStage != 2 && spellStage != 4) ||
            payload[5] is not bool dark ||
            payload[6] is not bool ultimatePose ||
            payload[7] is not int mediumViewId || mediumViewId < 0 ||
            payload[8] is not double lease || !double.IsFinite(lease) ||
            payload[9] is not Vector3 visualAim || !float.IsFinite(visualAim.sqrMagnitude) ||
            payload[10] is not bool usesMedium ||
            payload[11] is not string stamp || stamp != CombatStamp ||
            (!usesMedium && (mediumViewId > 0
                || (started >= 0.0 && (dark || spellStage == 4)))) ||
            (started >= 0.0
                && (started > Now + 0.5 ||
                    lease > Now + 2.0 + 0.5)))
            return;

        // Accepted values are written into the actor's state as they arrive. CastMedium is left
        // alone; RemoteCasterMedium resolves it later from the view id.
        CombatState state = StateFor(actor, Role.Caster);
        state.CastStarted = started;
        state.CastSpellStage = spellStage;
        state.CastDark = dark;
        state.CastUltimatePose = ultimatePose;
        state.CastMediumViewId = mediumViewId;
        state.CastUsesMedium = usesMedium;
        state.CastVisualLease = lease;
        state.CastVisualAim = visualAim;
    }

    private void PublishCasterCastBreak(int actor, PlayerAvatar player, PhysGrabObject medium, Vector3 aim, bool dark)
    {
        // Without a medium, the break is centred one unit above the player's transform position.
        Vector3 center = (bool)medium
            ? medium.centerPoint
            : player.transform.position + Vector3.up;
        if (actor != LocalActor)
            PlayRemoteCastBreak(actor, center, aim, dark);
        if (room != null)
            PhotonNetwork.RaiseEvent(173, new object[]
            {
                Protocol, "cast-break", actor, center, aim, dark, CombatStamp,
            }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    private void ReceiveCasterCastBreak(object[] payload)
    {
        // Rejects payloads from the local actor, from non-Casters, from other combat stamps, or
        // with non-finite vectors.
        if (payload.Length != 7 ||
            payload[2] is not int actor ||
            actor == LocalActor ||
            roster.RoleOf(actor) != Role.Caster ||
            payload[3] is not Vector3 center || !float.IsFinite(center.sqrMagnitude) ||
            payload[4] is not Vector3 aim || !float.IsFinite(aim.sqrMagnitude) ||
            payload[5] is not bool dark ||
            payload[6] is not string stamp || stamp != CombatStamp)
            return;
        PlayRemoteCastBreak(actor, center, aim, dark);
    }

    /// <summary>
    /// Null activeCasterChargeVisuals means the local charge is drawn. A remote state is set only
    /// during a swap in the update and dispose methods below.
    /// </summary>
    private CasterChargeVisualState CurrentCasterChargeVisuals =>
        activeCasterChargeVisuals ?? localCasterChargeVisuals;
    private bool ChargeVisualDark =>
        activeCasterChargeVisuals != null ? activeCasterChargeVisuals.Dark : localCastDark;
    private bool ChargeVisualUltimatePose =>
        activeCasterChargeVisuals != null
            ? activeCasterChargeVisuals.UltimatePose : localUltimatePose;
    private int ChargeVisualSpellStage =>
        activeCasterChargeVisuals != null
            ? activeCasterChargeVisuals.SpellStage : localCastSpellStage;
    /// <summary>
    /// An ultimate pose caps the charge at 8 s. Any other pose takes its cap from the current spell
    /// stage.
    /// </summary>
    private float ChargeVisualCap =>
        ChargeVisualUltimatePose
            ? 8f : CastRules.ChargeSeconds(ChargeVisualSpellStage);

    /// <summary>
    /// Draws every remote Caster that is charging with an unexpired lease and a live avatar. It
    /// then disposes the visuals of actors not drawn in this pass.
    /// </summary>
    private void UpdateRemoteCasterChargeVisuals()
    {
        if (!CombatAvailable)
        {
            ClearRemoteCasterChargeVisuals();
            return;
        }

        visibleRemoteCasterCharges.Clear();
        foreach (KeyValuePair<int, CombatState> entry in combat)
        {
            int actor = entry.Key;
            CombatState state = entry.Value;
            // The role is checked both in the stored state and in the roster, so a player whose
            // role has changed since the last message is not drawn.
            if (actor == LocalActor || state.Role != Role.Caster ||
                roster.RoleOf(actor) != Role.Caster ||
                state.CastStarted < 0.0 || state.CastVisualLease <= Now)
                continue;
            if (FindActor(actor) is not PlayerAvatar avatar || !Alive(avatar))
                continue;
            visibleRemoteCasterCharges.Add(actor);

            CasterChargeVisualState visual = RemoteCasterCharge(actor, state);
            visual.SpellStage = state.CastSpellStage;
            visual.UltimatePose = state.CastUltimatePose;
            visual.Aim = state.CastVisualAim;
            CasterChargeVisualState previousVisuals = activeCasterChargeVisuals;
            // The shared updaters reach their particles, lights and timers through the ref
            // accessors. Pointing the active state at this actor makes them write into its
            // visuals, and the finally block restores the previous state even if an updater
            // throws.
            activeCasterChargeVisuals = visual;
            try
            {
                PhysGrabObject medium = RemoteCasterMedium(avatar, state);
                // The start may be up to 0.5 s ahead of Now, so the elapsed time is clamped at 0
                // rather than running negative.
                float chargeFor = Mathf.Max(0f, (float)(Now - state.CastStarted));
                UpdateRemoteCastAudio(visual, avatar, chargeFor);
                UpdateMediumAura(avatar, medium, chargeFor);
                UpdateCasterCircles(avatar, chargeFor);
            }
            finally
            {
                activeCasterChargeVisuals = previousVisuals;
            }
        }

        expiredRemoteCasterCharges.Clear();
        // Expired actors are gathered into a separate list first, because removing entries from a
        // Dictionary while looping over it throws.
        foreach (KeyValuePair<int, CasterChargeVisualState> entry
            in remoteCasterChargeVisuals)
        {
            if (!visibleRemoteCasterCharges.Contains(entry.Key))
                expiredRemoteCasterCharges.Add(entry.Key);
        }
        foreach (int actor in expiredRemoteCasterCharges)
        {
            DisposeCasterChargeVisuals(remoteCasterChargeVisuals[actor]);
            remoteCasterChargeVisuals.Remove(actor);
        }
    }

    /// <summary>
    /// Reuses an actor's visuals only while they belong to the same cast: same start time and same
    /// dark flag. Otherwise it disposes the old set and stores a fresh one.
    /// </summary>
    private CasterChargeVisualState RemoteCasterCharge(int actor, CombatState state)
    {
        if (!remoteCasterChargeVisuals.TryGetValue(actor, out var visual)
            || visual.Started != state.CastStarted || visual.Dark != state.CastDark)
        {
            if (visual != null)
                DisposeCasterChargeVisuals(visual);
            visual = new CasterChargeVisualState
            {
                Started = state.CastStarted,
                Dark = state.CastDark,
            };
            remoteCasterChargeVisuals[actor] = visual;
        }
        return visual;
    }

    /// <summary>
    /// Looks for the medium in this order: none when the cast uses no medium, then the stored
    /// object, then the networked view with its own, parent or child PhysGrabObject, then whatever
    /// the avatar holds.
    /// </summary>
    private PhysGrabObject RemoteCasterMedium(PlayerAvatar avatar, CombatState state)
    {
        if (!state.CastUsesMedium)
            return null;
        if ((bool)state.CastMedium)
            return state.CastMedium;
        if (state.CastMediumViewId > 0 && PhotonView.Find(state.CastMediumViewId) is PhotonView view && (bool)view)
        {
            PhysGrabObject medium = view.GetComponent<PhysGrabObject>()
                ?? view.GetComponentInParent<PhysGrabObject>()
                ?? view.GetComponentInChildren<PhysGrabObject>();
            if ((bool)medium)
                return medium;
        }
        // Before the sender's object snapshot arrives, the equipment already
        // held visibly is the same object; charge begins the moment the cast
        // event is received.
        return HeldObject(avatar);
    }

    private void DisposeCasterChargeVisuals(CasterChargeVisualState visual)
    {
        if ((bool)visual.HumSource)
        {
            visual.HumSource.Stop();
            UnityEngine.Object.Destroy(visual.HumSource);
        }
        // The stop calls work through the ref accessors, so the active state is pointed at the
        // visuals being disposed and restored afterwards.
        CasterChargeVisualState previousVisuals = activeCasterChargeVisuals;
        activeCasterChargeVisuals = visual;
        try
        {
            StopMediumAura(true);
            StopCasterCircles();
            for (int i = 0; i < visual.MeteorReadyAuras.Length; i++)
            {
                visual.MeteorReadyAuras[i]?.Dispose();
                visual.MeteorReadyAuras[i] = null;
            }
        }
        finally
        {
            activeCasterChargeVisuals = previousVisuals;
        }
    }

    /// <summary>
    /// Disposes all remote visuals and empties both working sets, so the next update starts from
    /// nothing.
    /// </summary>
    private void ClearRemoteCasterChargeVisuals()
    {
        foreach (CasterChargeVisualState visual in remoteCasterChargeVisuals.Values)
            DisposeCasterChargeVisuals(visual);
        remoteCasterChargeVisuals.Clear();
        visibleRemoteCasterCharges.Clear();
        expiredRemoteCasterCharges.Clear();
    }

    private void TintCasterCore(GameObject orb, bool dark, bool meteor)
    {
        MeshRenderer renderer = orb.GetComponent<MeshRenderer>();
        // One property block is made lazily and shared by every core it tints.
        if (casterCoreProperties == null)
            casterCoreProperties = new MaterialPropertyBlock();
        // Dark cores are violet and light cores are orange. The meteor flag makes either one much
        // darker: for example, light goes from (1, 0.45, 0.12) to (0.24, 0.07, 0.04).
        casterCoreProperties.SetColor(CasterCoreTint, dark
            ? new Color(meteor ? 0.11f : 0.21f, 0.025f, meteor ? .18f : 0.40f)
            : new Color(meteor ? 0.24f : 1f, meteor ? 0.07f : 0.45f, meteor ? 0.04f : 0.12f));
        renderer.SetPropertyBlock(casterCoreProperties);
    }

    private void AttachPlasmaBands(Transform body, bool dark, float radius, float width)
    {
        Material material = EffectHaloMaterial();
        if (!material) return;
        // Adds three tilted bands in the body's local space. The first is drawn wider than the
        // other two, and all taper to 2% width at both ends.
        for (int band = 0; band < 3; band++)
        {
            LineRenderer line = new GameObject("Plasma surface band")
                .AddComponent<LineRenderer>();
            line.transform.SetParent(body, false);
            line.transform.localRotation = Quaternion.Euler(35f + band * 52f, band * 117f, 0f);
            line.useWorldSpace = false;
            line.sharedMaterial = material;
            line.widthMultiplier = width * (band == 0 ? 2.1f : 1.35f);
            line.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.02f), new Keyframe(0.48f, 1f), new Keyframe(1f, 0.02f));
            Vector3[] points = new Vector3[35];
            for (int i = 0; i < points.Length; i++)
            {
                // The angle runs from 0 to 4.7 rad, short of a full turn, so each band is an open
                // arc. The radius wobbles by ±9%, and the arc rises and falls by 13% of the
                // radius.
                float angle = i * 4.7f / (points.Length - 1);
                float pulse = radius * (1f + Mathf.Sin(angle * 4f + band) * 0.09f);
                points[i] = new Vector3(
                    Mathf.Cos(angle) * pulse,
                    Mathf.Sin(angle * 2.7f) * radius * 0.13f,
                    Mathf.Sin(angle) * pulse);
            }
            line.positionCount = points.Length;
            line.SetPositions(points);
            line.startColor = FireColor(dark, true);
            line.endColor = FireColor(dark, false);
        }
    }

    // Expanding 40-point rings; each point travels outward until the first
    // vision obstruction along its direction.
    private IEnumerator ExpandSpellCrests(
        Vector3 center, float radius, bool dark, int stage, Vector3 origin, Vector3 forward)
    {
        Material material = EffectHaloMaterial();
        if (!material) yield break;
        GameObject root = new GameObject("Spell pressure crests");
        root.transform.position = center;

        Scene sourceScene = SceneManager.GetActiveScene();
        int sourceSceneHandle = sourceScene.handle;
        int hitMask = (int)SemiFunc.LayerMaskGetVisionObstruct();
        // Stage 2 gets one front, stage 4 two and any other stage three. Thicker lines and longer
        // durations go with the higher stages.
        int count = stage == 2 ? 1 : stage == 4 ? 2 : 3;
        LineRenderer[] rings = new LineRenderer[count];
        Vector3[,] directions = new Vector3[count, 40];
        float[,] lengths = new float[count, 40];
        for (int band = 0; band < count; band++)
        {
            LineRenderer ring = new GameObject("Expanding energy front")
                .AddComponent<LineRenderer>();
            ring.transform.SetParent(root.transform, false);
            ring.useWorldSpace = false;
            ring.sharedMaterial = material;
            ring.positionCount = 40;
            ring.loop = true;
            ring.widthMultiplier = stage == 2 ? .1f : stage == 4 ? 0.23f : 0.36f;

            // Each front gets its own orientation; travel lengths are measured
            // once up front.
            Quaternion orientation = Quaternion.Euler(
                stage == 8 ? band * 7f : (band == 0 ? 14f : 64f), band * 92f, 0f);
            for (int i = 0; i < 40; i++)
            {
                float angle = 2f * Mathf.PI * i / 40f;
                Vector3 direction = orientation *
                    new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                directions[band, i] = direction;
                // Each point's distance to the first obstruction is measured once, when the front
                // is built. Geometry that moves later does not change where the ring stops.
                lengths[band, i] = SpellVisualTravel(
                    center, direction, radius, hitMask, origin, forward);
            }
            rings[band] = ring;
        }

        float start = Time.unscaledTime;
        float duration = stage == 2 ? .22f : stage == 4 ? .42f : 0.67f;
        // Unscaled time keeps the expansion independent of the time scale. The loop ends early if
        // the root is destroyed, combat becomes unavailable or the active scene changes. Each
        // front starts 0.1 s after the last, so stage 8 runs 0.67 + 0.2 = 0.87 s.
        while (root && CombatAvailable &&
               SceneManager.GetActiveScene().handle == sourceSceneHandle &&
               Time.unscaledTime - start <= duration + (count - 1) * .1f)
        {
            float elapsed = Time.unscaledTime - start;
            for (int band = 0; band < count; band++)
            {
                float normalized = (elapsed - band * .1f) / duration;
                LineRenderer line = rings[band];
                line.enabled = normalized > 0f && normalized < 1f;
                if (!line.enabled) continue;
                // The radius grows smoothly from 14% to 100% of the full radius. Each point is
                // held at its own measured distance, and the alpha falls from 0.82 to 0.
                float visibleRadius = radius * Mathf.SmoothStep(.14f, 1f, normalized);
                for (int i = 0; i < 40; i++)
                    line.SetPosition(i, directions[band, i] *
                        Mathf.Min(visibleRadius, lengths[band, i]));
                Color color = FireColor(dark, true);
                color.a = .82f * (1f - normalized);
                line.startColor = line.endColor = color;
            }
            yield return null;
        }
        if (root) UnityEngine.Object.Destroy(root);
    }

    private void PlayCastBreakSpark(Vector3 center, Vector3 aim, bool dark)
    {
        Material material = AuthoredVfxMaterial("rune-star", false);
        if (!material) return;
        ParticleSystem spark = NewFireEmitter(
            "Spell interruption spark", center, material);
        ParticleSystemRenderer renderer = spark.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Stretch;
        renderer.velocityScale = 0.038f;
        renderer.lengthScale = 1.32f;
        // Builds two axes across the aim direction, so the sparks fan out around the aim.
        FireDartAxes(aim, out Vector3 lateral, out Vector3 vertical);
        Color shocked = dark ? (Color)FireHeatColor(0.66f, true) : new Color(1f, 0.61f, 0.19f);
        shocked.a = 0.88f;
        Color hot = dark ? (Color)FireHeatColor(1f, true) : new Color(1f, 0.94f, 0.74f);
        for (int i = 0; i < 10; i++)
        {
            // Steps of about 2.4 rad (the golden angle) spread the 10 sparks evenly around the aim
            // without lining them up. Their speeds range from 2.3 to 3.98, and their push along
            // the aim cycles through −0.95, 0 and 0.95.
            float golden = i * 2.39996f;
            Vector3 radial = lateral * Mathf.Cos(golden) + vertical * Mathf.Sin(golden);
            Vector3 velocity = radial * (2.3f + .42f * (i % 5))
                + aim * ((i % 3 - 1) * .95f);
            // Sparks 0, 3, 6 and 9 use the hot colour and the rest use the shocked colour. The
            // last two values vary with i % 4 and i % 5.
            Emit(spark, center + radial * 0.016f, velocity,
                i % 3 == 0 ? hot : shocked,
                0.019f + .006f * (i % 4), .06f + 0.013f * (i % 5));
        }
        UnityEngine.Object.Destroy(spark.gameObject, 0.16f);
    }

    // These accessors point the aura updaters at the charge currently being
    // drawn, falling back to the local charge.
    private ref ParticleSystem mediumAura => ref CurrentCasterChargeVisuals.MediumAura;
    /// <summary>
    /// These are returned by ref, so an assignment such as creating a new aura stores it in
    /// whichever visual state is current at that moment.
    /// </summary>
    private ref ParticleSystem mediumCloud => ref CurrentCasterChargeVisuals.MediumCloud;
    private ref Light mediumAuraLight => ref CurrentCasterChargeVisuals.MediumLight;
    private ref float nextMediumAuraParticle =>
        ref CurrentCasterChargeVisuals.NextMediumParticle;
    private ref float mediumReadyAt => ref CurrentCasterChargeVisuals.MediumReadyAt;
}
