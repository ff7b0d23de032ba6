/*
 * Unit tests for Roster on its own. Assign, Swap, ResetShopChanges and Keep return a roster, or
 * null when refused, and Snapshot and Read convert rosters to and from int arrays. Calls that
 * change nothing return the same instance.
 */
using System.Linq;
using RepoClassMod;
using Xunit;

namespace RepoClassMod.Tests;

public class RosterTests
{
    [Fact]
    public void SnapshotRoundTripsInBothFormats()
    {
        var single = new Roster().Assign(7, Role.Healer, 0).Assign(9, Role.Tank, 3);
        var legacy = single.Snapshot();
        // Ten slots hold owners by role index (Tank 0, Healer 1), then each role's change level,
        // so Tank's stamp 3 lands in slot 5.
        Assert.Equal(new[] { 9, 7, 0, 0, 0, 3, 0, 0, 0, 0 }, legacy);
        Assert.Equal(Role.Healer, Roster.Read(legacy).RoleOf(7));

        // A second Tank owner forces the extended form: -1, then one actor, role, level triple per
        // assignment, which is 1 + 3 × 3 ints for three players.
        var doubled = single.Assign(11, Role.Tank, 0, allowDuplicates: true);
        var extended = doubled.Snapshot();
        Assert.Equal(-1, extended[0]);
        Assert.Equal(1 + 3 * 3, extended.Length);
        var back = Roster.Read(extended);
        Assert.Equal(2, back.OwnerCount(Role.Tank));
        Assert.Equal(new[] { 9, 11 }, back.OwnersOf(Role.Tank).OrderBy(a => a));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("text")]
    [InlineData(new int[0])]
    [InlineData(new[] { 1, 2, 3 })]
    [InlineData(new[] { 4, 4, 0, 0, 0, 0, 0, 0, 0, 0 })]
    [InlineData(new[] { -2, 0, 0, 0, 0, 0, 0, 0, 0, 0 })]
    [InlineData(new[] { -1, 5, 1 })]
    [InlineData(new[] { -1, 5, 5, 0 })]
    [InlineData(new[] { -1, 0, 1, 0 })]
    [InlineData(new[] { -1, 5, 1, 0, 5, 2, 0 })]
    public void ReadRefusesMalformedSnapshots(object value)
    {
        // Each case must read as an empty roster: null, a non-array, an empty or short array, one
        // actor in two slots, a bad marker, an incomplete triple, role 5, actor 0, or one actor
        // listed twice.
        var roster = Roster.Read(value);
        Assert.DoesNotContain(roster.Snapshot(), slot => slot != 0);
    }

    [Fact]
    public void CanAssignHonoursDuplicateSetting()
    {
        var roster = new Roster().Assign(1, Role.Caster, 0);
        Assert.False(roster.CanAssign(2, Role.Caster, false));
        Assert.True(roster.CanAssign(2, Role.Caster, true));
        Assert.True(roster.CanAssign(1, Role.Caster, false));
        // Actor 0 is refused even with duplicates allowed, and a refused Assign returns null.
        Assert.False(roster.CanAssign(0, Role.Melee, true));
        Assert.Null(roster.Assign(2, Role.Caster, 0));
    }

    [Fact]
    public void OneChangePerShopUntilReset()
    {
        // Assign accepts a change at level 4 even though IsChangeLevel(4) is false. It still
        // allows one change per actor per level, so a second change at 4 fails while one at 5
        // succeeds.
        var roster = new Roster().Assign(1, Role.Tank, 0).Assign(1, Role.Melee, 4);
        Assert.True(roster.ChangedAt(1, 4));
        Assert.Null(roster.Assign(1, Role.Healer, 4));
        Assert.NotNull(roster.Assign(1, Role.Healer, 5));
        // ResetShopChanges clears the stamps, which allows another change at 4, and returns the
        // same instance when there is nothing to clear.
        var reset = roster.ResetShopChanges();
        Assert.False(reset.ChangedAt(1, 4));
        Assert.Equal(Role.Healer, reset.Assign(1, Role.Healer, 4).RoleOf(1));
        Assert.Same(reset, reset.ResetShopChanges());
    }

    [Fact]
    public void SwapExchangesRolesAndStampsBoth()
    {
        var roster = new Roster().Assign(1, Role.Tank, 0).Assign(2, Role.Caster, 0);
        // Swap checks that each actor still holds the named role and refuses level 0. On success
        // both actors are stamped, so a swap back at the same level fails.
        Assert.Null(roster.Swap(1, Role.Caster, 2, Role.Tank, 3));
        Assert.Null(roster.Swap(1, Role.Tank, 2, Role.Caster, 0));
        var swapped = roster.Swap(1, Role.Tank, 2, Role.Caster, 3);
        Assert.Equal(Role.Caster, swapped.RoleOf(1));
        Assert.Equal(Role.Tank, swapped.RoleOf(2));
        Assert.True(swapped.ChangedAt(2, 3));
        Assert.Null(swapped.Swap(1, Role.Caster, 2, Role.Tank, 3));
    }

    [Fact]
    public void KeepDropsDepartedPlayersOnly()
    {
        var roster = new Roster().Assign(1, Role.Tank, 0).Assign(2, Role.Healer, 0);
        // Keep returns the same instance when every actor stays; otherwise a departed actor's role
        // reads as owner 0.
        Assert.Same(roster, roster.Keep(_ => true));
        var kept = roster.Keep(actor => actor == 2);
        Assert.Null(kept.RoleOf(1));
        Assert.Equal(0, kept.OwnerOf(Role.Tank));
        Assert.Equal(2, kept.OwnerOf(Role.Healer));
        Assert.False(kept.AllRolesAssigned);
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    [InlineData(3, true)]
    [InlineData(4, false)]
    [InlineData(9, true)]
    [InlineData(10, false)]
    public void ChangeLevels(int level, bool expected) => Assert.Equal(expected, Roster.IsChangeLevel(level));
}
