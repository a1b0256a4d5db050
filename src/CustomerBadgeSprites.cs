/*
 * Draws three white, anti-aliased status glyphs (a check mark, a clock and a padlock) into 64×64
 * textures when constructed, and wraps each texture in a sprite exposed through a read-only
 * property. Each glyph is a signed distance function over the square -1..1, negative inside the
 * shape, built from SegmentDistance and circle terms. CreateGlyph samples that function once per
 * pixel and turns it into alpha. Dispose destroys the sprites and textures and leaves the
 * properties null.
 */
namespace ScheduleIMinimap;

using UnityEngine;

/// <summary>Owns vector badge textures/sprites for customer status.</summary>
internal sealed class CustomerBadgeSprites : IDisposable
{
    /// <summary>
    /// Textures are held separately from the sprites built on them so that Dispose can destroy both
    /// kinds of object.
    /// </summary>
    private Texture2D? checkTexture;
    private Texture2D? clockTexture;
    internal Sprite? Check => checkSprite;
    internal Sprite? Clock => clockSprite;
    internal Sprite? Lock => lockSprite;
    private Texture2D? lockTexture;
    private Sprite? checkSprite;
    private Sprite? clockSprite;
    private Sprite? lockSprite;
    private bool disposed;

    internal CustomerBadgeSprites()
    {
        // If a later glyph fails, the catch destroys the glyphs already built before rethrowing,
        // so a failed constructor leaves no live textures behind.
        try
        {
            (checkTexture, checkSprite) = CreateGlyph((x, y) =>
            {
                // The check mark is the union (min) of two strokes that share the corner at
                // (-0.20, -0.45), thickened by subtracting a half-width of 0.115. Positive y
                // points up because SetPixels fills rows from bottom to top.
                return Math.Min(
                    SegmentDistance(x, y, -0.68, -0.02, -0.20, -0.45),
                    SegmentDistance(x, y, -0.20, -0.45, 0.68, 0.50)) - 0.115;
            });
            (clockTexture, clockSprite) = CreateGlyph((x, y) =>
            {
                // A ring of radius 0.7 and half-thickness 0.075. Both hands start at the centre:
                // the hour hand points straight up to 0.42 and the minute hand points down and
                // right to (0.32, -0.15).
                var ring = Math.Abs(Math.Sqrt((x * x) + (y * y)) - 0.7) - 0.075;
                var hour = SegmentDistance(x, y, 0, 0, 0, 0.42) - 0.07;
                var minute = SegmentDistance(x, y, 0, 0, 0.32, -0.15) - 0.07;
                return Math.Min(ring, Math.Min(hour, minute));
            });
            (lockTexture, lockSprite) = CreateGlyph((x, y) =>
            {
                // The body is the box |x| ≤ 0.5, -0.65 ≤ y ≤ 0.10, expressed as the max of its
                // slab distances.
                var body = Math.Max(Math.Abs(x) - 0.5, Math.Max(-0.65 - y, y - 0.10));
                // The shackle is a ring of radius 0.33 centred at y = 0.18. Its lower half falls
                // inside the body, so only the arch above the body shows.
                var shackle = Math.Abs(Math.Sqrt(x * x + (y - 0.18) * (y - 0.18)) - 0.33) - 0.09;
                var hole = Math.Sqrt(x * x + (y + 0.22) * (y + 0.22)) - 0.085;
                var slot = Math.Max(Math.Abs(x) - 0.05, Math.Max(-0.48 - y, y + 0.24));
                // Body and shackle are joined with min. The keyhole, a round hole with a slot
                // hanging below it, is then cut out by taking the max against the negated union of
                // the two cutouts.
                return Math.Max(Math.Min(body, shackle), -Math.Min(hole, slot));
            });
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Distance from (x, y) to the segment from (a) to (b). t is the point's projection onto the
    /// segment direction, clamped to 0..1 so that points beyond either end measure to that
    /// endpoint. Example: point (1, 1) against segment (0,0)-(2,0) gives t = 0.5, closest point (1,
    /// 0), distance 1.
    /// </summary>
    private static double SegmentDistance(double x, double y, double ax, double ay, double bx, double by)
    {
        var dx = bx - ax;
        var dy = by - ay;
        var t = Math.Clamp((((x - ax) * dx) + ((y - ay) * dy)) /
            ((dx * dx) + (dy * dy)), 0, 1);
        var rx = x - (ax + (t * dx));
        var ry = y - (ay + (t * dy));
        return Math.Sqrt((rx * rx) + (ry * ry));
    }

    /// <summary>
    /// Maps each pixel centre into -1..1 and turns the distance there into alpha, giving a white
    /// glyph whose edge fades over about one pixel. The caller owns the returned texture and
    /// sprite.
    /// </summary>
    private static (Texture2D texture, Sprite sprite) CreateGlyph(Func<double, double, double> distance)
    {
        const int size = 64;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        try
        {
            texture.name = "Schedule I Minimap status glyph";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            var pixels = new Color[size * size];
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var distanceToShape = distance(
                    ((x + 0.5) / size * 2) - 1,
                    ((y + 0.5) / size * 2) - 1);
                // One glyph unit spans size/2 = 32 pixels, so distance × 32 is the distance from
                // the edge in pixels. The 0.5 makes a pixel centred exactly on the edge half
                // covered. Example: d = -1/32 (one pixel inside) gives 1.5, clamped to 1; d =
                // +1/64 gives 0.
                var coverage = (float)Math.Clamp(0.5 - (distanceToShape * size / 2.0), 0, 1);
                pixels[y * size + x] = new Color(1, 1, 1, coverage);
            }

            texture.SetPixels(pixels);
            // No mipmaps are updated, and the CPU-side copy is released, so the pixels can no
            // longer be read back from script.
            texture.Apply(false, true);
            var sprite = Sprite.Create(
                texture,
                new Rect(0, 0, size, size),
                new Vector2(0.5f, 0.5f),
                100f);
            if (sprite == null) throw new InvalidOperationException(
                "Unable to create a customer status sprite.");
            return (texture, sprite);
        }
        catch
        {
            // Only the texture exists to clean up here, because a sprite is never returned on this
            // path.
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }

    /// <summary>Destroys badges when the plugin unloads.</summary>
    public void Dispose()
    {
        // The flag turns repeated calls into no-ops, including a call after the constructor's own
        // catch has already disposed.
        if (disposed) return;
        disposed = true;
        // Sprites are destroyed before the textures they reference. All fields are nulled
        // afterwards so that the properties report null.
        if (checkSprite != null) UnityEngine.Object.Destroy(checkSprite);
        if (clockSprite != null) UnityEngine.Object.Destroy(clockSprite);
        if (lockSprite != null) UnityEngine.Object.Destroy(lockSprite);
        if (checkTexture != null) UnityEngine.Object.Destroy(checkTexture);
        if (clockTexture != null) UnityEngine.Object.Destroy(clockTexture);
        if (lockTexture != null) UnityEngine.Object.Destroy(lockTexture);
        checkSprite = clockSprite = lockSprite = null;
        checkTexture = clockTexture = lockTexture = null;
    }
}
