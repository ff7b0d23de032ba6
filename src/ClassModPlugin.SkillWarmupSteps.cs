/*
 * Prepares skill visuals and sounds ahead of use and animates the solar bolt's launch, flight and
 * impact. SkillWarmupSteps lazily yields many small actions in a fixed order, and each one builds
 * or caches a material, mesh, texture or cue, or draws a material once through WarmSkillMaterial.
 * WarmSkillMaterial keeps a shared offscreen target, quad and command buffer, and
 * ReleaseSkillWarmup destroys them. For the bolt, ShowSolarBoltFlight may start
 * ShowSolarLaunchSigil, and PlaySolarBoltImpact starts AnimateSolarBoltImpact. Each of these
 * coroutines stops when its root is gone, combat is unavailable or the active scene changes.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Serialization;
using Object = UnityEngine.Object;

namespace RepoClassMod;

public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
{
    /// <summary>
    /// The sequence is lazy, so none of the work below runs until a caller advances the enumerator
    /// and invokes the action it yields. Each foreach variable is a fresh variable per iteration in
    /// C#, so every lambda keeps its own theme, cue, asset, dark, stage or suffix value.
    /// </summary>
    IEnumerable<Action> SkillWarmupSteps()
    {
        // The same material is often warmed both as a plain mesh draw and as a line, so the two
        // renderer paths each get prepared.
        yield return () => WarmSkillMaterial(EffectHaloMaterial());
        yield return () => WarmSkillLine(EffectHaloMaterial());
        yield return () => WarmSkillLine(DarkProjectileRibbonMaterial());
        // The melee visual material may not exist yet. When EnsureMeleeVisualMaterial reports
        // failure, the step does nothing and the sequence goes on.
        yield return () =>
        {
            if (!EnsureMeleeVisualMaterial())
            {
                return;
            }
            WarmSkillLine(meleeVisualMaterial);
        };
        yield return () => WarmSkillLine(MeleeSlashTraceMaterial());
        foreach (GlassTheme theme in new[]
        {
            GlassTheme.Melee,
            GlassTheme.Support,
            GlassTheme.Fire,
            GlassTheme.Dark,
        })
        {
            // One action per theme calls both penalty builders, which gives four actions for the
            // four listed themes.
            yield return () =>
            {
                CompactPenaltyFrame(theme);
                CompactPenaltyDiamond(theme);
            };
        }

        yield return () =>
        {
            if (!EnsureFireMaterial())
            {
                return;
            }
            WarmSkillParticles(fireMaterial, ParticleSystemRenderMode.Billboard);
        };
        // The same "rune-star" material is warmed under two render modes, then in its other
        // variant, because each combination is a separate step.
        yield return () => WarmSkillParticles(
            AuthoredVfxMaterial("rune-star", false),
            ParticleSystemRenderMode.Billboard);
        yield return () => WarmSkillParticles(
            AuthoredVfxMaterial("rune-star", false),
            ParticleSystemRenderMode.Stretch);
        yield return () => WarmSkillParticles(
            AuthoredVfxMaterial("rune-star", true),
            ParticleSystemRenderMode.Stretch);
        yield return () => WarmSkillParticles(
            TankGuardParticleMaterial(),
            ParticleSystemRenderMode.VerticalBillboard);
        yield return () => WarmSkillParticles(
            MeleeBuffEmberMaterial(),
            ParticleSystemRenderMode.Stretch);
        // Unity's bool conversion treats a destroyed mesh as missing, so this guard rebuilds only
        // when nothing usable is cached. Later runs of the sequence reuse the mesh.
        yield return () =>
        {
            if (!luminousDiamond)
            {
                luminousDiamond = BuildLuminousStar();
            }
        };
        yield return WarmMeleeBuffSparkAssets;
        yield return () => WarmSkillParticles(
            LuminousGlintMaterial(),
            ParticleSystemRenderMode.Mesh);
        yield return WarmSkillAudioSource;
        yield return () => WarmSkillMaterial(TankGuardGroundMaterial());
        yield return () => WarmSkillMaterial(TankGuardFloorRingMaterial());
        yield return () => WarmSkillMaterial(TankGuardStreakMaterial());
        yield return () => WarmSkillMaterial(TankGuardParticleMaterial());
        yield return () => WarmSkillMaterial(TankGuardCircleMaterial());
        yield return () => WarmSkillLine(TankGuardCircleMaterial());
        // The return values are discarded here. These steps exist only for whatever work the calls
        // themselves do.
        yield return () => TankGuardCircleMesh();
        yield return WarmTankGuardShell;
        yield return () => TrackingMarkerMesh();
        yield return () => HudIcon(TankTrackingIcon);
        yield return () => HudIcon(7);
        yield return () =>
        {
            if (!EnsureFireMaterial())
            {
                return;
            }
            WarmSkillMaterial(fireMaterial);
        };
        yield return () => WarmSkillMaterial(AuthoredVfxMaterial("rune-star", false));
        // Yields one ClassCue step per listed effect, thirteen in all.
        foreach (ClassEffect cue in new[]
        {
            ClassEffect.Guard,
            ClassEffect.Taunt,
            ClassEffect.MeleePower,
            ClassEffect.Dash,
            ClassEffect.Barrier,
            ClassEffect.Stealth,
            ClassEffect.BarrierContact,
            ClassEffect.BarrierImpact,
            ClassEffect.ValuableCrack,
            ClassEffect.ValuableShatter,
            ClassEffect.MeleePullAir,
            ClassEffect.MeleePullThud,
            ClassEffect.SingleHealTick,
        })
        {
            yield return () => ClassCue(cue);
        }

        yield return () => ImmunityPing();
        yield return () => SacredCue(false);
        yield return () => SacredCue(true);
        yield return () =>
        {
            if (!reviveCastCue)
            {
                reviveCastCue = LoadReviveCastCue();
            }
        };
        yield return () => EffectEndCue();
        // These sixteen authored materials are warmed with false as the second argument, and the
        // next six with true.
        foreach (string asset in new[]
        {
            "ward-runes",
            "ward-crest",
            "vertical-light",
            "flame-tongue",
            "support-floor-border",
            "healer-aura",
            "healer-cross",
            "healer-floor-light",
            "healer-halo",
            "healer-shaft",
            "healer-glint-ramp",
            "healer-field-glow",
            "healer-field-interior",
            "healer-field-rim-glint",
            "healer-ring-flow",
            "casting-runes"
        })
        {
            yield return () => WarmSkillMaterial(AuthoredVfxMaterial(asset, false));
        }

        foreach (string asset in new[]
        {
            "healer-field",
            "healer-revive-seal",
            "healer-revive-halo",
            "healer-revive-cross",
            "healer-rise",
            "healer-wing"
        })
        {
            yield return () => WarmSkillMaterial(AuthoredVfxMaterial(asset, true));
        }

        // Two bases times four suffixes gives eight materials. The empty suffix warms the base
        // name itself, for example "support-ward-sigil".
        foreach (string baseAsset in new[]
        {
            "support-ward-sigil",
            "support-stealth-sigil"
        })
        {
            foreach (string suffix in new[]
            {
                "",
                "-glint",
                "-ink",
                "-halo"
            })
            {
                yield return () => WarmSkillMaterial(AuthoredVfxMaterial(
                    baseAsset + suffix,
                    false));
            }
        }

        yield return () =>
        {
            if (!EnsureMeleeVisualMaterial())
            {
                return;
            }
            WarmSkillMaterial(meleeVisualMaterial);
        };
        yield return () => WarmSkillMaterial(MeleeBuffEmberMaterial());
        yield return () =>
        {
            if (!meleeSlashMesh)
            {
                meleeSlashMesh = BuildSlashCrescent();
            }
        };
        yield return () =>
        {
            if (!EnsureFireMaterial())
            {
                return;
            }
            WarmSkillMaterial(SpellFlameMaterial());
        };
        yield return () => WarmSkillMaterial(LuminousGlintMaterial());
        yield return () =>
        {
            if (!luminousSphere)
            {
                luminousSphere = BuildLuminousSphere();
            }
        };
        yield return () =>
        {
            if (!luminousLeaf)
            {
                luminousLeaf = BuildLuminousLeaf();
            }
        };
        // Forces the static constructors of both visual types to run now instead of at their first
        // use.
        yield return () => RuntimeHelpers.RunClassConstructor(
            typeof(FireDartVisual).TypeHandle);
        yield return () => RuntimeHelpers.RunClassConstructor(
            typeof(FireballVisual).TypeHandle);
        // EnsureBarrierMaterials runs first so that the three barrier fields read by the next
        // steps are populated before they are warmed.
        yield return () => EnsureBarrierMaterials();
        yield return () => WarmSkillMaterial(barrierMaterial);
        yield return () => WarmSkillMaterial(barrierCore);
        yield return () => WarmSkillMaterial(barrierFilm);
        yield return () => WarmSkillLine(barrierCore);
        yield return () => FireMeteorStone();
        yield return () => MeteorEmberCue();
        yield return () => WarmSkillMaterial(
            AuthoredVfxMaterial("meteor-ground-smoke", true));

        // The supplemental steps are spliced in at this point and keep their own order.
        foreach (Action step in SkillSupplementalWarmupSteps())
        {
            yield return step;
        }

        // The outer loop runs every spell asset below twice, first with dark false and then with
        // dark true, so both variants get prepared.
        foreach (bool dark in new[]
        {
            false,
            true
        })
        {
            foreach (string asset in new[]
            {
                "caster-fire-charge-orbit-inner",
                "caster-fire-charge-orbit-outer"
            })
            {
                yield return () => WarmSkillMaterial(AuthoredVfxMaterial(
                    SpellVfxAsset(asset, dark),
                    dark));
            }

            foreach (string asset in new[]
            {
                "fire-dart",
                "meteor-fire-atlas",
                "meteor-ground-flame",
                "fire-impact-afterglow",
            })
            {
                yield return () => WarmSkillMaterial(AuthoredVfxMaterial(
                    SpellVfxAsset(asset, dark),
                    false));
            }

            foreach (string asset in new[]
            {
                "caster-fire-charge-orbit-markers",
                "fire-dart",
                "fire-impact-flame-atlas",
                "fire-impact-flame-tongue-atlas",
                "fire-impact-hot-core",
                "fire-impact-afterglow",
                "meteor-stone",
                "meteor-fire-atlas"
            })
            {
                yield return () => WarmSkillMaterial(AuthoredVfxMaterial(
                    SpellVfxAsset(asset, dark),
                    true));
            }

            // Each ground asset produces two steps: an "-ink" material with true and a "-glow"
            // material with false.
            foreach (string asset in FireChargeGroundAssets)
            {
                yield return () => WarmSkillMaterial(AuthoredVfxMaterial(
                    SpellVfxAsset($"{asset}-ink", dark),
                    true));
                yield return () => WarmSkillMaterial(AuthoredVfxMaterial(
                    SpellVfxAsset($"{asset}-glow", dark),
                    false));
            }

            foreach (string asset in new[]
            {
                "fire-dart-sigil",
                "solar-bolt-release",
                "solar-bolt-impact"
            })
            {
                yield return () => WarmSkillMaterial(AuthoredVfxMaterial(
                    SpellVfxAsset($"{asset}-ink", dark),
                    true));
                yield return () => WarmSkillMaterial(AuthoredVfxMaterial(
                    SpellVfxAsset($"{asset}-glow", dark),
                    false));
            }

            yield return () => WarmSkillMaterial(FireballMaterial(dark));
            yield return () => WarmSkillMaterial(FireMeteorMaterials(dark).Smoke);
            yield return () => PrepareMeteorReadyAura(dark);
            // The charge hum is prepared only when the cast cue volume is above zero. Stage cues
            // are also prepared whenever dark is true, whatever the volume.
            yield return () =>
            {
                if (castCueVolume.Value > 0f)
                {
                    ChargeHum(dark);
                }
            };
            // Each of stages 2, 4 and 8 warms a stage cue, an impact cue and a HUD icon, per dark
            // value.
            foreach (int stage in new[]
            {
                2,
                4,
                8
            })
            {
                yield return () =>
                {
                    if (dark || castCueVolume.Value > 0f)
                    {
                        CastStageCue(stage, dark);
                    }
                };
                yield return () => SpellImpactCue(stage, dark);
                yield return () => HudIcon(CasterIcon(stage, dark));
            }

            yield return () => MeteorDescentCue(dark);
        }

        yield return () =>
        {
            if (castCueVolume.Value > 0f && !castBreakSpark)
            {
                castBreakSpark = MakeCastBreakCue();
            }
        };
        yield return () => UpdateCastRingTexture(
            0f,
            ReviveRingGold,
            null,
            false);
        yield return () => GlassTexture(
            GlassArt.CastType,
            GlassTheme.Support);
        // The nested loops cover all four fine and spell combinations.
        foreach (bool fine in new[] { false, true })
        {
            foreach (bool spell in new[] { false, true })
            {
                yield return () => CastStarTexture(fine, spell);
            }
        }

        // Two dial values times three edge styles gives six glass textures.
        foreach (bool dial in new[] { false, true })
        {
            yield return () => CastGlassTexture(
                dial,
                CastGlassEdge(ReviveRingGold, null),
                false);
            yield return () => CastGlassTexture(
                dial,
                CastGlassEdge(FireCastAccent, FireCastLight),
                true);
            yield return () => CastGlassTexture(
                dial,
                CastGlassEdge(DarkCastAccent, DarkCastLight),
                true);
        }
    }

    /// <summary>
    /// Draws the material once into a tiny offscreen target. The first failure sets
    /// skillGpuWarmupFailed, and every later call then returns at once. A missing material or a
    /// Null graphics device makes the call do nothing.
    /// </summary>
    void WarmSkillMaterial(Material material)
    {
        if (!material || skillGpuWarmupFailed ||
            SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return;
        }

        // RenderTexture.active is captured here and put back in the finally block, so the caller's
        // render target survives both success and an exception.
        RenderTexture previous = RenderTexture.active;
        try
        {
            // The target, quad and command buffer are created together on first use and shared by
            // every later call until ReleaseSkillWarmup clears them.
            if (!skillWarmupTarget)
            {
                skillWarmupTarget = new(16, 16, 16)
                {
                    name = "Offscreen skill material preparation",
                };
                // A failed Create throws into the catch below, which disables all further warmup
                // draws.
                if (!skillWarmupTarget.Create())
                {
                    throw new InvalidOperationException(
                        "Offscreen render texture creation failed.");
                }

                // The view and projection are both identity, so these vertices are already
                // clip-space positions. The ±0.8 square at z 0.5 covers the middle of the 16x16
                // target.
                skillWarmupQuad = new()
                {
                    name = "Offscreen skill material quad",
                    vertices = new[]
                    {
                        new Vector3(-0.8f, -0.8f, 0.5f),
                        new Vector3(-0.8f, 0.8f, 0.5f),
                        new Vector3(0.8f, 0.8f, 0.5f),
                        new Vector3(0.8f, -0.8f, 0.5f),
                    },
                    uv = new[]
                    {
                        Vector2.zero,
                        Vector2.up,
                        Vector2.one,
                        Vector2.right,
                    },
                    colors32 = new[]
                    {
                        (Color32)Color.white,
                        (Color32)Color.white,
                        (Color32)Color.white,
                        (Color32)Color.white,
                    },
                    triangles = new[] { 0, 1, 2, 0, 2, 3 },
                };
                // Colors are pure white so that shaders multiplying by vertex color see full
                // color. The two triangles 0-1-2 and 0-2-3 form the square, and normals are
                // computed from them.
                skillWarmupQuad.RecalculateNormals();
                skillWarmupCommands = new()
                {
                    name = "Prepare skill material",
                };
            }

            CommandBuffer commands = skillWarmupCommands;
            // Clearing first leaves the reused buffer holding only this material's draw.
            commands.Clear();
            commands.SetRenderTarget(skillWarmupTarget);
            commands.ClearRenderTarget(true, true, Color.clear);
            commands.SetViewProjectionMatrices(
                Matrix4x4.identity,
                Matrix4x4.identity);
            // Only submesh 0 and shader pass 0 are drawn.
            commands.DrawMesh(
                skillWarmupQuad,
                Matrix4x4.identity,
                material,
                0,
                0);
            Graphics.ExecuteCommandBuffer(commands);
        }
        catch (Exception error)
        {
            // One warning is logged, and the flag turns every later WarmSkillMaterial call into a
            // no-op.
            skillGpuWarmupFailed = true;
            Logger.LogWarning(
                "일부 스킬 셰이더의 사전 렌더링을 건너뜁니다. " +
                error.Message);
        }
        finally
        {
            RenderTexture.active = previous;
        }
    }

    /// <summary>
    /// Disposes the warmup enumerator state and frees the GPU objects. skillGpuWarmupFailed is left
    /// unchanged, so a device that already failed stays skipped.
    /// </summary>
    void ReleaseSkillWarmup()
    {
        skillWarmup?.Dispose();
        skillWarmup = null;
        ReleaseSkillRendererWarmup();
        // The command buffer is released explicitly. The quad and target are Unity objects and go
        // through Object.Destroy.
        skillWarmupCommands?.Release();
        skillWarmupCommands = null;
        if (skillWarmupQuad)
        {
            Object.Destroy(skillWarmupQuad);
        }
        if (skillWarmupTarget)
        {
            Object.Destroy(skillWarmupTarget);
        }

        // The fields are nulled after Destroy so that a later WarmSkillMaterial call builds fresh
        // objects.
        skillWarmupQuad = null;
        skillWarmupTarget = null;
    }

    /// <summary>
    /// Moves the bolt root along the line from FireVisualLine each frame and drives the body, wake
    /// strands, sparks and light from the elapsed time since started. On exit, the flight is
    /// stopped only if it is still the registered one for this id.
    /// </summary>
    IEnumerator ShowSolarBoltFlight(
        int id,
        GameObject root,
        FireballVisual body,
        ParticleSystem sparks,
        Vector3 origin,
        Vector3 aim,
        double started,
        PlayerAvatar caster,
        PhysGrabObject medium,
        bool dark)
    {
        // The scene handle is recorded now, and the loop ends if a different scene becomes active.
        int scene = SceneManager.GetActiveScene().handle;
        Vector3 start;
        Vector3 axis;
        Vector3 forward;
        Vector3 up;
        float travel;
        float lead;
        (start, axis, travel, lead) = FireVisualLine(
            4,
            origin,
            aim,
            caster,
            medium);
        // FireDartAxes supplies the up vector, so the root faces along the flight axis with a
        // stable roll. The right vector it also returns is not used.
        forward = axis.normalized;
        FireDartAxes(forward, out Vector3 unused, out up);
        root.transform.rotation = Quaternion.LookRotation(forward, up);
        // Age is clamped at zero, which handles a start time slightly in the future.
        float age = Mathf.Max(0f, (float)(Now - started));
        // The launch sigil is spawned only early in the flight, before 0.61 s, which matches its
        // own lifetime, and only when lead is longer than 0.43.
        if (age < 0.61f && lead > 0.43f)
        {
            StartCoroutine(ShowSolarLaunchSigil(
                start + axis * (lead * 0.85f),
                -forward,
                up,
                lead * .56f,
                age,
                dark));
        }

        (LineRenderer, LineRenderer, LineRenderer)[] strands = NewFireFlightWake(
            root.transform,
            0.049f,
            dark);
        // The 61-point buffer and the strands are created once and reused every frame by
        // DrawFireFlightWake.
        Vector3[] points = new Vector3[61];
        Light light = NewFireDartLight(root, 7.2f, dark);
        // The light is forced to per-pixel and added to spellFogLights.
        light.renderMode = LightRenderMode.ForcePixel;
        spellFogLights.Add(light);
        // nextSparks is passed by ref, so the spark emission schedule carries over from frame to
        // frame.
        float nextSparks = 0f;
        float flightDuration = FireFlightDuration(4);
        while (root && CombatAvailable && SceneManager.GetActiveScene().handle == scene)
        {
            age = Mathf.Max(0f, (float)(Now - started));
            // The loop runs 0.12 s beyond the flight duration before ending.
            if (age > flightDuration + 0.12f)
            {
                break;
            }
            float travelled = FireVisualDepth(
                4,
                age,
                travel,
                lead);
            root.transform.position = start + axis * travelled;
            // Mathf.Lerp clamps its t value. When travelled is 0.5, the first term is 0.15 and the
            // lerp gives about 0.293, so the core radius is 0.15. When travelled is 3.8 or more,
            // the lerp caps it at 0.395.
            float coreRadius = Mathf.Min(
                travelled * 0.3f,
                Mathf.Lerp(0.277f, 0.395f, travelled / 3.8f));
            body?.Animate(coreRadius, age);
            // Example: at age 0.1, t is 0.38 and the lerp gives about 3.03. With travelled at 2,
            // the first term is 1.42, so the shell radius is 1.42. From age 0.263 on, the lerp
            // stays at 4.55.
            float shellRadius = Mathf.Min(
                travelled * 0.71f,
                Mathf.Lerp(2.1f, 4.55f, age * 3.8f));
            DrawFireFlightWake(
                strands,
                points,
                age,
                travelled,
                shellRadius,
                coreRadius,
                true,
                dark);
            EmitFireFlightSparks(
                sparks,
                root.transform,
                age,
                Mathf.Min(travelled * 0.46f, shellRadius * 0.34f),
                coreRadius * 1.22f,
                true,
                dark,
                ref nextSparks);
            // The intensity flickers between 4.32 and 4.88 and is scaled by 0.59 for dark, which
            // gives about 2.55 to 2.88.
            light.intensity = (
                4.6f + (0.28f * Mathf.Sin(age * 39f))) *
                (dark ? 0.59f : 1f);
            yield return null;
        }

        // A later flight may have replaced the entry for this id. The reference check keeps this
        // coroutine from stopping that newer flight.
        if (spellFlights.TryGetValue(id, out var live) && ReferenceEquals(live.visual, root))
        {
            StopFireFlight(id, false);
        }
    }

    /// <summary>
    /// Animates a spinning release seal with orbiting ribbons for up to 0.61 s. The age argument
    /// backdates the start so the seal joins mid-animation when the flight began earlier.
    /// </summary>
    IEnumerator ShowSolarLaunchSigil(
        Vector3 center,
        Vector3 normal,
        Vector3 up,
        float size,
        float age,
        bool dark)
    {
        int scene = SceneManager.GetActiveScene().handle;
        float began = Time.unscaledTime - age;
        GameObject root = new("Solar bolt release seal");
        // LookRotation(up, normal) points the root's local Y axis along normal, so the seal lies
        // in the plane that faces back along the flight.
        root.transform.SetPositionAndRotation(
            center,
            Quaternion.LookRotation(up, normal));
        MeshRenderer ink = NewDetailedFireSigil(
            root.transform,
            SpellVfxAsset("solar-bolt-release", dark),
            out MeshRenderer glow);
        // When the sigil cannot be built, the root is destroyed and nothing is animated.
        if (!ink)
        {
            Object.Destroy(root);
            yield break;
        }

        LineRenderer[] ribbons = NewFireDartStrands(
            root.transform,
            3,
            0.015f,
            false,
            dark,
            true);
        Vector3[] points = new Vector3[29];
        Light light = NewFireDartLight(root, 3.2f, dark);
        while (root && CombatAvailable && SceneManager.GetActiveScene().handle == scene)
        {
            age = Time.unscaledTime - began;
            if (age >= 0.61f)
            {
                break;
            }
            // Emergence goes from 0 to 1 over the first 0.14 s. Presence stays at 1 until 0.16 s
            // and then fades to 0 by 0.61 s, exactly when the loop ends.
            float emergence = Mathf.SmoothStep(0f, 1f, age / 0.14f);
            float presence = 1f - Mathf.SmoothStep(0f, 1f, (age - 0.16f) / 0.45f);
            // The diameter grows from 0.83 to 1.08 times size as the seal emerges.
            float diameter = size * Mathf.Lerp(0.83f, 1.08f, emergence);
            // The spin accelerates over time. For example, at age 0.3 the angle is 34.8 + 19.35 =
            // 54.15 degrees.
            float ringAngle = (age * 116f) + (age * age * 215f);
            ink.transform.localRotation = Quaternion.Euler(
                0f,
                ringAngle,
                0f);
            ink.transform.localScale = Vector3.one * diameter;
            TintRune(ink, Color.white, presence);
            TintRune(glow, Color.white, presence * (dark ? 0.48f : 0.74f));
            // The loop runs over only the first half of the ribbon count. DrawFireDartStrand
            // receives the whole array together with each strand index.
            for (int strand = 0; strand < ribbons.Length / 2; strand++)
            {
                float phase = (strand * 2.1f) + (ringAngle * Mathf.Deg2Rad * 1.2f);
                for (int point = 0; point < points.Length; point++)
                {
                    // Each strand is a 29-point arc. Its angle sweeps 1.05 + 0.22 × strand
                    // radians, its radius widens by 0.083 × diameter from end to end with a small
                    // sine wobble, and it rises by 0.11 × size.
                    float u = point / (float)(points.Length - 1);
                    float angle = phase + (u * (1.05f + (strand * 0.22f)));
                    float radius = diameter * (
                        HolyRingRadiusInTexture + (0.083f * u) +
                        0.035f * Mathf.Sin(angle));
                    points[point] = new Vector3(
                        Mathf.Cos(angle) * radius,
                        0.015f + (u * size * 0.11f),
                        Mathf.Sin(angle) * radius);
                }
                // Alpha falls by 0.08 for each strand index, so strand 1 is drawn at 0.83 of the
                // presence value.
                DrawFireDartStrand(
                    ribbons,
                    strand,
                    points,
                    presence * (0.91f - (strand * 0.08f)));
            }

            // The light fades from 1.85 to 0 over the first 0.34 s.
            light.intensity = 1.85f *
                (1f - Mathf.SmoothStep(0f, 1f, age / 0.34f));
            yield return null;
        }

        if (root)
        {
            Object.Destroy(root);
        }
    }

    /// <summary>
    /// Returns false and creates nothing when the aim cannot be normalized or the fire material is
    /// unavailable. Otherwise it places the impact sigil, plays the impact volume, adds a light and
    /// starts the animation.
    /// </summary>
    bool PlaySolarBoltImpact(
        Vector3 center,
        Vector3 aim,
        bool dark,
        int ownerActor)
    {
        if (!TryNormalize(ref aim) || !EnsureFireMaterial())
        {
            return false;
        }

        int layer = (int)SemiFunc.LayerMaskGetVisionObstruct();
        // The short 0.25 ray starts 0.065 behind the center and ignores triggers. It detects
        // whether the impact sits on a surface that blocks vision.
        bool nearHit = Physics.Raycast(
            center - aim * 0.065f,
            aim,
            out RaycastHit hit,
            0.25f,
            layer,
            QueryTriggerInteraction.Ignore);
        // The blast direction uses the surface normal when something is hit, and otherwise points
        // back along the aim.
        Vector3 gale = nearHit ? hit.normal : -aim;
        float maximumRadius = CastRules.Radius(4, dark);
        GameObject root = new("Solar bolt impact");
        Vector3 right;
        Vector3 up;
        FireDartAxes(aim, out right, out up);
        // The sigil is pulled 0.035 back from the center, and its local Y axis faces back along
        // the aim, so it lies across the path of the bolt.
        root.transform.SetPositionAndRotation(
            center - aim * 0.035f,
            Quaternion.LookRotation(up, -aim));
        MeshRenderer ink = NewDetailedFireSigil(
            root.transform,
            SpellVfxAsset("solar-bolt-impact", dark),
            out MeshRenderer glow);
        PlayFireImpactVolume(
            center,
            gale,
            nearHit,
            4,
            layer,
            dark,
            ownerActor);
        Light light = NewFireDartLight(root, 9f, dark);
        light.renderMode = LightRenderMode.ForcePixel;
        spellFogLights.Add(light);
        // Only the non-dark impact overrides the light color. The dark one keeps the color that
        // NewFireDartLight set.
        if (!dark)
        {
            light.color = new(1f, 0.57f, 0.28f);
        }

        StartCoroutine(AnimateSolarBoltImpact(
            root,
            ink,
            glow,
            light,
            maximumRadius,
            dark));
        return true;
    }

    /// <summary>
    /// Runs a compression phase of FireImpactCompressionTime(4) during which only the light ramps,
    /// then expands and fades the ring. The animation ends 0.67 s after compression and destroys
    /// the root.
    /// </summary>
    IEnumerator AnimateSolarBoltImpact(
        GameObject root,
        MeshRenderer ring,
        MeshRenderer glow,
        Light light,
        float radius,
        bool dark)
    {
        int scene = SceneManager.GetActiveScene().handle;
        float began = Time.unscaledTime;
        float compression = FireImpactCompressionTime(4);
        Color tint = dark ? Color.white : ImpactRingTint;
        while (root && CombatAvailable && SceneManager.GetActiveScene().handle == scene)
        {
            float age = Time.unscaledTime - began;
            // localAge stays at 0 through compression, so the ring holds its starting scale and
            // full presence until compression ends.
            float localAge = Mathf.Max(0f, age - compression);
            if (localAge >= 0.67f)
            {
                break;
            }

            float emergence = Mathf.SmoothStep(0f, 1f, localAge / 0.19f);
            // The ring expands from 0.48 to 1.82 times the radius within 0.19 s. It stays opaque
            // until 0.12 s and has faded out by 0.40 s.
            float presence = 1f - Mathf.SmoothStep(0f, 1f, (localAge - 0.12f) / 0.28f);
            // The ring may be missing because it is not checked at creation, so both tints are
            // skipped in that case while the light keeps animating.
            if (ring)
            {
                ring.transform.localScale = Vector3.one * (radius * Mathf.Lerp(0.48f, 1.82f, emergence));
                TintRune(ring, tint, presence * 0.11f);
                TintRune(glow, tint, presence * 0.036f);
            }
            // During compression the light ramps from 0.22 to 0.78. At localAge 0 it jumps to 4.6
            // + 2.8 = 7.4, or 4.44 for dark at 0.6. The 2.8 flash is gone by 0.12 s, and the 4.6
            // part fades out by 0.48 s.
            light.intensity = (age < compression
                ? Mathf.Lerp(.22f, 0.78f, age / compression)
                : (4.6f * (1f - Mathf.SmoothStep(0f, 1f, localAge / 0.48f))) +
                  (2.8f * (1f - Mathf.SmoothStep(0f, 1f, localAge / 0.12f)))) *
                (dark ? 0.6f : 1f);
            yield return null;
        }

        if (root)
        {
            Object.Destroy(root);
        }
    }
}
