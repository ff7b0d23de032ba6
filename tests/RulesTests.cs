/*
 * Checks the two pure helpers: skill cue volume and role icon fitting.
 */
using RepoClassMod;
using UnityEngine;
using Xunit;

namespace RepoClassMod.Tests;

public class RulesTests
{
    [Fact]
    public void SkillVolumeTakesOwnerShareAndHalvesDash()
    {
        // Owner 2 is not local player 1, so the other-players share applies: 0.8 × 50 % = 0.4,
        // halved for the dash flag to 0.2. An own cue at 75 % gives 0.6.
        Assert.Equal(0.2f, SkillAudioRules.Volume(0.8f, 100f, 50f, true, 2, 1), 4);
        Assert.Equal(0.6f, SkillAudioRules.Volume(0.8f, 75f, 50f, false, 1, 1), 4);
        Assert.Equal(1f, SkillAudioRules.Volume(3f, float.NaN, 0f, false, 1, 1), 4);
        Assert.Equal(0f, SkillAudioRules.Volume(float.PositiveInfinity, 100f, 100f, false, 1, 1));
    }

    [Fact]
    public void IconFitScalesVisibleExtentToReference()
    {
        var area = new Rect(0, 0, 200, 100);
        var size = new Vector2(64, 64);
        var bounds = new Rect(0, 0, 1, 1);
        var same = RoleIconGeometry.Fit(area, size, bounds, size, bounds);
        // The same sprite with full bounds fits as a 100 × 100 square centred in 200 × 100.
        // Half-size visible bounds are scaled up twice, to 200 wide. A zero-width area comes back
        // unchanged.
        Assert.Equal(new Rect(50, 0, 100, 100), same);

        var half = RoleIconGeometry.Fit(area, size, new Rect(0.25f, 0.25f, 0.5f, 0.5f), size, bounds);
        Assert.Equal(200f, half.width, 3);
        Assert.Equal(new Vector2(100, 50).x, half.center.x, 3);

        var bad = new Rect(1, 2, 0, 5);
        Assert.Equal(bad, RoleIconGeometry.Fit(bad, size, bounds, size, bounds));
    }
}
