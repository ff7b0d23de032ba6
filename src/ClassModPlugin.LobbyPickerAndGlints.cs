/*
 * Draws the lobby role picker as an IMGUI panel and builds the procedural textures, meshes and
 * line renderers for glowing orbit effects. DrawLobbyRolePicker lays out six tiles, five roles
 * plus a random slot, in an 824×205 design space scaled to the screen. It writes the candidate and
 * status fields and calls ConfirmRoleCandidate. The glint material's ramp texture holds a colour
 * strip in its left half and a radial halo in its right; GlintCoreUv and AddGlintHaloSlice sample
 * those halves for the star and leaf meshes. NewFlowingLights creates disabled line renderers that
 * AnimateFlowingLights places on spiralling paths each frame, and UpdateTrailLeaf carries a leaf
 * along each path.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RepoClassMod {
public sealed partial class ClassModPlugin : BaseUnityPlugin, IOnEventCallback, IInRoomCallbacks {
	/// <summary>
	/// Rasterises the pointer polygon at three pixels per shape unit: 96 pixels cover 32 units. sy
	/// is flipped so shape y grows downward from the top row, because row 0 of SetPixels32 is the
	/// bottom row.
	/// </summary>
	static Texture2D CreateLobbyCursorTexture() {
		Vector2[] pointer = {new Vector2(3,2), new Vector2(29,13), new Vector2(17,17), new Vector2(11,29)};
		Color32[] pixels = new Color32[96 * 96];
		var outline = new Color(.26f,.083f,.025f);
		for (int y = 0; y < 96; y++) {
			float sy = 32f - (y + .5f) * 32f / 96;
			for (int x = 0; x < 96; x++) {
				float sx = (x + .5f) * 32f / 96;
				float distance = CursorPolygonDistance(new Vector2(sx,sy),pointer);
				float shadow = CursorPolygonDistance(new Vector2(sx-.7f,sy-.9f),pointer);
				// Distance is negative inside. On the edge (d=0) fill is .5 and line clamps to 1;
				// line falls to .5 at d=.76 and to 0 near d=.98, so the dark outline extends about
				// three pixels past the fill.
				float fill = Mathf.Clamp01(.5f-distance*2.3f), line = Mathf.Clamp01(.5f-(distance-.76f)*2.3f);
				// Sampling .7 left and .9 up shifts the shadow right and down; its alpha caps at
				// .55 and reaches zero about 1.7 units outside the shifted shape.
				float halo = Mathf.Clamp01(.5f-(shadow-1.1f)*.85f)*.55f;
				Color color = Color.Lerp(new Color(1,.84f,.36f),new Color(1,.36f,.045f),(sx+sy)/53f);
				color = Color.Lerp(outline,color,fill);
				// Coverage comes only from the outline and halo; fill changes colour, and inside
				// the shape line is already 1.
				color.a = Mathf.Max(line,halo);
				pixels[y*96+x] = color;
			}
		}
		var texture = new Texture2D(96,96,TextureFormat.RGBA32,false);
		texture.name = "Lobby cursor overlay";
		texture.filterMode = FilterMode.Bilinear;
		texture.wrapMode = TextureWrapMode.Clamp;
		texture.SetPixels32(pixels);
		// Uploads without mipmaps and drops the CPU copy, so the pixels cannot be read back
		// afterwards.
		texture.Apply(false,true);
		return texture;
	}
	/// <summary>
	/// Signed distance to the closed outline: the shortest distance to any edge, negated inside. An
	/// empty polygon returns positive infinity.
	/// </summary>
	static float CursorPolygonDistance(Vector2 point, Vector2[] polygon) {
		float closest = float.PositiveInfinity;
		bool inside = false;
		for (int i = 0; i < polygon.Length; i++) {
			// The modulo closes the outline from the last vertex back to the first. The division
			// below only runs for edges that straddle point.y, so horizontal edges are skipped by
			// the short-circuit.
			Vector2 a = polygon[i], edge = polygon[(i+1)%polygon.Length]-a, offset = point-a;
			// A point counts as inside when a ray towards +x crosses an odd number of edges, which
			// also holds for the notched, concave outline; the sign of the result flips to negative only then.
			if ((a.y > point.y) != (a.y+edge.y > point.y) && point.x < a.x+edge.x*(point.y-a.y)/edge.y) inside = !inside;
			// Clamping the projection to [0,1] gives the nearest point on the segment; squared
			// lengths are compared, and one square root is taken at the end.
			closest = Mathf.Min(closest,(offset-edge*Mathf.Clamp01(Vector2.Dot(offset,edge)/edge.sqrMagnitude)).sqrMagnitude);
		}
		return Mathf.Sqrt(closest)*(inside?-1f:1f);
	}
	void RestoreLobbyCursor() {
		// The truthiness check skips renderers whose Unity objects were destroyed while hidden.
		foreach (var renderer in hiddenLobbyCursorRenderers) if (renderer) renderer.forceRenderingOff = false;
		hiddenLobbyCursorRenderers.Clear();
		hiddenLobbyCursorMesh = null;
	}
	void ReleaseLobbyCursor() {
		RestoreLobbyCursor();
		if (lobbyCursorTexture) Destroy(lobbyCursorTexture);
	}
	/// <summary>
	/// Managers are null-checked because they may not exist yet outside a run.
	/// </summary>
	static bool InMultiplayerLobbyMenu => PhotonNetwork.InRoom && RunManager.instance && SemiFunc.MenuLevel() &&
		MenuManager.instance && CurrentMenuPageIndex(MenuManager.instance) == MenuPageIndex.Lobby;
	void DrawLobbyRolePicker() {
		EnsureGuideStyles();
		// Uses the smaller ratio to 1920×1080 so the panel keeps its aspect and fits: at 2560×1080
		// the ratio is 1, not 1.33. A zero-sized screen draws nothing.
		float ratio=Mathf.Min(Screen.width/1920f, Screen.height/1080f); if(ratio<=0)return;
		// Anchors the right edge at 96.8% of the width and the bottom at 90.3% of the height; at
		// 1920×1080 that gives artX 1859−824=1035 and artY 975−205=770.
		float artX=Screen.width*.9682292f - 824*ratio, artY=Screen.height*.9027778f - 205*ratio;
		// Restored in the finally block, so an exception cannot leave later GUI scaled or tinted.
		var previousMatrix=GUI.matrix; var previousColor=GUI.color; int previousDepth=GUI.depth;
		GUI.matrix=Matrix4x4.TRS(new Vector3(artX,artY,0),Quaternion.identity,new Vector3(ratio,ratio,1));
		GUI.color=Color.white; GUI.depth=-20;
		try {
			int local=LocalActor; var own=roster.RoleOf(local);
			bool canConfirm=CanSelect(local,0)&&SemiFunc.NoTextInputsActive(), freeRole=HasFreeRoleChoice(local,0);
			// Candidates 0–4 map to roles and 5 is the random slot, which has no preview. The
			// header theme follows the owned role, then the preview, else Support.
			Role? previewRole=candidate<5?(Role)candidate:(Role?)null;
			Role? shownRole=own??previewRole;
			GlassTheme headerTheme=shownRole.HasValue?RoleGlassTheme(shownRole.Value):GlassTheme.Support;
			DrawGlass(new Rect(0,0,824,205),GlassArt.HealerPanel,1,headerTheme);
			GlassLabel(new Rect(25,9,200,37),"직업 선택",GlassKeyColor(headerTheme),24,TextAnchor.MiddleLeft,true,false,0,.15f);
			var rule=GlassAccent(headerTheme); rule.a=.66f; FillRounded(new Rect(24,54,776,.9f),rule,0);
			string inroomDuplicates = AllowsDuplicateRoles ? "중복 직업 선택 가능" : "직업을 고르고 선택 확정";
			GlassLabel(new Rect(222,9,310,37), own==null ? inroomDuplicates : "내 직업 · "+RoleName(own.Value),
				GlassKeyColor(headerTheme),16,TextAnchor.MiddleLeft,true,false,0,.1f);
			for(int i=0;i<=5;i++){
				// Tiles are 121.33 wide on a 131.33 stride from x=23, so the sixth ends at 801,
				// matching the rule from 24 to 800.
				var tile=new Rect(23+i*131.33334f,68,121.333336f,108); bool random=i==5; var role=(Role)i;
				int owners=random?0:roster.OwnerCount(role); bool mine=!random&&own==role,free=random?freeRole:CanTakeRole(local,role);
				bool passive=!free&&!mine;
				var theme=random?headerTheme:RoleGlassTheme(role);
				var color=GlassKeyColor(theme);
				bool inside=canConfirm&&(free||mine);
				// The invisible button is the hit area. A click updates candidate at once, so the
				// frame and badge drawn below already show it this frame.
				if(inside&&GUI.Button(tile,GUIContent.none,GUIStyle.none)){candidate=i;status="";};
				bool hovered=inside&&tile.Contains(Event.current.mousePosition);
				// Frame alpha is .83 for the owned role, .25 for a passive tile and .52 otherwise.
				DrawCombatFrame(tile,9,candidate==i&&!passive||hovered,theme,mine?.83f:passive?.25f:.52f);
				if(candidate==i&&!passive)DrawHudInset(new Rect(tile.x+3,tile.y+3,tile.width-6,tile.height-6),
					color,7f);
				if(random)GlassLabel(new Rect(tile.x,tile.y+6,tile.width,45),"?",color,33,TextAnchor.MiddleCenter,true,false,0,.15f);
				else DrawLobbyRoleGlyph(tile,role);
				var name=new Rect(tile.x+3,tile.y+54,tile.width-6,25);
				if(passive)color=Color.Lerp(color,new Color(.58f,.65f,.72f),.65f);
				if(random)GlassLabel(name,"랜덤",color,20,TextAnchor.MiddleCenter,true,false,0,RoleNameSlant);
				else DrawBadgeRoleName(name,role,color,20,TextAnchor.MiddleCenter);
				// Badge priority: the random slot reports whether any role is free; otherwise
				// owned, then current candidate, then a holder count, or assigned when held and
				// not free, else available.
				string badge=random?free?"가능한 직업 중 랜덤":"선택할 직업 없음":mine?"내 직업":candidate==i&&!passive?"선택 중":owners>0?free?$"중복 가능 · {owners}명":"배정됨":"선택 가능";
				GlassLabel(new Rect(tile.x+3,tile.y+79,tile.width-6,19),badge,mine||(!passive&&candidate==i)?color:new Color(.78f,.84f,.91f),14,
					TextAnchor.MiddleCenter,true,false,0,.1f);
			}
			// For the random slot, takeability is the free-role check.
			bool canConfirmCandidate=canConfirm&&(candidate==5?freeRole:CanTakeRole(local,(Role)candidate));
			var confirmButton=new Rect(669,11,124,34);
			if(canConfirmCandidate&&GUI.Button(confirmButton,GUIContent.none,GUIStyle.none))ConfirmRoleCandidate(0);
			// Key brightness is 1.18 when hovered and live, 1 when live, and .46 when disabled.
			float keyFade=canConfirmCandidate?confirmButton.Contains(Event.current.mousePosition)?1.18f:1:.46f;
			DrawGlass(confirmButton,GlassArt.HealerKey,keyFade,headerTheme);
			string action=own==null?"선택 확정":candidate==(int)own.Value?"배정 완료":"선택 확정";
			GlassLabel(confirmButton,action,canConfirmCandidate?GlassKeyColor(headerTheme):new Color(.74f,.81f,.88f),17,TextAnchor.MiddleCenter,true,false,0,
				.1f);
			// A non-empty status wins until unscaled time passes statusUntil. Otherwise players
			// without a role see the cycle and confirm keys, and others see the
			// change-before-departure hint.
			string guide=status.Length>0&&Time.unscaledTime<statusUntil?status:own==null?
				$"{cycleKey.Value} 후보 변경   {confirmKey.Value} 선택":"출발 전까지 변경 가능";
			GlassLabel(new Rect(24,178,776,19),guide,GlassKeyColor(headerTheme),13,TextAnchor.MiddleLeft,true,false,0,.1f);
			// Drawn last so the cursor sits above the whole panel.
			DrawLobbyCursor(new Rect(0,0,824,205),ratio);
		} finally { GUI.depth=previousDepth; GUI.color=previousColor; GUI.matrix=previousMatrix; }
	}
	void DrawLobbyRoleGlyph(Rect tile, Role role) {
		// glyphTop is really the glyph's centre. The origin moves back about half the 48.894 box,
		// so the glyph spans roughly tile.y+5.7 to tile.y+54.5, meeting the name row.
		Vector2 glyphScale=new Vector2(.494f,.498f), glyphTop=new Vector2(tile.center.x,tile.y+30f);
		Vector2 glyphOrigin=glyphTop-glyphScale*48.894f;
		DrawHudGlyph(new Rect(glyphOrigin.x,glyphOrigin.y,48.894f,48.894f),HudRoleGlyph(role));
	}
	/// <summary>
	/// Cached after the first build. It returns null when neither shader is supported, and
	/// NewTrailLeaf then creates nothing.
	/// </summary>
	Material LuminousGlintMaterial() {
		if (luminousMoteMaterial) return luminousMoteMaterial;
		var shader = Shader.Find("Legacy Shaders/Particles/Additive");
		if (!shader || !shader.isSupported) shader = Shader.Find("Sprites/Default");
		if (!shader || !shader.isSupported) return null;
		luminousMoteRamp = new Texture2D(128,64,TextureFormat.RGBA32,false);
		luminousMoteRamp.name = "White glint and soft lime halo";
		luminousMoteRamp.wrapMode = TextureWrapMode.Clamp;
		luminousMoteRamp.filterMode = FilterMode.Bilinear;
		var pixels = new Color32[128*64];
		for (int y=0;y<64;y++)for(int x=0;x<128;x++)
		{
			Color color;
			// The left 64 columns are a horizontal colour strip, the same on every row.
			if (x<64) {
				float half=x/63f;color=Color.Lerp(new Color(.32f,.96f,.68f,.82f),SupportSparkMint,half);
			} else {
				// Radial glow centred at (95.5,31.5) at 30 pixels per unit. radius holds the
				// squared distance, and alpha falls from full at 2/3 to zero at 1.
				float u = (x - 95.5f) / 30f, v = (y - 31.5f) / 30f;
				float radius = u * u + v * v, core = .31f * Mathf.Exp(-radius*7f) + .11f * Mathf.Exp(-radius*2.7f);
				// Two thin gaussian streaks along the axes give the halo a cross shape.
				float vein = .18f * (Mathf.Exp(-u*u*190f-v*v*3.5f) + Mathf.Exp(-v*v*190f-u*u*3.5f));
				color = new Color(.46f,1f,.78f,((core+vein)*1.2f)*Mathf.Clamp01((1f-radius)*3f));
			}
			pixels[y*128+x]=color;
		}
		luminousMoteRamp.SetPixels32(pixels); luminousMoteRamp.Apply(false,true);
		luminousMoteMaterial = new Material(shader);
		luminousMoteMaterial.name = "Lime glint with white center";
		luminousMoteMaterial.mainTexture = luminousMoteRamp;
		return luminousMoteMaterial;
	}
	static Vector2 GlintCoreUv(float brightness) {
		// Brightness 0..1 maps to columns about 2.6 to 60.5, clear of column 64, so bilinear
		// filtering never blends in the halo half.
		float shade = Mathf.Lerp(.02f, .473f, brightness);
		return new Vector2(shade, .5f);
	}
	static void AddGlintHalo(List<Vector3> vertices, List<Vector2> uv,
		List<int> indices, Vector3 span) {
		// Three crossed quads keep the halo visible from any angle.
		AddGlintHaloSlice(vertices,uv,indices,Vector3.right*span.x,Vector3.up*span.y);
		AddGlintHaloSlice(vertices,uv,indices,Vector3.forward*span.z,Vector3.up*span.y);
		AddGlintHaloSlice(vertices,uv,indices,Vector3.right*span.x,Vector3.forward*span.z);
	}
	static void AddGlintHaloSlice(List<Vector3> vertices, List<Vector2> uv,
		List<int> indices, Vector3 u, Vector3 v) {
		int first = vertices.Count;
		vertices.Add((-u-v)*.5f);vertices.Add((u-v)*.5f);
		vertices.Add((u+v)*.5f);vertices.Add((-u+v)*.5f);
		// The quad spans columns 66.4–126 and rows 2.2–61.8, so its edges reach about radius .97,
		// where alpha is nearly zero and the quad outline does not show.
		float left=.519f,right=.984f,bottom=.034f,top=.966f;
		uv.Add(new Vector2(left,bottom));uv.Add(new Vector2(right,bottom));
		uv.Add(new Vector2(right,top));uv.Add(new Vector2(left,top));
		indices.AddRange(new[]{first,first+1,first+2,first,first+2,first+3});
	}
	static Mesh BuildLuminousStar() {
		// The two apexes sit just in front of and behind the star plane. Each rim segment fans to
		// both with opposite winding, closing both faces.
		var vertices = new List<Vector3> {new Vector3(0,0,.2f), new Vector3(0,0,-.2f)};
		var uv = new List<Vector2> {GlintCoreUv(1), GlintCoreUv(1)};
		var indices = new List<int>();
		for (int i = 0; i < 8; i++) {
			// Eight rim points at 45° alternate .49 tips and .14 notches, giving four points; x is
			// squashed by .82.
			float angle = i * Mathf.PI * .25f;float r = i % 2 == 0 ? .49f : .14f;
			vertices.Add(new Vector3(Mathf.Cos(angle) * r * .82f,
				Mathf.Sin(angle) * r, 0));
			uv.Add(GlintCoreUv(i%2==0?.88f:1));
			int a=2+i,b=2+(i+1)%8;
			indices.AddRange(new[]{0,a,b, 1,b,a});
		}
		// The halo is several times the star's size of about .8 by 1.
		AddGlintHalo(vertices,uv,indices,new Vector3(3.5f,4.7f,2.8f));
		return FinishGlintMesh("Solid four-point glint", vertices, uv, indices);
	}
	MeshRenderer NewTrailLeaf(Transform parent) {
		var material = LuminousGlintMaterial();if (!material) return null;
		// The leaf mesh is built once and shared by every leaf; the renderer starts disabled until
		// UpdateTrailLeaf enables it.
		if (!luminousLeaf) luminousLeaf = BuildLuminousLeaf();
		var instance = new GameObject("Leaf of light on the orbit");
		instance.transform.SetParent(parent, false);
		instance.AddComponent<MeshFilter>().sharedMesh = luminousLeaf;
		var renderer=instance.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;
		renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
		renderer.receiveShadows=false;renderer.enabled=false;return renderer;
	}
	static Mesh BuildLuminousLeaf() {
		var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var indices = new List<int>();
		const int length = 14;
		// Rings run from x=−.5 to .5. The sin-shaped half-width collapses the end rings to points,
		// and bend arches the midline by .085.
		for (int ring = 0; ring <= length; ring++) {
			float unit = ring / (float)length;
			float half = .23f * Mathf.Pow(Mathf.Max(0,Mathf.Sin(unit*Mathf.PI)),1.12f);
			float bend = .085f * Mathf.Sin(unit*Mathf.PI);
			float side = half * .54f;
			// Ring order: bottom edge, lower front, front centre, upper front, top edge, back. The
			// back reaches only .8 of the front's depth.
			vertices.Add(new Vector3(unit-.5f,bend-half,0));
			vertices.Add(new Vector3(unit-.5f,bend-.12f*half,side*.9f));
			vertices.Add(new Vector3(unit-.5f,bend,side));
			vertices.Add(new Vector3(unit-.5f,bend+.12f*half,side*.9f));
			vertices.Add(new Vector3(unit-.5f,bend+half,0));
			vertices.Add(new Vector3(unit-.5f,bend,-side*.8f));
			uv.Add(GlintCoreUv(.89f)); uv.Add(GlintCoreUv(.24f)); uv.Add(GlintCoreUv(1));
			uv.Add(GlintCoreUv(.4f)); uv.Add(GlintCoreUv(.88f)); uv.Add(GlintCoreUv(.5f));
			if (ring == 0) continue;
			// Ring 1 joins vertices 0–5 to 6–11; (i+1)%6 wraps the last quad.
			int front = (ring - 1) * 6, back = front + 6;
			for (int i = 0; i < 6; i++) {
				int a = front + i, b = front + (i + 1) % 6;
				indices.AddRange(new[] {a,b,back+i, b,back+(i+1)%6,back+i});
			}
		}
		AddGlintHalo(vertices,uv,indices,new Vector3(1.75f,1.23f,1.15f));
		return FinishGlintMesh("Curved leaf with a white vein", vertices, uv, indices);
	}
	void UpdateTrailLeaf(FlowingLight trail, float age, int index, float gain) {
		// Here age is the trail's phase: the leaf fades in between .26 and .49, scaled by the
		// trail's fade, and hides below .025.
		var leaf=trail.Leaf; float appear=Mathf.SmoothStep(0,1,(age-.26f)/.23f)*gain;
		leaf.enabled=appear>.025f; if(!leaf.enabled) return;
		// The leaf moves from 65% to 88% along the trail as phase goes from .3 to .95. Its
		// neighbours give a central-difference tangent.
		int point=Mathf.RoundToInt(Mathf.Lerp(.65f,.88f,Mathf.Clamp01((age-.3f)/.65f))*(trail.Points.Length-1));
		var transform=trail.Core.transform;
		var forward=transform.TransformDirection(trail.Points[point+1]-trail.Points[point-1]).normalized;
		var raise=index==0?.022f:.13f+.045f*Mathf.Sin(age*6);
		leaf.transform.position=transform.TransformPoint(trail.Points[point])+Vector3.up*raise;
		var camera=Camera.main;var view=camera?(camera.transform.position-leaf.transform.position).normalized:Vector3.up;
		var across=Vector3.Cross(view,forward);
		// With view as forward and across as up, the leaf's length axis follows the trail as the
		// camera sees it. When the trail points at the camera, across vanishes and the last
		// rotation is kept.
		if(across.sqrMagnitude>1e-4f)leaf.transform.rotation=Quaternion.LookRotation(view,across)*Quaternion.Euler(
			14f*Mathf.Sin(age*7+index),0,9f);
		leaf.transform.localScale=Vector3.one*(index==0?.097f:.084f);
		TintRune(leaf,new Color(.86f,1,.94f),Mathf.Clamp01(appear*1.17f));
	}
	static Mesh FinishGlintMesh(string name, List<Vector3> vertices,
		List<Vector2> uv, List<int> indices) {
		var mesh = new Mesh();mesh.name=name;mesh.SetVertices(vertices);
		mesh.SetUVs(0,uv);mesh.SetTriangles(indices,0);return mesh;
	}
	FlowingLight[] NewFlowingLights(Transform parent,Color tint,int count, bool leafGlints = false) {
		// Without the halo material, nothing is created.
		var trails=new FlowingLight[count];var material=EffectHaloMaterial();if(!material)return Array.Empty<FlowingLight>();
		for(int i=0;i<count;i++){
			// The three lines are 1, 5 and 14 times tube wide.
			float tube=i==0?.013f:.010f;
			var core=NewEnergyLine(parent,material,tube);var mid=NewEnergyLine(parent,material,tube*5);
			var halo=NewEnergyLine(parent,material,tube*14);
			var taper=new AnimationCurve(new Keyframe(0,0),new Keyframe(.25f,.24f),new Keyframe(.72f,1),new Keyframe(.86f,.72f),new Keyframe(1,0));
			var tail=Color.Lerp(tint,Color.white,.92f);
			// The tint fills the end slots and the near-white colour the .74 slot, so the
			// brightest, widest part sits toward the leading end.
			SetEnergyGradient(core,taper,tint,tail);
			SetEnergyGradient(mid,taper,tint,Color.Lerp(tint,tail,.43f));
			SetEnergyGradient(halo,taper,tint,tint);
			trails[i]=new FlowingLight(core,mid,halo);
			if (leafGlints && i != 1) trails[i].Leaf = NewTrailLeaf(parent);
		}
		return trails;
	}
	static LineRenderer NewEnergyLine(Transform parent,Material material,float width) {
		var instance=new GameObject("Thin energy line");instance.transform.SetParent(parent,false);
		var line=instance.AddComponent<LineRenderer>();line.sharedMaterial=material;line.useWorldSpace=false;
		line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;line.receiveShadows=false;
		line.widthMultiplier=width;line.enabled=false;return line;
	}
	static void SetEnergyGradient(LineRenderer line,AnimationCurve taper,Color tail,Color peak) {
		line.widthCurve=taper;
		var colors=new Gradient();
		// Alpha is zero at both ends and peaks at .76.
		colors.SetKeys(new[] {new GradientColorKey(tail,0),new GradientColorKey(peak,.74f),new GradientColorKey(tail,1)},
			new[] {new GradientAlphaKey(0,0),new GradientAlphaKey(.17f,.2f),new GradientAlphaKey(
				.43f,.53f),new GradientAlphaKey(1,.76f),new GradientAlphaKey(0,1)});
		line.colorGradient=colors;
	}
	void AnimateFlowingLights(FlowingLight[] trails,float time,
		float strength,float radius,float spacing,float upperLift) {
		if(flowingLightProperties==null)flowingLightProperties=new MaterialPropertyBlock();
		for(int i=0;i<trails.Length;i++){
			var trail=trails[i];
			// Each trail starts spacing seconds after the previous one, and its period grows by
			// .13, so the trails drift out of step.
			var age=time-i*spacing;
			float period=1.18f+i*.13f;
			float phase=Mathf.Repeat(Mathf.Max(0,age),period);
			// Fades in over phase 0–.2 and out from .68 to 1.06. Trail 0 (period 1.18) stays dark
			// for the last .12; at phase .1 reveal is .5.
			float reveal=Mathf.SmoothStep(0,1,phase/.2f)*(1-Mathf.SmoothStep(0,1,(phase-.68f)/.38f));
			bool visible=age>0f&&reveal*strength>.015f;
			trail.Bloom.enabled=trail.Halo.enabled=trail.Core.enabled=visible;
			// UpdateTrailLeaf may hide the leaf again before its own fade-in.
			if(trail.Leaf)trail.Leaf.enabled=visible;
			if(!visible)continue;
			float angle=age*(i%2==0?5.9f:4.8f)+i*2.18f;
			// The arc grows from .24 to 5.1 radians over the first .54 of phase.
			float arcLength=Mathf.Lerp(.24f,5.1f,Mathf.SmoothStep(0,1,phase/.54f));
			// upperLift is shared out by i/(count−1), so the last trail gets all of it and a
			// single trail gets none.
			float baseHeight=.2f+i*.19f+phase*.42f+upperLift*(i/(float)Mathf.Max(1,trails.Length-1));
			for(int point=0;point<trail.Points.Length;point++)
			{
				float unitPoint=point/(float)(trail.Points.Length-1);
				// unitPoint 1 is the current angle, so the last point leads and earlier points
				// trail by up to arcLength.
				float pointAngle=angle-arcLength*(1-unitPoint);
				float pointRadius=radius*(1.03f-i*.07f+.14f*Mathf.Sin(pointAngle*1.25f+i));
				trail.Points[point]=new Vector3(
					Mathf.Cos(pointAngle)*pointRadius,
					baseHeight+unitPoint*.43f+Mathf.Sin(pointAngle*1.65f+i)*.088f,
					Mathf.Sin(pointAngle)*pointRadius);
			}
			float fade=reveal*strength;
			UpdateEnergyLine(trail.Core,trail.Points,fade,1.45f);
			UpdateEnergyLine(trail.Halo,trail.Points,fade*.66f,1);
			UpdateEnergyLine(trail.Bloom,trail.Points,fade*.22f,1);
			// The leaf receives phase, not age, and the combined fade as its gain.
			if (trail.Leaf) UpdateTrailLeaf(trail,phase,i,fade);
		}
	}
}
}
