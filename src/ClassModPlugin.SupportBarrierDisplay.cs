/*
 * Drives the ranged-support presentation: per-frame upkeep of per-actor and per-room barrier
 * visuals, healing and resurrection sound cues, generated barrier textures and an end-cue clip,
 * screen-edge overlays, and a glyph-atlas text renderer. UpdateSupportWorldEffects reads each
 * living support's combat state, gathers toggled barrier rooms into visibleBarrierRooms, creates
 * room displays through ShowBarrierBoundary and retires those UpdateBarrierDisplay rejects. The
 * shared dictionaries supportActorVisuals and supportBarrierVisuals are pruned through expired-key
 * lists after iteration. Materials, textures and clips are built lazily once and destroyed
 * together in ReleaseSupportEffects.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using UnityEngine;

namespace RepoClassMod
{
    public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks
    {
        #region Ranged support VFX

        /// <summary>
        /// Works in three passes: drop actor visuals whose owner changed role, died or no longer
        /// matches the actor lookup; rebuild the barrier-room set and each support's ward and
        /// stealth state; then create, animate or retire the per-room displays.
        /// </summary>
        private void UpdateSupportWorldEffects()
        {
            foreach (var visual in supportActorVisuals)
            {
                // Keep deterministic authority transitions from leaking presentation state between owners.
                if (roster.RoleOf(visual.Key) != Role.RangedSupport || !Alive(visual.Value.Owner) || FindActor(visual.Key) != visual.Value.Owner)
                {
                    // Both presentations are cleared before the key is queued, because the entry
                    // itself is only removed after the loop.
                    ClearSupportBarrierCast(visual.Value);
                    ClearStealthDisplay(visual.Value);
                    expiredSupportActorVisuals.Add(visual.Key);
                }
            }
            // Removal is deferred to here because changing a Dictionary while enumerating it
            // throws InvalidOperationException.
            foreach (int dead in expiredSupportActorVisuals) supportActorVisuals.Remove(dead);
            expiredSupportActorVisuals.Clear();

            // The room set is rebuilt from scratch each frame, so a room stays visible only while
            // some living support still has it toggled.
            visibleBarrierRooms.Clear();
            foreach (int support in roster.OwnersOf(Role.RangedSupport))
            {
                PlayerAvatar actor = FindActor(support);
                if (!Alive(actor)) continue;
                CombatState state = GetState(support);
                // A null state or an untoggled one yields no enclosure, and Unity's bool
                // conversion treats the null RoomVolume as false.
                RoomVolume enclosure = state != null && state.Toggle ? state.Barrier : null;
                if (enclosure) visibleBarrierRooms.Add(enclosure);
                if (!supportActorVisuals.TryGetValue(support, out SupportActorVisual visual))
                {
                    // An entry is only created when there is something to show, a barrier or a
                    // cloak; otherwise the support gets no visual this frame.
                    if (!enclosure && !Cloaked(actor)) continue;
                    visual = new SupportActorVisual(actor);
                    supportActorVisuals.Add(support, visual);
                }

                UpdateSupportWard(visual, enclosure);
                UpdateStealthDisplay(visual, state);
                // Once neither ward nor stealth remains, the entry is dropped; a later barrier or
                // cloak creates a fresh one through the branch above.
                if (!visual.Ward && !visual.Stealth) supportActorVisuals.Remove(support);
            }

            foreach (RoomVolume enclosure in visibleBarrierRooms)
            {
                // A live display (EndedAt below zero) is kept as is; one already ending is
                // released and replaced, so re-raising a barrier restarts its animation from a new
                // ShownAt.
                if (supportBarrierVisuals.TryGetValue(enclosure, out SupportBarrierVisual existing))
                {
                    if (existing.EndedAt >= 0f) ReleaseBarrierDisplay(existing);
                    else continue;
                }
                SupportBarrierVisual visual = new SupportBarrierVisual();
                supportBarrierVisuals[enclosure] = visual;
                ShowBarrierBoundary(visual, enclosure);
            }

            foreach (KeyValuePair<RoomVolume, SupportBarrierVisual> entry in supportBarrierVisuals)
            {
                // A destroyed room, or UpdateBarrierDisplay returning false, retires the display;
                // the bool passed tells it whether the room is still requested this frame.
                if (!entry.Key || !UpdateBarrierDisplay(entry.Value, visibleBarrierRooms.Contains(entry.Key)))
                {
                    ReleaseBarrierDisplay(entry.Value);
                    expiredSupportBarrierVisuals.Add(entry.Key);
                }
            }
            foreach (RoomVolume dead in expiredSupportBarrierVisuals) supportBarrierVisuals.Remove(dead);
            expiredSupportBarrierVisuals.Clear();
        }

        /// <summary>
        /// The local healer takes the non-resurrection branch of PlaySacredCue.
        /// </summary>
        private void PlayHealingStartCue(Vector3 position)
            => PlaySacredCue(position, false, LocalActor);

        /// <summary>
        /// Plays the healing cue for other players, seeked to how long ago the healer started. The
        /// local healer is skipped since it already heard its own cue.
        /// </summary>
        private void PlayRemoteHealingStartCue(int healer, Vector3 position, double started)
        {
            // The healer's confirmation uses the same event and sample offset.
            // Resurrection is deliberately excluded and keeps its own cue.
            if (healer == LocalActor) return;
            AudioClip clip = SacredCue(false);
            double offset = Now - started;
            // Offsets below -0.5 s or past the clip's end are dropped; e.g. with a 2 s clip, a
            // start 0.3 s ago plays from 0.3 s in, while one 0.4 s in the future is clamped below
            // to play from the beginning.
            if (offset < -0.5d || offset >= clip.length) return;
            // A throwaway object carries a 3D source with linear rolloff between 3.5 and 24 units
            // at the healing position.
            GameObject voice = new GameObject("Healing field start sound") { transform = { position = position } };
            AudioSource source = voice.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 3.5f;
            source.maxDistance = 24f;
            SetSkillAudioVolume(source, .62f, false, healer);
            source.clip = clip;
            // Seconds become a sample index, e.g. 0.25 s at 44100 Hz gives 11025; the clamp keeps
            // it inside the clip and maps small negative offsets to sample 0.
            source.timeSamples = Mathf.Clamp((int)(offset * clip.frequency), 0, clip.samples - 1);
            source.Play();
            // Playback never starts before sample 0, so clip length plus 0.2 s covers whatever
            // remains before the object is removed.
            Destroy(voice, clip.length + .2f);
        }

        /// <summary>
        /// Resurrection plays as a 2D one-shot through a persistent per-owner source so repeated
        /// casts layer; healing goes through PlayLocalSkillCue.
        /// </summary>
        private void PlaySacredCue(Vector3 position, bool resurrection, int ownerActor)
        {
            AudioClip clip = SacredCue(resurrection);
            if (resurrection)
            {
                // Keep one source per owner so consecutive resurrections retain their silvery tail.
                if (!reviveAudioSources.TryGetValue(ownerActor, out AudioSource source) || !source)
                {
                    source = gameObject.AddComponent<AudioSource>();
                    source.playOnAwake = false;
                    source.spatialBlend = 0f;
                    reviveAudioSources[ownerActor] = source;
                }

                SetSkillAudioVolume(source, 1f, false, ownerActor);
                source.PlayOneShot(clip, 0.76f);
            }
            else
            {
                PlayLocalSkillCue(clip, .62f);
            }
        }

        /// <summary>
        /// Produces one sample of the resurrection sound at a time in seconds: sustained voices
        /// faded in over 0.52 s and decaying exponentially after 1.25 s, bell strikes staggered at
        /// 0, 0.34, 0.68, 0.94 and 1.29 s, and a short chime from 1.66 s.
        /// </summary>
        private static float RevivePhrase(float time)
        {
            if (time <= 0f) return 0f;
            float flow = Mathf.SmoothStep(0f, 1f, time / 0.52f);
            float tail = Mathf.Exp(-2.1f * Mathf.Max(0f, time - 1.25f));
            // SmoothStep clamps its input, so this is 0 before 0.63 s and 1 after 0.95 s,
            // crossfading the two Lerp voices in between.
            float final = Mathf.SmoothStep(0f, 1f, (time - 0.63f) / 0.32f);
            float low = 0.075f * ReviveVoice(146.83f, time)
                + 0.052f * ReviveVoice(220f, time);
            float body = 0.051f * ReviveVoice(293.66f, time)
                + 0.033f * ReviveVoice(587.33f, time)
                + 0.048f * Mathf.Lerp(ReviveVoice(392f, time), ReviveVoice(369.99f, time), final);
            float bell = 0.120f * SacredBell(293.66f, time)
                + 0.088f * SacredBell(440f, time - 0.34f)
                + .1f * SacredBell(587.33f, time - 0.68f)
                + 0.066f * SacredBell(880f, time - 0.94f)
                + 0.058f * SacredBell(987.77f, time - 1.29f);
            float chime = time - 1.66f;
            float apex = 0f;
            // The chime rises over 35 ms and decays with rate 3.1, adding a second partial just
            // above double its frequency at 14 percent weight.
            if (chime > 0f)
            {
                float x = 7380.607f * chime;
                apex = 0.092f * (Mathf.Sin(x) + 0.14f * Mathf.Sin(x * 2.01f))
                    * Mathf.SmoothStep(0f, 1f, chime / 0.035f)
                    * Mathf.Exp(-3.1f * chime);
            }
            // Bells and chime are added outside flow and tail because each already has its own
            // attack and decay envelope.
            return (low + body) * flow * tail + bell + apex;
        }

        /// <summary>
        /// A fundamental plus second and third harmonics weighted 0.70, 0.19 and 0.11 (summing to
        /// 1), with the vibrato phase shift applied in opposite directions to the two upper
        /// harmonics.
        /// </summary>
        private static float ReviveVoice(float frequency, float time)
        {
            float phase = 2f * Mathf.PI * frequency * time;
            float vibrato = 0.15f * Mathf.Sin(27.646017f * time);
            return 0.70f * Mathf.Sin(phase)
                + 0.19f * Mathf.Sin(phase * 2f + vibrato)
                + 0.11f * Mathf.Sin(phase * 3f - vibrato);
        }

        /// <summary>
        /// Silent before its strike time, then a 48 ms smooth attack and exp(-4.7t) decay; half a
        /// second after the strike the envelope is about 0.095.
        /// </summary>
        private static float SacredBell(float note, float t)
        {
            if (t <= 0f) return 0f;
            float phase = 2f * Mathf.PI * note * t;
            float attack = Mathf.SmoothStep(0f, 1f, t / 0.048f);
            return (Mathf.Sin(phase) + 0.19f * Mathf.Sin(phase * 2.01f)) * attack * Mathf.Exp(-4.7f * t);
        }

        /// <summary>
        /// Builds the shared barrier materials once, keyed on barrierMaterial existing, and returns
        /// false when neither the particle shaders nor the Sprites/Default fallback is usable, in
        /// which case no barrier is drawn.
        /// </summary>
        private bool EnsureBarrierMaterials()
        {
            if (!barrierMaterial)
            {
                Shader additive = Shader.Find("Legacy Shaders/Particles/Additive");
                Shader alpha = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                if (!additive || !additive.isSupported) additive = Shader.Find("Sprites/Default");
                if (!alpha || !alpha.isSupported) alpha = Shader.Find("Sprites/Default");
                if (!additive || !alpha || !additive.isSupported || !alpha.isSupported) return false;

                (Color32[] lattice, Color32[] emission) = SupportHexGrid(256, 448);
                barrierTexture = NewBarrierTexture(256, 448, emission);
                barrierCoreTexture = NewBarrierTexture(256, 448, lattice);
                // This overrides the -0.27 bias set in NewBarrierTexture, keeping the fine lattice
                // sharper at distance.
                barrierCoreTexture.mipMapBias = -0.46f;
                barrierCore = new Material(alpha)
                {
                    name = "Fine teal glass lattice",
                    mainTexture = barrierCoreTexture,
                    renderQueue = 3001
                };
                barrierMaterial = new Material(additive)
                {
                    name = "Teal and mint lattice emission",
                    mainTexture = barrierTexture,
                    renderQueue = 3002
                };
                // The tint goes to VfxTintColor if the shader exposes it, else VfxColor, with
                // green raised 13 percent and blue 8 percent.
                int tintProperty = barrierMaterial.HasProperty(VfxTintColor) ? VfxTintColor : VfxColor;
                if (barrierMaterial.HasProperty(tintProperty))
                {
                    Color tint = barrierMaterial.GetColor(tintProperty);
                    barrierMaterial.SetColor(tintProperty, new Color(tint.r, tint.g * 1.13f, tint.b * 1.08f, tint.a));
                }
                barrierFilmTexture = NewBarrierFilmTexture();
                // Render queues 3000, 3001 and 3002 draw film, then lattice, then additive
                // emission, so the glow lands on top of the glass.
                barrierFilm = new Material(alpha)
                {
                    name = "Clear barrier film",
                    mainTexture = barrierFilmTexture,
                    renderQueue = 3000
                };
            }
            return true;
        }

        /// <summary>
        /// Builds the display as a child of the room in its local space; with no materials it does
        /// nothing, and an empty outline destroys the root and leaves Display null.
        /// </summary>
        private void ShowBarrierBoundary(SupportBarrierVisual visual, RoomVolume volume)
        {
            if (!EnsureBarrierMaterials()) return;
            visual.Display = new GameObject("Support barrier boundary");
            visual.Display.transform.SetParent(volume.transform, false);

            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            BuildBarrierOutline(volume, verts, uvs, tris);
            if (verts.Count == 0)
            {
                Destroy(visual.Display);
                visual.Display = null;
                return;
            }

            visual.Mesh = new Mesh { name = "Translucent room shield" };
            visual.Mesh.MarkDynamic();
            visual.Mesh.SetVertices(verts);
            visual.Mesh.SetUVs(0, uvs);
            visual.Mesh.SetTriangles(tris, 0);
            // FullVertices and FullUv keep the unmodified outline; the animated arrays and Colors
            // are allocated at matching lengths.
            visual.FullVertices = verts.ToArray();
            visual.AnimatedVertices = new Vector3[verts.Count];
            visual.FullUv = uvs.ToArray();
            visual.AnimatedUv = new Vector2[uvs.Count];
            visual.Colors = new Color32[verts.Count];
            visual.ShownAt = Time.unscaledTime;
            // EndedAt of -1 marks the display as live; UpdateSupportWorldEffects treats any value
            // at or above zero as ending.
            visual.EndedAt = -1f;
            visual.AtFullHeight = false;
            // Rotate a whole quad so its four corners carry different gradient coordinates.
            Vector2[] filmCoordinates = new Vector2[verts.Count];
            // Vertices are treated as consecutive four-corner quads, so the outline must produce a
            // multiple of four vertices or the inner writes run past the array.
            for (int quad = 0; quad < filmCoordinates.Length; quad += 4)
            {
                filmCoordinates[quad] = Vector2.zero;
                filmCoordinates[quad + 1] = Vector2.right;
                filmCoordinates[quad + 2] = Vector2.one;
                filmCoordinates[quad + 3] = Vector2.up;
            }
            visual.FilmMesh = new Mesh { name = "Teal glass gradient" };
            visual.FilmMesh.MarkDynamic();
            visual.FilmMesh.SetVertices(verts);
            visual.FilmMesh.uv = filmCoordinates;
            Color32[] filmColors = new Color32[verts.Count];
            // Opaque white vertex colors leave the film texture's own gradient color and alpha as
            // the visible result.
            Array.Fill(filmColors, new Color32(255, 255, 255, 255));
            visual.FilmMesh.colors32 = filmColors;
            visual.FilmMesh.SetTriangles(tris, 0);

            visual.Membrane = AddBarrierSurface(visual, "Clear teal membrane", barrierFilm, visual.FilmMesh);
            TintRune(visual.Membrane, Color.white, 0f);
            visual.LineMesh = MakeBarrierLineMesh(visual, visual.Display.transform, visual.FullVertices);
            AddBarrierSurface(visual, "Fine glass lattice", barrierCore, visual.LineMesh);
            // Without a mesh argument this surface shares visual.Mesh, the outline built above.
            AddBarrierSurface(visual, "Teal and mint lattice emission", barrierMaterial);
            MakeBarrierRims(visual, visual.Display.transform, visual.FullVertices);
            MakeBarrierInterior(visual, volume, visual.Display.transform);
        }

        /// <summary>
        /// Repeat wrap tiles the lattice across large walls; Apply(true, true) regenerates mipmaps
        /// and then drops the CPU-side pixel copy.
        /// </summary>
        private static Texture2D NewBarrierTexture(int width, int height, Color32[] pixels)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true);
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Trilinear;
            texture.anisoLevel = 16;
            texture.mipMapBias = -0.27f;
            texture.SetPixels32(pixels);
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// A 1x128 gradient: row 0 has weight 1, giving the bright mint color at alpha 0.093, while
        /// row 127 has exp(-5.8), about 0.003, giving dark teal near alpha 0.007.
        /// </summary>
        private static Texture2D NewBarrierFilmTexture()
        {
            Texture2D texture = new Texture2D(1, 128, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear
            };
            Color32[] pixels = new Color32[128];
            for (int row = 0; row < pixels.Length; row++)
            {
                float top = Mathf.Exp(-(row / 127f) * 5.8f);
                Color color = Color.Lerp(new Color(0.08f, 0.57f, 0.57f), new Color(0.24f, .92f, 0.86f), top);
                color.a = Mathf.Lerp(0.007f, 0.093f, top);
                pixels[row] = color;
            }
            texture.SetPixels32(pixels);
            texture.Apply(true, true);
            return texture;
        }

        /// <summary>
        /// Each surface is a child of the display with shadows off in both directions; mesh
        /// defaults to visual.Mesh.
        /// </summary>
        private MeshRenderer AddBarrierSurface(SupportBarrierVisual visual, string label, Material material, Mesh mesh = null)
        {
            GameObject surface = new GameObject(label);
            surface.transform.SetParent(visual.Display.transform, false);
            surface.AddComponent<MeshFilter>().sharedMesh = mesh ?? visual.Mesh;
            MeshRenderer renderer = surface.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }
        #endregion
        #region Cleanup, support cues, and assets

        /// <summary>
        /// Releases every room display and support cast, but keeps supportActorVisuals entries and
        /// the shared materials.
        /// </summary>
        private void ClearBarrierDisplay()
        {
            foreach (SupportActorVisual visual in supportActorVisuals.Values)
                ClearSupportBarrierCast(visual);
            foreach (SupportBarrierVisual visual in supportBarrierVisuals.Values)
                ReleaseBarrierDisplay(visual);
            supportBarrierVisuals.Clear();
            visibleBarrierRooms.Clear();
        }

        private void ClearStealthDisplay()
        {
            foreach (SupportActorVisual visual in supportActorVisuals.Values)
                ClearStealthDisplay(visual);
        }

        private void ReleaseBarrierDisplay(SupportBarrierVisual visual)
        {
            // Deactivating first hides it this frame, because Destroy only takes effect at the end
            // of the frame.
            if (visual.Display) { visual.Display.SetActive(false); Destroy(visual.Display); }
            ClearBarrierInterior(visual);
            if (visual.Mesh) Destroy(visual.Mesh);
            if (visual.LineMesh) Destroy(visual.LineMesh);
            if (visual.FilmMesh) Destroy(visual.FilmMesh);
            if (visual.GroundMesh) Destroy(visual.GroundMesh);
            if (visual.Fragments) Destroy(visual.Fragments.gameObject);
        }

        /// <summary>
        /// Runs in IMGUI only on Repaint events during combat. The cloak edge is brighter while
        /// more than 27 s of ultimate remain; the cue pulse fades over its final 0.45 s, e.g. 0.225
        /// s left gives 0.5 and alpha 0.18.
        /// </summary>
        private void DrawSupportEffects()
        {
            if (!InCombat || Event.current.type != EventType.Repaint) return;
            float remaining = Mathf.Clamp01((effectCueUntil - Time.unscaledTime) / 0.45f);
            if (wasCloaked)
            {
                CombatState own = GetState(LocalActor);
                bool freshCloak = own != null && own.UltimateUntil - Now > 27d;
                DrawScreenEdges(new Color(0.35f, .92f, 0.68f, freshCloak ? 0.24f : 0.095f), 0.066f);
            }
            if (remaining > 0f)
            {
                Color pulse = effectCueColor;
                pulse.a = remaining * 0.36f;
                DrawScreenEdges(pulse, .055f);
            }
        }

        /// <summary>
        /// Draws one gradient strip four times, rotating the GUI matrix by 90 degrees per edge
        /// around the screen center and swapping width and height on odd edges so each strip spans
        /// its side; the strip's depth is fraction of that dimension. The gradient's alpha follows
        /// (y/63) squared.
        /// </summary>
        private void DrawScreenEdges(Color color, float fraction)
        {
            if (!stealthGradient)
            {
                stealthGradient = new Texture2D(1, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 64; y++) stealthGradient.SetPixel(0, y, new Color(1f, 1f, 1f, Mathf.Pow(y / 63f, 2f)));
                stealthGradient.Apply(false, true);
            }
            Matrix4x4 previousMatrix = GUI.matrix;
            Color previous = GUI.color;
            GUI.color = color;
            float w = Screen.width;
            float h = Screen.height;
            Vector2 center = new Vector2(w, h) * 0.5f;
            for (int edge = 0; edge < 4; edge++)
            {
                float barWidth = edge % 2 == 0 ? w : h;
                float barHeight = edge % 2 == 0 ? h : w;
                GUI.matrix = previousMatrix;
                GUIUtility.RotateAroundPivot(edge * 90f, center);
                GUI.DrawTexture(new Rect(center.x - barWidth * 0.5f, center.y - barHeight * 0.5f, barWidth, barHeight * fraction), stealthGradient);
            }
            // GUI matrix and color are shared IMGUI state, so both are restored for later drawing.
            GUI.matrix = previousMatrix;
            GUI.color = previous;
        }

        /// <summary>
        /// Generates and caches a mono 3307-sample clip at 22050 Hz, about 0.15 s, sweeping from
        /// 520 down to 265 Hz under a half-sine envelope peaking at 0.35.
        /// </summary>
        private AudioClip EffectEndCue()
        {
            if (effectOffCue) return effectOffCue;
            const int rate = 22050;
            float[] samples = new float[3307];
            float phase = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float t = i / (float)samples.Length;
                // Phase is accumulated from the current frequency each sample, which keeps the
                // sweep continuous where sin of frequency times time would jump.
                phase += 2f * Mathf.PI * Mathf.Lerp(520f, 265f, t) / rate;
                samples[i] = Mathf.Sin(phase) * Mathf.Sin(Mathf.PI * t) * 0.35f;
            }
            effectOffCue = AudioClip.Create("Support effect off", samples.Length, 1, rate, false);
            effectOffCue.SetData(samples, 0);
            return effectOffCue;
        }

        /// <summary>
        /// Stays silent when neither the main camera nor a camera under CameraAim exists.
        /// </summary>
        private void PlayEffectEndCue()
        {
            Camera camera = Camera.main;
            if (!camera && CameraAim.Instance) camera = CameraAim.Instance.GetComponentInChildren<Camera>();
            if (!camera) return;
            AudioClip clip = EffectEndCue();
            PlayLocalSkillCue(clip, 0.38f);
        }

        /// <summary>
        /// Displays are released before the materials and textures they render with are destroyed;
        /// every cache is emptied so later use rebuilds it.
        /// </summary>
        private void ReleaseSupportEffects()
        {
            ClearBarrierDisplay();
            ReleaseSupportWorldVisuals();
            supportActorVisuals.Clear();
            foreach (Material material in supportSigilLineMaterials.Values) Destroy(material);
            supportSigilLineMaterials.Clear();
            foreach (Mesh mesh in supportSigilGlintMeshes.Values) Destroy(mesh);
            supportSigilGlintMeshes.Clear();
            if (healingStartCue) Destroy(healingStartCue);
            if (reviveCue) Destroy(reviveCue);
            if (reviveCastCue) Destroy(reviveCastCue);
            foreach (AudioSource source in reviveAudioSources.Values) if (source) Destroy(source);
            reviveAudioSources.Clear();
            if (barrierMaterial) Destroy(barrierMaterial);
            if (barrierCore) Destroy(barrierCore);
            if (barrierFilm) Destroy(barrierFilm);
            if (barrierInteriorMaterial) Destroy(barrierInteriorMaterial);
            if (barrierTexture) Destroy(barrierTexture);
            if (barrierCoreTexture) Destroy(barrierCoreTexture);
            if (barrierFilmTexture) Destroy(barrierFilmTexture);
            if (stealthGradient) Destroy(stealthGradient);
            if (effectOffCue) Destroy(effectOffCue);
        }

        /// <summary>
        /// Sets triedGlassType first so a missing or malformed resource is not read again. Lines
        /// hold a code point and a width; glyphs fill atlas cells in line order, left to right and
        /// top down, with row 0 at the top because UV origin is bottom left. E.g. with 8 columns,
        /// index 9 lands in column 1, row 1.
        /// </summary>
        private void LoadGlassType(Texture2D atlas)
        {
            triedGlassType = true;
            using (Stream stream = typeof(ClassModPlugin).Assembly
                .GetManifestResourceStream("RepoClassMod.Assets.HudGlass.TypeMetrics.txt"))
            {
                if (stream == null) return;
                using (StreamReader reader = new StreamReader(stream))
                {
                    int index = 0;
                    while (reader.ReadLine() is string line)
                    {
                        if (line.Length == 0 || line[0] == '#') continue;
                        int split = line.IndexOf(' ');
                        if (split < 0 || !int.TryParse(line.Substring(0, split), out int unicode) ||
                            !float.TryParse(line.Substring(split + 1), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out float width))
                        {
                            // A malformed line stops loading, keeping only the glyphs parsed so
                            // far.
                            return;
                        }
                        int columns = atlas.width / GlassGlyphCell;
                        float cell = GlassGlyphCell / (float)atlas.width;
                        float rowSize = GlassGlyphCell / (float)atlas.height;
                        Rect rect = new Rect(index % columns * cell, 1f - (index / columns + 1) * rowSize, cell, rowSize);
                        glassGlyphs[(char)unicode] = (rect, width);
                        index++;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false without drawing when the atlas is missing, the text is empty or any
        /// character lacks a glyph. Scale is the smaller of size/72 and what fits the width less 5
        /// pixels, so size 36 gives 0.5 unless the text is too wide.
        /// </summary>
        private bool DrawGlassDisplayType(Rect rect, string text, Color tint, int size,
            TextAnchor align, float slant, float tracking)
        {
            Texture2D atlas = GlassTexture(GlassArt.Type, GlassTheme.Support);
            if (!atlas || text.Length == 0) return false;
            if (!triedGlassType) LoadGlassType(atlas);
            float advance = 0f;
            foreach (char glyph in text)
            {
                if (!glassGlyphs.TryGetValue(glyph, out (Rect _, float width) metric)) return false;
                advance += glyph == ' ' ? GlassWordSpace : metric.width - GlassGlyphTracking + tracking;
            }
            float scale = Mathf.Min(size / 72f, (rect.width - 5f) / Mathf.Max(advance, 1f));
            if (scale <= 0f) return false;
            float width = advance * scale;
            float x = align == TextAnchor.MiddleRight ? rect.xMax - width - 2f
                : align == TextAnchor.MiddleLeft ? rect.x + 1f : rect.center.x - width * 0.5f;
            float y = rect.center.y - 53f * scale;
            Color baseColor = GUI.color;
            Matrix4x4 transform = GUI.matrix;
            // The shear maps x to x - slant*y + slant*center.y, so the middle row stays put and,
            // with positive slant, rows above it lean right.
            if (slant != 0f)
            {
                Matrix4x4 shear = Matrix4x4.identity;
                shear.m01 = -slant;
                shear.m03 = rect.center.y * slant;
                GUI.matrix = transform * shear;
            }
            // A dark copy at 70 percent alpha offset by (0.65, 1.3) is drawn first as a drop
            // shadow beneath the tinted pass.
            GUI.color = new Color(0.014f, 0.051f, 0.054f, baseColor.a * 0.7f);
            DrawGlassTypeLine(atlas, text, x + .65f, y + 1.3f, scale, tracking);
            GUI.color = new Color(tint.r, tint.g, tint.b, baseColor.a * tint.a);
            DrawGlassTypeLine(atlas, text, x, y, scale, tracking);
            GUI.color = baseColor;
            GUI.matrix = transform;
            return true;
        }

        /// <summary>
        /// Relies on the caller having confirmed every character has a glyph, since the dictionary
        /// indexer throws otherwise; each cell is drawn 12 scaled units left of the pen.
        /// </summary>
        private void DrawGlassTypeLine(Texture2D atlas, string text, float x, float y, float scale, float tracking)
        {
            foreach (char glyph in text)
            {
                (Rect source, float width) = glassGlyphs[glyph];
                if (glyph == ' ') x += GlassWordSpace * scale;
                else
                {
                    float side = GlassGlyphCell * scale;
                    GUI.DrawTextureWithTexCoords(new Rect(x - 12f * scale, y, side, side),
                        atlas, source, true);
                    x += (width - GlassGlyphTracking + tracking) * scale;
                }
            }
        }

        /// <summary>
        /// Eases from 0 at progress 0 to 1 at progress 1; e.g. 0.5 gives 0.25 times 0.725, about
        /// 0.18.
        /// </summary>
        private static float BarrierRiseHeight(float progress) => progress * progress * (0.45f + 0.55f * progress);
        #endregion
    }
}
