using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        #region Scope structs of the BarrierAttackAimPatches helpers
        // The captured locals each helper reads, under the names its body uses.
        private struct SlashBandScope { internal List<Vector3> positions; internal List<Color32> colors; internal List<Vector2> progressUv; internal List<int> indices; }
        private struct BarrierFloorQuery
        {
            internal int mask;
            internal bool TryHit(Vector3 from, out float y) => TryFloorBelow(from, out y, ref this);
        }
        private struct CirculationArcScope { internal Transform circulation; }
        private struct MirrorScope { internal float sign; }
        private struct MirrorUvScope { internal float side; }
        private struct BandGradientScope { internal bool dark; internal Color tail, edge; internal GradientAlphaKey[] opacity; }
        private struct StrokeTriangleScope { internal (float, Color)[] stroke; internal List<int> triangles; }
        private struct TankEnergyRibbonScope { internal UltimateRibbonMesh mesh; }
        private struct TankEnergyArcShape { internal float start, sweep, radius, height; internal int steps; }

        /// <summary>
        /// The growing lists of the tank guard circle: vertex positions with their styles, and
        /// the triangles of the plain (submesh 0) and glow (submesh 1) parts.
        /// </summary>
        private struct GuardCircleBuild
        {
            internal List<Vector3> vertices;
            internal List<GuardCircleVertex> styles;
            internal List<int> indices, glowIndices;
        }
        #endregion

        #region Fire particles
        /// <summary>
        /// Emits one particle with its own position, velocity, colour, size and lifetime. A
        /// missing or destroyed system is skipped.
        /// </summary>
        private static void Emit(ParticleSystem system, Vector3 position, Vector3 velocity, Color color,
            float size, float lifetime)
        {
            if (!system) return;
            system.Emit(new ParticleSystem.EmitParams
            {
                position = position,
                velocity = velocity,
                startColor = color,
                startSize = size,
                startLifetime = lifetime
            }, 1);
        }

        /// <summary>
        /// A playing, world-space particle system that emits nothing by itself: every particle
        /// comes from Emit. It fades each particle out over its life, a default that callers
        /// reshape or turn off. Without a material it uses the shared fire ember material.
        /// </summary>
        private ParticleSystem NewFireEmitter(string name, Vector3 position, Material material = null)
        {
            if (!material && EnsureFireMaterial()) material = fireMaterial;
            ParticleSystem emitter = new GameObject(name).AddComponent<ParticleSystem>();
            emitter.transform.position = position;
            // Emit sets each particle's start values, so only the automatic emission is off.
            ParticleSystem.EmissionModule emission = emitter.emission;
            emission.enabled = false;
            ParticleSystem.MainModule main = emitter.main;
            main.maxParticles = 256;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // The effects are timed with unscaled time, so their particles are too.
            main.useUnscaledTime = true;
            ParticleSystem.ColorOverLifetimeModule fade = emitter.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.55f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;
            ParticleSystemRenderer renderer = emitter.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            emitter.Play();
            return emitter;
        }

        /// <summary>
        /// Builds the additive ember material and its texture once. Returns false, caching
        /// nothing, when no particle shader is supported, so the next call tries again.
        /// </summary>
        private bool EnsureFireMaterial()
        {
            if (fireMaterial) return true;
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive");
            if (!shader || !shader.isSupported) shader = Shader.Find("Sprites/Default");
            if (!shader || !shader.isSupported) return false;
            if (!emberTexture)
            {
                const int Size = 64;
                var pixels = new Color32[Size * Size];
                for (int y = 0; y < Size; y++)
                    for (int x = 0; x < Size; x++)
                    {
                        // Pixel centres map onto -1..1. A bright core sits in a wide soft glow,
                        // and alpha reaches zero at the unit circle so no quad edge shows.
                        float u = (x + 0.5f) * 2f / Size - 1f, v = (y + 0.5f) * 2f / Size - 1f;
                        float radius2 = u * u + v * v;
                        float glow = 0.72f * Mathf.Exp(-radius2 * 11f) + 0.38f * Mathf.Exp(-radius2 * 3.2f);
                        float alpha = Mathf.Clamp01(glow) * Mathf.Clamp01((1f - radius2) * 4f);
                        // White, so the particle colour alone sets the tint.
                        pixels[y * Size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255f * alpha));
                    }
                emberTexture = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
                {
                    name = "Soft fire ember",
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                emberTexture.SetPixels32(pixels);
                emberTexture.Apply(true, true);
            }
            fireMaterial = new Material(shader) { name = "Fire ember glow", mainTexture = emberTexture };
            return true;
        }

        /// <summary>
        /// Hot picks the pale core of the heat palette, otherwise the deeper flame body.
        /// </summary>
        private static Color FireColor(bool dark, bool hot) => FireHeatColor(hot ? 0.86f : 0.55f, dark);

        /// <summary>
        /// The fireball body's material. FireballVisual writes heat into u, so the texture is a
        /// heat ramp: cool edges fade out, hot ones are opaque. One per palette, cached with its
        /// texture in fireballPalettes; null without a usable shader.
        /// </summary>
        private Material FireballMaterial(bool dark)
        {
            int slot = dark ? 1 : 0;
            if (fireballPalettes[slot].Item1) return fireballPalettes[slot].Item1;
            Shader shader = RuneAlphaShader();
            if (!shader) return null;
            const int Width = 128;
            var pixels = new Color32[Width * 2];
            for (int i = 0; i < Width; i++)
            {
                float heat = i / (Width - 1f);
                Color32 color = FireHeatColor(heat, dark);
                color.a = (byte)Mathf.RoundToInt(255f * Mathf.SmoothStep(0f, 1f, heat / 0.38f));
                // Two identical rows, so the v = 0.5 sample reads the ramp unfiltered.
                pixels[i] = pixels[Width + i] = color;
            }
            var texture = new Texture2D(Width, 2, TextureFormat.RGBA32, false)
            {
                name = dark ? "Dark fireball heat ramp" : "Fireball heat ramp",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            texture.SetPixels32(pixels);
            texture.Apply(false, true);
            var material = new Material(shader) { name = texture.name, mainTexture = texture, renderQueue = 3002 };
            fireballPalettes[slot] = (material, texture);
            return material;
        }

        /// <summary>
        /// The falling rock of the particle-only meteor: a lumpy sphere about 0.6 m across that
        /// PlayMeteor scales, tints and spins. Null when no shader is supported.
        /// </summary>
        private GameObject NewMeteor()
        {
            if (!meteorMaterial)
            {
                // These shaders all read _Color, which TintCasterCore sets.
                Shader shader = Shader.Find("Legacy Shaders/Diffuse");
                if (!shader || !shader.isSupported) shader = Shader.Find("Unlit/Color");
                if (!shader || !shader.isSupported) shader = RuneAlphaShader();
                if (!shader) return null;
                meteorMaterial = new Material(shader) { name = "Meteor rock" };
            }
            if (!meteorMesh) meteorMesh = BuildMeteorMesh();
            var rock = new GameObject("Falling meteor");
            rock.AddComponent<MeshFilter>().sharedMesh = meteorMesh;
            MeshRenderer renderer = rock.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = meteorMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            rock.transform.localScale = Vector3.one * 0.62f;
            rock.transform.rotation = UnityEngine.Random.rotation;
            return rock;
        }

        private static Mesh BuildMeteorMesh()
        {
            const int Rings = 9, Sectors = 14;
            // A pole, Rings - 1 rings of Sectors vertices, and the other pole, each pushed in or
            // out by noise so the rock is not a ball.
            var vertices = new List<Vector3>(Sectors * (Rings - 1) + 2);
            var triangles = new List<int>(Sectors * (Rings - 1) * 6);
            Vector3 Lump(Vector3 direction) => direction * (0.5f * (0.84f + 0.3f * Mathf.PerlinNoise(
                3.1f + direction.x * 1.7f, 7.4f + direction.z * 1.7f + direction.y * 1.3f)));
            vertices.Add(Lump(Vector3.up));
            for (int ring = 1; ring < Rings; ring++)
            {
                float polar = Mathf.PI * ring / Rings;
                for (int sector = 0; sector < Sectors; sector++)
                {
                    float azimuth = 2f * Mathf.PI * sector / Sectors;
                    vertices.Add(Lump(new Vector3(Mathf.Sin(polar) * Mathf.Cos(azimuth), Mathf.Cos(polar),
                        Mathf.Sin(polar) * Mathf.Sin(azimuth))));
                }
            }
            vertices.Add(Lump(Vector3.down));
            int last = vertices.Count - 1;
            // Every face winds clockwise seen from outside, Unity's front face.
            for (int sector = 0; sector < Sectors; sector++)
            {
                int next = (sector + 1) % Sectors;
                triangles.AddRange(new[] { 0, 1 + next, 1 + sector });
                for (int ring = 1; ring < Rings - 1; ring++)
                {
                    int a = 1 + (ring - 1) * Sectors + sector, b = 1 + (ring - 1) * Sectors + next;
                    int c = a + Sectors, d = b + Sectors;
                    triangles.AddRange(new[] { a, b, d, a, d, c });
                }
                int lower = 1 + (Rings - 2) * Sectors;
                triangles.AddRange(new[] { last, lower + sector, lower + next });
            }
            var mesh = new Mesh { name = "Meteor rock" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// A burst drawn with a copy of the game's own explosion particle material (the ember
        /// material when the game has none). Each puff stops short of the first obstruction.
        /// </summary>
        private void PlayNativeSpellParticles(Vector3 center, float radius, bool dark,
            Vector3 origin = default, Vector3 forward = default)
        {
            if (!nativeSpellMaterial)
                nativeSpellMaterial = CopyNativeParticleMaterial(FindNativeParticleMaterial(
                    Resources.Load<GameObject>("Effects/Part Prefab Explosion"))) ?? CopyNativeParticleMaterial(fireMaterial);
            if (!nativeSpellMaterial) return;
            int mask = (int)SemiFunc.LayerMaskGetVisionObstruct();
            ParticleSystem burst = NewFireEmitter("Native spell burst", center, nativeSpellMaterial);
            ParticleSystem.MainModule main = burst.main;
            main.maxParticles = 160;
            ParticleSystem.SizeOverLifetimeModule growth = burst.sizeOverLifetime;
            growth.enabled = true;
            growth.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.55f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0.2f)));
            // A wider blast sends more puffs: radius 3.5 gives 63.
            int count = Mathf.Clamp(Mathf.RoundToInt(radius * 18f), 24, 150);
            for (int i = 0; i < count; i++)
            {
                Vector3 direction = UnityEngine.Random.onUnitSphere;
                // Steep downward directions are folded up, so most puffs stay above the floor.
                if (direction.y < -0.3f) direction.y *= -0.5f;
                direction.Normalize();
                float reach = SpellVisualTravel(center, direction,
                    radius * UnityEngine.Random.Range(0.35f, 0.85f), mask, origin, forward);
                if (reach < 0.05f) continue;
                float life = UnityEngine.Random.Range(0.32f, 0.7f);
                Color color = Color.Lerp(FireColor(dark, i % 3 == 0), Color.white, UnityEngine.Random.Range(0f, 0.25f));
                // Starting a tenth of the way out and covering the other nine tenths in its life,
                // a puff ends at its clear reach.
                Emit(burst, center + direction * (reach * 0.1f), direction * (reach * 0.9f / life), color,
                    Mathf.Clamp(radius * UnityEngine.Random.Range(0.05f, 0.11f), 0.08f, 0.9f), life);
            }
            Destroy(burst.gameObject, 0.8f);
        }

        /// <summary>
        /// What the blast leaves: slow smoke and dying embers rising from the blast volume.
        /// Nothing is shown without the fire material or an alpha shader.
        /// </summary>
        private void PlayDeathParticles(Vector3 center, float radius, bool dark)
        {
            if (!EnsureFireMaterial()) return;
            if (!deathSmokeMaterial)
            {
                Shader shader = RuneAlphaShader();
                if (!shader) return;
                deathSmokeMaterial = new Material(shader) { name = "Spell smoke", mainTexture = emberTexture, renderQueue = 3001 };
            }
            if (!deathEmberMaterial)
                deathEmberMaterial = new Material(fireMaterial) { name = "Spell dying embers", renderQueue = 3003 };
            ParticleSystem smoke = NewFireEmitter("Spell smoke", center, deathSmokeMaterial);
            ParticleSystem.SizeOverLifetimeModule swell = smoke.sizeOverLifetime;
            swell.enabled = true;
            swell.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.4f, 1f, 1.6f));
            ParticleSystem embers = NewFireEmitter("Spell dying embers", center, deathEmberMaterial);
            Color soot = dark ? new Color(0.16f, 0.08f, 0.22f, 0.55f) : new Color(0.2f, 0.17f, 0.15f, 0.5f);
            int puffs = Mathf.Clamp(Mathf.RoundToInt(radius * 6f), 8, 40);
            for (int i = 0; i < puffs; i++)
            {
                Vector3 offset = UnityEngine.Random.insideUnitSphere * (radius * 0.35f);
                offset.y = Mathf.Abs(offset.y);
                Emit(smoke, center + offset, Vector3.up * UnityEngine.Random.Range(0.25f, 0.7f)
                    + UnityEngine.Random.insideUnitSphere * 0.2f, soot,
                    radius * UnityEngine.Random.Range(0.25f, 0.45f), UnityEngine.Random.Range(1.2f, 2.2f));
            }
            int sparks = Mathf.Clamp(Mathf.RoundToInt(radius * 10f), 12, 60);
            for (int i = 0; i < sparks; i++)
            {
                Vector3 offset = UnityEngine.Random.insideUnitSphere * (radius * 0.5f);
                Emit(embers, center + offset, Vector3.up * UnityEngine.Random.Range(0.4f, 1.3f)
                    + UnityEngine.Random.insideUnitSphere * 0.35f, FireColor(dark, i % 4 == 0),
                    UnityEngine.Random.Range(0.025f, 0.06f), UnityEngine.Random.Range(0.8f, 1.8f));
            }
            Destroy(smoke.gameObject, 2.4f);
            Destroy(embers.gameObject, 2f);
        }

        /// <summary>
        /// Flames burning on the floor around a meteor's impact for FireMeteorAftermath seconds,
        /// dying down with MeteorEmberStrength. Ends early when the emitter goes, combat ends or
        /// the scene changes; the emitter is destroyed once its last flames burn out.
        /// </summary>
        private IEnumerator PlayFireField(ParticleSystem ground, bool dark, Vector3 origin, Vector3 center,
            Vector3 forward, int scene)
        {
            ParticleSystem.MainModule main = ground.main;
            main.maxParticles = 420;
            ParticleSystem.SizeOverLifetimeModule flicker = ground.sizeOverLifetime;
            flicker.enabled = true;
            flicker.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.4f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0.15f)));
            int mask = (int)SemiFunc.LayerMaskGetVisionObstruct();
            // 36 burning patches on golden-angle spokes out to 6 m, each stopped at the first
            // obstruction 0.3 m above the floor and then laid onto the floor there.
            var patches = new List<Vector3>(36);
            for (int i = 0; i < 36; i++)
            {
                float angle = i * 2.39996f;
                var direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                float reach = SpellVisualTravel(center + Vector3.up * 0.3f, direction,
                    6f * Mathf.Sqrt((i + 0.5f) / 36f), mask, origin, forward);
                if (MeteorTerrain.TryGroundEffectFloor(center + direction * reach, out RaycastHit floor))
                    patches.Add(floor.point + floor.normal * 0.04f);
            }
            float started = Time.unscaledTime, next = 0f;
            while (ground && patches.Count > 0 && CombatAvailable
                && SceneManager.GetActiveScene().handle == (SceneHandle)scene)
            {
                float age = Time.unscaledTime - started;
                if (age >= FireMeteorAftermath) break;
                if (age >= next)
                {
                    next = age + 0.045f;
                    float strength = MeteorEmberStrength(age);
                    // Fewer flames rise as the field burns down.
                    int count = Mathf.CeilToInt(patches.Count * 0.22f * strength);
                    for (int i = 0; i < count; i++)
                    {
                        Vector3 patch = patches[UnityEngine.Random.Range(0, patches.Count)];
                        Vector3 jitter = UnityEngine.Random.insideUnitSphere * 0.35f;
                        jitter.y = 0f;
                        Color color = FireColor(dark, UnityEngine.Random.value < 0.3f);
                        color.a *= Mathf.Lerp(0.35f, 1f, strength);
                        Emit(ground, patch + jitter, Vector3.up * UnityEngine.Random.Range(0.45f, 1.25f) + jitter * 0.4f,
                            color, UnityEngine.Random.Range(0.3f, 0.75f) * Mathf.Lerp(0.5f, 1f, strength),
                            UnityEngine.Random.Range(0.35f, 0.75f));
                    }
                }
                yield return null;
            }
            if (ground) Destroy(ground.gameObject, 0.8f);
        }

        /// <summary>
        /// The first particle material under root, inactive children included; null without one.
        /// </summary>
        private static Material FindNativeParticleMaterial(GameObject root)
        {
            if (!root) return null;
            foreach (ParticleSystemRenderer renderer in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
                if (renderer.sharedMaterial) return renderer.sharedMaterial;
            return null;
        }

        /// <summary>
        /// A private copy, so tinting or destroying it never touches the game's shared material.
        /// </summary>
        private static Material CopyNativeParticleMaterial(Material source)
            => source ? new Material(source) { name = source.name + " (class mod)" } : null;

        /// <summary>
        /// Ends every fire visual still running and destroys the fire assets built on demand;
        /// destroyed assets test false, so their builders make them again on next use.
        /// </summary>
        private void ReleaseFireAssets()
        {
            foreach (var flight in spellFlights.Values) DestroyFireFlight(flight);
            spellFlights.Clear();
            foreach (FireMeteorVisual meteor in fireMeteors) meteor.Dispose();
            fireMeteors.Clear();
            ReleaseFireImpactVolumes();
            for (int i = 0; i < fireballPalettes.Length; i++)
            {
                if (fireballPalettes[i].Item1) Destroy(fireballPalettes[i].Item1);
                if (fireballPalettes[i].Item2) Destroy(fireballPalettes[i].Item2);
                fireballPalettes[i] = default;
            }
            foreach (UnityEngine.Object asset in new UnityEngine.Object[]
            {
                fireMaterial, emberTexture, nativeSpellMaterial, deathSmokeMaterial, deathEmberMaterial,
                spellFlameMaterial, spellFlameTexture, meteorMaterial, meteorMesh, fireMeteorStone,
                meteorImpactSound, projectileImpactSound, burstImpactSound, meteorDescentSound, meteorEmberSound
            })
                if (asset) Destroy(asset);
        }
        #endregion

        #region Spell sounds
        /// <summary>
        /// The impact sound of a stage 2, 4 or 8 (meteor) spell, built on first use. Dark cues live
        /// in darkImpactCues and ReleaseDarkAudio destroys them; the others ReleaseFireAssets does.
        /// </summary>
        private AudioClip SpellImpactCue(int stage, bool dark)
        {
            if (dark)
            {
                int slot = stage == 2 ? 0 : stage == 4 ? 1 : 2;
                if (!darkImpactCues[slot])
                    darkImpactCues[slot] = stage == 8 ? MakeMeteorImpactCue(true) : MakeDarkCue(DarkCue.Impact, stage);
                return darkImpactCues[slot];
            }
            if (stage == 8)
            {
                if (!meteorImpactSound) meteorImpactSound = MakeMeteorImpactCue(false);
                return meteorImpactSound;
            }
            if (stage == 4)
            {
                if (!burstImpactSound) burstImpactSound = MakeFireImpactCue(true);
                return burstImpactSound;
            }
            if (!projectileImpactSound) projectileImpactSound = MakeFireImpactCue(false);
            return projectileImpactSound;
        }

        /// <summary>
        /// The roar of a falling meteor. It lasts MeteorFallSeconds, so StartMeteorDescent can
        /// start it at the point of the fall already elapsed.
        /// </summary>
        private AudioClip MeteorDescentCue(bool dark)
        {
            if (dark)
            {
                if (!darkMeteorDescent) darkMeteorDescent = MakeDarkCue(DarkCue.Descent, 8);
                return darkMeteorDescent;
            }
            if (!meteorDescentSound) meteorDescentSound = MakeMeteorDescentCue();
            return meteorDescentSound;
        }

        private static AudioClip MakeFireImpactCue(bool burst)
        {
            // The dart's hit is short and bright, the burst's longer and lower.
            float seconds = burst ? 1.35f : 0.72f;
            var samples = new float[(int)(22050f * seconds)];
            uint seed = burst ? 2718281u : 1414213u;
            float body = 0, crackle = 0, phase = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                float time = i / 22050f;
                float raw = SpellNoise(ref seed);
                // A slow one-pole filter gives the roar; the fast one minus it leaves the hiss.
                body += (raw - body) * (burst ? 0.05f : 0.08f);
                crackle += (raw - crackle) * 0.45f;
                // The thump falls to 48 Hz within a sixth of a second. Summing phase keeps the
                // sweep continuous.
                float frequency = Mathf.Lerp(burst ? 110f : 150f, 48f, Mathf.Clamp01(time * 6f));
                phase += 2f * Mathf.PI * frequency / 22050f;
                float thump = 0.62f * Mathf.Sin(phase) * Mathf.Exp(-time * (burst ? 7f : 11f));
                float roar = body * 2.2f * Mathf.Exp(-time * (burst ? 2.6f : 4.8f));
                float hiss = (crackle - body) * 0.5f * Mathf.Exp(-time * (burst ? 9f : 14f));
                // A 4 ms attack, and a fade over the last fifth so the clip ends without a click.
                float envelope = Mathf.Clamp01(time * 250f)
                    * (1f - Mathf.SmoothStep(0f, 1f, (time / seconds - 0.8f) / 0.2f));
                samples[i] = (thump + roar + hiss) * envelope;
            }
            return MakeCastClip(burst ? "Fire burst impact" : "Fire dart impact", samples);
        }

        private static AudioClip MakeMeteorDescentCue()
        {
            float seconds = (float)MeteorFallSeconds;
            var samples = new float[(int)(22050f * seconds)];
            uint seed = 3141592u;
            float rumble = 0, air = 0, phase = 0;
            for (int i = 0; i < samples.Length; i++)
            {
                float time = i / 22050f;
                float normalized = time / seconds;
                float raw = SpellNoise(ref seed);
                // Both filters open as the meteor nears, so the roar grows brighter.
                rumble += (raw - rumble) * Mathf.Lerp(0.012f, 0.05f, normalized);
                air += (raw - air) * Mathf.Lerp(0.08f, 0.3f, normalized);
                // A whistle falling from 210 to 82 Hz, roughened by the rumble.
                phase += 2f * Mathf.PI * Mathf.Lerp(210f, 82f, normalized * normalized) / 22050f;
                float whistle = 0.16f * normalized * Mathf.Sin(phase + 1.3f * rumble);
                // Fades in over the first fifth and out over the last 3%, at the impact.
                float envelope = Mathf.SmoothStep(0f, 1f, normalized / 0.2f)
                    * (1f - Mathf.SmoothStep(0f, 1f, (normalized - 0.97f) / 0.03f));
                samples[i] = (rumble * 2.6f + (air - rumble) * 0.35f * normalized + whistle)
                    * envelope * (0.35f + 0.65f * normalized);
            }
            return MakeCastClip("Meteor descent roar", samples);
        }

        /// <summary>
        /// The healer's sacred cues: the field's blessing, or the resurrection hymn of
        /// RevivePhrase. Built once into healingStartCue and reviveCue, which
        /// ReleaseSupportEffects destroys.
        /// </summary>
        private AudioClip SacredCue(bool resurrection)
        {
            if (resurrection)
            {
                if (!reviveCue) reviveCue = MakeCastClip("Resurrection hymn", SacredSamples(3.4f, RevivePhrase));
                return reviveCue;
            }
            if (!healingStartCue) healingStartCue = MakeCastClip("Healing field blessing", SacredSamples(1.5f, HealingBlessing));
            return healingStartCue;
        }

        private static float[] SacredSamples(float seconds, Func<float, float> phrase)
        {
            var samples = new float[(int)(22050f * seconds)];
            for (int i = 0; i < samples.Length; i++)
            {
                float time = i / 22050f;
                // The last 0.2 s fades out, so the clip ends without a click.
                samples[i] = phrase(time) * (1f - Mathf.SmoothStep(0f, 1f, (time - seconds + 0.2f) / 0.2f));
            }
            return samples;
        }

        private static float HealingBlessing(float time)
        {
            // A soft voiced fifth swells in over 0.3 s under a rising D major arpeggio of bells.
            float voice = (0.06f * ReviveVoice(293.66f, time) + 0.045f * ReviveVoice(440f, time))
                * Mathf.SmoothStep(0f, 1f, time / 0.3f) * Mathf.Exp(-1.9f * time);
            return voice + 0.13f * SacredBell(587.33f, time) + 0.1f * SacredBell(739.99f, time - 0.09f)
                + 0.085f * SacredBell(880f, time - 0.18f) + 0.06f * SacredBell(1174.66f, time - 0.3f);
        }
        #endregion

        #region Cast HUD stars
        /// <summary>
        /// The white star the cast HUD tints: fine is the small caption star, spell adds a
        /// fainter diagonal cross. Each of the four is built once; ReleaseHudIcons destroys them.
        /// </summary>
        private Texture2D CastStarTexture(bool fine, bool spell)
        {
            Texture2D cached = fine ? (spell ? spellCaptionStarTexture : castCaptionStarTexture)
                : (spell ? spellCastStarTexture : castStarTexture);
            if (cached) return cached;
            int size = fine ? 64 : 128;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres map onto -0.5..0.5; p and q are the diagonals.
                    float u = (x + 0.5f) / size - 0.5f, v = (y + 0.5f) / size - 0.5f;
                    float p = (u + v) * 0.70710677f, q = (u - v) * 0.70710677f;
                    float radius2 = u * u + v * v;
                    float light = fine
                        ? Mathf.Max(CaptionStarRay(u, v), CaptionStarRay(v, u))
                            + (spell ? 0.45f * Mathf.Max(CaptionStarRay(p * 1.6f, q), CaptionStarRay(q * 1.6f, p)) : 0f)
                        // A round core and two long soft rays in a faint halo.
                        : Mathf.Exp(-radius2 * 180f) + 0.22f * Mathf.Exp(-radius2 * 26f)
                            + 0.55f * (Mathf.Exp(-u * u * 14f - v * v * 900f) + Mathf.Exp(-v * v * 14f - u * u * 900f))
                            + (spell ? 0.3f * (Mathf.Exp(-p * p * 30f - q * q * 1400f) + Mathf.Exp(-q * q * 30f - p * p * 1400f)) : 0f);
                    // Alpha reaches zero at the inscribed circle, so no square edge shows.
                    float alpha = Mathf.Clamp01(light) * Mathf.Clamp01((0.25f - radius2) * 16f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(255f * alpha));
                }
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
            {
                name = (spell ? "Spell " : "Cast ") + (fine ? "caption star" : "star"),
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            texture.SetPixels32(pixels);
            texture.Apply(true, true);
            if (fine)
            {
                if (spell) spellCaptionStarTexture = texture;
                else castCaptionStarTexture = texture;
            }
            else if (spell) spellCastStarTexture = texture;
            else castStarTexture = texture;
            return texture;
        }
        #endregion

        #region Sigil meshes
        /// <summary>
        /// A width x width grid over the unit rune quad (XZ, -0.5..0.5, facing +Y), vertex
        /// index = row * width + column, with UVs matching the quad's and white colours for the
        /// tints to rewrite.
        /// </summary>
        private static Mesh BuildSigilColorGrid(string name, int width)
        {
            var vertices = new Vector3[width * width];
            var uv = new Vector2[vertices.Length];
            var colors = new Color32[vertices.Length];
            var triangles = new int[(width - 1) * (width - 1) * 6];
            for (int row = 0, index = 0; row < width; row++)
                for (int column = 0; column < width; column++, index++)
                {
                    float x = column / (width - 1f) - 0.5f, z = row / (width - 1f) - 0.5f;
                    vertices[index] = new Vector3(x, 0f, z);
                    uv[index] = new Vector2(x + 0.5f, z + 0.5f);
                    colors[index] = new Color32(255, 255, 255, 255);
                }
            int triangle = 0;
            for (int row = 0; row < width - 1; row++)
                for (int column = 0; column < width - 1; column++)
                    triangle = AddSigilCell(triangles, triangle, row * width + column, width);
            var mesh = new Mesh { name = name };
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.colors32 = colors;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Two triangles for the grid cell whose low corner is corner, wound as the rune quad.
        /// Returns the next free slot.
        /// </summary>
        private static int AddSigilCell(int[] triangles, int at, int corner, int width)
        {
            triangles[at++] = corner; triangles[at++] = corner + width + 1; triangles[at++] = corner + 1;
            triangles[at++] = corner; triangles[at++] = corner + width; triangles[at++] = corner + width + 1;
            return at;
        }

        /// <summary>
        /// One layer of a sigil texture floating lift above parent: the part of the artwork that
        /// shape names, on the rune quad's scale so the owner sizes it like the seal. halo draws
        /// it alpha-blended, like the healer seal it hovers over; otherwise it glows additively.
        /// The mesh is cached per asset and shape; null without the artwork.
        /// </summary>
        private MeshRenderer NewFloatingSigil(Transform parent, string asset, float lift, FloatingSigilShape shape, bool halo)
        {
            Material material = AuthoredVfxMaterial(asset, halo);
            if (!material) return null;
            var key = (asset, shape);
            if (!floatingSigilMeshes.TryGetValue(key, out Mesh mesh) || !mesh)
                floatingSigilMeshes[key] = mesh = BuildFloatingSigilMesh(asset, shape);
            var layer = new GameObject(asset + " floating " + shape);
            layer.transform.SetParent(parent, false);
            layer.transform.localPosition = Vector3.up * lift;
            layer.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = layer.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Hidden until the owner tints it.
            TintRune(renderer, Color.white, 0f);
            return renderer;
        }

        private static Mesh BuildFloatingSigilMesh(string asset, FloatingSigilShape shape)
        {
            const int Width = 49;
            Mesh mesh = BuildSigilColorGrid(asset + " " + shape + " floating layer", Width);
            var triangles = new int[(Width - 1) * (Width - 1) * 6];
            int count = 0;
            for (int row = 0; row < Width - 1; row++)
                for (int column = 0; column < Width - 1; column++)
                {
                    // Cells are kept by their centre. Radii follow the healer artwork, whose main
                    // ring sits at HolyRingRadiusInTexture (0.455).
                    float x = (column + 0.5f) / (Width - 1) - 0.5f, z = (row + 0.5f) / (Width - 1) - 0.5f;
                    float radius = Mathf.Sqrt(x * x + z * z), angle = Mathf.Atan2(z, x);
                    bool covered = shape switch
                    {
                        FloatingSigilShape.OuterRing => radius >= 0.42f && radius <= 0.5f,
                        FloatingSigilShape.Cross => (Mathf.Abs(x) < 0.05f || Mathf.Abs(z) < 0.05f) && radius < 0.4f,
                        // 36 ticks, each half its step wide.
                        FloatingSigilShape.HealerTickRing => radius >= 0.36f && radius < 0.42f
                            && Mathf.Repeat(angle * 36f / (2f * Mathf.PI), 1f) < 0.5f,
                        FloatingSigilShape.HealerAccentArcs => radius >= 0.3f && radius < 0.36f && Mathf.Cos(3f * angle) > 0.2f,
                        FloatingSigilShape.HealerLeafRingArcs => radius >= 0.115f && radius < 0.25f && Mathf.Cos(6f * angle) > -0.25f,
                        FloatingSigilShape.HealerOuterFlourishes => radius >= 0.44f && radius <= 0.5f && Mathf.Cos(8f * angle) > 0.55f,
                        _ => true,
                    };
                    if (covered) count = AddSigilCell(triangles, count, row * Width + column, Width);
                }
            Array.Resize(ref triangles, count);
            mesh.triangles = triangles;
            return mesh;
        }

        /// <summary>
        /// Destroys the cached floating layer meshes, and the healer tints prepared on them.
        /// </summary>
        private void ReleaseFloatingSigils()
        {
            foreach (Mesh mesh in floatingSigilMeshes.Values) if (mesh) Destroy(mesh);
            floatingSigilMeshes.Clear();
            Array.Clear(healingFloatingTints, 0, healingFloatingTints.Length);
        }
        #endregion

        #region Fire impact afterglow
        private sealed partial class FireImpactWisps
        {
            /// <summary>
            /// Sheds FireImpactWispCurve.EmbersPerWisp embers from every showing wisp, spread along
            /// it on alternate sides. Each drifts on along its wisp and rises, stops short of the
            /// first obstruction, and dies before the burst ends (remaining seconds).
            /// </summary>
            public void EmitEmbers(ParticleSystem embers, Vector3 center, Vector3 normal, bool onSurface,
                float radius, bool large, int pulse, float age, float remaining, int mask)
            {
                int count = FireImpactWispCurve.EmbersPerWisp(large, pulse);
                if (!embers || count <= 0 || remaining <= 0f) return;
                foreach (FireImpactWisp wisp in wisps)
                {
                    if (FireImpactWispCurve.Opacity((age - wisp.EmittedAt) / wisp.Lifetime) <= 0f) continue;
                    float distance = wisp.Travel.magnitude;
                    for (int index = 0; index < count; index++)
                    {
                        var (along, size, spread, rise, drag, life) =
                            FireImpactWispCurve.Ember(large, index, count, pulse, wisp.Phase);
                        Vector3 start = center + Fit(wisp.Position(along, index % 2 == 0 ? spread * 0.5f : -spread * 0.5f,
                            0f, distance), normal, onSurface, radius);
                        // Over its life the ember drifts drag of the wisp's travel and rises rise of its
                        // length.
                        Vector3 path = wisp.Travel * drag + Vector3.up * (rise * distance);
                        float length = path.magnitude;
                        if (length > 0.001f)
                            path *= SpellVisualTravel(start, path / length, length, mask, default, default) / length;
                        Color color = FireHeatColor(index == 0 ? 0.9f : 0.68f, dark);
                        Emit(embers, start, path / life, color, size, Mathf.Min(life, remaining));
                    }
                }
            }

            /// <summary>
            /// Writes strip number strip: the wisp's curve at age t sampled into spine, widths,
            /// opacities and heat, then turned into a ribbon facing the eye.
            /// </summary>
            private void DrawStrip(FireImpactWisp wisp, float t, Vector3 towardEye, Vector3 normal, bool onSurface,
                float radius, bool fork, int strip)
            {
                float distance = wisp.Travel.magnitude;
                for (int i = 0; i < Samples; i++)
                {
                    float along = i / (Samples - 1f);
                    // By position: distance along the path, offset across it, rise, width,
                    // opacity and the ember-end taper.
                    var (path, lateral, rise, width, opacity, taper) =
                        FireImpactWispCurve.Sample(along, t, wisp.Phase, fork);
                    spine[i] = Fit(wisp.Position(path, lateral, rise, distance), normal, onSurface, radius);
                    widths[i] = width * wisp.Width * taper;
                    opacities[i] = opacity;
                    // The head stays hotter than the tail, and the whole strip cools with age.
                    heat[i] = Mathf.Lerp(0.88f, 0.4f, along) * (1f - 0.45f * t);
                }
                int first = strip * VerticesPerStrip;
                for (int i = 0; i < Samples; i++)
                {
                    Vector3 tangent = spine[Math.Min(i + 1, Samples - 1)] - spine[Math.Max(i - 1, 0)];
                    // The ribbon turns its face to the eye; a tangent pointing at the eye falls
                    // back to the wisp's side.
                    Vector3 across = Vector3.Cross(tangent, towardEye);
                    across = across.sqrMagnitude > 1e-8f ? across.normalized : wisp.Side;
                    Vector3 half = across * (widths[i] * 0.5f);
                    vertices[first + 2 * i] = Fit(spine[i] - half, normal, onSurface, radius);
                    vertices[first + 2 * i + 1] = Fit(spine[i] + half, normal, onSurface, radius);
                    Color32 color = FireHeatColor(heat[i], dark);
                    color.a = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(opacities[i]));
                    colors[first + 2 * i] = colors[first + 2 * i + 1] = color;
                }
            }
        }
        #endregion
    }
}
