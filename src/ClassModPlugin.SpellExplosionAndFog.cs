/*
 * Builds the visuals for spell explosions and a screen-space pass that brightens fog around bright
 * lights. It also holds the collision helpers spell traces use and the cast-milestone HUD.
 * PlaySpellExplosion emits particle bursts and a point light, then hands both to the
 * SpellShockwave coroutine; SpellVisualTravel limits how far each effect can reach. For fog,
 * BeginSpellFogLighting samples nearby lights into spellFogPatches and spellFogWeights, then
 * renders a cropped copy of the view into spellFogTexture. EndSpellFogLighting blends that texture
 * back only for the camera Begin rendered, so the two calls must pair per frame.
 * ReleaseSpellFogLighting resets the shared state.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using HarmonyLib;
using ExitGames.Client.Photon;
using BepInEx.Configuration;
using UnityEngine.SceneManagement;
namespace RepoClassMod {
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using HarmonyLib;
using BepInEx.Configuration;
public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks {

/// <summary>
/// Builds the material once and caches it, along with its generated 96x96 mipmapped texture; later
/// calls return the cached material.
/// </summary>
Material SpellFlameMaterial() {
if (spellFlameMaterial) return spellFlameMaterial;

Texture2D texture = new Texture2D(96, 96, TextureFormat.RGBA32, true) {
wrapMode = TextureWrapMode.Clamp,
filterMode = FilterMode.Trilinear
};
Color32[] pixels = new Color32[96 * 96];
for (int y = 0; y < 96; y++) {
for (int x = 0; x < 96; x++) {
// Maps each pixel centre into -1..1, so x=0 gives about -0.99 and x=95 about 0.99.
float fx = (x + 0.5f) / 96 * 2f - 1f;
float fy = (y + 0.5f) / 96 * 2f - 1f;
float sphere = Mathf.PerlinNoise(5.4f + fx * 3.6f, 8.2f + fy * 3.6f);
float detail = Mathf.PerlinNoise(12.3f + fx * 11f, 3.8f + fy * 11f);
// Low-frequency noise shifts the distance by up to ±0.235, so the outline is lumpy rather than a
// clean circle.
float radius = Mathf.Sqrt(fx * fx + fy * fy) + (sphere - 0.5f) * 0.47f;
// Alpha is full up to about r=0.535 and falls linearly after that; the smoothstep factor cuts it
// to zero by r=0.99. For example, r=0.7 gives (0.26*2.35)=0.611 times 1.
float body = Mathf.Clamp01((0.96f - radius) * 2.35f) * Mathf.SmoothStep(0f, 1f, (0.99f - radius) * 10f);
// RGB is a grey value from 110 to 255 taken from both noise layers, so alpha carries the shape and
// colour only varies brightness.
byte ember = (byte)Mathf.Lerp(110f, 255f, Mathf.Clamp01(sphere * 0.7f + detail * 0.42f));
pixels[y * 96 + x] = new Color32(ember, ember, ember, (byte)(body * 255f));
}
}
FadeVfxTextureBorder(pixels, 96, 96, 2);
texture.SetPixels32(pixels);
// Apply(true, true) rebuilds mipmaps from the processed pixels and drops the CPU copy, so the
// pixels cannot be read or rewritten later.
texture.Apply(true, true);
spellFlameTexture = texture;
return spellFlameMaterial = new Material(fireMaterial) { mainTexture = texture };
}

/// <summary>
/// Stage picks the size profile: 2 is smallest and shortest, 4 is medium, other values are largest.
/// A non-zero forward boxes every effect through SpellVisualTravel.
/// </summary>
void PlaySpellExplosion(Vector3 center, float radius, bool dark, int stage, Vector3 origin = default, Vector3 forward = default, int ownerActor = 0) {
int mask = (int)SemiFunc.LayerMaskGetVisionObstruct();
ParticleSystem ball = NewFireEmitter("Rolling fireball", center, SpellFlameMaterial());
ParticleSystem sparks = NewFireEmitter("Radial fire sparks", center, AuthoredVfxMaterial("rune-star", false));
ParticleSystemRenderer rays = sparks.GetComponent<ParticleSystemRenderer>();
rays.renderMode = ParticleSystemRenderMode.Stretch;
rays.velocityScale = 0.045f;
rays.lengthScale = 2f;
Color hot = dark ? new Color(0.92f, 0.7f, 1f, 0.88f) : new Color(1f, 0.89f, 0.56f, 0.92f);
// The core flash for stage 2 is wider (1.4x radius) but shorter-lived than for other stages.
Emit(ball, center, Vector3.zero, hot, radius * (stage == 2 ? 1.4f : 0.86f), stage == 2 ? 0.21f : 0.31f);
Color glow = dark ? new Color(0.94f, 0.82f, 1f, 0.42f) : new Color(1f, 0.94f, 0.78f, 0.44f);
// The soft glow is capped at 2.3 so very large radii do not flood the view.
Emit(ball, center, Vector3.zero, glow, Mathf.Min(2.3f, radius * 1.65f), 0.105f);
ParticleSystem stellar = NewFireEmitter("Spell impact starbursts", center, AuthoredVfxMaterial("rune-star", false));
Color starlight = Color.Lerp(hot, Color.white, 0.29f);
starlight.a = stage == 2 ? 0.79f : 0.88f;
// Starburst size is 1.7 for stage 4, 0.86 for stage 2 and 2.65 otherwise.
float starburst = stage == 4 ? 1.7f : stage == 2 ? 0.86f : 2.65f;
Emit(stellar, center, Vector3.zero, starlight, starburst, 0.16f);
// Stages above 2 add a second, rising starburst.
if (stage > 2) Emit(stellar, center + Vector3.up * 0.16f, Vector3.up * 0.85f, FireColor(dark, true), stage == 4 ? 2.6f : 3.6f, 0.24f);
Destroy(stellar.gameObject, 0.31f);
// Ejecta count is 74 for stage 4, 24 for stage 2 and 116 otherwise. Skipped directions can make
// the real count lower.
int ejecta = stage == 4 ? 74 : stage == 2 ? 24 : 116;
for (int i = 0; i < ejecta; i++) {
Vector3 direction = UnityEngine.Random.onUnitSphere;
float start = radius * UnityEngine.Random.Range(0.12f, stage == 2 ? 0.54f : 0.36f);
// Each direction's reach is trimmed to the clear distance, so debris stops at walls or at the
// forward box. Directions with under 0.045 clear are dropped.
float allowedTrace = SpellVisualTravel(center, direction, radius - start * 0.5f, mask, origin, forward);
if (allowedTrace < 0.045f) continue;
float lifetime = stage == 2 ? UnityEngine.Random.Range(0.19f, 0.37f) : UnityEngine.Random.Range(0.3f, 0.65f);
Vector3 source = center + direction * (allowedTrace * 0.07f);
// Speed is the clear distance times 0.54–0.91, divided by the lifetime. With 2 units clear, factor
// 0.8 and lifetime 0.5, the speed is 3.2 and the particle covers 1.6 units.
Emit(ball, source, direction * (allowedTrace * UnityEngine.Random.Range(0.54f, 0.91f) / lifetime),
Color.Lerp(FireColor(dark, i % 3 != 0), hot, UnityEngine.Random.Range(0f, 0.55f)), start, lifetime);
float lineFar = UnityEngine.Random.Range(0.1f, 0.31f);
// Sparks stretch along their velocity and cover 91% of the clear distance in their 0.1–0.31 s
// lifetime.
Emit(sparks, center, direction * (allowedTrace * 0.91f / lineFar), hot, Mathf.Clamp(radius * 0.038f, 0.035f, 0.18f), lineFar);
}

// The light lives on the fireball's object, so it is destroyed with it at 1.05 s.
Light burst = ball.gameObject.AddComponent<Light>();
burst.type = LightType.Point;
burst.color = dark ? new Color(0.69f, 0.34f, 1f) : new Color(1f, 0.64f, 0.27f);
burst.range = radius + 1f;
burst.shadows = LightShadows.None;
StartCoroutine(SpellShockwave(ball, burst, center, radius, dark, stage, mask, origin, forward));
// Stage 8 gets the shockwave but no expanding crests.
if (stage != 8) StartCoroutine(ExpandSpellCrests(center, radius, dark, stage, origin, forward));
PlaySpellImpactSound(center, stage, dark, ownerActor);
Destroy(ball.gameObject, 1.05f);
Destroy(sparks.gameObject, 0.5f);
}

/// <summary>
/// Runs until the flames are destroyed, the active scene changes or the stage duration ends. The
/// scene handle is captured first so a scene load stops the loop.
/// </summary>
IEnumerator SpellShockwave(ParticleSystem flames, Light light, Vector3 center, float radius, bool dark, int stage, int mask, Vector3 origin, Vector3 forward) {
Scene bossScene = SceneManager.GetActiveScene();
int scene = (int)bossScene.handle;
float start = Time.unscaledTime, duration = stage == 2 ? 0.21f : stage == 4 ? 0.34f : 0.45f;
float next = 0f;
while (flames && SceneManager.GetActiveScene().handle == (SceneHandle)scene) {
float age = Time.unscaledTime - start, normal = Mathf.Clamp01(age / duration);
float envelope = 1f - Mathf.SmoothStep(0f, 1f, normal);
// Adds a 0.28 flash that fades out over the first 0.085 s, on top of the slower envelope.
float impact = 1f - Mathf.SmoothStep(0f, 1f, age / 0.085f);
light.intensity = envelope * (stage == 2 ? 0.85f : stage == 4 ? 1.65f : 2.4f) + 0.28f * impact;
// Rings are emitted at most every 0.055 s of unscaled time, so the density does not depend on
// frame rate.
if (age >= next) {
next = age + 0.055f;
// The ember shell grows from 16% to 94% of the radius over the duration.
float shell = Mathf.Lerp(radius * 0.16f, radius * 0.94f, normal);
int rays = stage == 2 ? 12 : 32;
for (int i = 0; i < rays; i++) {
// Each ray sits in its own slot of the circle, jittered by up to ±0.3 of a slot.
float longitude = 2f * Mathf.PI * (i + UnityEngine.Random.Range(-0.3f, 0.3f)) / rays;
// Keep rays near the mutually centered crest lines instead of hemispherical spokes.
float latitude = stage == 8 || i % 2 == 0 ? 0.04f : Mathf.Sin(longitude) * 0.68f;
Vector3 direction = new Vector3(Mathf.Cos(longitude), latitude,
Mathf.Sin(longitude) * Mathf.Sqrt(1f - latitude * latitude)).normalized;
float allowed = SpellVisualTravel(center, direction, shell, mask, origin, forward);
// Embers appear only where nothing blocks the full shell distance, within 0.02, so none are placed
// behind walls.
if (allowed >= shell - 0.02f) {
Color ember = FireColor(dark, i % 4 == 0);
ember.a *= Mathf.Lerp(0.48f, 1f, envelope);
Emit(flames, center + direction * shell, Vector3.up * 0.55f, ember, radius * UnityEngine.Random.Range(0.085f, 0.13f), 0.21f);
}
}
}
// The break comes after emitting at normal 1, so the final shell is still drawn.
if (normal >= 1f) break;
yield return null;
}
// The light is disabled rather than destroyed; its object goes away with the fireball, and the
// check covers that having already happened.
if (light) light.enabled = false;
}

/// <summary>
/// With a forward vector, the caster's frame forms a box 0–25 ahead of origin and ±12.5 to the
/// side, and distance is clipped to where the ray leaves it. Example: 20 ahead and moving straight
/// forward gives (25-20)/1=5. World raycasts run only when forward is zero and stop 0.03 short of
/// the hit.
/// </summary>
static float SpellVisualTravel(Vector3 center, Vector3 direction, float distance, int mask, Vector3 origin, Vector3 forward) {
if (forward != Vector3.zero) {
Vector3 side = Vector3.Cross(Vector3.up, forward), offset = center - origin;
float alongFront = Vector3.Dot(offset, forward), alongSide = Vector3.Dot(offset, side);
float frontRate = Vector3.Dot(direction, forward), sideRate = Vector3.Dot(direction, side);
if (Mathf.Abs(frontRate) > 0.001f) distance = Mathf.Min(distance, ((frontRate > 0f ? 25f : 0f) - alongFront) / frontRate);
if (Mathf.Abs(sideRate) > 0.001f) distance = Mathf.Min(distance, ((sideRate > 0f ? 12.5f : -12.5f) - alongSide) / sideRate);
}
// A center already outside the box yields a negative limit, which becomes zero travel here.
distance = Mathf.Max(0f, distance);
if (forward == Vector3.zero && distance > 0f && Physics.Raycast(center, direction, out RaycastHit hit, distance, mask, QueryTriggerInteraction.Ignore)) return Mathf.Max(0f, hit.distance - 0.03f);
return distance;
}

/// <summary>
/// Runs only for the main game camera. Destroyed lights are pruned first.
/// </summary>
void BeginSpellFogLighting(Camera camera) {
if (camera.cameraType != CameraType.Game || camera != Camera.main) return;
spellFogSource = null;
spellFogLights.RemoveAll(light => !light);
// spellFogRenderFailed stays set after an exception until ReleaseSpellFogLighting clears it, so a
// failing render is not retried every frame.
if (spellFogRenderFailed || !CombatAvailable || (spellFogLights.Count == 0 && fireMeteors.Count == 0 && tankActorVisuals.Count == 0)) return;
spellFogPatches.Clear();
spellFogFarClip = camera.farClipPlane;
int mask = (int)SemiFunc.LayerMaskGetVisionObstruct();
// Spell lights are scanned newest first, and these and the meteor lights together fill at most
// three patches.
for (int f = spellFogLights.Count - 1; f >= 0 && spellFogPatches.Count < 3; f--) {
Light renderedLight = spellFogLights[f];
if (renderedLight.enabled && renderedLight.gameObject.activeInHierarchy) SampleSpellFog(camera, renderedLight, mask);
}
foreach (FireMeteorVisual meteor in fireMeteors) {
if (spellFogPatches.Count == 3) break;
if (meteor.Root) SampleSpellFog(camera, meteor.SceneLight, mask);
}
foreach (TankActorVisual actor in tankActorVisuals.Values) {
// This cap is four, so a tank observer light can add a fourth patch after the first two sources
// stopped at three.
if (spellFogPatches.Count == 4) break;
Light renderedLight = actor.Ultimate?.ObserverLight;
if (renderedLight && renderedLight.enabled && renderedLight.gameObject.activeInHierarchy) SampleSpellFog(camera, renderedLight, mask);
}
if (spellFogPatches.Count == 0) return;
// The union of all patch rectangles, in viewport units, is the only region the light camera
// renders.
Rect bounds = spellFogPatches[0].bounds;
foreach (var patch in spellFogPatches) {
Rect r = patch.bounds;
bounds = Rect.MinMaxRect(Mathf.Min(bounds.xMin, r.xMin), Mathf.Min(bounds.yMin, r.yMin), Mathf.Max(bounds.xMax, r.xMax), Mathf.Max(bounds.yMax, r.yMax));
}
spellFogViewport = bounds;
if (!PrepareSpellFogTarget(camera)) return;
Camera lightCamera = spellFogCamera;
// The camera is copied and kept disabled, so it renders only through the manual Render call below.
lightCamera.CopyFrom(camera);
lightCamera.enabled = false;
lightCamera.transform.SetPositionAndRotation(camera.transform.position, camera.transform.rotation);
lightCamera.targetTexture = spellFogTexture;
lightCamera.rect = new Rect(0f, 0f, 1f, 1f);
lightCamera.farClipPlane = spellFogFarClip;
lightCamera.ResetProjectionMatrix();
// This keeps the main camera's projection but takes the depth terms from the reset projection, so
// the far clip extended by SampleSpellFog takes effect.
Matrix4x4 matrix = camera.projectionMatrix;
matrix.m22 = lightCamera.projectionMatrix.m22;
matrix.m23 = lightCamera.projectionMatrix.m23;
// The crop scales and shifts clip space so the union rectangle fills the whole texture. Viewport x
// 0.5..1 gives m00=2 and m03=-1, mapping NDC 0 to -1 and 1 to 1.
Matrix4x4 crop = Matrix4x4.identity;
crop.m00 = 1f / bounds.width;
crop.m11 = 1f / bounds.height;
crop.m03 = (1f - bounds.xMin - bounds.xMax) * crop.m00;
crop.m13 = (1f - bounds.yMin - bounds.yMax) * crop.m11;
lightCamera.projectionMatrix = crop * matrix;
lightCamera.depthTextureMode = DepthTextureMode.None;
bool fog = RenderSettings.fog;
RenderTexture active = RenderTexture.active;
try {
// Fog is off while the light copy renders. Fog and the active render target are restored in
// finally even if rendering throws.
RenderSettings.fog = false;
lightCamera.Render();
// The source is set only on success, so EndSpellFogLighting draws nothing after a failed render.
spellFogSource = camera;
} catch (Exception exception) {
spellFogRenderFailed = true;
Logger.LogWarning("Local spell lighting render failed: " + exception.Message);
} finally {
RenderSettings.fog = fog;
RenderTexture.active = active;
}
}

/// <summary>
/// Skips lights dimmer than 0.12, behind the near plane, or in places with too little fog at their
/// far edge to show. Otherwise it samples a (SpellFogGrid+1)² grid over the light's screen
/// rectangle.
/// </summary>
void SampleSpellFog(Camera camera, Light light, int mask) {
if (light.intensity < 0.12f) return;
Vector3 source = light.transform.position;
Vector3 view = camera.WorldToViewportPoint(source);
float range = light.range * 0.72f;
if (view.z <= camera.nearClipPlane || DistanceDarkness(camera, view.z + range) < 0.08f) return;
// Half-size is limited to 46% of the view depth, so a light close to the camera does not cover the
// whole screen.
float depth = Mathf.Min(range, view.z * 0.46f);
Vector3 visibleEdge = camera.WorldToViewportPoint(source + (camera.transform.right + camera.transform.up) * depth);
Vector2 half = new Vector2(Mathf.Abs(visibleEdge.x - view.x), Mathf.Abs(visibleEdge.y - view.y)) * 1.17f;
Rect bounds = Rect.MinMaxRect(Mathf.Clamp01(view.x - half.x), Mathf.Clamp01(view.y - half.y), Mathf.Clamp01(view.x + half.x), Mathf.Clamp01(view.y + half.y));
if (bounds.width < 0.002f || bounds.height < 0.002f) return;
// Strength saturates at intensity 3, so intensity 1.5 gives 0.5.
float strength = Mathf.Clamp01(light.intensity / 3f);
int stride = SpellFogGrid + 1;
// Each patch gets its own block of stride² weights; patch n starts at n*stride².
int offset = spellFogPatches.Count * stride * stride;
float brightest = 0f;
for (int row = 0; row <= SpellFogGrid; row++) {
for (int column = 0; column <= SpellFogGrid; column++) {
Ray ray = camera.ViewportPointToRay(new Vector3(bounds.x + column * bounds.width / SpellFogGrid, bounds.y + row * bounds.height / SpellFogGrid, 0f));
// along is the distance down the view ray to the point nearest the light; lateral is that point's
// squared distance from the light.
float along = Vector3.Dot(source - ray.origin, ray.direction);
float lit = 0f;
float lateral = (ray.GetPoint(along) - source).sqrMagnitude;
if (lateral < range * range && along > 0f) {
bool traced = Physics.Raycast(ray, out RaycastHit hit, along + range, mask, QueryTriggerInteraction.Ignore);
if (traced) {
Vector3 source_offset = hit.point - source;
float distance = source_offset.magnitude;
// A surface counts as lit only if it is in range, faces the light and has an unblocked line from
// the light to 0.055 off its surface.
if (distance < range && Vector3.Dot(hit.normal, -source_offset) > 0f && !Physics.Linecast(source, hit.point + hit.normal * 0.055f, mask, QueryTriggerInteraction.Ignore)) {
float lightAlong = Vector3.Dot(hit.point - camera.transform.position, camera.transform.forward);
lit = strength * DistanceDarkness(camera, lightAlong) * (1f - Mathf.SmoothStep(0f, 1f, distance / range));
}
}
if (!traced || hit.distance + 0.15f >= along) {
const float MaximumBeamRadiusSquared = 0.64f;
if (lateral < MaximumBeamRadiusSquared) lit = Mathf.Max(lit, strength * DistanceDarkness(camera, view.z) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Sqrt(lateral) / 0.8f)));
}
}
spellFogWeights[offset + row * stride + column] = lit;
brightest = Mathf.Max(brightest, lit);
}
}
// Patches whose brightest sample is under 0.025 are discarded. Their weights stay in the array but
// are overwritten by the next patch.
if (brightest > 0.025f) {
spellFogPatches.Add((bounds, offset));
spellFogFarClip = Mathf.Max(spellFogFarClip, view.z + light.range + 2f);
}
}

/// <summary>
/// Returns the 0..1 fog amount for Unity's linear, exponential or squared fog modes. Beyond the far
/// clip it returns 1; with fog off it returns 0. Example: exponential fog, density 0.05 at 20
/// units, gives 1-e⁻¹≈0.63.
/// </summary>
static float DistanceDarkness(Camera camera, float distance) {
if (distance >= camera.farClipPlane) return 1f;
if (!RenderSettings.fog) return 0f;
if (RenderSettings.fogMode == FogMode.Linear) return Mathf.InverseLerp(RenderSettings.fogStartDistance, RenderSettings.fogEndDistance, distance);
float term = distance * RenderSettings.fogDensity;
return 1f - Mathf.Exp(RenderSettings.fogMode == FogMode.ExponentialSquared ? -term * term : -term);
}

/// <summary>
/// Creates the material and hidden camera on first use. Returns false when the shader is
/// unavailable, and the caller then skips rendering.
/// </summary>
bool PrepareSpellFogTarget(Camera camera) {
if (!spellFogMaterial) {
Shader shader = Shader.Find("Sprites/Default");
if (!shader || !shader.isSupported) return false;
spellFogMaterial = new Material(shader);
}
if (!spellFogCamera) {
spellFogCamera = new GameObject("Spell lighting camera").AddComponent<Camera>();
spellFogCamera.enabled = false;
}
const int HorizontalGrain = 64, VerticalGrain = 64, MaximumSide = 960;
// The size is 64 pixels per 128 screen pixels of the patch region, rounded up and clamped to
// 64–960. A 1920-wide screen with width 0.5 gives 64*ceil(7.5)=512.
int width = Mathf.Clamp(HorizontalGrain * Mathf.CeilToInt(camera.pixelWidth * spellFogViewport.width / 128f), 64, MaximumSide);
int height = Mathf.Clamp(VerticalGrain * Mathf.CeilToInt(camera.pixelHeight * spellFogViewport.height / 128f), 64, MaximumSide);
// The texture is recreated only when its size changes, and the old one is destroyed first.
if (!spellFogTexture || spellFogTexture.width != width || spellFogTexture.height != height) {
if (spellFogTexture) Destroy(spellFogTexture);
spellFogTexture = new RenderTexture(width, height, 24, RenderTextureFormat.Default) { name = "Local spell lighting", filterMode = FilterMode.Bilinear };
spellFogMaterial.mainTexture = spellFogTexture;
}
return true;
}

/// <summary>
/// Draws only for the camera Begin rendered, then clears the source so the overlay is drawn once.
/// </summary>
void EndSpellFogLighting(Camera camera) {
if (camera != spellFogSource) return;
spellFogSource = null;
if (!spellFogMaterial || !spellFogMaterial.SetPass(0)) return;
GL.PushMatrix();
GL.LoadOrtho();
GL.Begin(GL.TRIANGLES);
// Each grid cell becomes two triangles in 0..1 orthographic space, with the sample weight as
// vertex alpha.
foreach (var patch in spellFogPatches) {
Rect bounds = patch.bounds;
int offset = patch.offset;
void Vertex(int column, int row, int sample) {
float x = bounds.x + column * bounds.width / SpellFogGrid;
float y = bounds.y + row * bounds.height / SpellFogGrid;
GL.Color(new Color(1f, 1f, 1f, spellFogWeights[sample]));
// The texture covers only spellFogViewport, so UVs subtract its origin and divide by its size.
GL.TexCoord2((x - spellFogViewport.x) / spellFogViewport.width, (y - spellFogViewport.y) / spellFogViewport.height);
GL.Vertex3(x, y, 0f);
}
for (int row = 0; row < SpellFogGrid; row++) for (int column = 0; column < SpellFogGrid; column++) {
int sample = offset + row * (SpellFogGrid + 1) + column;
// Cells whose four corner weights sum below 0.005 are skipped.
if (spellFogWeights[sample] + spellFogWeights[sample + 1] + spellFogWeights[sample + SpellFogGrid + 1] + spellFogWeights[sample + SpellFogGrid + 2] < 0.005f) continue;
Vertex(column, row, sample); Vertex(column + 1, row, sample + 1); Vertex(column, row + 1, sample + SpellFogGrid + 1);
Vertex(column, row + 1, sample + SpellFogGrid + 1); Vertex(column + 1, row, sample + 1); Vertex(column + 1, row + 1, sample + SpellFogGrid + 2);
}
}
GL.End();
GL.PopMatrix();
}

/// <summary>
/// Clears the failure latch so rendering can be tried again, and destroys the camera, texture and
/// material.
/// </summary>
void ReleaseSpellFogLighting() {
spellFogSource = null;
spellFogRenderFailed = false;
spellFogLights.Clear();
if (spellFogCamera) Destroy(spellFogCamera.gameObject);
if (spellFogTexture) Destroy(spellFogTexture);
if (spellFogMaterial) Destroy(spellFogMaterial);
}

/// <summary>
/// Returns the Enemy on the collider or an ancestor, falls back to its EnemyParent's enemy, and
/// returns null if neither exists.
/// </summary>
static Enemy SpellColliderEnemy(Collider collider) {
Enemy enemy = collider.GetComponentInParent<Enemy>();
if (enemy) return enemy;
EnemyParent parent = collider.GetComponentInParent<EnemyParent>();
return parent ? ParentEnemy(parent) : null;
}

/// <summary>
/// Aim point order: the centre transform, then the rigidbody's centre of mass, then 0.4 above the
/// root.
/// </summary>
static Vector3 SpellTargetPoint(Enemy enemy) {
if (enemy.CenterTransform) return enemy.CenterTransform.position;
EnemyRigidbody body = MonsterBody(enemy);
if (body && MonsterRigidbody(body) is Rigidbody rigidbody && rigidbody) return rigidbody.worldCenterOfMass;
return enemy.transform.position + Vector3.up * 0.4f;
}

/// <summary>
/// Ignores the caster's own colliders (found through either the avatar or its controller), the
/// carried object, and the intended target.
/// </summary>
static bool IgnoreSpellCollider(Collider collider, PlayerAvatar caster, PhysGrabObject medium, Enemy target) {
if (caster && (collider.GetComponentInParent<PlayerAvatar>() == caster || (collider.GetComponentInParent<PlayerController>() is PlayerController controller && controller && controller.playerAvatarScript == caster))) return true;
if (medium && collider.GetComponentInParent<PhysGrabObject>() == medium) return true;
return target && SpellColliderEnemy(collider) == target;
}

/// <summary>
/// A single raycast usually settles it. When that hit is ignored, RaycastAll's unordered results
/// are scanned for the nearest hit that is not ignored. hit is reset to default, so a false result
/// returns an empty hit.
/// </summary>
static bool TrySpellTrace(Vector3 start, Vector3 direction, float distance, int mask, out RaycastHit hit, PlayerAvatar caster = null, PhysGrabObject medium = null, Enemy target = null) {
if (!Physics.Raycast(start, direction, out hit, distance, mask, QueryTriggerInteraction.Ignore)) return false;
if (!IgnoreSpellCollider(hit.collider, caster, medium, target)) return true;
bool found = false;
hit = default;
foreach (RaycastHit candidate in Physics.RaycastAll(start, direction, distance, mask, QueryTriggerInteraction.Ignore)) {
if ((found && candidate.distance >= hit.distance) || IgnoreSpellCollider(candidate.collider, caster, medium, target)) continue;
hit = candidate; found = true;
}
return found;
}

/// <summary>
/// Paths of 0.001 or shorter count as unblocked.
/// </summary>
static bool SpellPathBlocked(Vector3 start, Vector3 end, int mask, PlayerAvatar caster, PhysGrabObject medium, Enemy target) {
Vector3 delta = end - start; float distance = delta.magnitude;
return distance > 0.001f && TrySpellTrace(start, delta / distance, distance, mask, out RaycastHit hit, caster, medium, target);
}

/// <summary>
/// A meteor pose previews as stage 8.
/// </summary>
static int SpellCastPreviewStage(int spellStage, bool meteorPose) => meteorPose ? 8 : spellStage;

/// <summary>
/// A new cast start resets the shown stage. Index 0 tracks the cast's own stage on the left; other
/// indices track stage 8 on the right.
/// </summary>
void DrawSpellMilestones(Vector2 center, float size, int stage, bool dark, Color accent, Color core) {
if (spellMilestoneCast != localCastStarted) {
spellMilestoneCast = localCastStarted;
displayedSpellStage = 0;
}
float now = Time.unscaledTime;
for (int index = 0; index < spellMilestoneReachedAt.Length; index++) {
int milestone = index == 0 ? localCastSpellStage : 8;
bool reached = stage == milestone || (index == 0 && stage == 8);
// Each marker's reach time is stamped only on the first frame its stage is met, and the elapsed
// time drives its animation. Stage 8 also counts as reaching marker 0.
if (reached && displayedSpellStage < milestone) spellMilestoneReachedAt[index] = now;
DrawSpellMilestone(center + new Vector2(index == 0 ? -46f : 46f, 213f) * size, size, milestone, dark,
reached, stage == milestone, now - spellMilestoneReachedAt[index], accent, core);
}
displayedSpellStage = stage;
}
}
}
