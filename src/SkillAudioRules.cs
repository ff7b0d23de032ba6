/*
 * Computes a volume multiplier: the clamped original volume times the local or remote percentage,
 * halved for dash sounds.
 */
using UnityEngine;

namespace RepoClassMod;

// AudioSource 재생 자체는 바꾸지 않고, 원래 볼륨에 곱하는 비율만 계산한다.
internal static class SkillAudioRules
{
    internal static float Percentage(float value, float fallback)
        => Mathf.Clamp(float.IsFinite(value) ? value : fallback, 0f, 100f) / 100f;

    internal static float Volume(float original, float ownPercent, float otherPercent,
        bool dash, int ownerActor, int localActor)
    {
        if (!float.IsFinite(original)) return 0f;
        return Mathf.Clamp01(original)
            * Percentage(ownerActor == localActor ? ownPercent : otherPercent, 100f)
            * (dash ? 0.5f : 1f);
    }
}
