/*
 * Keeps one minimap marker per hired dealer and owned vehicle, under two UI layers created beneath
 * the caller's parent. RefreshSources runs at most once per second. It reads sources from
 * WorldMarkerReader, reuses or builds a marker per source id, and destroys markers whose ids did
 * not appear. Apply copies settings, restyles existing markers and forces the next refresh. Update
 * runs per frame and projects each tracked transform into the map view. It hides markers outside
 * the view or belonging to occupied vehicles, and places names beside markers without overlapping
 * labels already listed in the shared occupiedLabels.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Object = UnityEngine.Object;

namespace ScheduleIMinimap;

internal sealed class WorldMarkers : IDisposable
{
    /// <summary>
    /// Ids of dealers registered in the latest refresh; Apply empties it until the next
    /// RefreshSources runs.
    /// </summary>
    internal IReadOnlySet<int> DealerNpcIds { get { return dealerNpcIds; } }
    private readonly RectTransform dealerLayer;
    private readonly RectTransform vehicleLayer;
    private readonly Sprite circleSprite;
    private readonly Font font;
    private readonly WorldMarkerSprites sprites;
    /// <summary>
    /// Dealers and vehicles share this key space. A vehicle whose id matches a dealer registered in
    /// the same refresh is therefore skipped.
    /// </summary>
    private readonly Dictionary<int, Marker> markers = new();
    /// <summary>
    /// liveIds, occupiedVehicleIds and staleIds are scratch sets reused on every call.
    /// </summary>
    private readonly HashSet<int> liveIds = new();
    private readonly HashSet<int> dealerNpcIds = new();
    private readonly HashSet<int> occupiedVehicleIds = new();
    private readonly List<int> staleIds = new();
    /// <summary>
    /// Unscaled time before which RefreshSources returns at once; zero makes the next call run.
    /// </summary>
    private float nextRefresh;
    private bool showDealers;
    private bool showVehicles;
    private bool showVehicleNames;
    private CustomerMarkerStyle dealerStyle;
    private float dealerSize;
    private float vehicleSize;
    private int dealerNameSize;
    private int vehicleNameSize;
    private Color dealerColor;
    private Color vehicleColor;
    private bool disposed;

    internal WorldMarkers(RectTransform parent, Sprite circleSprite, Font font)
    {
        this.circleSprite = circleSprite;
        this.font = font;
        sprites = new WorldMarkerSprites();
        try
        {
            // The vehicle layer is created first, so the dealer layer is the later sibling and
            // draws over it.
            vehicleLayer = NewRect("Owned vehicles", parent);
            dealerLayer = NewRect("Hired dealers", parent);
        }
        catch
        {
            // Either layer may still be null here if NewRect threw partway.
            if (vehicleLayer != null)
            {
                Object.Destroy(vehicleLayer.gameObject);
            }

            if (dealerLayer != null)
            {
                Object.Destroy(dealerLayer.gameObject);
            }

            sprites.Dispose();
            throw;
        }
    }

    internal void PlaceVehiclesBehind(RectTransform customers)
    {
        // Taking the customers layer's index pushes that layer and later siblings up by one, so
        // vehicles draw just beneath customers.
        vehicleLayer.SetSiblingIndex(customers.GetSiblingIndex());
    }

    internal void Apply(Settings settings)
    {
        showDealers = settings.ShowDealers.Value;
        showVehicles = settings.ShowVehicles.Value;
        showVehicleNames = settings.ShowVehicleNames.Value;
        // An undefined enum value from the config falls back to Portrait.
        dealerStyle = Enum.IsDefined(typeof(CustomerMarkerStyle), settings.DealerStyle.Value)
            ? settings.DealerStyle.Value
            : CustomerMarkerStyle.Portrait;
        // Bounds and fallback handed to MapMath.ClampFinite: dealer marker 12–40 with 24, vehicle
        // 12–32 with 18, both name sizes 8–18 with 11.
        dealerSize = (float)MapMath.ClampFinite(settings.DealerMarkerSize.Value, 12, 40, 24);
        vehicleSize = (float)MapMath.ClampFinite(settings.VehicleMarkerSize.Value, 12, 32, 18);
        dealerNameSize = (int)MapMath.ClampFinite(settings.DealerNameSize.Value, 8, 18, 11);
        vehicleNameSize = (int)MapMath.ClampFinite(settings.VehicleNameSize.Value, 8, 18, 11);
        dealerColor = ClampColor(settings.DealerColor.Value, new Color(1f, 0.7f, 0.2f, 1f));
        vehicleColor = ClampColor(settings.VehicleColor.Value, new Color(0.5f, 0.8f, 1f, 1f));
        dealerLayer.gameObject.SetActive(showDealers);
        vehicleLayer.gameObject.SetActive(showVehicles);
        // Refilled by the refresh forced below; existing markers are restyled now so size and
        // colour changes show at once.
        dealerNpcIds.Clear();
        foreach (Marker marker in markers.Values)
        {
            ApplyAppearance(marker);
        }
        nextRefresh = 0f;
    }

    internal void RefreshSources()
    {
        if (disposed || Time.unscaledTime < nextRefresh)
        {
            return;
        }

        // Uses unscaled time, so time scale doesn't slow the once-per-second source reads.
        nextRefresh = Time.unscaledTime + 1f;
        liveIds.Clear();
        dealerNpcIds.Clear();
        // A kind that is switched off registers nothing, so its markers drop out of liveIds and
        // are destroyed below.
        if (showDealers)
        {
            foreach (WorldMarkerSource source in WorldMarkerReader.ReadDealers())
            {
                Register(source);
            }
        }

        if (showVehicles)
        {
            foreach (WorldMarkerSource source in WorldMarkerReader.ReadVehicles())
            {
                Register(source);
            }
        }

        // Stale ids are gathered first because removing from markers while enumerating its keys
        // would throw.
        staleIds.Clear();
        foreach (int id in markers.Keys)
        {
            if (!liveIds.Contains(id))
            {
                staleIds.Add(id);
            }
        }

        foreach (int id in staleIds)
        {
            DestroyMarker(markers[id]);
            markers.Remove(id);
        }
    }

    private void Register(WorldMarkerSource source)
    {
        try
        {
            // Skips sources without target or tracking transform. A failed liveIds.Add means the
            // id was already registered this refresh, so the first source keeps it.
            if (source.Target == null || source.Tracking == null || !liveIds.Add(source.Id)) return;
            // Root == null also catches a marker whose GameObject Unity already destroyed, which
            // is rebuilt under the same id.
            if (!markers.TryGetValue(source.Id, out Marker? marker) || marker.Root == null)
            {
                if (marker != null) DestroyMarker(marker);
                marker = CreateMarker(source.Kind == WorldMarkerKind.Dealer ? dealerLayer : vehicleLayer);
                markers[source.Id] = marker;
            }

            // Text is set before ApplyAppearance because the label width is measured from it.
            marker.Source = source;
            marker.Label.text = source.Name;
            ApplyAppearance(marker);
            if (source.Kind == WorldMarkerKind.Dealer) dealerNpcIds.Add(source.Id);
        }
        catch
        {
            // Dropping the id lets the stale pass destroy any marker stored for it.
            liveIds.Remove(source.Id);
        }
    }

    internal void Update(Player localPlayer, bool showCoop, MapProjection projection,
        Vector2 center, float zoom, float rotation, float viewportSize, bool circle,
        List<Rect> occupiedLabels)
    {
        if (disposed || !showDealers && !showVehicles) return;
        occupiedVehicleIds.Clear();
        if (showVehicles)
        {
            // Vehicle ids that FillOccupiedVehicleIds puts in the set are hidden for this frame.
            WorldMarkerReader.FillOccupiedVehicleIds(localPlayer, showCoop, occupiedVehicleIds);
        }

        // Dealers go first so their labels claim space in occupiedLabels. Vehicle labels then take
        // the other side or stay hidden.
        foreach (Marker marker in markers.Values)
        {
            if (marker.Source.Kind == WorldMarkerKind.Dealer)
            {
                UpdateMarker(marker, projection, center, zoom, rotation, viewportSize, circle,
                    occupiedLabels, occupiedVehicleIds);
            }
        }

        foreach (Marker marker in markers.Values)
        {
            if (marker.Source.Kind != WorldMarkerKind.Dealer)
            {
                UpdateMarker(marker, projection, center, zoom, rotation, viewportSize, circle,
                    occupiedLabels, occupiedVehicleIds);
            }
        }
    }

    private void UpdateMarker(Marker marker, MapProjection projection, Vector2 center,
        float zoom, float rotation, float size, bool circle,
        List<Rect> occupiedLabels,
        HashSet<int> occupiedVehicles)
    {
        try
        {
            if (marker.Root == null) return;
            // Hidden when its kind is off, its source objects are null or inactive, or it is a
            // vehicle in the occupied set.
            if (marker.Source.Kind == WorldMarkerKind.Dealer && !showDealers
                || marker.Source.Kind != WorldMarkerKind.Dealer && !showVehicles
                || marker.Source.Target == null || marker.Source.Tracking == null
                || !marker.Source.Tracking.gameObject.activeInHierarchy
                || marker.Source.Kind != WorldMarkerKind.Dealer && occupiedVehicles?.Contains(marker.Source.Id) == true)
            {
                marker.Root.gameObject.SetActive(false);
                return;
            }

            Vector2 position = projection.Project(marker.Source.Tracking.position);
            (double x, double y) = MapMath.RelativePoint(position.x, position.y,
                center.x, center.y, zoom, rotation);
            // size is the viewport width. The centre must lie within halfSize - Radius so the
            // whole marker, badge included, stays inside; viewport 200 with Radius 13.5 allows
            // 86.5.
            float halfSize = size / 2f;
            bool visible = halfSize > marker.Radius
                && MapMath.IsInside(x, y, halfSize - marker.Radius, circle);
            marker.Root.gameObject.SetActive(visible);
            if (!visible) return;
            marker.Root.anchoredPosition = new Vector2((float)x, (float)y);
            // Markers stay unrotated; map rotation only moves them, through RelativePoint.
            marker.Root.localRotation = Quaternion.identity;
            bool showLabel = marker.UsesName && font != null && marker.LabelWidth > 0f
                && PlaceLabel(marker, (float)x, (float)y, halfSize, circle, occupiedLabels);
            marker.LabelRect.gameObject.SetActive(showLabel);
        }
        catch
        {
            // A failure hides only this marker, so the rest still update.
            if (marker.Root != null) marker.Root.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Every marker gets all parts: portrait, vehicle glyph, dealer badge and label.
    /// ApplyAppearance turns on the ones its kind uses, and raycasts are off on each graphic so
    /// markers ignore pointer input.
    /// </summary>
    private Marker CreateMarker(RectTransform parent)
    {
        RectTransform root = NewRect("World marker", parent);
        try
        {
            Image ring = root.gameObject.AddComponent<Image>();
            ring.sprite = circleSprite;
            ring.raycastTarget = false;

            RectTransform faceMaskRect = NewRect("Portrait clip", root);
            Image faceMask = faceMaskRect.gameObject.AddComponent<Image>();
            faceMask.sprite = circleSprite;
            faceMask.raycastTarget = false;
            // Clips the portrait to the circle sprite without drawing the circle itself.
            faceMaskRect.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            RectTransform faceRect = NewRect("Portrait", faceMaskRect);
            Stretch(faceRect);
            Image face = faceRect.gameObject.AddComponent<Image>();
            face.raycastTarget = false;

            RectTransform glyphRect = NewRect("Vehicle icon", root);
            Image glyph = glyphRect.gameObject.AddComponent<Image>();
            glyph.raycastTarget = false;

            RectTransform badgeRect = NewRect("Dealer badge", root);
            Image badge = badgeRect.gameObject.AddComponent<Image>();
            badge.sprite = circleSprite;
            badge.color = new Color(0.015f, 0.025f, 0.035f, 0.98f);
            badge.raycastTarget = false;
            RectTransform badgeGlyphRect = NewRect("Briefcase", badgeRect);
            Stretch(badgeGlyphRect);
            // Keep the glyph inside the dark badge's anti-aliased rim.
            badgeGlyphRect.offsetMin = new Vector2(1f, 1f);
            badgeGlyphRect.offsetMax = new Vector2(-1f, -1f);
            Image badgeGlyph = badgeGlyphRect.gameObject.AddComponent<Image>();
            badgeGlyph.sprite = sprites.Dealer;
            badgeGlyph.raycastTarget = false;

            RectTransform labelRect = NewRect("Name", root);
            // Left-middle pivot, so the x set in TryPlaceLabel is the label's left edge.
            labelRect.pivot = new Vector2(0f, 0.5f);
            Text label = labelRect.gameObject.AddComponent<Text>();
            if (font != null) label.font = font;
            label.color = Color.white;
            label.alignment = TextAnchor.MiddleLeft;
            label.horizontalOverflow = HorizontalWrapMode.Overflow;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.supportRichText = false;
            label.resizeTextForBestFit = false;
            label.raycastTarget = false;
            Shadow shadow = labelRect.gameObject.AddComponent<Shadow>();
            shadow.effectColor = new Color(0f, 0f, 0f, 0.95f);
            shadow.effectDistance = new Vector2(1f, -1f);
            shadow.useGraphicAlpha = true;
            // Stays hidden until UpdateMarker has a position for it.
            root.gameObject.SetActive(false);

            return new Marker
            {
                Root = root,
                Ring = ring,
                FaceMask = faceMaskRect,
                Face = face,
                GlyphRect = glyphRect,
                Glyph = glyph,
                Badge = badgeRect,
                BadgeGlyph = badgeGlyph,
                LabelRect = labelRect,
                Label = label
            };
        }
        catch
        {
            Object.Destroy(root.gameObject);
            throw;
        }
    }

    private void ApplyAppearance(Marker marker)
    {
        if (marker.Root == null) return;
        bool dealer = marker.Source.Kind == WorldMarkerKind.Dealer;
        bool portrait = dealer && dealerStyle == CustomerMarkerStyle.Portrait && marker.Source.Portrait != null;
        // Portrait dealers use the full size; other dealers use 0.42 of it within 5–14, so 24
        // gives 10.08.
        float size = dealer ? portrait ? dealerSize : Mathf.Clamp(dealerSize * 0.42f, 5f, 14f) : vehicleSize;
        Color color = dealer ? dealerColor : vehicleColor;
        marker.Root.sizeDelta = new Vector2(size, size);
        // Dealers get a coloured ring; vehicles get a dark disc behind their tinted glyph.
        marker.Ring.color = dealer ? color : new Color(0.015f, 0.025f, 0.035f, 0.96f);

        marker.FaceMask.sizeDelta = new Vector2(Math.Max(4f, size - 4f), Math.Max(4f, size - 4f));
        marker.Face.sprite = marker.Source.Portrait;
        marker.FaceMask.gameObject.SetActive(portrait);

        marker.GlyphRect.sizeDelta = new Vector2(Math.Max(8f, size - 2f), Math.Max(8f, size - 2f));
        marker.Glyph.sprite = marker.Source.Kind == WorldMarkerKind.Bike ? sprites.Bike : sprites.Vehicle;
        marker.Glyph.color = color;
        marker.GlyphRect.gameObject.SetActive(!dealer);

        // Badge sits at the lower right; for size 10.08 it is 10 across with offset 6.
        float badgeSize = Mathf.Clamp(size * 0.5f, 10f, 14f);
        float badgeOffset = Math.Max(size * 0.38f, badgeSize * 0.6f);
        marker.Badge.sizeDelta = new Vector2(badgeSize, badgeSize);
        marker.Badge.anchoredPosition = new Vector2(badgeOffset, -badgeOffset);
        marker.BadgeGlyph.color = dealerColor;
        marker.Badge.gameObject.SetActive(dealer);
        // Radius reaches the badge's far edge at sqrt(2)·offset + badgeSize/2. For size 10.08 that
        // is 8.49 + 5 = 13.49. For a 24 portrait (badge 12, offset 9.12) it is 12.90 + 6 = 18.90.
        marker.Radius = dealer
            ? Math.Max(size / 2f, MathF.Sqrt(2f * badgeOffset * badgeOffset) + badgeSize / 2f)
            : size / 2f;

        // A dealer shows a name only when no portrait identifies it.
        marker.UsesName = dealer ? !portrait : showVehicleNames;
        marker.NameSize = dealer ? dealerNameSize : vehicleNameSize;
        marker.Label.fontSize = marker.NameSize;
        // Preferred width plus 4 of padding, at least 1; zero means the label is never placed.
        marker.LabelWidth = marker.UsesName && font != null
            ? Math.Max(1f, marker.Label.preferredWidth + 4f) : 0f;
        marker.LabelRect.sizeDelta = new Vector2(marker.LabelWidth, marker.NameSize + 6);
        // Hidden until UpdateMarker finds room for it.
        marker.LabelRect.gameObject.SetActive(false);
    }

    private static bool PlaceLabel(Marker marker, float x, float y, float halfSize, bool circle,
        List<Rect> occupied)
    {
        // Tries right of the marker, then left, each 4 past Radius and centred on y. With x 50,
        // Radius 9, width 40 and name size 11, the right rect is 17 high and spans 63 to 103.
        int height = marker.NameSize + 6;
        Rect right = new(x + marker.Radius + 4f, y - height / 2f, marker.LabelWidth, height);
        Rect left = new(x - marker.Radius - 4f - marker.LabelWidth, y - height / 2f,
            marker.LabelWidth, height);
        return TryPlaceLabel(marker, right, x, halfSize, circle, occupied)
            || TryPlaceLabel(marker, left, x, halfSize, circle, occupied);
    }

    private static bool TryPlaceLabel(Marker marker, Rect bounds, float x, float halfSize,
        bool circle, List<Rect> occupied)
    {
        // All four corners must fit the full half viewport, not the marker's reduced limit. The
        // rect must also not overlap a label already placed this frame.
        if (!MapMath.IsInside(bounds.xMin, bounds.yMin, halfSize, circle)
            || !MapMath.IsInside(bounds.xMin, bounds.yMax, halfSize, circle)
            || !MapMath.IsInside(bounds.xMax, bounds.yMin, halfSize, circle)
            || !MapMath.IsInside(bounds.xMax, bounds.yMax, halfSize, circle))
        {
            return false;
        }

        foreach (Rect other in occupied)
        {
            if (other.Overlaps(bounds)) return false;
        }

        // Claims the space for later markers; x is relative to the marker centre, e.g. 63 - 50 =
        // 13.
        occupied.Add(bounds);
        marker.LabelRect.anchoredPosition = new Vector2(bounds.xMin - x, 0f);
        return true;
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        RectTransform rect = new GameObject(name).AddComponent<RectTransform>();
        // false keeps local values, so the rect sits centred on its parent with zero size until
        // sized.
        rect.SetParent(parent, false);
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = Vector2.zero;
        return rect;
    }

    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    private static Color ClampColor(Color color, Color fallback)
    {
        // Each channel is clamped to 0..1, defaulting to the fallback's channel.
        return new Color(
            (float)MapMath.ClampFinite(color.r, 0, 1, fallback.r),
            (float)MapMath.ClampFinite(color.g, 0, 1, fallback.g),
            (float)MapMath.ClampFinite(color.b, 0, 1, fallback.b),
            (float)MapMath.ClampFinite(color.a, 0, 1, fallback.a));
    }

    private static void DestroyMarker(Marker marker)
    {
        if (marker.Root == null) return;
        // Deactivated first because Object.Destroy only takes effect at the end of the frame.
        marker.Root.gameObject.SetActive(false);
        Object.Destroy(marker.Root.gameObject);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (dealerLayer != null)
        {
            dealerLayer.gameObject.SetActive(false);
            // Destroying a layer takes all its marker children with it, so markers is only cleared
            // afterwards.
            Object.Destroy(dealerLayer.gameObject);
        }
        if (vehicleLayer != null)
        {
            vehicleLayer.gameObject.SetActive(false);
            Object.Destroy(vehicleLayer.gameObject);
        }

        sprites.Dispose();
        markers.Clear();
        dealerNpcIds.Clear();
        occupiedVehicleIds.Clear();
        liveIds.Clear();
        staleIds.Clear();
    }

    private sealed class Marker
    {
        internal WorldMarkerSource Source;
        internal RectTransform? Root;
        internal Image? Ring;
        internal RectTransform? FaceMask;
        internal Image? Face;
        internal RectTransform? GlyphRect;
        internal Image? Glyph;
        internal RectTransform? Badge;
        internal Image? BadgeGlyph;
        internal RectTransform? LabelRect;
        internal Text? Label;
        /// <summary>
        /// Distance from the marker centre that must stay inside the viewport and that labels start
        /// beyond.
        /// </summary>
        internal float Radius;
        internal float LabelWidth;
        /// <summary>
        /// Label height is NameSize + 6.
        /// </summary>
        internal int NameSize;
        internal bool UsesName;
    }
}
