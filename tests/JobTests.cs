/*
 * End-to-end checks of the minimap mod that run scripted world lines through the WorldTest base.
 * World starts a fresh run and Then continues the same run. Each test then inspects the result
 * through named RectTransforms, the captured log, Host.Hud and the MelonPreferences.cfg file. The
 * shared Town preamble is prepended wherever a test needs a loaded game with a map, and each
 * numbered group covers one behaviour area, from loading settings to vehicle markers.
 */
using Tomlet;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ScheduleIMinimap.Tests;

public class LoadTests : WorldTest
{
    [Fact]
    public void J1_FirstStartWritesTheDefaultsAndALaterStartReadsTheFile()
    {
        // The first run has no config file, so it must write all 45 entries of the
        // ScheduleIMinimap category. The test then edits that file to prove the second run reads
        // it back.
        World("frames 1");
        Assert.Contains("[Minimap] v1.0.1", Log.ToString());
        string file = File.ReadAllText("UserData/MelonPreferences.cfg");
        Assert.Equal(45, new TomlParser().Parse(file).GetSubTable("ScheduleIMinimap").Keys.Count);
        // An unrelated [Other] section is put in front to show that saving keeps foreign sections.
        // Size and the corner are changed so the reload has visible effects.
        File.WriteAllText("UserData/MelonPreferences.cfg", "[Other]\nKeep = 1\n" + file.Replace("Size = 240", "Size = 300").Replace("\"TopRight\"", "\"BottomLeft\""));
        World(Town + "frames 1");
        Assert.Contains("Keep = 1", File.ReadAllText("UserData/MelonPreferences.cfg"));
        Assert.Equal(new Vector2(300f, 300f), Named("Viewport").sizeDelta);
        // With BottomLeft and Size 300, the expected 180 on each axis is half the size (150) plus
        // 30.
        Assert.Equal(new Vector2(180f, 180f), Named("Viewport").anchoredPosition);
    }

    [Fact]
    public void J1_AnOutOfRangeFileValueIsClampedWhereAppliedNotRewritten()
    {
        World("frames 1");
        File.WriteAllText("UserData/MelonPreferences.cfg", File.ReadAllText("UserData/MelonPreferences.cfg").Replace("Size = 240", "Size = 9999"));
        World(Town + "frames 1");
        // The applied size is capped at 480, while the file below still holds 9999, so clamping
        // happens only when the value is applied.
        Assert.Equal(480f, Named("Viewport").sizeDelta.x);
        Assert.Contains("Size = 9999", File.ReadAllText("UserData/MelonPreferences.cfg"));
    }

    [Fact]
    public void J1_AnEntrySetAfterStartIsAppliedOnTheNextFrame()
    {
        World(Town + "frames 1\nset ScheduleIMinimap Size 300");
        // A value set mid-run is not applied in the frame already run; it shows up only after the
        // next frame.
        Assert.Equal(240f, Named("Viewport").sizeDelta.x);
        Then("frames 1");
        Assert.Equal(300f, Named("Viewport").sizeDelta.x);
    }
}

public class LifecycleTests : WorldTest
{
    /// <summary>
    /// Counts occurrences by splitting the whole log on the text; n matches give n+1 pieces.
    /// </summary>
    private int Count(string text) => Log.ToString().Split(text).Length - 1;

    [Fact]
    public void J2_TheHudIsBuiltOnlyInALoadedGameAndDestroyedOnUnload()
    {
        World("game loading\nmap\nplayer\nframes 1");
        // The map and player exist, but the game is only loading, so no HUD may be built yet.
        Assert.Null(Host.Hud);
        Then("game loaded\nframes 1");
        Assert.NotNull(Host.Hud);
        Assert.Contains("Minimap HUD created from the native phone map.", Log.ToString());
        Then("game off\nframes 1");
        Assert.Null(Host.Hud);
        Then("game loaded\nframes 1");
        // Stopping the host must tear down a HUD that a loaded game had built.
        Host.Stop();
        Assert.Null(Host.Hud);
    }

    [Fact]
    public void J2_AMapThatIsNotReadyIsCheckedOnceASecond()
    {
        // The first quarter-second frame sees a map without a background and fails. The ready map
        // added afterwards is found only on the fifth such frame, not in the three frames before
        // it.
        World("game loaded\nplayer\nmap nobackground\nframes 1 0.25\nmap");
        Then("frames 3 0.25");
        Assert.Null(Host.Hud);
        Then("frames 1 0.25");
        Assert.NotNull(Host.Hud);
    }

    [Fact]
    public void J2_TheHudIsRebuiltForANewMapAppOrWhenDestroyed()
    {
        // The second map line creates a new map app, which forces a second build. Destroying the
        // HUD from outside causes a third.
        World(Town + "frames 1\nmap\nframes 1");
        Assert.Equal(2, Count("HUD created"));
        UnityEngine.Object.Destroy(Host.Hud);
        Then("frames 1");
        Assert.Equal(3, Count("HUD created"));
        Assert.NotNull(Host.Hud);
    }

    [Fact]
    public void J2_AnExceptionWarnsAndRetriesAfterFiveSecondsAtMostThreeWarningsInARow()
    {
        // A map without an origin throws on the second frame, which logs one
        // NullReferenceException warning and leaves no HUD.
        World(Town + "frames 1 0.25\nmap noorigin\nframes 1 0.25");
        Assert.Null(Host.Hud);
        Assert.Equal(1, Count("[WARNING] Minimap unavailable; retrying in 5s: NullReferenceException"));
        // Four five-second frames each allow a retry, but warnings stop at three in total.
        Then("frames 4 5");
        Assert.Equal(3, Count("[WARNING]"));
        // After the map is fixed, 19 quarter-second frames add up to 4.75 s, which is still inside
        // the five-second wait. The 20th frame reaches 5 s and builds the HUD.
        Then("map\nframes 19 0.25");
        Assert.Null(Host.Hud);
        Then("frames 1 0.25");
        Assert.NotNull(Host.Hud);
    }

    [Fact]
    public void J2_ASceneLoadRetriesAtOnce()
    {
        // After a failed build, the scene load lets the very next frame rebuild without waiting
        // out the five seconds.
        World(Town + "map noorigin\nframes 1 0.25\nmap\nscene Town\nframes 1 0.25");
        Assert.NotNull(Host.Hud);
    }
}

public class MapViewTests : WorldTest
{
    /// <summary>
    /// Reads the z Euler angle in degrees, which Unity reports in the 0–360 range.
    /// </summary>
    private float Z(string name) => Named(name).localRotation.eulerAngles.z;

    [Fact]
    public void J3_TheMapIsCentredOnThePlayerAndTheArrowShowsTheView()
    {
        // Worked example: the player stands at (10,20) and the default zoom is 3, so the map is
        // shifted by minus the position times 3, giving (-30,-60). A camera facing of 90 gives an
        // arrow angle of 270 while the map stays unrotated. With Rotate on, the map turns by 90
        // and the arrow returns to 0.
        World(Town + "player x=10 z=20\ncamera facing=90\nframes 1");
        RectTransform map = Named("Native map");
        Assert.Equal("Phone map", map.GetComponent<Image>()!.sprite!.name);
        Assert.Equal(new Vector2(-30f, -60f), map.anchoredPosition);
        Assert.Equal(new Vector3(3f, 3f, 1f), map.localScale);
        Assert.Equal(270f, Z("You"), 3);
        Assert.Equal(0f, Z("Map rotation"), 3);
        Then("set ScheduleIMinimap Rotate true\nframes 1");
        Assert.Equal(90f, Z("Map rotation"), 3);
        Assert.Equal(0f, Z("You"), 3);
    }

    [Fact]
    public void J3_ADriverIsFollowedByTheVehicleAndALookStraightDownUsesThePlayersFacing()
    {
        // While driving, the centre is the van at (4,2), scaled by 3 to (-12,-6). With the camera
        // pitched straight down, the arrow angle matches the van's facing of 180.
        World(Town + "vehicle Van code=van x=4 z=2 facing=180 owned\nplayer x=0 z=0 vehicle=Van\ncamera pitch=90\nframes 1");
        Assert.Equal(new Vector2(-12f, -6f), Named("Native map").anchoredPosition);
        Assert.Equal(180f, Z("You"), 3);
    }

    [Fact]
    public void J3_TheSpriteFallsBackToTheAppsMainMapSprite()
    {
        World(Town + "map sprite=main\nframes 1");
        Assert.Equal("Phone map", Named("Native map").GetComponent<Image>()!.sprite!.name);
    }
}

public class VisibilityTests : WorldTest
{
    [Theory]
    [InlineData("phone open")]
    [InlineData("pause on")]
    [InlineData("ui 1")]
    [InlineData("timescale 0")]
    [InlineData("set ScheduleIMinimap Enabled false")]
    public void J4_MenusAndEnabledOffHideTheHud(string line)
    {
        // Each of these lines alone must deactivate the HUD GameObject rather than destroy it.
        World(Town + "frames 1\n" + line + "\nframes 1");
        Assert.False(Host.Hud!.activeSelf);
    }

    [Fact]
    public void J4_WithoutHideInMenusAnOpenPhoneKeepsTheHud()
    {
        World(Town + "set ScheduleIMinimap HideInMenus false\nphone open\nframes 1");
        Assert.True(Host.Hud!.activeSelf);
    }
}

public class ZoomKeyTests : WorldTest
{
    [Fact]
    public void J5_AZoomKeyStepsSavesAndAppliesTheSameFrameButNotInAMenu()
    {
        // PageUp raises the default zoom of 3 by one 0.5 step. It applies in that frame and is
        // written to the file.
        World(Town + "frames 1\nkey PageUp\nframes 1");
        Assert.Equal(3.5f, Named("Native map").localScale.x);
        Assert.Contains("Zoom = 3.5", File.ReadAllText("UserData/MelonPreferences.cfg"));
        // A key press while the phone is open is ignored, so the zoom stays at 3.5 after the phone
        // closes.
        Then("phone open\nkey PageUp\nframes 1\nphone closed\nframes 1");
        Assert.Equal(3.5f, Named("Native map").localScale.x);
    }
}

public class LookTests : WorldTest
{
    [Fact]
    public void J6_ShapeCornerSizesAndColoursAreClampedAndApplied()
    {
        // The expected values trace as follows. The x of 162 is half of 300, plus the offset of
        // 10, plus 2, so the margin of -5 ends up as 2. The y of -848 is 150 + 2 - 1000, so the
        // offset of -2000 is limited to -1000. The outline adds 2 on each side (304), a red value
        // of 2 becomes 1, and an opacity of 5 becomes an alpha of 1.
        World(Town + "frames 1\nset ScheduleIMinimap Shape Square\nset ScheduleIMinimap Corner BottomLeft\nset ScheduleIMinimap Size 300\n"
            + "set ScheduleIMinimap Margin -5\nset ScheduleIMinimap OffsetX 10\nset ScheduleIMinimap OffsetY -2000\nset ScheduleIMinimap Opacity 5\n"
            + "set ScheduleIMinimap BorderEnabled false\nset ScheduleIMinimap OutlineColor 2,0.5,0,1\nframes 1");
        RectTransform viewport = Named("Viewport"), outline = Named("Outer outline");
        // A square shape leaves the viewport Image without a sprite.
        Assert.Null(viewport.GetComponent<Image>()!.sprite);
        Assert.Equal(Vector2.zero, viewport.anchorMin);
        Assert.Equal(new Vector2(162f, -848f), viewport.anchoredPosition);
        Assert.Equal(new Vector2(304f, 304f), outline.sizeDelta);
        Assert.False(Shown(Named("Frame")));
        Assert.Equal(new Color(1f, 0.5f, 0f, 1f), outline.GetComponent<Image>()!.color);
        Assert.Equal(1f, Host.Hud!.GetComponent<CanvasGroup>()!.alpha);
    }
}

public class PeerTests : WorldTest
{
    [Fact]
    public void J7_NearCoopPlayersGetADotAndShowCoopOffRemovesThem()
    {
        // Sam at x=10 maps to 30 px. Far at x=100 maps to 300 px, which lies outside the 240 px
        // viewport, so two dots exist but only one is shown.
        World(Town + "coop Sam x=10 z=0\ncoop Far x=100 z=0\nframes 1");
        var dots = All().Where(t => t.name == "Co-op player").Cast<RectTransform>().ToList();
        Assert.Equal(2, dots.Count);
        Assert.Single(dots, d => Shown(d) && d.anchoredPosition.Equals(new Vector2(30f, 0f)));
        Then("set ScheduleIMinimap ShowCoop false\nframes 1");
        Assert.DoesNotContain(All(), t => t.name == "Co-op player");
    }
}

public class CustomerTests : WorldTest
{
    private bool Badge(string person, string badge) => Shown(Marker(person).Find(badge));

    [Fact]
    public void J8_CustomersShowAsPortraitsOrNamedDotsWithTheirBadges()
    {
        // Only customers that are drawn can be asserted on. Gus is locked without a poi, Eve is
        // dead and Ivy is inactive, so none of them may appear.
        World(Town + "region Docks locked\nregion Uptown unlocked\n"
            + "customer Anna x=10 z=0 mugshot\ncustomer Ben x=0 z=10 reason=\"Customer recently completed a deal\" contract=Active\n"
            + "customer Cora x=-10 z=0 locked poi region=Uptown\ncustomer Dan x=0 z=-10 locked poi region=Docks\n"
            + "customer Gus x=5 z=5 locked region=Uptown\ncustomer Eve x=-5 z=5 dead\ncustomer Ivy x=-5 z=-5 inactive\n"
            + "customer Kim x=5 z=-5 reason=\"Too soon\" contract=Completed\nframes 1");
        Assert.True(Shown(Marker("Anna").Find("Portrait clip")));
        Assert.Equal(new Vector2(30f, 0f), Marker("Anna").anchoredPosition);
        Assert.True(Shown(Marker("Ben").Find("Customer name")));
        // Ben has both badges because his reason matches the purchase text exactly and his
        // contract is Active. Kim has neither, because his reason differs and his contract is
        // Completed.
        Assert.True(Badge("Ben", "Already purchased") && Badge("Ben", "Active accepted deal"));
        Assert.False(Badge("Kim", "Already purchased") || Badge("Kim", "Active accepted deal"));
        Assert.True(Shown(Marker("Cora").Find("Potential halo")));
        // Dan is locked in the locked Docks region, so he gets the badge and the grey ring colour.
        // Cora's region Uptown is unlocked, so she gets the potential halo instead.
        Assert.True(Badge("Dan", "Region locked"));
        Assert.Equal(new Color(0.7f, 0.72f, 0.77f, 1f), Marker("Dan").Find("Customer ring or dot")!.GetComponent<Image>()!.color);
        Assert.DoesNotContain(All(), t => t.GetComponent<Text>()?.text is "Gus" or "Eve" or "Ivy");
    }

    [Fact]
    public void J8_ShowSettingsAndStyleChangeTheMarkers()
    {
        World(Town + "region Docks locked\ncustomer Anna x=10 z=0 mugshot\ncustomer Cora x=-10 z=0 locked poi\n"
            + "customer Dan x=0 z=-10 locked region=Docks\nframes 1\nset ScheduleIMinimap CustomerStyle Dot\n"
            + "set ScheduleIMinimap HighlightPotentialCustomers false\nset ScheduleIMinimap ShowRegionLockedCustomers false\nframes 1");
        Assert.False(Shown(Marker("Anna").Find("Portrait clip")));
        Assert.True(Shown(Marker("Anna").Find("Customer name")));
        Assert.False(Shown(Marker("Cora").Find("Potential halo")));
        Assert.DoesNotContain(All(), t => t.GetComponent<Text>()?.text == "Dan");
        Then("set ScheduleIMinimap ShowCustomers false\nframes 1");
        Assert.False(Shown(Marker("Anna")));
    }

    [Fact]
    public void J8_ABlankNameReadsCustomerAndALabelWithNoRoomOnTheRightGoesLeft()
    {
        // A blank name is shown as Customer. Zed at x=30 is 90 px right of centre, too close to
        // the 120 px edge for a label, so it flips to the left.
        World(Town + "customer \"\" x=0 z=10\ncustomer Zed x=30 z=0\nframes 1");
        Assert.True(Shown(Marker("Customer")));
        Assert.True(Shown(Marker("Zed").Find("Customer name")));
        Assert.True(((RectTransform)Marker("Zed").Find("Customer name")!).anchoredPosition.x < 0f);
    }

    [Fact]
    public void J8_ADealerWhoIsAlsoACustomerIsDrawnOnce()
    {
        // A recruited dealer who is also a customer gets exactly one label, and it sits under
        // Hired dealers.
        World(Town + "dealer Max x=10 z=0 recruited customer\nframes 1");
        Assert.Single(All(), t => t.GetComponent<Text>()?.text == "Max");
        Assert.Equal("Hired dealers", Marker("Max").parent!.name);
    }
}

public class DealerTests : WorldTest
{
    [Fact]
    public void J9_RecruitedLiveDealersShowWithABriefcaseAndFollowTheirVehicle()
    {
        // Rita is placed at her van (0,-10), giving (0,-30) rather than her own position. Nobody
        // is not recruited and Ghost is dead, so neither is drawn.
        World(Town + "vehicle Van code=van x=0 z=-10 owned\ndealer Max x=10 z=0 recruited mugshot\ndealer Rita x=20 z=20 recruited vehicle=Van\n"
            + "dealer Nobody x=5 z=5\ndealer Ghost x=-5 z=5 recruited dead\nframes 1");
        Assert.True(Shown(Marker("Max").Find("Portrait clip")) && Shown(Marker("Max").Find("Dealer badge")));
        Assert.True(Shown(Marker("Rita").Find("Name")));
        Assert.Equal(new Vector2(0f, -30f), Marker("Rita").anchoredPosition);
        Assert.DoesNotContain(All(), t => t.GetComponent<Text>()?.text is "Nobody" or "Ghost");
        Then("set ScheduleIMinimap ShowDealers false\nframes 1");
        Assert.DoesNotContain(All(), t => t.GetComponent<Text>()?.text == "Max");
    }
}

public class VehicleTests : WorldTest
{
    private string Glyph(string name) => Marker(name).Find("Vehicle icon")!.GetComponent<Image>()!.sprite!.name;

    [Fact]
    public void J10_OwnedVehiclesFromBothListsShowOnceAsCarsOrBikes()
    {
        // Van sits in both lists but gets one label. The blank-named bike falls back to its code,
        // dirtbike. Both the dirtbike and MOTORCYCLE_01 codes get the bike glyph, and the unowned
        // sedan is skipped.
        World(Town + "vehicle Van code=van x=0 z=10 owned list=both\nvehicle \"\" code=dirtbike x=10 z=0 owned list=all\n"
            + "vehicle Cruiser code=MOTORCYCLE_01 x=-10 z=0 owned\nvehicle Stranger code=sedan x=0 z=-10\nframes 1");
        Assert.Single(All(), t => t.GetComponent<Text>()?.text == "Van");
        Assert.EndsWith("Vehicle glyph", Glyph("Van"));
        Assert.EndsWith("Bike glyph", Glyph("dirtbike"));
        Assert.EndsWith("Bike glyph", Glyph("Cruiser"));
        Assert.DoesNotContain(All(), t => t.GetComponent<Text>()?.text == "Stranger");
        Assert.Equal(new Vector2(0f, 30f), Marker("Van").anchoredPosition);
    }

    [Fact]
    public void J10_OccupiedVehiclesAreHidden()
    {
        // The player's own vehicle is always hidden. The co-op player's pickup is hidden only
        // while co-op players are shown, and it reappears once ShowCoop is off.
        World(Town + "vehicle Mine code=car x=0 z=0 owned\nvehicle Pickup code=pickup x=10 z=0 owned\n"
            + "player x=0 z=0 vehicle=Mine\ncoop Sam x=10 z=0 vehicle=Pickup\nframes 1");
        Assert.False(Shown(Marker("Mine")));
        Assert.False(Shown(Marker("Pickup")));
        Then("set ScheduleIMinimap ShowCoop false\nframes 1");
        Assert.False(Shown(Marker("Mine")));
        Assert.True(Shown(Marker("Pickup")));
    }
}
