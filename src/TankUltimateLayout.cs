/*
 * Holds fixed layout and timing data for a radial light effect made of rings, beams, glints and
 * arcs, each placed by radius, height and angle in radians. Most arrays are literal tables, while
 * floor detail, beams and glints are built once by the static initializers. Glints are derived
 * from the generated beams, so Beams must be initialized first. Time-based helpers give belt spin,
 * per-panel reveal opacity, body brightness and light power. VisualOpeningClock separately turns a
 * raw age into a shown age that creeps through an opening phase and then catches up.
 */
using System;
using System.Collections.Generic;

namespace RepoClassMod;

internal static class TankUltimateLayout
{
    internal readonly struct Ring
    {
        internal readonly float Radius;
        internal readonly float Height;
        internal readonly float Width;
        internal readonly float Gain;

        internal Ring(float radius, float height, float width, float gain)
        {
            Radius = radius;
            Height = height;
            Width = width;
            Gain = gain;
        }
    }

    internal readonly struct Beam
    {
        internal readonly float Angle;
        internal readonly float Radius;
        internal readonly float Height;
        internal readonly float Width;
        internal readonly float Gain;
        internal readonly float Phase;

        internal Beam(float angle, float radius, float height, float width, float gain, float phase)
        {
            Angle = angle;
            Radius = radius;
            Height = height;
            Width = width;
            Gain = gain;
            Phase = phase;
        }
    }

    /// <summary>
    /// For glints built from beams, Size is BeltRevealDuration plus 0.28 times the beam gain.
    /// </summary>
    internal readonly struct Glint
    {
        internal readonly float Angle;
        internal readonly float Radius;
        internal readonly float Height;
        internal readonly float Size;
        internal readonly float Phase;

        internal Glint(float angle, float radius, float height, float size, float phase)
        {
            Angle = angle;
            Radius = radius;
            Height = height;
            Size = size;
            Phase = phase;
        }
    }

    /// <summary>
    /// Start and Sweep are angles in radians, as CreateFloorDetail builds Start from fractions of
    /// FullTurn.
    /// </summary>
    internal readonly struct Arc
    {
        internal readonly float Radius;
        internal readonly float Height;
        internal readonly float Start;
        internal readonly float Sweep;
        internal readonly float Width;
        internal readonly float Gain;

        internal Arc(float radius, float height, float start, float sweep, float width, float gain)
        {
            Radius = radius;
            Height = height;
            Start = start;
            Sweep = sweep;
            Width = width;
            Gain = gain;
        }
    }

    internal const float Duration = 15f;
    internal const float PulseDuration = 0.92f;
    internal const float PulseFullScale = 1.1f;
    internal const float BeltHeight = 0.8f;
    internal const float BeltRadius = 0.59f;
    internal const float BeltRevealDuration = 0.3f;
    internal const float BeltSpinDuration = 0.55f;
    internal const float BeltSpinTurn = 700f;
    internal const float BeltSpeed = 43f;
    internal const float BeltHalfHeight = 0.06f;
    internal const float BeltFoldDegrees = 8f;
    internal const int BeltPanels = 12;
    internal const float BeltInnerOffset = 0.0105f;
    internal const float BeltOuterOffset = -0.015f;
    internal const float BeltOuterWidth = 0.0048f;
    internal const int OrbitSparksPerArc = 5;
    internal const float BodyLightRange = 5.15f;
    internal const float BodyLightIntensity = 4.65f;
    internal const float FloorRadius = 3.28f;
    internal const float FloorOuterRingWidth = 0.015f;
    /// <summary>
    /// Radii ascend, and the last ring is tied to FloorRadius and FloorOuterRingWidth, so changing
    /// those constants moves the outer edge too.
    /// </summary>
    internal static readonly Ring[] FloorRings =
    [
        new Ring(0.65f, 0.018f, 0.014f, 0.93f),
        new Ring(0.82f, 0.022f, 0.014f, 0.84f),
        new Ring(0.99f, 0.026f, 0.011f, 0.71f),
        new Ring(1.42f, 0.018f, 0.008f, 0.50f),
        new Ring(1.93f, 0.026f, 0.015f, 0.91f),
        new Ring(2.06f, 0.036f, 0.016f, 1.00f),
        new Ring(2.16f, 0.032f, 0.011f, 0.74f),
        new Ring(2.36f, 0.022f, 0.009f, 0.67f),
        new Ring(2.92f, 0.023f, 0.011f, 0.64f),
        new Ring(3.15f, 0.028f, 0.015f, 0.83f),
        new Ring(FloorRadius, 0.034f, FloorOuterRingWidth, 0.85f)
    ];
    /// <summary>
    /// Computed once as tan of 8 degrees, about 0.1405; it is a readonly field rather than a const
    /// because MathF.Tan is not a constant expression.
    /// </summary>
    private static readonly float BeltFoldSlope = MathF.Tan(BeltFoldDegrees * MathF.PI / 180f);
    internal const float UpperHeight = 1.18f;
    internal const float UpperTilt = 6.5f;
    internal const float UpperYaw = 6f;
    internal const float CoreWidth = 1f;
    internal const float HaloWidth = 5.1f;
    internal const float HaloGain = 0.73f;
    internal const float OuterGlowWidth = 13.5f;
    internal const float OuterGlowGain = 0.27f;
    internal const float FullTurn = MathF.PI * 2f;
    internal const float BlueR = 0.02f;
    internal const float BlueG = 0.21f;
    internal const float BlueB = 1f;
    internal const float CyanR = 0.22f;
    internal const float CyanG = 0.82f;
    internal const float CyanB = 1f;
    internal const float WhiteR = 0.85f;
    internal const float WhiteG = 0.98f;
    internal const float WhiteB = 1f;
    internal static readonly Ring[] UpperRings =
    [
        new Ring(2.10f, -0.055f, 0.010f, 0.66f),
        new Ring(2.22f, 0f, 0.018f, 0.98f),
        new Ring(2.29f, 0.040f, 0.012f, 0.79f)
    ];
    /// <summary>
    /// Static initializers run in textual order, and CreateGlints iterates Beams, so moving Glints
    /// above this line would iterate a null array and throw.
    /// </summary>
    internal static readonly Beam[] Beams = CreateBeams();
    internal static readonly Glint[] Glints = CreateGlints();
    internal static readonly Arc[] FloorDetail = CreateFloorDetail();
    /// <summary>
    /// Each pair shares its other values and starts 3.14 radians apart (3.39 - 0.25), which places
    /// the two arcs on opposite sides.
    /// </summary>
    internal static readonly Arc[] UpperDetail =
    [
        new Arc(2.25f, 0.015f, 0.25f, 1.65f, 0.025f, 0.95f),
        new Arc(2.25f, 0.015f, 3.39f, 1.65f, 0.025f, 0.95f),
        new Arc(2.31f, -0.027f, 0.78f, 0.88f, 0.013f, 0.84f),
        new Arc(2.31f, -0.027f, 3.92f, 0.88f, 0.013f, 0.84f)
    ];
    /// <summary>
    /// Indices matter: BodyArcSpeed and BodyArcTilt pick values by index, so pairs 0-1, 2-3 and 4-5
    /// move together.
    /// </summary>
    internal static readonly Arc[] BodyArcs =
    [
        new Arc(0.72f, 0.87f, 0.31f, 1.1f, 0.012f, 0.97f),
        new Arc(0.72f, 0.87f, 3.45f, 1.1f, 0.012f, 0.97f),
        new Arc(0.65f, 1.03f, 1.09f, 0.97f, 0.009f, 0.77f),
        new Arc(0.65f, 1.03f, 4.23f, 0.97f, 0.009f, 0.77f),
        new Arc(0.58f, 0.54f, 1.82f, 0.86f, 0.009f, 0.77f),
        new Arc(0.58f, 0.54f, 4.96f, 0.86f, 0.009f, 0.77f)
    ];
    internal static readonly Beam[] BodyShafts =
    [
        new Beam(0.14f, 0.62f, 1.39f, 0.008f, 0.54f, 0f),
        new Beam(0.98f, 0.73f, 1.13f, 0.006f, 0.50f, 0f),
        new Beam(1.80f, 0.72f, 0.79f, 0.007f, 0.55f, 0f),
        new Beam(2.65f, 0.69f, 1.54f, 0.008f, 0.62f, 0f),
        new Beam(3.49f, 0.62f, 1.07f, 0.006f, 0.49f, 0f),
        new Beam(4.23f, 0.75f, 1.30f, 0.008f, 0.57f, 0f),
        new Beam(5.37f, 0.68f, 1.58f, 0.006f, 0.51f, 0f)
    ];

    /// <summary>
    /// Lift peaks at height 0 with 0.06 × 0.1405 ≈ 0.0084 and falls linearly to zero at |height| ≥
    /// BeltHalfHeight; for example, height 0.03 gives about 0.0042.
    /// </summary>
    internal static float BeltFoldLift(float height) =>
        MathF.Max(0f, BeltHalfHeight - MathF.Abs(height)) * BeltFoldSlope;

    /// <summary>
    /// Adds a cubic ease-out turn of BeltSpinTurn over the first BeltSpinDuration to a steady
    /// BeltSpeed drift. At time 0.275, approach is 0.5, so yaw is 43 × 0.275 + 700 × 0.875 ≈ 624.3.
    /// After 0.55 the result is 43t + 700, which continues smoothly.
    /// </summary>
    internal static float TankBeltYaw(float time)
    {
        float approach = 1f - Math.Clamp(time / BeltSpinDuration, 0f, 1f);
        return BeltSpeed * time + BeltSpinTurn * (1f - approach * approach * approach);
    }

    internal static float TankBeltPanelOpacity(int panel, float time)
    {
        // Panel 0 gets delay 0, panel 11 gets delay 1 and panel 1 gets delay 11, so panels reveal
        // in descending order starting from panel 0.
        int delay = (BeltPanels - panel) % BeltPanels;
        // Each panel starts 0.78 × delay / 11 into the reveal and ramps over 0.22 of it, so the
        // last panel finishes exactly at BeltRevealDuration. Panel 1 at time 0.27 gives (0.9 −
        // 0.78) / 0.22 ≈ 0.545.
        float value = Math.Clamp((time / BeltRevealDuration - 0.78f * delay / (BeltPanels - 1)) / 0.22f, 0f, 1f);
        // Smoothstep; the value 0.545 from the example becomes about 0.568.
        return value * value * (3f - 2f * value);
    }

    /// <summary>
    /// Oscillates between 0.94 and 1.0.
    /// </summary>
    internal static float TankBodyBrightness(float age) =>
        0.97f + 0.03f * MathF.Sin(age * 5.2f);

    /// <summary>
    /// A decaying flash is added on top of the steady light, and local uses smaller terms for both.
    /// At age 0 the non-local value is 0.97 × 4.65 + 0.72 ≈ 5.23, and the flash shrinks to about
    /// 0.7% of its start after one second.
    /// </summary>
    internal static float TankBodyLightPower(float age, bool local) =>
        TankBodyBrightness(age) * (local ? 2.28f : BodyLightIntensity)
        + MathF.Exp(-age * 5f) * (local ? 0.22f : 0.72f);

    /// <summary>
    /// Indices 2 and 3 spin the opposite way. Every index of 4 or more, and every negative index,
    /// falls into an existing arm.
    /// </summary>
    internal static float BodyArcSpeed(int index) =>
        index switch
        {
            < 2 => 116f,
            < 4 => -156f,
            _ => 164f
        };

    internal static float BodyArcTilt(int index) =>
        index is 2 or 3 ? -7f : 5f;

    /// <summary>
    /// With along running from 0 to 1, the height slopes linearly across arc.Height ± 0.0365.
    /// </summary>
    internal static float BodyArcHeight(Arc arc, float along) =>
        arc.Height + (along - 0.5f) * 0.073f;

    /// <summary>
    /// Each of the 48 equal angular steps adds two arcs, even steps add two more, and every fourth
    /// step adds two more again, which gives 96 + 48 + 24 = 168 arcs. Every fourth step also gets
    /// longer, brighter ticks.
    /// </summary>
    private static Arc[] CreateFloorDetail()
    {
        List<Arc> arcs = new();
        for (int index = 0; index < 48; index++)
        {
            float start = index * FullTurn / 48f;
            arcs.Add(new Arc(3.06f, 0.036f, start, index % 4 == 0 ? 0.086f : 0.029f, 0.012f,
                index % 4 == 0 ? 0.92f : 0.54f));
            arcs.Add(new Arc(1.04f, 0.034f, start, 0.026f, 0.058f, index % 4 == 0 ? 0.78f : 0.43f));
            if (index % 2 == 0)
            {
                arcs.Add(new Arc(2.25f, 0.039f, start, 0.14f, 0.017f, 0.70f));
                arcs.Add(new Arc(2.83f, 0.035f, start + 0.048f, 0.025f, 0.037f, 0.59f));
            }

            if (index % 4 == 0)
            {
                arcs.Add(new Arc(2.99f, 0.043f, start + 0.11f, 0.15f, 0.017f, 0.88f));
                arcs.Add(new Arc(1.94f, 0.042f, start + 0.08f, 0.15f, 0.020f, 0.90f));
            }
        }

        return arcs.ToArray();
    }

    private static Beam[] CreateBeams()
    {
        List<Beam> beams = new();
        // The fixed seed repeats the same layout each time. Because every Next call consumes the
        // shared sequence, adding or reordering calls shifts all later beams.
        System.Random random = new(743);
        float Next() => (float)random.NextDouble();
        void AddRow(int count, float radius, float shift, float minHeight, float maxHeight, float intensity)
        {
            for (int index = 0; index < count; index++)
            {
                // Beams are spaced evenly by slot plus the row's shift, with jitter of up to
                // ±0.325 of a slot.
                float angle = (index + shift + (Next() - 0.5f) * 0.65f) / count * FullTurn;
                // Every third index is notable: it gets width 0.013, full intensity and a height
                // in the top 24% of the range. It also skips the width and gain draws, which
                // changes how many values later beams consume.
                bool notable = index % 3 == 0;
                float height = minHeight + (maxHeight - minHeight) * (notable ? 0.76f + Next() * 0.24f : Next());
                beams.Add(new Beam(angle, radius + (Next() - 0.5f) * 0.27f, height,
                    notable ? 0.013f : 0.006f + Next() * 0.004f, intensity * (notable ? 1f : 0.43f + Next() * 0.28f),
                    Next() * 6.28f));
            }
        }

        // The three rows give 10 + 16 + 15 = 41 beams.
        AddRow(10, 0.76f, 0.26f, 0.56f, 1.89f, 0.52f);
        AddRow(16, 2.07f, 0.09f, 0.69f, 2.05f, 0.88f);
        AddRow(15, 3.14f, 0.41f, 0.39f, 1.54f, 0.60f);
        return beams.ToArray();
    }

    private static Glint[] CreateGlints()
    {
        List<Glint> glints = new();
        foreach (Beam beam in Beams)
        {
            // Non-notable widths reach at most 0.010, so this selects only notable beams: 4 + 6 +
            // 5 = 15 glints, making 22 in total with the ones added below.
            if (beam.Width >= 0.013f)
            {
                glints.Add(new Glint(beam.Angle, beam.Radius, BeltHalfHeight,
                    BeltRevealDuration + beam.Gain * 0.28f, beam.Phase));
            }
        }

        for (int index = 0; index < 6; index++)
        {
            // Six glints sit 60 degrees apart, offset by 0.15 of a step.
            glints.Add(new Glint((index + 0.15f) * MathF.PI / 3f, 2.22f, UpperHeight,
                0.46f, index * 1.63f));
        }

        glints.Add(new Glint(MathF.PI / 2f, FloorRadius, BeltHalfHeight, BeltSpinDuration, 0.28f));
        return glints.ToArray();
    }
}

/// <summary>
/// A mutable struct, so copies hold separate state and Advance must be called on the stored
/// instance for progress to persist.
/// </summary>
internal struct VisualOpeningClock
{
    private float previousAge;
    private float shownAge;

    internal VisualOpeningClock(float age)
    {
        previousAge = age;
        shownAge = age;
    }

    /// <summary>
    /// While shownAge is below openingEnd, each call advances it by at most 0.05; after that it
    /// moves at twice the raw rate and is capped at age. For example, shown 2.5, previous 3.0 and
    /// age 3.1 give min(3.1, 2.7) = 2.7.
    /// </summary>
    internal float Advance(float age, float openingEnd)
    {
        // Repeated or earlier ages change nothing and return the last shown age.
        if (age <= previousAge)
        {
            return shownAge;
        }

        float rawDelta = age - previousAge;
        previousAge = age;
        float desiredDelta = shownAge < openingEnd ? Math.Min(rawDelta, 0.05f) : rawDelta * 2f;
        shownAge = Math.Min(age, shownAge + desiredDelta);
        return shownAge;
    }
}
