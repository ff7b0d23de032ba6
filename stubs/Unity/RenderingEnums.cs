// Stand-in for the rendering, particle, light, texture and audio enums of UnityEngine and UnityEngine.Rendering (Unity engine host), with Unity's numeric values.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Each enum declares only some of Unity's members, each with Unity's number, so casting any
    /// other Unity value gives an unnamed value here.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum RenderTextureFormat { Default = 7 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum LightRenderMode { Auto = 0, ForcePixel = 1 }
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum CameraType { Game = 1, Preview = 4 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    [Flags] public enum DepthTextureMode { None = 0 }
    public enum LineTextureMode { Stretch = 0 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, VerticalBillboard = 3, Mesh = 4 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1 }
    public enum ParticleSystemCullingMode { Automatic = 0, AlwaysSimulate = 3 }
    public enum ParticleSystemAnimationType { WholeSheet = 0 }
    public enum ParticleSystemAnimationTimeMode { Lifetime = 0 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, ShadowsOnly = 3 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontRecalculateBounds = 8 }
    public enum GraphicsDeviceType { Null = 4 }
}
