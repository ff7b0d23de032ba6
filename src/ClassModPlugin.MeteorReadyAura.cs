/*
 * Builds the meteor effects: a procedural crackle sample buffer, a temporary change to scene
 * ambient light and fog while the main camera renders near meteors, and a "ready" aura at the
 * caster's aim point. The aura is made of orbiting line-renderer accents and one dynamic mesh of
 * camera-facing spark strips. BeginMeteorCameraLighting saves RenderSettings into the meteor
 * lighting fields, and RestoreMeteorCameraLighting writes them back. The particle mesh gets its
 * topology once at creation, and each update must then rewrite every vertex in the same spark
 * order. Monster damage helpers, a kill-tracking hook into another plugin, and a networked
 * tank-aggro reaction complete the file.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        /// <summary>
        /// Works in three passes over a buffer where sample i sits at time i / 22050, so 125684
        /// samples span about 5.7 seconds. The first pass writes a filtered noise bed. The second
        /// adds short grain bursts. The third applies a fade-in and the MeteorEmberStrength
        /// envelope.
        /// </summary>
        private static float[] BuildMeteorEmberSamples()
        {
            float[] result = new float[125684];
            uint audioSeed = 7457459U;
            uint timingSeed = 16064827U;
            // Advances only timingSeed, so burst timing and shape come from a sequence separate
            // from the sample noise that audioSeed drives.
            float Next()
            {
                return 0.5f + 0.5f * SpellNoise(ref timingSeed);
            }
            float body = 0f;
            float softened = 0f;
            float envelope = 0f;
            for (int i = 0; i < result.Length; i++)
            {
                float noise = SpellNoise(ref audioSeed);
                // body is a fast one-pole low-pass of the noise and softened is a slower one of
                // body, so body - softened keeps a middle band. envelope tracks noise magnitude
                // very slowly and raises that band's gain from 0.062 up to 0.17 when it reaches 1.
                body += (noise - body) * 0.39f;
                softened += (body - softened) * 0.08f;
                envelope += (Mathf.Abs(noise) - envelope) * 0.005f;
                result[i] = ((body - softened) * (0.062f + 0.108f * envelope)) + softened * 0.048f;
            }
            // Bursts start at 0.085 s and stop being placed once start reaches 5.54 s.
            float start = 0.085f;
            while (start < 5.54f)
            {
                float strength = Mathf.Lerp(.18f, 0.78f, Mathf.Pow(Next(), 1.8f));
                float decay = Mathf.Lerp(.006f, 0.025f, Next());
                float cutoff = Mathf.Lerp(0.23f, .71f, Next());
                int begin = (int)(start * 22050f);
                // Each burst lasts five decay constants, trimmed at the buffer end. For example,
                // decay 0.01 gives 0.05 s, or 1102 samples. Because start stays below 5.54 s,
                // begin is at most about 122157 and count stays positive.
                int count = Mathf.Min(result.Length - begin, (int)(decay * 5f * 22050f));
                float filtered = 0f;
                for (int i = 0; i < count; i++)
                {
                    float time = i / 22050f;
                    float grain = SpellNoise(ref audioSeed);
                    filtered += (grain - filtered) * cutoff;
                    // The attack ramps linearly over 0.00065 s (about 14 samples), and the burst
                    // then decays exponentially with the chosen constant.
                    float ember = Mathf.Clamp01(time / 0.00065f) * Mathf.Exp(-time / decay);
                    result[begin + i] += strength * ember * (0.72f * filtered + 0.32f * (grain - filtered));
                }
                // The gap of 0.045 to 0.19 s grows with elapsed time, so bursts thin out later. At
                // start 5.0 the gap is scaled by about 1.61.
                start += Mathf.Lerp(0.045f, 0.19f, Next()) * (1f + 0.7f * start / 5.7f);
            }
            // Fades in with SmoothStep over the first 0.1 s and reads MeteorEmberStrength 0.3 s
            // ahead of each sample's time.
            for (int i = 0; i < result.Length; i++)
            {
                float time = i / 22050f;
                float fade = Mathf.SmoothStep(0f, 1f, time / .1f);
                float ember = MeteorEmberStrength(time + 0.3f);
                result[i] *= fade * ember;
            }
            return result;
        }

        /// <summary>
        /// Applies only to the main game camera while meteors exist. The brightest normal meteor
        /// and the brightest dark meteor are tracked separately, and their maximum sets the
        /// strength. Strength at or below 0.003 leaves RenderSettings as the scene set them.
        /// </summary>
        private void BeginMeteorCameraLighting(Camera camera)
        {
            if (fireMeteors.Count == 0 || camera.cameraType != CameraType.Game ||
                camera != Camera.main)
            {
                return;
            }
            // Undoing any earlier override first makes the base values saved below the scene's
            // own. It also clears a leftover override when combat is unavailable.
            RestoreMeteorCameraLighting();
            if (!CombatAvailable)
            {
                return;
            }
            float light = 0f;
            float held = 0f;
            foreach (FireMeteorVisual meteor in fireMeteors)
            {
                if (!meteor.Root)
                {
                    continue;
                }
                float distance = Vector3.Distance(
                    camera.transform.position, meteor.LightPosition);
                float amount = MeteorLighting.AtCamera(meteor.RoomReveal, distance);
                if (meteor.Dark)
                {
                    held = Mathf.Max(held, amount);
                }
                else
                {
                    light = Mathf.Max(light, amount);
                }
            }
            // Because strength exceeds 0.003 past the next check, light + held is nonzero, so the
            // dark share below is defined. For example, light 0.6 and held 0.2 give strength 0.6
            // and dark share 0.25.
            float strength = Mathf.Max(light, held);
            if (strength <= 0.003f)
            {
                return;
            }
            // The camera and scene handle are recorded so RestoreMeteorCameraLighting can tell
            // whether these saved values still apply.
            meteorLightingCamera = camera;
            meteorLightingScene = SceneManager.GetActiveScene().handle;
            meteorBaseAmbient = RenderSettings.ambientLight;
            meteorBaseFogStart = RenderSettings.fogStartDistance;
            meteorBaseFogEnd = RenderSettings.fogEndDistance;
            meteorBaseFogDensity = RenderSettings.fogDensity;
            RenderSettings.ambientLight = MeteorLighting.Ambient(
                meteorBaseAmbient, strength, held / (light + held));
            // With fog off only the ambient light changes, and restoring the saved fog values
            // later writes back the same numbers.
            if (!RenderSettings.fog)
            {
                return;
            }
            // Linear fog is pushed outward, never inward, because Max keeps the base distance when
            // it already exceeds 29 or 58. Other fog modes scale density down to 7% at full
            // strength, so strength 0.5 gives a factor of 0.535.
            if (RenderSettings.fogMode == FogMode.Linear)
            {
                RenderSettings.fogStartDistance = Mathf.Lerp(
                    meteorBaseFogStart, Mathf.Max(29f, meteorBaseFogStart), strength);
                RenderSettings.fogEndDistance = Mathf.Lerp(
                    meteorBaseFogEnd, Mathf.Max(58f, meteorBaseFogEnd), strength);
                return;
            }
            RenderSettings.fogDensity = meteorBaseFogDensity *
                                        Mathf.Lerp(1f, 0.07f, strength);
        }

        private void EndMeteorCameraLighting(Camera camera)
        {
            if (camera == meteorLightingCamera)
            {
                RestoreMeteorCameraLighting();
            }
        }

        /// <summary>
        /// Clearing meteorLightingCamera first makes a second call a no-op. If the active scene
        /// changed since the values were saved, they belong to the old scene and are not written
        /// back.
        /// </summary>
        private void RestoreMeteorCameraLighting()
        {
            if (meteorLightingCamera is null)
            {
                return;
            }
            meteorLightingCamera = null;
            if (meteorLightingScene != SceneManager.GetActiveScene().handle)
            {
                return;
            }
            RenderSettings.ambientLight = meteorBaseAmbient;
            RenderSettings.fogStartDistance = meteorBaseFogStart;
            RenderSettings.fogEndDistance = meteorBaseFogEnd;
            RenderSettings.fogDensity = meteorBaseFogDensity;
        }

        /// <summary>
        /// Creates one knot per MeteorAccentOrbits entry, or none when neither material exists,
        /// since material falls back to the ribbon material. Each knot has a hook along the
        /// filament points, a spur along the spur points and, only with the ribbon material, a
        /// halo. The halo reuses the filament points and sorts below, at order 2 against 3.
        /// </summary>
        private MeteorReadyAccents CreateMeteorReadyAccents(Transform parent)
        {
            Material ribbonMaterial = EffectHaloMaterial();
            Material material = MeleeSlashTraceMaterial() ?? ribbonMaterial;
            var accents = new MeteorReadyAccents(material ? MeteorAccentOrbits.Length : 0);
            // The width curve is thin at both ends and widest at 0.69 along each line.
            AnimationCurve taper = new AnimationCurve(
                new Keyframe(0f, 0.02f),
                new Keyframe(0.34f, .22f),
                new Keyframe(0.69f, 1f),
                new Keyframe(0.85f, 0.74f),
                new Keyframe(1f, 0.04f));
            // positionCount is preset to the length of the point array the update later passes to
            // SetPositions, so the whole array fits.
            LineRenderer Line(string name, Material line, int count, int order)
            {
                LineRenderer result = NewEnergyLine(parent, line, 0.015f);
                result.name = name;
                result.sortingOrder = order;
                result.widthCurve = taper;
                result.textureMode = LineTextureMode.Stretch;
                result.positionCount = count;
                return result;
            }
            for (int i = 0; i < accents.Knots.Length; i++)
            {
                LineRenderer hook = Line("Hot meteor orbit knot", material,
                    accents.FilamentPoints.Length, 3);
                LineRenderer spur = Line("Hook from meteor orbit", material,
                    accents.SpurPoints.Length, 3);
                LineRenderer halo = ribbonMaterial
                    ? Line("Close glow on meteor orbit knot", ribbonMaterial,
                        accents.FilamentPoints.Length, 2)
                    : null;
                accents.Knots[i] = (hook, spur, halo);
            }
            return accents;
        }

        /// <summary>
        /// Both gradients share the tail and edge colours and an alpha that is 0 at both ends and
        /// peaks at 0.72. Flame peaks at the core colour near 0.73, while Violet keeps the edge
        /// colour there.
        /// </summary>
        private static (Gradient Flame, Gradient Violet) MeteorAccentPalette(bool dark)
        {
            Color tail = dark ? DarkMeteorEdge : new Color(.92f, 0.07f, 0.012f);
            Color edge = dark ? DarkMeteorViolet : new Color(1f, 0.33f, 0.048f);
            Color core = dark ? DarkMeteorHighlight : new Color(1f, 0.965f, .71f);
            GradientAlphaKey[] opacity = {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(.28f, 0.34f),
                new GradientAlphaKey(1f, 0.72f),
                new GradientAlphaKey(.71f, 0.86f),
                new GradientAlphaKey(0f, 1f)
            };
            Gradient Make(Color center) => new Gradient {
                colorKeys = new[] {
                    new GradientColorKey(tail, 0f),
                    new GradientColorKey(edge, 0.34f),
                    new GradientColorKey(center, 0.73f),
                    new GradientColorKey(edge, 1f)
                },
                alphaKeys = opacity
            };
            return (Make(core), Make(edge));
        }

        private static void UpdateMeteorReadyAccents(MeteorReadyAccents accents,
            Quaternion frame, float size, float age, float strength, bool dark)
        {
            // Only alpha varies per line. The shared Tint block is rewritten just before each
            // SetPropertyBlock call, so each line takes the alpha set at that moment.
            void Draw(LineRenderer line, Vector3[] points, float width, float gain)
            {
                line.widthMultiplier = width;
                line.SetPositions(points);
                Color art = new Color(1f, 1f, 1f, Mathf.Clamp01(gain));
                accents.Tint.SetColor(VfxColor, art);
                accents.Tint.SetColor(VfxTintColor, art);
                line.SetPropertyBlock(accents.Tint);
            }
            // The old flag is compared before it is overwritten, so gradients are reassigned only
            // on frames where dark changes.
            bool repaint = accents.Dark != dark;
            accents.Dark = dark;
            // The chosen pair's Flame gradient goes to hook and spur, and its Violet gradient to
            // the halo.
            var gradients = dark ? accents.Violet : accents.Flame;
            for (int wave = 0; wave < accents.Knots.Length; wave++)
            {
                var knot = accents.Knots[wave];
                LineRenderer hook = knot.Hook;
                LineRenderer spur = knot.Spur;
                LineRenderer halo = knot.Halo;
                if (repaint)
                {
                    hook.colorGradient = spur.colorGradient = gradients.Flame;
                    if (halo)
                    {
                        halo.colorGradient = gradients.Violet;
                    }
                }
                // shimmer runs 0 to 1 at a different rate for each knot, and opacity runs from
                // 0.27 to 1 times strength. With shimmer 0, strength 0.1 gives 0.027 and stays
                // visible, while 0.08 gives 0.0216 and the lines are hidden.
                float shimmer = 0.5f + 0.5f *
                                Mathf.Sin(age * (5.2f + wave * 0.46f) + wave * 2.399963f);
                float opacity = strength * (0.27f + 0.73f * shimmer * shimmer);
                bool visible = opacity > 0.025f;
                spur.enabled = hook.enabled = visible;
                if (halo)
                {
                    halo.enabled = visible;
                }
                if (!visible)
                {
                    continue;
                }
                var orbit = MeteorAccentOrbits[wave];
                // The orbit plane wobbles on two axes and turns about its lateral axis at -22
                // degrees per second for knot 1 and 19 for the others.
                Quaternion tilt = frame * Quaternion.Euler(
                    orbit.Start + 8f * Mathf.Sin(age * 1.4f + wave), orbit.Lateral + age *
                    (wave == 1 ? -22f : 19f), orbit.Vertical + 7f *
                    Mathf.Sin(age * 1.2f + wave * 1.8f));
                float angle = age * orbit.Spin + wave * 2.399963f;
                float sign = Mathf.Sign(orbit.Spin);
                // The arc length breathes between 76% and 112% with shimmer, and its sign follows
                // the spin so the filament trails behind the moving head.
                float arc = sign * orbit.Arc * Mathf.Lerp(0.76f, 1.12f, shimmer);
                // Points run from the trailing end (front 0) to the head at angle. sin(PI * front)
                // bulges the middle outward and upward, and the division needs at least two
                // points.
                for (int point = 0; point < accents.FilamentPoints.Length; point++)
                {
                    float front = point / (accents.FilamentPoints.Length - 1f);
                    float theta = angle - arc * (1f - front);
                    float bulge = Mathf.Sin(Mathf.PI * front);
                    float waist = orbit.Radius + bulge * (0.013f + shimmer * 0.016f);
                    float height = bulge * 0.013f;
                    accents.FilamentPoints[point] = MeteorAccentPoint(
                        tilt, size, theta, waist, height);
                }
                // At the filament midpoint, bulge is 1, so waist equals meetWaist and height
                // equals 0.013, which is the spur's first lift. The spur therefore starts exactly
                // on the filament's middle and curls forward along the spin.
                float meet = angle - arc * 0.5f;
                float meetWaist = orbit.Radius + 0.013f + shimmer * 0.016f;
                for (int point = 0; point < accents.SpurPoints.Length; point++)
                {
                    float direct = point / (accents.SpurPoints.Length - 1f);
                    float theta = meet + arc * (.56f * direct + 0.15f * direct * direct);
                    float bow = Mathf.Sin(direct * 1.77f) *
                                (0.049f + shimmer * 0.031f);
                    float lift = 0.013f + sign * direct * (0.014f + shimmer * 0.009f);
                    accents.SpurPoints[point] = MeteorAccentPoint(
                        tilt, size, theta, meetWaist + bow, lift);
                }
                // The hook is 2.6% to 4.2% of size wide. The spur uses 62% of that width at 69%
                // opacity, and the halo is wider but dimmer, less so for dark meteors.
                float marine = size * Mathf.Lerp(0.026f, 0.042f, shimmer);
                Draw(hook, accents.FilamentPoints, marine, opacity);
                Draw(spur, accents.SpurPoints, marine * .62f, opacity * 0.69f);
                if (halo)
                {
                    Draw(halo, accents.FilamentPoints, marine * (dark ? 1.7f : 2.35f),
                        opacity * (dark ? 0.26f : 0.37f));
                }
            }
        }

        /// <summary>
        /// Builds a point on a circle in the XZ plane with Z squeezed to 95%, rotates it by tilt,
        /// then scales it by size, height included.
        /// </summary>
        private static Vector3 MeteorAccentPoint(Quaternion tilt, float size,
            float angle, float radius, float height)
        {
            return tilt * new Vector3(Mathf.Cos(angle) * radius, height,
                Mathf.Sin(angle) * radius * .95f) * size;
        }

        /// <summary>
        /// Returns null when no usable shader is found, and the update and release methods both
        /// accept null. Every spark gets a rows by columns vertex grid, so the vertex count is arcs
        /// times perArc, where arcs counts 22 sparks per orbit plus the strays.
        /// </summary>
        private MeteorReadyParticles CreateMeteorReadyParticles(Transform parent, bool dark)
        {
            Shader shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (!shader || !shader.isSupported)
            {
                shader = RuneAlphaShader();
            }
            if (!shader)
            {
                return null;
            }
            int arcs = ReadySparkOrbits.Length * 22 + ReadyStraySparks;
            int rows = ReadySparkRows.Length;
            int columns = ReadySparkColumns.Length;
            int perArc = rows * columns;
            Transform node = MeleeNode(parent,
                dark ? "Dark meteor plasma flecks" : "Meteor cinders and sparks");
            node.gameObject.layer = parent.gameObject.layer;
            var material = new Material(shader)
            {
                name = "Meteor ready spark colors",
                mainTexture = Texture2D.whiteTexture,
                renderQueue = 3016
            };
            var mesh = new Mesh { name = "Meteor ready spark streaks" };
            var result = new MeteorReadyParticles(node, material, mesh, arcs * perArc, dark);
            // Each grid cell becomes two triangles from six indices. A 3 by 3 grid, for example,
            // gives four cells and 24 indices per spark.
            int[] triangles = new int[arcs * (rows - 1) * (columns - 1) * 6];
            // The UVs stay at zero because the material uses a white texture, and vertex colours
            // carry all the colour.
            Vector2[] uvs = new Vector2[result.Vertices.Length];
            int index = 0;
            for (int arc = 0; arc < arcs; arc++)
            {
                int start = arc * perArc;
                for (int row = 0; row < rows - 1; row++)
                {
                    for (int column = 0; column < columns - 1; column++)
                    {
                        int span = start + row * columns + column;
                        int next = span + columns;
                        triangles[index++] = span;
                        triangles[index++] = next;
                        triangles[index++] = span + 1;
                        triangles[index++] = span + 1;
                        triangles[index++] = next;
                        triangles[index++] = next + 1;
                    }
                }
            }
            // The mesh is marked dynamic because vertices and colours are rewritten every frame.
            // Vertices are assigned before triangles so the indices refer to existing vertices.
            mesh.MarkDynamic();
            mesh.vertices = result.Vertices;
            mesh.colors32 = result.Colors;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            node.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer renderer = node.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return result;
        }

        /// <summary>
        /// Works in the node's local space, converting frame and the eye position first. Sparks
        /// must be written in the same order and number as at creation: 22 per orbit, then the
        /// strays. Because bounds are not recalculated, a cube of 4.2 times size around the node
        /// origin is set instead.
        /// </summary>
        private static void UpdateMeteorReadyParticles(MeteorReadyParticles particles,
            Quaternion frame, float size, float age, float gain, Vector3 eye)
        {
            if (particles == null || size <= 0.001f)
            {
                return;
            }
            Quaternion locally = Quaternion.Inverse(particles.Node.rotation) * frame;
            Vector3 viewer = particles.Node.InverseTransformPoint(eye);
            Vector3 axis = locally * Vector3.up;
            int vertex = 0;
            for (int wave = 0; wave < ReadySparkOrbits.Length; wave++)
            {
                var orbit = ReadySparkOrbits[wave];
                Quaternion tilt = locally * Quaternion.Euler(
                    orbit.Start + Mathf.Sin(age * 1.7f + wave) * 9f,
                    orbit.Lateral + age * (wave % 2 == 0 ? 25f : -18f),
                    orbit.Vertical + 11f * Mathf.Sin(age * 1.5f + wave * 1.6f));
                float phase = age * orbit.Spin + wave * 2.399963f;
                float sign = Mathf.Sign(orbit.Spin);
                for (int spark = 0; spark < 22; spark++)
                {
                    // Each spark draws four hash values from seeds seed*4+1 through +4, so no two
                    // sparks share one. Strays start at 5000 to stay apart from these.
                    int seed = wave * 22 + spark;
                    float offset = ReadySparkNoise(seed * 4 + 1);
                    float side = ReadySparkNoise(seed * 4 + 2);
                    float life = ReadySparkNoise(seed * 4 + 3);
                    float heat = ReadySparkNoise(seed * 4 + 4);
                    // travel cycles from 0 to 1 at 1.9 to 3.9 times per second, and offset keeps
                    // the sparks out of step.
                    float travel = Mathf.Repeat(age * Mathf.Lerp(1.9f, 3.9f, life) + offset, 1f);
                    float angle = phase - sign * (0.08f + side * 4.35f + travel *
                        (0.34f + 0.37f * offset));
                    MeteorSparkAxes(tilt, angle, sign, out Vector3 radial, out Vector3 tangent);
                    float shell = size * (orbit.Item4 + Mathf.Lerp(-0.1f, 0.11f, offset) + 0.07f *
                        travel * life);
                    Vector3 point = radial * shell +
                                    axis * (size * travel * 0.11f * (2f * offset - 1f));
                    // Every fifth spark, starting at index 1 (1, 6, 11, 16, 21), is a short chip
                    // instead of a long streak.
                    bool chip = spark % 5 == 1;
                    float length = size * (chip
                        ? Mathf.Lerp(0.026f, 0.085f, life)
                        : Mathf.Lerp(0.08f, 0.33f, life));
                    float width = size * Mathf.Lerp(0.009f, chip ? 0.024f : 0.019f, heat);
                    float opacity = ReadySparkFade(travel) * gain * Mathf.Lerp(0.72f, 1f, heat);
                    // A curve of 0.5 / shell bends the tail by front squared over twice the shell
                    // radius, which follows the orbit circle the spark rides on.
                    WriteMeteorReadySpark(particles, ref vertex, viewer, point, tangent, radial,
                        length, width, 0.5f / shell, opacity, heat);
                }
            }
            // startedAt equals a whole number of cycles minus the phase offset, divided by
            // lifetime. It stays constant through one cycle and jumps only when travel wraps, so a
            // stray keeps its launch direction for its whole flight.
            for (int stray = 0; stray < ReadyStraySparks; stray++)
            {
                float offset = ReadySparkNoise(5000 + stray * 4);
                float side = ReadySparkNoise(5001 + stray * 4);
                float life = ReadySparkNoise(5002 + stray * 4);
                float heat = ReadySparkNoise(5003 + stray * 4);
                float lifetime = Mathf.Lerp(1.8f, 2.9f, life);
                float travel = Mathf.Repeat(age * lifetime + (stray + 0.5f) / 26f, 1f);
                float startedAt = age - travel / lifetime;
                Quaternion tilt = locally *
                                  Quaternion.Euler(Mathf.Lerp(21f, 76f, heat), stray * 137.50777f, 0f);
                float straySign = stray % 2 == 0 ? 1f : -1f;
                float phase = startedAt * (8.7f + life * 3.5f) * straySign +
                              Mathf.PI * 2f * offset;
                MeteorSparkAxes(tilt, phase, straySign, out Vector3 radial, out Vector3 tangent);
                float displacement = size * (0.19f + offset * 0.34f);
                Vector3 point = radial * displacement + tangent * (size * (.18f +
                        life * .18f)) +
                                axis * (size * (heat - 0.44f) * 0.23f);
                // The stray leaves from 0.93 to 1.09 times size out along radial and moves further
                // out along point as travel grows. A curve of 0 keeps its tail straight.
                Vector3 end = radial * (size * (0.93f + side * 0.16f)) + point * travel;
                float tailLength = size * Mathf.Lerp(0.068f, 0.254f, life) * (1f - 0.29f * travel);
                float tailWidth = size * Mathf.Lerp(0.01f, 0.017f, side);
                WriteMeteorReadySpark(particles, ref vertex, viewer, end, point.normalized,
                    radial, tailLength, tailWidth, 0f, 0.86f * ReadySparkFade(travel) * gain, side);
            }
            Mesh mesh = particles.Mesh;
            mesh.SetVertices(particles.Vertices, 0, particles.Vertices.Length,
                MeshUpdateFlags.DontRecalculateBounds);
            mesh.SetColors(particles.Colors);
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * (size * 4.2f));
        }

        /// <summary>
        /// radial is a unit point on the plane's circle at angle, and tangent is perpendicular to
        /// it within the plane, flipped by sign to face the direction of travel.
        /// </summary>
        private static void MeteorSparkAxes(Quaternion plane, float angle, float sign,
            out Vector3 radial, out Vector3 tangent)
        {
            float cosine = Mathf.Cos(angle);
            float sine = Mathf.Sin(angle);
            radial = plane * new Vector3(cosine, 0f, sine);
            tangent = plane * new Vector3(-sine * sign, 0f, cosine * sign);
        }

        /// <summary>
        /// Builds a camera-facing strip whose width axis is perpendicular to both the spark
        /// direction and the line to the viewer. When those two are parallel the normal cannot be
        /// normalised, so radial is used instead. Rows step back along the tail, and columns spread
        /// across the width.
        /// </summary>
        private static void WriteMeteorReadySpark(MeteorReadyParticles particles, ref int vertex,
            Vector3 eye, Vector3 point, Vector3 direction, Vector3 radial, float length,
            float width, float curve, float opacity, float heat)
        {
            Vector3 normal = Vector3.Cross(direction, eye - point);
            if (!TryNormalize(ref normal))
            {
                normal = radial;
            }
            // Colour moves from rim toward flame with heat and then toward Head where row and
            // column bloom overlap. Alpha is the product of the row and column alphas and opacity.
            Color body = Color.Lerp(particles.Rim, particles.Flame, Mathf.Lerp(0.53f, 1f, heat));
            float bloom = particles.Dark ? Mathf.Lerp(0.21f, 1f, heat * heat) :
                Mathf.Lerp(0.46f, 1f, heat);
            foreach (var row in ReadySparkRows)
            {
                float front = row.Offset * length;
                Vector3 center = point - direction * front - radial * (curve * front * front);
                foreach (var column in ReadySparkColumns)
                {
                    particles.Vertices[vertex] = center + normal * (width * row.Width *
                                                                    column.Side);
                    Color edge = Color.Lerp(particles.Rim, body, Mathf.Lerp(.18f, 1f, column.Bloom));
                    edge = Color.Lerp(edge, particles.Head, row.Bloom * column.Bloom * bloom);
                    edge.a = row.Alpha * column.Alpha * opacity;
                    particles.Colors[vertex++] = edge;
                }
            }
        }

        /// <summary>
        /// Rises over the first 13% of life, holds full until 0.48, then falls to 0 at 1. For
        /// example, life 0.74 gives (0.74 - 0.48) / 0.52 = 0.5 and a factor of 0.5.
        /// </summary>
        private static float ReadySparkFade(float life)
        {
            return Mathf.SmoothStep(0f, 1f, life / 0.13f) *
                   (1f - Mathf.SmoothStep(0f, 1f, (life - 0.48f) / 0.52f));
        }

        /// <summary>
        /// Hashes the seed with multiply and xor-shift steps, so equal seeds give equal values and
        /// spark traits stay fixed across frames without storage. Because &amp; binds tighter than
        /// ^, the top 10 bits are xored into the low 16, so the result lies between 0 and 1
        /// inclusive.
        /// </summary>
        private static float ReadySparkNoise(int seed)
        {
            uint x = (uint)(seed * 747796405 + 2891336453);
            uint n = ((x >> (int)((x >> 28) + 4)) ^ x) * 277803737U;
            return ((n >> 22) ^ n & 65535U) / 65535f;
        }

        /// <summary>
        /// Destroys the mesh and material made at creation. The node's GameObject is left to its
        /// parent.
        /// </summary>
        private static void ReleaseMeteorReadyParticles(MeteorReadyParticles particles)
        {
            if (particles == null)
            {
                return;
            }
            if (particles.Mesh)
            {
                Destroy(particles.Mesh);
            }
            if (particles.Material)
            {
                Destroy(particles.Material);
            }
        }

        private MeteorReadyVisual[] meteorReadyAuras => CurrentCasterChargeVisuals.MeteorReadyAuras;

        /// <summary>
        /// Returns false when there is no main camera or no aura. The aura's placement is chosen
        /// only while it is not yet visible, and after that it is just drawn each frame with
        /// unscaled time. Without active charge visuals the placement comes from the camera. With
        /// them it starts at the avatar's vision point and uses the stored aim, falling back to the
        /// vision or avatar forward.
        /// </summary>
        private bool UpdateMeteorReadyAura(PlayerAvatar avatar, PhysGrabObject medium)
        {
            Camera camera = Camera.main;
            if (!camera)
            {
                return false;
            }
            PrepareMeteorReadyAura(ChargeVisualDark);
            MeteorReadyVisual aura = CurrentMeteorReadyAura;
            if (aura == null)
            {
                return false;
            }
            Transform eye = camera.transform;
            if (!aura.Visible)
            {
                Vector3 origin = eye.position;
                Vector3 travel = eye.forward;
                Vector3 up = eye.up;
                if (activeCasterChargeVisuals != null)
                {
                    Transform vision = avatar.PlayerVisionTarget
                        ? avatar.PlayerVisionTarget.VisionTransform
                        : null;
                    origin = vision ? vision.position
                        : avatar.transform.position + Vector3.up;
                    travel = activeCasterChargeVisuals.Aim;
                    if (!TryNormalize(ref travel))
                    {
                        travel = vision ? vision.forward : avatar.transform.forward;
                    }
                    // up is taken from LookRotation so it is perpendicular to travel. Adding 6% of
                    // it tilts the probe slightly upward.
                    up = Quaternion.LookRotation(travel) * Vector3.up;
                }
                Vector3 impact = AimPoint(origin,
                    (travel + up * .06f).normalized,
                    2.95f,
                    (int)SemiFunc.LayerMaskGetVisionObstruct(), avatar, medium);
                float reach = Vector3.Distance(impact, origin);
                // Flattening the aim gives a level heading. Straight up or down it projects to
                // zero, so the avatar's forward is used instead.
                Vector3 ground = Vector3.ProjectOnPlane(travel, Vector3.up);
                if (!TryNormalize(ref ground))
                {
                    ground = avatar.transform.forward;
                }
                // Size is 43% of the hit distance, clamped. A full 2.95 reach gives about 1.27,
                // and a 0.1 reach gives 0.043, which is raised to 0.06.
                aura.Begin(impact, Quaternion.LookRotation(ground, Vector3.up),
                    Mathf.Clamp(reach * .43f, .06f, 1.27f),
                    Time.unscaledTime);
            }
            aura.Draw(Time.unscaledTime, eye.position);
            return true;
        }

        /// <summary>
        /// spellDamageTarget is set only for the length of Hurt, so code reached from inside Hurt
        /// can see the damage came from a spell. The finally block restores the previous value even
        /// if Hurt throws, which also keeps nested calls correct.
        /// </summary>
        private static void HurtMonsterWithSpell(EnemyHealth health, int damage, Vector3 direction)
        {
            EnemyHealth previous = spellDamageTarget;
            spellDamageTarget = health;
            try
            {
                health.Hurt(damage, direction);
            }
            finally
            {
                spellDamageTarget = previous;
            }
        }

        /// <summary>
        /// Uses the same save-and-restore pattern with roleExecutionTarget, and zeroes the
        /// monster's health before KillMonster runs.
        /// </summary>
        private static void KillMonsterWithRole(EnemyHealth health, Vector3 direction)
        {
            EnemyHealth previous = roleExecutionTarget;
            roleExecutionTarget = health;
            try
            {
                MonsterHp(health) = 0;
                KillMonster(health, direction);
            }
            finally
            {
                roleExecutionTarget = previous;
            }
        }

        /// <summary>
        /// The first call looks up another plugin's static PlayerKills table by reflection, and a
        /// warning is logged only when that plugin is present but the table cannot be read. Every
        /// later kill adds the enemy's parent with RoleKillMarker through GetValue's create
        /// callback, which leaves existing entries unchanged.
        /// </summary>
        private void RecordRespawnPaceKill(EnemyHealth health)
        {
            if (!respawnPaceChecked)
            {
                respawnPaceChecked = true;
                if (Chainloader.PluginInfos.TryGetValue(
                        "com.respawnpacecontrol.mod", out PluginInfo respawnPace) &&
                    respawnPace.Instance)
                {
                    FieldInfo table = AccessTools.Field(
                        respawnPace.Instance.GetType(), "PlayerKills");
                    if (table?.IsStatic == true)
                    {
                        respawnPacePlayerKills = table.GetValue(null) as
                            ConditionalWeakTable<EnemyParent, object>;
                    }
                    if (respawnPacePlayerKills == null)
                    {
                        Logger.LogWarning("Respawn Pace Control player-kill compatibility " +
                                          "could not be initialized.");
                    }
                }
            }
            Enemy enemy = HealthEnemy(health);
            if (respawnPacePlayerKills != null && enemy)
            {
                EnemyParent parent = HearingEnemyParent(enemy);
                // The first test catches a C# null, and the second catches a destroyed Unity
                // object.
                if (parent != null && parent)
                {
                    respawnPacePlayerKills.GetValue(parent,
                        _ => RoleKillMarker);
                }
            }
        }

        /// <summary>
        /// Only the authority reacts. It shows the reaction locally, then sends the protocol, the
        /// tag, the view ID, the time and CombatStamp to the other clients. The receiver checks
        /// that five-element layout.
        /// </summary>
        private static void MarkTankAggroReaction(Enemy enemy)
        {
            ClassModPlugin plugin = Active;
            if (plugin == null || !plugin.IsAuthority || !plugin.CombatAvailable ||
                !SpawnedMonster(enemy))
            {
                return;
            }
            double now = plugin.Now;
            plugin.ShowMonsterReaction(enemy, MonsterReaction.TankAggro, now);
            if (plugin.room != null && enemy.TryGetComponent(out PhotonView photon) &&
                photon.ViewID > 0)
            {
                PhotonNetwork.RaiseEvent(173, new object[] {
                    Protocol, "monster-reaction", photon.ViewID, now, CombatStamp
                }, new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                    SendOptions.SendReliable);
            }
        }

        /// <summary>
        /// Drops payloads whose length, view ID, time or stamp don't match. A found view without an
        /// Enemy is dropped. A missing view or an unspawned monster is queued by view ID, keeping
        /// the later time, with at most 64 entries added.
        /// </summary>
        private void ReceiveMonsterReaction(object[] payload)
        {
            if (payload.Length != 5 || !(payload[2] is int viewId) || viewId <= 0 ||
                !(payload[3] is double began) || !ValidMonsterReactionTime(began) ||
                !(payload[4] is string version) || version != CombatStamp)
            {
                return;
            }
            EnsureMonsterReactionScope();
            PhotonView photon = PhotonView.Find(viewId);
            if (photon)
            {
                if (!photon.TryGetComponent(out Enemy referenced)) return;
                if (SpawnedMonster(referenced))
                {
                    ShowMonsterReaction(referenced, MonsterReaction.TankAggro, began);
                    return;
                }
            }
            if (pendingTankReactions.TryGetValue(viewId, out double existing))
            {
                pendingTankReactions[viewId] = Math.Max(existing, began);
            }
            else if (pendingTankReactions.Count < 64)
            {
                pendingTankReactions.Add(viewId, began);
            }
        }

        /// <summary>
        /// Rejects non-finite times, times more than 0.25 s ahead of Now, and reactions that have
        /// already run their full duration.
        /// </summary>
        private bool ValidMonsterReactionTime(double began)
        {
            return double.IsFinite(began) && began <= Now + 0.25 &&
                   began + MonsterReactionDuration > Now;
        }
    }
}
