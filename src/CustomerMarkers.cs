/*
 * Keeps one UI marker per customer NPC under a "Customers" layer, moves the markers across the
 * minimap every frame, and lays out their name labels and status badges. Apply copies validated
 * settings into fields, restyles existing markers and forces a source refresh. Update runs
 * RefreshSources at most once per second of unscaled time. That refresh registers unlocked
 * customers and selected locked ones through Register, then destroys markers whose NPC was not
 * seen. Update then projects each marker, hides any that would cross the viewport edge, and places
 * non-overlapping labels, recording their rectangles in OccupiedLabels.
 */
namespace ScheduleIMinimap;

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;

/// <summary>Owns customer minimap markers, status badges, and label layout.</summary>
internal sealed class CustomerMarkers : IDisposable
{
    private readonly RectTransform layer;
    private readonly Sprite circleSprite;
    private readonly Font? font;
    private readonly CustomerBadgeSprites badgeSprites;
    /// <summary>
    /// Markers are keyed by NPC instance ID. liveIds collects the IDs registered during the current
    /// refresh. staleIds buffers removals, because the dictionary cannot be changed while it is
    /// being enumerated.
    /// </summary>
    private readonly Dictionary<int, Marker> markers = [];
    private readonly HashSet<int> liveIds = [];
    private readonly List<int> staleIds = [];
    /// <summary>
    /// Label rectangles placed during the current Update, in layer coordinates centred on the
    /// viewport. The list is cleared at the start of every Update.
    /// </summary>
    private readonly List<Rect> occupiedLabels = [];
    /// <summary>
    /// Unscaled time at which the next source refresh is due. A value of 0 forces a refresh on the
    /// next Update.
    /// </summary>
    private float nextRefresh;
    private float markerSize = 24f;
    private int nameSize = 11;
    private bool show = true;
    private bool showPotential = true;
    private bool highlightPotential = true;
    private bool showAlreadyPurchased = true;
    private bool showActiveDeals = true;
    private bool showRegionLockedCustomers = true;
    private Color customerColor = new(0.25f, 0.9f, 0.65f, 1f);
    private Color potentialColor = new(0.75f, 0.35f, 1f, 1f);
    private Color purchasedColor = new(0.2f, 0.85f, 0.3f, 1f);
    private Color dealColor = new(0.25f, 0.65f, 1f, 1f);
    private Color regionLockedColor = new(0.7f, 0.72f, 0.77f, 1f);
    private CustomerMarkerStyle style = CustomerMarkerStyle.Portrait;
    private bool disposed;
    private IReadOnlySet<int>? dealerNpcIds;

    internal CustomerMarkers(RectTransform parent, Sprite circleSprite, Font? font)
    {
        this.circleSprite = circleSprite;
        this.font = font;
        // The badge sprites are created before the try so the catch can dispose them. If NewRect
        // throws, layer is still null, and only the sprites need cleanup.
        badgeSprites = new CustomerBadgeSprites();
        try
        {
            layer = NewRect("Customers", parent);
            layer.localRotation = Quaternion.identity;
        }
        catch
        {
            if (layer != null) UnityEngine.Object.Destroy(layer.gameObject);
            badgeSprites.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the live list instance, so callers see whatever the most recent Update placed.
    /// </summary>
    internal List<Rect> OccupiedLabels => occupiedLabels;

    internal void Apply(Settings settings)
    {
        if (disposed || layer == null) return;
        show = settings.ShowCustomers.Value;
        showPotential = settings.ShowPotentialCustomers.Value;
        highlightPotential = settings.HighlightPotentialCustomers.Value;
        showAlreadyPurchased = settings.ShowAlreadyPurchased.Value;
        showActiveDeals = settings.ShowActiveDeals.Value;
        showRegionLockedCustomers = settings.ShowRegionLockedCustomers.Value;
        // An integer outside the enum's defined values falls back to Portrait, so the style checks
        // never see an unknown value.
        style = Enum.IsDefined(typeof(CustomerMarkerStyle), settings.CustomerStyle.Value)
            ? settings.CustomerStyle.Value
            : CustomerMarkerStyle.Portrait;
        // Each numeric setting goes through MapMath.ClampFinite with a range and a fallback equal
        // to the field's initial default.
        markerSize = (float)MapMath.ClampFinite(settings.CustomerMarkerSize.Value, 12, 40, 24);
        nameSize = (int)MapMath.ClampFinite(settings.CustomerNameSize.Value, 8, 18, 11);
        customerColor = ClampColor(settings.CustomerColor.Value, new Color(0.25f, 0.9f, 0.65f, 1f));
        potentialColor = ClampColor(settings.PotentialCustomerColor.Value, new Color(0.75f, 0.35f, 1f, 1f));
        purchasedColor = ClampColor(
            settings.AlreadyPurchasedColor.Value,
            new Color(0.2f, 0.85f, 0.3f, 1f));
        dealColor = ClampColor(settings.ActiveDealColor.Value, new Color(0.25f, 0.65f, 1f, 1f));
        regionLockedColor = ClampColor(settings.RegionLockedColor.Value, new Color(0.7f, 0.72f, 0.77f, 1f));
        // Hiding the layer also makes Update return early, so markers stay as they are until
        // customers are shown again.
        layer.gameObject.SetActive(show);
        foreach (var marker in markers.Values) ApplyAppearance(marker);
        // Resetting to 0 makes the next Update refresh sources. Visibility filters and status
        // flags that depend on the new toggles therefore take effect within one frame, instead of
        // relying on the statuses cached during the last refresh.
        nextRefresh = 0;
    }

    internal void Update(
        Settings settings,
        MapProjection projection,
        Vector2 center,
        float zoom,
        float rotation,
        float viewportSize,
        bool circle,
        IReadOnlySet<int>? dealerNpcIds = null)
    {
        // Stored before the early return so that a refresh triggered below filters dealers against
        // the current set.
        this.dealerNpcIds = dealerNpcIds;
        // Cleared before the early return, so a hidden or disposed layer reports no occupied
        // labels.
        occupiedLabels.Clear();
        if (disposed || layer == null || !show) return;
        if (Time.unscaledTime >= nextRefresh) RefreshSources();
        var halfSize = viewportSize / 2;
        foreach (var marker in markers.Values)
        {
            if (marker.Root == null) continue;
            // Unity's == treats a destroyed Transform as null, so markers of despawned NPCs are
            // hidden here.
            if (marker.TrackingTransform == null)
            {
                // Cache lifetime is owned by the centralized 1 Hz refresh.
                marker.Root.gameObject.SetActive(false);
                continue;
            }
            var sourcePoint = projection.Project(marker.TrackingTransform.position);
            var point = MapMath.RelativePoint(sourcePoint.x, sourcePoint.y, center.x, center.y, zoom, rotation);
            // The bound is shrunk by the marker's radius so the whole marker, badges included,
            // stays inside. Example: a 200 viewport gives halfSize 100, and a radius of 12
            // requires the centre within 88. A radius at or above halfSize always hides the
            // marker.
            var visible = halfSize > marker.Radius &&
                MapMath.IsInside(point.X, point.Y, halfSize - marker.Radius, circle);
            marker.Root.gameObject.SetActive(visible);
            if (!visible) continue;
            marker.Root.anchoredPosition = new Vector2((float)point.X, (float)point.Y);
            marker.Root.localRotation = Quaternion.identity;
            // Labels exist only in dot style, with a font and a measured width. Labels are placed
            // in dictionary order, so earlier markers claim space first. A label that fits on
            // neither side stays hidden this frame.
            var placedLabel = marker.UsesName && font != null && marker.LabelWidth > 0 &&
                PlaceLabel(marker, (float)point.X, (float)point.Y, halfSize, circle);
            marker.LabelRect.gameObject.SetActive(placedLabel);
        }
    }

    private void RefreshSources()
    {
        // The next refresh is scheduled first, so it stays one second away even if a later step
        // throws.
        nextRefresh = Time.unscaledTime + 1f;
        liveIds.Clear();
        // Unlocked customers are always registered as regular. Because they come first and
        // Register ignores repeated IDs, a customer that also appears in the locked list keeps its
        // unlocked registration.
        var unlocked = Customer.UnlockedCustomers;
        if (unlocked != null)
        {
            for (var index = 0; index < unlocked.Count; index++)
                Register(unlocked[index], potential: false, regionLocked: false);
        }

        if (showPotential || showRegionLockedCustomers)
        {
            var locked = Customer.LockedCustomers;
            if (locked != null)
            {
                for (var index = 0; index < locked.Count; index++)
                {
                    var customer = locked[index];
                    if (customer == null) continue;
                    // Only a definite true counts as region locked. false and null both fall
                    // through to the potential-customer check.
                    if (CustomerStatusReader.GetRegionLockState(customer) == true)
                    {
                        if (showRegionLockedCustomers)
                            Register(customer, potential: false, regionLocked: true);
                        continue;
                    }

                    if (!showPotential) continue;
                    var poi = customer.potentialCustomerPoI;
                    // A locked customer shows as potential only while its potential-customer point
                    // of interest exists and is enabled.
                    if (poi != null && poi.enabled) Register(customer, potential: true);
                }
            }
        }
        // Any ID not registered during this pass is destroyed. That covers NPCs that despawned,
        // died, went inactive, became dealers, or are now filtered out.
        staleIds.Clear();
        foreach (var id in markers.Keys) if (!liveIds.Contains(id)) staleIds.Add(id);
        foreach (var id in staleIds)
        {
            DestroyMarker(markers[id]);
            markers.Remove(id);
        }
    }

    /// <summary>
    /// Each early return leaves the ID out of liveIds, so an existing marker for that NPC is
    /// removed at the end of the refresh.
    /// </summary>
    private void Register(Customer customer, bool potential, bool regionLocked = false)
    {
        if (customer == null) return;
        var npc = customer.NPC;
        if (npc == null || npc.gameObject == null || !npc.gameObject.activeInHierarchy) return;
        var health = npc.Health;
        if (health != null && health.IsDead) return;
        var transform = npc.transform;
        if (transform == null) return;
        var id = npc.GetInstanceID();
        // Dealers also carry a Customer component; they are skipped here.
        if (dealerNpcIds?.Contains(id) == true) return;
        // Add returns false for an ID already registered in this pass, so the first registration
        // wins.
        if (!liveIds.Add(id)) return;
        // A Root that compares null means the marker's objects were destroyed, so the marker is
        // rebuilt under the same ID.
        if (!markers.TryGetValue(id, out var marker) || marker.Root == null)
        {
            if (marker != null) DestroyMarker(marker);
            marker = CreateMarker(transform);
            markers[id] = marker;
        }
        marker.TrackingTransform = transform;
        marker.Potential = potential && !regionLocked;
        // Region-locked customers carry only that flag, and potential customers carry no status
        // badges. Only regular customers read their status, using the current purchase and deal
        // toggles.
        marker.Status = regionLocked ? CustomerStatus.RegionLocked
            : potential ? CustomerStatus.None
            : CustomerStatusReader.Read(customer, showAlreadyPurchased, showActiveDeals);
        marker.Mugshot = npc.MugshotSprite;
        marker.Label.text = string.IsNullOrWhiteSpace(npc.FullName) ? "Customer" : npc.FullName;
        // Must follow the label text assignment, because ApplyAppearance measures the label's
        // preferred width.
        ApplyAppearance(marker);
    }

    /// <summary>
    /// Builds the marker hierarchy. Sibling order is draw order, so the halo sits behind the ring,
    /// then come the portrait and the label, and the badges draw on top.
    /// </summary>
    private Marker CreateMarker(Transform tracking)
    {
        var rootRect = NewRect("Customer marker", layer);
        try
        {
            var haloRect = NewRect("Potential halo", rootRect);
            var halo = haloRect.gameObject.AddComponent<Image>();
            halo.sprite = circleSprite;
            halo.raycastTarget = false;
            var ringRect = NewRect("Customer ring or dot", rootRect);
            var ring = ringRect.gameObject.AddComponent<Image>();
            ring.sprite = circleSprite;
            ring.raycastTarget = false;
            var portraitMaskRect = NewRect("Portrait clip", rootRect);
            var portraitMaskImage = portraitMaskRect.gameObject.AddComponent<Image>();
            portraitMaskImage.sprite = circleSprite;
            portraitMaskImage.raycastTarget = false;
            // The mask clips the portrait to the circle sprite. showMaskGraphic = false keeps the
            // circle itself from drawing.
            var portraitMask = portraitMaskRect.gameObject.AddComponent<Mask>();
            portraitMask.showMaskGraphic = false;
            var portraitRect = NewRect("Portrait", portraitMaskRect);
            portraitRect.anchorMin = Vector2.zero;
            portraitRect.anchorMax = Vector2.one;
            portraitRect.offsetMin = portraitRect.offsetMax = Vector2.zero;
            var portrait = portraitRect.gameObject.AddComponent<Image>();
            portrait.preserveAspect = false;
            portrait.raycastTarget = false;
            var labelRect = NewRect("Customer name", rootRect);
            // The left-middle pivot lets TryPlaceLabel set the label's left edge directly through
            // anchoredPosition.x.
            labelRect.pivot = new Vector2(0, 0.5f);
            var label = labelRect.gameObject.AddComponent<Text>();
            if (font != null) label.font = font;
            label.color = Color.white;
            label.alignment = TextAnchor.MiddleLeft;
            // Overflow modes keep the text from wrapping or clipping. Its width is handled through
            // preferredWidth in ApplyAppearance instead.
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.supportRichText = false;
            label.resizeTextForBestFit = false;
            label.raycastTarget = false;
            var shadow = labelRect.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0, 0, 0, 0.95f);
            shadow.effectDistance = new Vector2(1, -1);
            shadow.useGraphicAlpha = true;
            var (purchasedRect, purchasedGlyph) = CreateBadge(
                "Already purchased", rootRect, badgeSprites.Check);
            var (dealRect, dealGlyph) = CreateBadge("Active accepted deal", rootRect, badgeSprites.Clock);
            var (regionRect, regionGlyph) = CreateBadge("Region locked", rootRect, badgeSprites.Lock);
            // Starts inactive. Update activates it once the marker is on screen.
            rootRect.gameObject.SetActive(false);
            return new Marker
            {
                Root = rootRect,
                HaloRect = haloRect,
                Halo = halo,
                RingRect = ringRect,
                Ring = ring,
                PortraitMask = portraitMaskRect,
                Portrait = portrait,
                LabelRect = labelRect,
                Label = label,
                PurchasedBadge = purchasedRect,
                PurchasedGlyph = purchasedGlyph,
                DealBadge = dealRect,
                DealGlyph = dealGlyph,
                RegionBadge = regionRect,
                RegionGlyph = regionGlyph,
                TrackingTransform = tracking
            };
        }
        catch
        {
            // Destroying the root also destroys every child built before the failure.
            UnityEngine.Object.Destroy(rootRect.gameObject);
            throw;
        }
    }

    /// <summary>
    /// A dark disc with the glyph inset one unit on each side. It is returned inactive so that
    /// ApplyAppearance decides whether it shows.
    /// </summary>
    private (RectTransform root, Image symbol) CreateBadge(
        string name, RectTransform parent, Sprite? symbol)
    {
        var root = NewRect(name, parent);
        var disc = root.gameObject.AddComponent<Image>();
        disc.sprite = circleSprite;
        disc.color = new Color(0.015f, 0.025f, 0.035f, 0.98f);
        disc.raycastTarget = false;
        var symbolRect = NewRect("Status symbol", root);
        symbolRect.anchorMin = Vector2.zero;
        symbolRect.anchorMax = Vector2.one;
        symbolRect.offsetMin = new Vector2(1, 1);
        symbolRect.offsetMax = new Vector2(-1, -1);
        var symbolImage = symbolRect.gameObject.AddComponent<Image>();
        symbolImage.sprite = symbol;
        symbolImage.raycastTarget = false;
        root.gameObject.SetActive(false);
        return (root, symbolImage);
    }

    /// <summary>
    /// Recomputes size, colours, badges, bounding radius and label width from the marker's cached
    /// state and the current settings. It runs on every Register and every Apply.
    /// </summary>
    private void ApplyAppearance(Marker marker)
    {
        if (marker.Root == null) return;
        // Portrait style needs a mugshot. Without one the marker falls back to a small dot with a
        // name label.
        var portraitStyle = style == CustomerMarkerStyle.Portrait && marker.Mugshot != null;
        var regionLocked = (marker.Status & CustomerStatus.RegionLocked) != 0;
        var highlighted = !regionLocked && marker.Potential && highlightPotential;
        // Example: markerSize 24 gives a dot of 24 × 0.42 = 10.08, inside the 5..14 clamp.
        var size = portraitStyle
            ? markerSize
            : Math.Clamp(markerSize * 0.42f, 5, 14);
        var circleSize = size + 6;
        // Colour priority is region locked first, then highlighted potential, then regular
        // customer.
        var color = regionLocked ? regionLockedColor : highlighted ? potentialColor : customerColor;
        marker.Root.sizeDelta = new Vector2(size, size);
        marker.RingRect.sizeDelta = new Vector2(size, size);
        marker.Ring.color = color;
        marker.HaloRect.sizeDelta = new Vector2(circleSize, circleSize);
        marker.Halo.color = new Color(color.r, color.g, color.b, color.a * 0.40f);
        marker.HaloRect.gameObject.SetActive(highlighted);
        // The portrait sits 2 units inside the ring on each side, never smaller than 4.
        marker.PortraitMask.sizeDelta = new Vector2(Math.Max(4, size - 4), Math.Max(4, size - 4));
        marker.PortraitMask.gameObject.SetActive(portraitStyle);
        marker.Portrait.sprite = marker.Mugshot;
        marker.Portrait.color = Color.white;
        // The bounding radius is half the halo when highlighted and half the marker otherwise.
        // Badges may enlarge it below. Update uses it for culling and label spacing.
        marker.Radius = (highlighted ? circleSize : size) / 2;
        // A region lock suppresses the purchase and deal badges. The region badge therefore reuses
        // the deal badge's position without colliding.
        var showPurchased = !regionLocked && showAlreadyPurchased &&
            (marker.Status & CustomerStatus.AlreadyPurchased) != 0;
        var showDeal = !regionLocked && showActiveDeals &&
            (marker.Status & CustomerStatus.ActiveDeal) != 0;
        var showRegion = regionLocked && showRegionLockedCustomers;
        var badgeSize = Math.Clamp(size * 0.45f, 8, 14);
        // Example for the 10.08 dot: badgeSize = clamp(4.54, 8, 14) = 8, and badgeOffset =
        // max(4.03, 5.2) = 5.2.
        var badgeOffset = Math.Max(size * 0.40f, badgeSize * 0.65f);
        var badgeRectSize = new Vector2(badgeSize, badgeSize);
        marker.DealBadge.sizeDelta = badgeRectSize;
        marker.PurchasedBadge.sizeDelta = badgeRectSize;
        marker.RegionBadge.sizeDelta = badgeRectSize;
        // The purchase badge moves to bottom-left only when the deal badge occupies bottom-right.
        marker.PurchasedBadge.anchoredPosition = new Vector2(
            showPurchased && showDeal ? -badgeOffset : badgeOffset,
            -badgeOffset);
        marker.DealBadge.anchoredPosition = new Vector2(badgeOffset, -badgeOffset);
        marker.RegionBadge.anchoredPosition = new Vector2(badgeOffset, -badgeOffset);
        marker.PurchasedBadge.localRotation = marker.DealBadge.localRotation = Quaternion.identity;
        marker.RegionBadge.localRotation = Quaternion.identity;
        marker.PurchasedGlyph.color = purchasedColor;
        marker.DealGlyph.color = dealColor;
        marker.RegionGlyph.color = regionLockedColor;
        marker.PurchasedBadge.gameObject.SetActive(showPurchased);
        marker.DealBadge.gameObject.SetActive(showDeal);
        marker.RegionBadge.gameObject.SetActive(showRegion);
        if (showPurchased || showDeal || showRegion)
        {
            // Badge centres sit diagonally at badgeOffset on both axes. Their distance from the
            // centre is therefore offset × √2, plus half the badge. Example: 5.2 × 1.414 + 4 ≈
            // 11.35, which replaces the dot's radius of 5.04.
            var badgeRadius = MathF.Sqrt(badgeOffset * badgeOffset * 2) + badgeSize / 2;
            marker.Radius = Math.Max(marker.Radius, badgeRadius);
        }
        marker.UsesName = !portraitStyle;
        // Font size is set before preferredWidth is read because the width depends on it. 4 units
        // of padding are added, with a minimum of 1.
        marker.Label.fontSize = nameSize;
        // A width of 0 (portrait style or no font) makes Update skip label placement.
        marker.LabelWidth = marker.UsesName && font != null
            ? Math.Max(1, marker.Label.preferredWidth + 4)
            : 0;
        marker.LabelRect.sizeDelta = new Vector2(marker.LabelWidth, nameSize + 6);
        // Hidden until Update successfully places the label.
        marker.LabelRect.gameObject.SetActive(false);
    }

    /// <summary>
    /// Tries the right side of the marker first, then the left, each 4 units beyond Radius and
    /// centred vertically. Example: a marker at (10, 0) with radius 11.35, width 50 and nameSize 11
    /// gets height 17 and a right rectangle spanning x 25.35..75.35, y -8.5..8.5.
    /// </summary>
    private bool PlaceLabel(Marker marker, float x, float y, float halfSize, bool circle)
    {
        var height = nameSize + 6;
        var right = new Rect(x + marker.Radius + 4, y - (height / 2f), marker.LabelWidth, height);
        var left = new Rect(
            x - marker.Radius - 4 - marker.LabelWidth,
            y - (height / 2f), marker.LabelWidth, height);
        return TryPlaceLabel(marker, right, x, halfSize, circle)
            || TryPlaceLabel(marker, left, x, halfSize, circle);
    }

    private bool TryPlaceLabel(Marker marker, Rect bounds, float markerX, float halfSize, bool circle)
    {
        // All four corners must pass IsInside against the full halfSize before the rectangle is
        // accepted.
        if (!MapMath.IsInside(bounds.xMin, bounds.yMin, halfSize, circle) ||
            !MapMath.IsInside(bounds.xMin, bounds.yMax, halfSize, circle) ||
            !MapMath.IsInside(bounds.xMax, bounds.yMin, halfSize, circle) ||
            !MapMath.IsInside(bounds.xMax, bounds.yMax, halfSize, circle))
        {
            return false;
        }
        // Earlier labels win. Rect.Overlaps uses strict comparisons, so rectangles that only touch
        // edges do not count as overlapping.
        foreach (var occupied in occupiedLabels)
        {
            if (occupied.Overlaps(bounds)) return false;
        }
        occupiedLabels.Add(bounds);
        // x is the left edge relative to the marker's centre. y is 0 because the rectangle is
        // vertically centred on the marker.
        marker.LabelRect.anchoredPosition = new Vector2(bounds.xMin - markerX, 0);
        marker.LabelRect.localRotation = Quaternion.identity;
        return true;
    }

    /// <summary>
    /// Per-customer UI handles plus cached layout. The non-nullable references are all assigned in
    /// CreateMarker.
    /// </summary>
    private sealed class Marker
    {
        internal RectTransform Root = null!;
        internal RectTransform HaloRect = null!;
        internal Image Halo = null!;
        internal RectTransform RingRect = null!;
        internal Image Ring = null!;
        internal RectTransform PortraitMask = null!;
        internal Image Portrait = null!;
        internal RectTransform LabelRect = null!;
        internal Text Label = null!;
        internal RectTransform PurchasedBadge = null!;
        internal Image PurchasedGlyph = null!;
        internal RectTransform DealBadge = null!;
        internal Image DealGlyph = null!;
        internal RectTransform RegionBadge = null!;
        internal Image RegionGlyph = null!;
        internal Transform TrackingTransform = null!;
        internal Sprite? Mugshot;
        internal CustomerStatus Status;
        internal bool Potential;
        internal bool UsesName;
        /// <summary>
        /// Radius is the bounding radius in layer units. A LabelWidth of 0 means the marker shows
        /// no label.
        /// </summary>
        internal float Radius;
        internal float LabelWidth;
    }

    /// <summary>
    /// worldPositionStays = false keeps the local defaults set below. Every rect starts with
    /// centred anchors and pivot and zero size, and callers size it.
    /// </summary>
    private static RectTransform NewRect(string name, Transform parent)
    {
        var rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = Vector2.zero;
        return rect;
    }

    /// <summary>
    /// Each channel is clamped to 0..1 independently, falling back to the matching channel of the
    /// default.
    /// </summary>
    private static Color ClampColor(Color value, Color fallback) => new(
        (float)MapMath.ClampFinite(value.r, 0, 1, fallback.r),
        (float)MapMath.ClampFinite(value.g, 0, 1, fallback.g),
        (float)MapMath.ClampFinite(value.b, 0, 1, fallback.b),
        (float)MapMath.ClampFinite(value.a, 0, 1, fallback.a));

    private static void DestroyMarker(Marker marker)
    {
        // Hidden immediately because Unity applies Destroy later in the frame.
        if (marker.Root == null) return;
        marker.Root.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(marker.Root.gameObject);
    }

    /// <summary>Destroys UI collections and vector assets.</summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // Destroying the layer destroys every marker object under it, so the dictionary only needs
        // clearing.
        if (layer != null)
        {
            layer.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(layer.gameObject);
        }
        markers.Clear();
        liveIds.Clear();
        staleIds.Clear();
        occupiedLabels.Clear();
        // Sprites are disposed after the UI that references them has been destroyed.
        badgeSprites.Dispose();
    }
}
