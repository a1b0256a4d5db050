/*
 * Unit checks of the pure rules behind the minimap: the zoom stepping and clamping in MapMath,
 * rotation, heading and the relative map point, inside tests, aspect fitting, customer status
 * flags, and ZoomInput's key handling with saving.
 */
using MelonLoader;
using UnityEngine;
using Xunit;

namespace ScheduleIMinimap.Tests;

public class MapMathTests
{
    [Fact]
    public void ZoomStepsWithinTheRangeAndClampsTheStep()
    {
        // 11.8 + 0.5 is capped at the maximum of 12, and 0.3 - 0.5 is floored at 0.1. A NaN step
        // falls back to 0.5. A step of 9 is limited to 3, so 3 + 3 = 6. An infinite current zoom
        // falls back to 3 before stepping.
        Assert.Equal(12f, MapMath.NextZoom(11.8, 0.5, true));
        Assert.Equal(0.1f, MapMath.NextZoom(0.3, 0.5, false));
        Assert.Equal(3.5f, MapMath.NextZoom(3, double.NaN, true));
        Assert.Equal(6f, MapMath.NextZoom(3, 9, true));
        Assert.Equal(3.5f, MapMath.NextZoom(double.PositiveInfinity, 0.5, true));
        Assert.Equal(240.0, MapMath.ClampFinite(double.NaN, 120, 480, 240));
        Assert.Equal(480.0, MapMath.ClampFinite(9999, 120, 480, 240));
    }

    [Fact]
    public void RotationHeadingAndRelativePointsFollowTheMapAxes()
    {
        // Rotating by 90 takes (1,0) to (0,1), which is counter-clockwise. Heading measures 90 for
        // +x and 180 for -z, and is 0 for a zero vector.
        var turned = MapMath.Rotate(1, 0, 90);
        Assert.Equal(0, turned.X, 9); Assert.Equal(1, turned.Y, 9);
        Assert.Equal(90, MapMath.Heading(1, 0), 9);
        Assert.Equal(180, MapMath.Heading(0, -1), 9);
        Assert.Equal(0, MapMath.Heading(0, 0));
        // The offset is (2,0) from (10,10). Times zoom 3 it becomes (6,0), which the 90° turn
        // makes (0,6).
        var relative = MapMath.RelativePoint(12, 10, 10, 10, 3, 90);
        Assert.Equal(0, relative.X, 9); Assert.Equal(6, relative.Y, 9);
    }

    [Fact]
    public void InsideTestsDifferForCircleAndSquareAndIncludeTheEdge()
    {
        // The corner (10,10) lies inside the square but outside the circle of radius 10. The point
        // (6,8) lies exactly on the circle's edge and counts as inside.
        Assert.True(MapMath.IsInside(10, 10, 10, circle: false));
        Assert.False(MapMath.IsInside(10, 10, 10, circle: true));
        Assert.True(MapMath.IsInside(6, 8, 10, circle: true));
        Assert.False(MapMath.IsInside(10.01, 0, 10, circle: false));
    }

    [Fact]
    public void FitAspectShrinksTheLongSideByThePivotAndKeepsInvalidInput()
    {
        // A 400×200 rect fitted to aspect 1 becomes 200 wide. The spare 200 is split by the 0.5
        // pivot, so x moves to 100. Likewise, 200×400 at aspect 2 becomes 100 high with y at 150.
        Assert.Equal((100.0, 0.0, 200.0, 200.0), MapMath.FitAspect(0, 0, 400, 200, 1, 0.5, 0.5));
        Assert.Equal((0.0, 150.0, 200.0, 100.0), MapMath.FitAspect(0, 0, 200, 400, 2, 0.5, 0.5));
        Assert.Equal((1.0, 2.0, 0.0, 5.0), MapMath.FitAspect(1, 2, 0, 5, 1, 0.5, 0.5));
        Assert.Equal((1.0, 2.0, 3.0, 5.0), MapMath.FitAspect(1, 2, 3, 5, double.NaN, 0.5, 0.5));
    }
}

public class CustomerStatusPolicyTests
{
    [Fact]
    public void RegionLockIsKnownOnlyWhenNeitherSideUnlocksOrIsUnknown()
    {
        // Any true argument gives false. Both false gives true, and a false paired with null stays
        // unknown.
        Assert.False(CustomerStatusPolicy.ClassifyRegionLock(true, null));
        Assert.False(CustomerStatusPolicy.ClassifyRegionLock(null, true));
        Assert.Null(CustomerStatusPolicy.ClassifyRegionLock(false, null));
        Assert.True(CustomerStatusPolicy.ClassifyRegionLock(false, false));
    }

    [Fact]
    public void OnlyTheExactPurchaseReasonAddsTheCheckAndFlagsCombine()
    {
        // The reason is matched case-sensitively. A true first argument blocks AlreadyPurchased,
        // but not ActiveDeal.
        Assert.Equal(CustomerStatus.AlreadyPurchased | CustomerStatus.ActiveDeal,
            CustomerStatusPolicy.Classify(false, CustomerStatusPolicy.RecentPurchaseReason, true));
        Assert.Equal(CustomerStatus.None, CustomerStatusPolicy.Classify(false, "customer recently completed a deal", false));
        Assert.Equal(CustomerStatus.None, CustomerStatusPolicy.Classify(false, "Too far away", false));
        Assert.Equal(CustomerStatus.None, CustomerStatusPolicy.Classify(true, CustomerStatusPolicy.RecentPurchaseReason, false));
        Assert.Equal(CustomerStatus.ActiveDeal, CustomerStatusPolicy.Classify(true, null, true));
    }
}

public class ZoomInputTests : WorldTest
{
    private readonly Settings settings;
    private readonly ZoomInput input = new();

    // Made after the base class has moved to the test's own folder.
    public ZoomInputTests() => settings = new(() => { });

    private bool Press(KeyCode key)
    {
        Input.KeysDown.Add(key);
        // The finally clears the key so that it cannot leak into the next Update.
        try { return input.Update(settings); } finally { Input.KeysDown.Clear(); }
    }

    [Fact]
    public void AKeyStepsTheZoomAndSavesIt()
    {
        // PageDown lowers the default zoom of 3 to 2.5 and saves it. The second Update has no key
        // pressed, so it reports no change.
        Assert.True(Press(KeyCode.PageDown));
        Assert.Equal(2.5f, settings.Zoom.Value);
        Assert.Contains("Zoom = 2.5", File.ReadAllText("UserData/MelonPreferences.cfg"));
        Assert.False(input.Update(settings));
    }

    [Fact]
    public void ANoneKeyDoesNothing()
    {
        settings.ZoomInKey.Value = KeyCode.None;
        Assert.False(Press(KeyCode.None));
        Assert.False(Press(KeyCode.PageUp));
        Assert.Equal(3f, settings.Zoom.Value);
    }

    [Fact]
    public void TheLimitStopsTheZoomWithoutSaving()
    {
        // Zoom is already at the maximum of 12, so PageUp reports no change. The file still holds
        // the saved 3.0, so nothing was written.
        settings.Zoom.Value = 12f;
        Assert.False(Press(KeyCode.PageUp));
        Assert.Contains("Zoom = 3.0", File.ReadAllText("UserData/MelonPreferences.cfg"));
    }
}
