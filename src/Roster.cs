/*
 * Keeps an immutable list recording which actor holds which of five roles, together with the shop
 * value at that actor's last change, and converts it to and from an int array. Read decodes either
 * a ten-slot layout or an extended layout, and Snapshot writes the ten-slot form when no role has
 * more than one holder. Assign, Swap, ResetShopChanges and Keep leave the instance untouched and
 * return this, a new Roster, or null when refused. The constructor derives per-role holder counts
 * and the number of occupied roles.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace RepoClassMod;

internal sealed class Roster
{
    private readonly struct Assignment(int actor, Role role, int shop)
    {
        internal readonly int Actor = actor;
        internal readonly Role Role = role;
        internal readonly int Shop = shop;
    }

    internal const int RoleCount = 5;
    /// <summary>
    /// In slot 0 this value marks the extended layout, because the ten-slot form rejects negative
    /// actors.
    /// </summary>
    private const int ExtendedSnapshot = -1;
    private readonly Assignment[] assignments;
    private readonly int[] ownerCounts = new int[RoleCount];
    private readonly int occupiedRoles;

    internal Roster() : this([])
    {
    }

    private Roster(Assignment[] assignments)
    {
        this.assignments = assignments;
        foreach (var a in assignments)
        {
            // occupiedRoles counts a role only when its first holder is added.
            if (ownerCounts[(int)a.Role]++ == 0) occupiedRoles++;
        }
    }

    internal bool AllRolesAssigned => occupiedRoles == RoleCount;

    internal static Roster Read(object value)
    {
        // Anything other than a non-empty int array reads as an empty roster.
        if (value is not int[] slots || slots.Length == 0) return new();
        if (slots[0] == ExtendedSnapshot) return ReadExtended(slots);

        // 기존 10칸 값만 받아 탱커/힐러/그 외 하나씩이라는 낡은 상태로 되돌리지 않는다.
        if (slots.Length != RoleCount * 2) return new();
        var assignments = new List<Assignment>(RoleCount);
        var actors = new HashSet<int>();
        for (var i = 0; i < RoleCount; i++)
        {
            // Slot i holds the actor for role i and slot i+5 holds its shop, with actor 0 meaning
            // empty. A negative value or a repeated actor rejects the whole array.
            var actor = slots[i];
            var shop = slots[i + RoleCount];
            if (actor < 0 || shop < 0 || (actor != 0 && !actors.Add(actor))) return new();
            if (actor != 0) assignments.Add(new(actor, (Role)i, shop));
        }
        return new(assignments.ToArray());
    }

    // [번호, 플레이어, 직업, 변경시각] 형식.
    private static Roster ReadExtended(int[] slots)
    {
        // Triples follow a marker, so 7 slots give two assignments. A single bad triple makes the
        // whole roster empty.
        if (slots.Length < 1 + 3 || (slots.Length - 1) % 3 != 0) return new();
        var assignments = new Assignment[(slots.Length - 1) / 3];
        var actors = new HashSet<int>();
        for (var i = 0; i < assignments.Length; i++)
        {
            var start = 1 + i * 3;
            var actor = slots[start];
            var role = slots[start + 1];
            var shop = slots[start + 2];
            if (actor <= 0 || (uint)role >= RoleCount || shop < 0 || !actors.Add(actor)) return new();
            assignments[i] = new(actor, (Role)role, shop);
        }
        return new(assignments);
    }

    private int IndexOf(int actor)
    {
        for (var i = 0; i < assignments.Length; i++)
        {
            if (assignments[i].Actor == actor) return i;
        }
        return -1;
    }

    internal Role? RoleOf(int actor)
    {
        var index = IndexOf(actor);
        return index < 0 ? null : assignments[index].Role;
    }

    internal int OwnerOf(Role role)
    {
        // Returns the first holder in array order, or 0.
        foreach (var a in assignments)
        {
            if (a.Role == role) return a.Actor;
        }
        return 0;
    }

    // 다중 선택 중에도 O(1)로 끝낸다. 일반 1인은 owner == actor라서 기존 주인과 같은 한 명입니다.
    internal int OwnerCount(Role role) => ownerCounts[(int)role];

    internal IEnumerable<int> OwnersOf(Role role)
    {
        foreach (var a in assignments)
        {
            if (a.Role == role) yield return a.Actor;
        }
    }

    internal bool CanAssign(int actor, Role role, bool allowDuplicates)
        => actor > 0 && (uint)role < RoleCount
            && (RoleOf(actor) == role || OwnerCount(role) == 0 || allowDuplicates);

    internal Roster Assign(int actor, Role role, int shop, bool allowDuplicates = false)
    {
        // A shop of 0 never counts as already changed, so it is not blocked by ChangedAt.
        if (shop < 0 || ChangedAt(actor, shop) || !CanAssign(actor, role, allowDuplicates)) return null;
        var index = IndexOf(actor);
        // Keeping the same role returns this instance without updating the shop.
        if (index >= 0 && assignments[index].Role == role) return this;

        // The actor's old entry is removed and the new one is appended at the end.
        var next = new Assignment[assignments.Length + (index < 0 ? 1 : 0)];
        if (index < 0) assignments.CopyTo(next, 0);
        else
        {
            Array.Copy(assignments, 0, next, 0, index);
            Array.Copy(assignments, index + 1, next, index, assignments.Length - index - 1);
        }
        next[^1] = new(actor, role, shop);
        return new(next);
    }

    /// <summary>
    /// True for levels 1, 2, 3 and then multiples of 3, such as 6 and 9; levels 4 and 5 give false.
    /// </summary>
    internal static bool IsChangeLevel(int level) => level > 0 && (level <= 3 || level % 3 == 0);

    internal bool ChangedAt(int actor, int shop)
    {
        var index = IndexOf(actor);
        return shop > 0 && index >= 0 && assignments[index].Shop == shop;
    }

    internal Roster Swap(int actor, Role from, int target, Role to, int shop)
    {
        // Both actors must hold the stated roles and must not have changed at this shop. Both
        // receive the shop stamp.
        if (shop <= 0 || actor <= 0 || target <= 0 || from == to || ChangedAt(actor, shop)
            || ChangedAt(target, shop)) return null;
        var actorIndex = IndexOf(actor);
        var targetIndex = IndexOf(target);
        if (actorIndex < 0 || targetIndex < 0 || assignments[actorIndex].Role != from
            || assignments[targetIndex].Role != to) return null;
        var next = new Assignment[assignments.Length];
        var count = 0;
        foreach (var a in assignments)
        {
            if (a.Actor != actor && a.Actor != target) next[count++] = a;
        }
        next[count++] = new(actor, to, shop);
        next[count] = new(target, from, shop);
        return new(next);
    }

    // 변경권 사용 직후 이제 직업 변경을 할 수 없다. 마지막 변경 시각만 현재 주 단계로 초기화한다.
    internal Roster ResetShopChanges()
    {
        Assignment[] next = null;
        for (var i = 0; i < assignments.Length; i++)
        {
            var assignment = assignments[i];
            if (assignment.Shop == 0) continue;
            // The array is cloned only at the first nonzero shop, so an unchanged roster returns
            // this.
            next ??= (Assignment[])assignments.Clone();
            next[i] = new(assignment.Actor, assignment.Role, 0);
        }
        return next is null ? this : new(next);
    }

    // 유효 플레이어가 사라져도 선택을 채우지 않는다. 빈 직업은 HUD와 패널로 계속 드러난다.
    internal Roster Keep(Func<int, bool> isPresent)
    {
        var retained = new List<Assignment>(assignments.Length);
        foreach (var assignment in assignments)
        {
            if (isPresent(assignment.Actor)) retained.Add(assignment);
        }
        return retained.Count == assignments.Length ? this : new(retained.ToArray());
    }

    // 1인 직업 상태는 기존 10칸으로 전송하고, 다중 선택일 때만 필요한 칸만 붙인다.
    internal int[] Snapshot()
    {
        // Lengths match only when every role has at most one holder.
        if (assignments.Length == occupiedRoles)
        {
            var legacy = new int[RoleCount * 2];
            foreach (var assignment in assignments)
            {
                var role = (int)assignment.Role;
                legacy[role] = assignment.Actor;
                legacy[role + RoleCount] = assignment.Shop;
            }
            return legacy;
        }

        // Two actors sharing role 0 give [-1, a, 0, s, b, 0, s].
        var slots = new int[1 + assignments.Length * 3];
        slots[0] = ExtendedSnapshot;
        for (var i = 0; i < assignments.Length; i++)
        {
            var assignment = assignments[i];
            var start = 1 + i * 3;
            slots[start] = assignment.Actor;
            slots[start + 1] = (int)assignment.Role;
            slots[start + 2] = assignment.Shop;
        }
        return slots;
    }
}
