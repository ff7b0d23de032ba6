/*
 * Names the five roles: tank, healer, melee, caster and ranged support.
 */
namespace RepoClassMod;

internal enum Role
{
    Tank,
    Healer,
    Melee,
    Caster,
    RangedSupport
}
