/*
 * Places a source icon in an area so that its visible bounds match the size and position the
 * reference icon's bounds would have there. The reference is letterboxed into the area by
 * ScaleToFit. The source is then scaled so the larger side of its normalized bounds equals the
 * reference's, and it is shifted so the two bounds centres coincide.
 */
using System;
using UnityEngine;

namespace RepoClassMod;

internal static class RoleIconGeometry
{
    // 원본의 용골 하단까지 실제 흰 픽셀이 포함된 범위를 기준으로 같은 비율을 산출한다.
    internal static Rect Fit(Rect area, Vector2 sourceSize, Rect sourceBounds,
        Vector2 referenceSize, Rect referenceBounds)
    {
        // Any zero, negative or non-finite size returns the area unchanged.
        if (!Valid(area.width) || !Valid(area.height) || !Valid(sourceSize.x)
            || !Valid(sourceSize.y) || !Valid(referenceSize.x) || !Valid(referenceSize.y)
            || !Valid(sourceBounds.width) || !Valid(sourceBounds.height)
            || !Valid(referenceBounds.width) || !Valid(referenceBounds.height)) return area;
        var reference = ScaleToFit(area, referenceSize);
        if (sourceSize.x == referenceSize.x && sourceSize.y == referenceSize.y
            && sourceBounds.x == referenceBounds.x && sourceBounds.y == referenceBounds.y
            && sourceBounds.width == referenceBounds.width
            && sourceBounds.height == referenceBounds.height) return reference;

        var referenceScale = reference.width / referenceSize.x;
        var referenceWorld = Math.Max(referenceSize.x * referenceBounds.width,
            referenceSize.y * referenceBounds.height) * referenceScale;
        var sourceWorld = Math.Max(sourceSize.x * sourceBounds.width,
            sourceSize.y * sourceBounds.height);
        // For example, a 100×100 reference with bounds width 0.5 fitted at scale 2 gives 100. A
        // 50×50 source with bounds width 1 gives 50, so the scale is 2 and the result is 100×100.
        var scale = referenceWorld / sourceWorld;
        var scaled = sourceSize * scale;
        return new(reference.position + Vector2.Scale(reference.size, referenceBounds.center)
                - Vector2.Scale(scaled, sourceBounds.center), scaled);
    }

    private static Rect ScaleToFit(Rect area, Vector2 size)
    {
        var ratio = size.x / size.y;
        // An area wider than the image keeps the full height and centres horizontally: a 200×100
        // area with ratio 1 gives 100×100 offset by 50.
        if (area.width / area.height > ratio)
        {
            var width = area.height * ratio;
            return new(area.x + (area.width - width) * 0.5f, area.y, width, area.height);
        }
        var height = area.width / ratio;
        return new(area.x, area.y + (area.height - height) * 0.5f, area.width, height);
    }

    private static bool Valid(float value) => float.IsFinite(value) && value > 0;
}
