using System;

namespace ScheduleIMinimap;

// Pure geometry is intentionally separated from Unity so the nontrivial math can be checked
// without loading the game. Values are doubles to preserve map precision before casting to UI.
internal static class MapMath
{
    /// <summary>
    /// The zoom range shared by settings clamping and stepping.
    /// </summary>
    internal const double MinimumZoom = 0.1;
    internal const double MaximumZoom = 12.0;
    internal const double DefaultZoom = 3.0;

    internal static double ClampZoom(double value)
    {
        return ClampFinite(value, MinimumZoom, MaximumZoom, DefaultZoom);
    }

    // Steps from the clamped current zoom and clamps the result to the allowed range.
    internal static float NextZoom(double current, double step, bool increase)
    {
        // The step is limited to 0.1..3, and a non-finite step becomes 0.5. From 11.8 with step
        // 0.5, zooming in gives 12.3, which is clamped to 12.
        double safeStep = ClampFinite(step, MinimumZoom, 3.0, 0.5);
        double updated = ClampZoom(current) + (increase ? safeStep : -safeStep);
        return (float)Math.Clamp(updated, MinimumZoom, MaximumZoom);
    }

    /// <summary>
    /// NaN and infinities return the fallback, which is itself not clamped. Math.Clamp throws when
    /// min exceeds max.
    /// </summary>
    internal static double ClampFinite(double value, double min, double max, double fallback)
    {
        if (!double.IsFinite(value)) { return fallback; }
        return Math.Clamp(value, min, max);
    }

    // Rotates counter-clockwise by the given degrees, matching Unity's positive Z rotation.
    internal static (double X, double Y) Rotate(double x, double y, double degrees)
    {
        double radians = degrees * Math.PI / 180.0;
        double sin = Math.Sin(radians);
        double cos = Math.Cos(radians);
        // Rotating (1, 0) by 90 gives (0, 1).
        return (x * cos - y * sin, x * sin + y * cos);
    }

    // Bearing convention for the unrotated drawing plane: x/east and y/north, with zero due
    // north and 90 due east.
    internal static double Heading(double dx, double dy)
    {
        // (1, 0) gives 90 and (0, -1) gives 180. A zero vector gives 0 because Atan2(0, 0) is 0.
        return Math.Atan2(dx, dy) * 180.0 / Math.PI;
    }

    internal static (double X, double Y) RelativePoint(double x, double y, double centerX,
                                                       double centerY, double zoom,
                                                       double rotation)
    {
        // Translate, then scale, then rotate. The point (12, 10) around (10, 10) at zoom 3 and
        // rotation 90 becomes (0, 6).
        return Rotate((x - centerX) * zoom, (y - centerY) * zoom, rotation);
    }

    internal static bool IsInside(double x, double y, double halfSize, bool circle)
    {
        if (!circle)
        {
            // Both tests include the boundary.
            return Math.Abs(x) <= halfSize && Math.Abs(y) <= halfSize;
        }
        return x * x + y * y <= halfSize * halfSize;
    }

    // Shrinks a source rectangle to its largest rectangle with the requested aspect, placed
    // within the source by the pivot.
    internal static (double X, double Y, double Width, double Height) FitAspect(
        double x, double y, double width, double height, double aspect, double pivotX,
        double pivotY)
    {
        // Invalid or empty input comes back unchanged.
        if (width <= 0.0 || height <= 0.0 || aspect <= 0.0 || !double.IsFinite(aspect))
        {
            return (x, y, width, height);
        }
        // A 400x200 source with aspect 1 becomes 200x200, shifted right by 200 * pivotX, which is
        // 100 for a centered pivot.
        if (width / height > aspect)
        {
            double fitted = height * aspect;
            return (x + (width - fitted) * pivotX, y, fitted, height);
        }
        double shortened = width / aspect;
        return (x, y + (height - shortened) * pivotY, width, shortened);
    }
}
