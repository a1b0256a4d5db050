/*
 * Renders three white marker glyphs (dealer, vehicle and bike) into 64×64 textures and wraps each
 * in a sprite. Each glyph is a signed distance function built from the RoundedBox, Ring,
 * PolygonDistance and SegmentDistance primitives, where negative means inside; Math.Min joins two
 * shapes and Math.Max with a negated distance cuts one out of another. The constructor runs
 * CreateGlyph once per glyph. Shape is stored only in alpha, so an Image colour tints it. Dispose
 * destroys all six Unity objects.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ScheduleIMinimap;

internal sealed class WorldMarkerSprites : IDisposable
{
    internal Sprite? Dealer => dealerSprite;
    internal Sprite? Vehicle => vehicleSprite;
    internal Sprite? Bike => bikeSprite;
    /// <summary>
    /// Polygon in the glyph's -1..1 space, with y up because texture row 0 is the bottom; the last
    /// vertex joins back to the first.
    /// </summary>
    private static readonly (double X, double Y)[] Cabin =
    {
        (-0.5, 0.22), (-0.35, 0.66), (0.35, 0.66), (0.5, 0.22)
    };
    /// <summary>
    /// Window outline lying inside Cabin, so subtracting it leaves a cabin frame.
    /// </summary>
    private static readonly (double X, double Y)[] Windshield =
    {
        (-0.35, 0.29), (-0.26, 0.53), (0.26, 0.53), (0.35, 0.29)
    };
    private Texture2D? dealerTexture;
    private Texture2D? vehicleTexture;
    private Texture2D? bikeTexture;
    private Sprite? dealerSprite;
    private Sprite? vehicleSprite;
    private Sprite? bikeSprite;
    private bool disposed;

    internal WorldMarkerSprites()
    {
        // If a later glyph fails, Dispose destroys whatever was already assigned before the
        // exception propagates.
        try
        {
            (dealerTexture, dealerSprite) = CreateGlyph("Dealer", DealerDistance);
            (vehicleTexture, vehicleSprite) = CreateGlyph("Vehicle", VehicleDistance);
            (bikeTexture, bikeSprite) = CreateGlyph("Bike", BikeDistance);
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Case body plus a handle with a hole through it, then a thin seam cut across the case, then a
    /// clasp added back over the seam's middle, leaving a slit on each side of the clasp.
    /// </summary>
    private static double DealerDistance(double x, double y)
    {
        double caseBox = RoundedBox(x, y, 0, -0.16, 0.70, 0.43, 0.07);
        double handle = RoundedBox(x, y, 0, 0.40, 0.32, 0.24, 0.05);
        double handleHole = RoundedBox(x, y, 0, 0.43, 0.17, 0.11, 0.025);
        double briefcase = Math.Min(caseBox, Math.Max(handle, -handleHole));
        double seam = RoundedBox(x, y, 0, -0.07, 0.65, 0.035, 0.02);
        double clasp = RoundedBox(x, y, 0, -0.07, 0.10, 0.105, 0.025);
        return Math.Min(Math.Max(briefcase, -seam), clasp);
    }

    /// <summary>
    /// Union of body, cabin and both tires, minus the windshield, headlights and grille: Max keeps
    /// points inside the vehicle and outside every hole.
    /// </summary>
    private static double VehicleDistance(double x, double y)
    {
        double body = RoundedBox(x, y, 0, -0.10, 0.68, 0.38, 0.07);
        double cabin = PolygonDistance(x, y, Cabin);
        double leftTire = RoundedBox(x, y, -0.48, -0.53, 0.12, 0.15, 0.025);
        double rightTire = RoundedBox(x, y, 0.48, -0.53, 0.12, 0.15, 0.025);
        double vehicle = Math.Min(Math.Min(body, cabin), Math.Min(leftTire, rightTire));
        double windshield = PolygonDistance(x, y, Windshield);
        double headlights = Math.Min(RoundedBox(x, y, -0.40, 0.02, 0.13, 0.06, 0.02),
            RoundedBox(x, y, 0.40, 0.02, 0.13, 0.06, 0.02));
        double grille = RoundedBox(x, y, 0, -0.22, 0.22, 0.04, 0.02);
        return Math.Max(vehicle, -Math.Min(windshield, Math.Min(headlights, grille)));
    }

    /// <summary>
    /// All unions: stroked rings for wheels, and capsules made by subtracting a half thickness from
    /// a segment distance, so 0.07 gives a bar 0.14 wide.
    /// </summary>
    private static double BikeDistance(double x, double y)
    {
        double leftWheel = Ring(x, y, -0.48, -0.32, 0.24, 0.075);
        double rightWheel = Ring(x, y, 0.48, -0.32, 0.24, 0.075);
        double frame = Math.Min(
            SegmentDistance(x, y, -0.48, -0.32, -0.10, 0.12),
            SegmentDistance(x, y, -0.10, 0.12, 0.21, -0.32)) - 0.07;
        frame = Math.Min(frame, SegmentDistance(x, y, -0.48, -0.32, 0.21, -0.32) - 0.07);
        double engine = RoundedBox(x, y, -0.02, 0.08, 0.23, 0.14, 0.07);
        double seat = SegmentDistance(x, y, -0.31, 0.23, -0.07, 0.23) - 0.08;
        double fork = SegmentDistance(x, y, 0.48, -0.32, 0.30, 0.30) - 0.07;
        double handlebar = SegmentDistance(x, y, 0.30, 0.30, 0.16, 0.38) - 0.07;
        return Math.Min(Math.Min(leftWheel, rightWheel),
            Math.Min(Math.Min(frame, engine), Math.Min(seat, Math.Min(fork, handlebar))));
    }

    /// <summary>
    /// Box of the given half extents with corners rounded inside them. On a flat edge dx = radius
    /// and dy &lt; 0, so the result is radius + 0 - radius = 0; deeper inside, the Min term goes
    /// negative.
    /// </summary>
    private static double RoundedBox(double x, double y, double centerX, double centerY,
        double halfWidth, double halfHeight, double radius)
    {
        double dx = Math.Abs(x - centerX) - halfWidth + radius;
        double dy = Math.Abs(y - centerY) - halfHeight + radius;
        return Math.Sqrt(Math.Max(dx, 0) * Math.Max(dx, 0)
            + Math.Max(dy, 0) * Math.Max(dy, 0)) + Math.Min(Math.Max(dx, dy), 0) - radius;
    }

    /// <summary>
    /// Negative within halfStroke of the circle, giving a ring 2 × halfStroke thick.
    /// </summary>
    private static double Ring(double x, double y, double centerX, double centerY,
        double radius, double halfStroke)
    {
        double dx = x - centerX;
        double dy = y - centerY;
        return Math.Abs(Math.Sqrt(dx * dx + dy * dy) - radius) - halfStroke;
    }

    /// <summary>
    /// Distance is the nearest edge; the sign comes from an even-odd count of edges crossed by a
    /// ray running right from the point. The division only happens when the edge straddles y, so
    /// endY - startY is never zero there.
    /// </summary>
    private static double PolygonDistance(double x, double y,
        ReadOnlySpan<(double X, double Y)> vertices)
    {
        double distance = double.PositiveInfinity;
        bool inside = false;
        for (int index = 0; index < vertices.Length; index++)
        {
            (double startX, double startY) = vertices[index];
            (double endX, double endY) = vertices[(index + 1) % vertices.Length];
            distance = Math.Min(distance,
                SegmentDistance(x, y, startX, startY, endX, endY));
            if (startY > y != endY > y
                && x < (endX - startX) * (y - startY) / (endY - startY) + startX)
            {
                inside = !inside;
            }
        }

        return inside ? -distance : distance;
    }

    private static double SegmentDistance(double x, double y, double ax, double ay,
        double bx, double by)
    {
        double deltaX = bx - ax;
        double deltaY = by - ay;
        // Projection onto the line through a and b, clamped so points past either end measure to
        // that endpoint.
        double progress = Math.Clamp(((x - ax) * deltaX + (y - ay) * deltaY)
            / (deltaX * deltaX + deltaY * deltaY), 0, 1);
        double offsetX = x - (ax + progress * deltaX);
        double offsetY = y - (ay + progress * deltaY);
        return Math.Sqrt(offsetX * offsetX + offsetY * offsetY);
    }

    private static (Texture2D, Sprite) CreateGlyph(string name,
        Func<double, double, double> distance)
    {
        Texture2D texture = new(64, 64, TextureFormat.ARGB32, false);
        Sprite? sprite = null;
        try
        {
            texture.name = "Schedule I Minimap " + name + " glyph";
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Maps texel centres to -1..1 (texel 0 gives -0.984375, texel 63 gives
                    // 0.984375). One unit spans 32 texels, so alpha is 1 from half a texel inside
                    // the edge and 0 from half a texel outside.
                    double signedDistance = distance((x + 0.5) / 64.0 * 2 - 1, (y + 0.5) / 64.0 * 2 - 1);
                    // One texel of anti-aliasing.
                    float alpha = (float)Math.Clamp(0.5 - signedDistance * 64.0 / 2.0, 0, 1);
                    pixels[y * 64 + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            texture.SetPixels(pixels);
            // No mipmap update, and the CPU pixel copy is released, so the pixels can't be read
            // back afterwards.
            texture.Apply(false, true);
            sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
            if (sprite == null) throw new InvalidOperationException(
                "Unable to create a world marker sprite.");
            sprite.name = texture.name;
            return (texture, sprite);
        }
        catch
        {
            // Destroys only what this call created, since nothing is returned on failure.
            if (sprite != null) Object.Destroy(sprite);
            Object.Destroy(texture);
            throw;
        }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Sprites are destroyed before the textures they use; the fields are then nulled so the
        // properties return null.
        if (dealerSprite != null) Object.Destroy(dealerSprite);
        if (vehicleSprite != null) Object.Destroy(vehicleSprite);
        if (bikeSprite != null) Object.Destroy(bikeSprite);
        if (dealerTexture != null) Object.Destroy(dealerTexture);
        if (vehicleTexture != null) Object.Destroy(vehicleTexture);
        if (bikeTexture != null) Object.Destroy(bikeTexture);
        dealerSprite = vehicleSprite = bikeSprite = null;
        dealerTexture = vehicleTexture = bikeTexture = null;
    }

}
