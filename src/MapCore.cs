/*
 * Builds and drives a screen-space minimap overlay that mirrors the game's phone map.
 * CustomerStatusReader turns game customer state into a status for the markers. MapProjection
 * converts world positions into offsets from the centre of the map's drawing rect. MinimapHud owns
 * the canvas, the generated sprites and the marker helpers, and it starts hidden. Apply must run
 * before Update, because size and zoom start at zero. Each Update projects the player, rotates the
 * map layer, and then hands the same projection, centre, zoom and angle to the world markers, the
 * customer markers and the co-op peer dots.
 */
using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Map;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleIMinimap;

// Reads the game's existing customer condition instead of duplicating its logic. All warning
// paths fail closed to a normal marker.
internal static class CustomerStatusReader
{
    /// <summary>
    /// Each flag latches after the first failure of its query. Because the flags are static, every
    /// customer and every HUD instance shares them, so each kind of failure logs one warning for
    /// the whole run.
    /// </summary>
    private static bool purchaseWarningShown;
    private static bool contractWarningShown;
    private static bool regionWarningShown;

    /// <summary>
    /// Returns null when the lock state can't be known: missing NPC or relation data, no Map
    /// singleton, or an exception. Returns false for unlocked customers. Otherwise
    /// CustomerStatusPolicy.ClassifyRegionLock decides from the region's unlock flag.
    /// </summary>
    internal static bool? GetRegionLockState(Customer customer)
    {
        try
        {
            NPC npc = customer.NPC;
            if (npc == null || npc.RelationData == null)
            {
                return null;
            }

            if (npc.RelationData.Unlocked)
            {
                // Known customers are never classified as region locked.
                return false;
            }

            Map map = Singleton<Map>.Instance;
            if (map == null)
            {
                return null;
            }

            // A missing region entry reaches the policy as a null flag, and the policy decides how
            // to treat it. The false argument holds because unlocked customers have already
            // returned above.
            MapRegionData region = map.GetRegionData(npc.Region);
            return CustomerStatusPolicy.ClassifyRegionLock(false, region?.IsUnlocked);
        }
        catch (Exception exception)
        {
            if (!regionWarningShown)
            {
                regionWarningShown = true;
                MelonLogger.Warning("Minimap region lock query failed: " +
                                    exception.GetType().Name + ": " + exception.Message);
            }

            return null;
        }
    }

    /// <summary>
    /// The two queries are guarded separately, and a query that fails keeps its default: available
    /// true, no reason, no active deal. So a broken purchase check cannot suppress the deal badge,
    /// and the reverse also holds. A disabled setting skips its query entirely.
    /// </summary>
    internal static CustomerStatus Read(Customer customer, bool showAlreadyPurchased,
                                        bool showActiveDeals)
    {
        bool available = true;
        string unavailableReason = null;
        if (showAlreadyPurchased)
        {
            try
            {
                // If OfferDealValid throws, available stays true and unavailableReason stays null,
                // so the customer is classified as if a deal were possible.
                available = customer.OfferDealValid(out unavailableReason);
            }
            catch (Exception exception)
            {
                if (!purchaseWarningShown)
                {
                    purchaseWarningShown = true;
                    MelonLogger.Warning("Minimap purchase badge query failed: " +
                                        exception.GetType().Name + ": " + exception.Message);
                }
            }
        }

        bool activeDeal = false;
        if (showActiveDeals)
        {
            try
            {
                Contract contract = customer.CurrentContract;
                // Only a contract in the Active quest state counts; a contract in any other state
                // does not raise the badge.
                activeDeal = contract != null && contract.State == EQuestState.Active;
            }
            catch (Exception exception)
            {
                if (!contractWarningShown)
                {
                    contractWarningShown = true;
                    MelonLogger.Warning("Minimap active deal badge query failed: " +
                                        exception.GetType().Name + ": " + exception.Message);
                }
            }
        }

        return CustomerStatusPolicy.Classify(available, unavailableReason, activeDeal);
    }
}

// Projects world positions through the game's own map utility into the drawing rect's space.
internal readonly struct MapProjection
{
    private readonly MapPositionUtility utility;
    private readonly Transform parent;
    private readonly Vector3 anchorOffset;
    private readonly RectTransform background;
    /// <summary>
    /// Only the centre of the drawing rect is kept, so Project returns offsets from that centre
    /// rather than from a corner.
    /// </summary>
    private readonly Vector2 drawingCenter;

    internal MapProjection(MapPositionUtility utility, Transform parent, Vector3 anchorOffset,
                           RectTransform background, Rect drawingRect)
    {
        this.utility = utility;
        this.parent = parent;
        this.anchorOffset = anchorOffset;
        this.background = background;
        drawingCenter = drawingRect.center;
    }

    /// <summary>
    /// Chain of spaces: the game's map utility gives a map-local point, anchorOffset turns it into
    /// the parent's local space, the parent converts it to world space, and the backdrop rect
    /// converts it back into its own local space. The drawing centre is then subtracted. Example: a
    /// point that lands at backdrop-local (110, 40) with drawing centre (10, -10) returns (100,
    /// 50).
    /// </summary>
    internal Vector2 Project(Vector3 world)
    {
        Vector2 local = utility.GetMapPosition(world);
        // Update builds anchorOffset as localPosition minus anchoredPosition of the player's map
        // marker. Adding it treats the utility's output like an anchoredPosition, which places
        // points where the game places its own map markers.
        Vector3 parentPoint = parent.TransformPoint(new Vector3(local.x, local.y, 0f) +
                                                    anchorOffset);
        Vector3 drawingPoint = background.InverseTransformPoint(parentPoint);
        return new Vector2(drawingPoint.x - drawingCenter.x,
                           drawingPoint.y - drawingCenter.y);
    }
}

/// <summary>
/// Owns every object under the overlay root plus the two generated textures and sprites. The HUD is
/// inactive after construction until SetVisible(true). Update can hide it but never shows it again
/// on its own.
/// </summary>
internal sealed class MinimapHud : IDisposable
{
    private readonly MapApp source;
    private readonly GameObject root;
    private readonly RectTransform frame;
    private readonly RectTransform outline;
    private readonly RectTransform viewport;
    private readonly RectTransform mapLayer;
    private readonly Image maskImage;
    private readonly Image mapImage;
    private readonly RectTransform arrow;
    private readonly CanvasGroup group;
    private readonly Sprite circleSprite;
    private readonly Sprite arrowSprite;
    private readonly Texture2D circleTexture;
    private readonly Texture2D arrowTexture;
    private readonly CustomerMarkers customers;
    private readonly WorldMarkers worldMarkers;
    /// <summary>
    /// Co-op dots keyed by each other Player's Unity instance ID. livePeerIds and stalePeerIds are
    /// scratch sets that are cleared and reused on every scan.
    /// </summary>
    private readonly Dictionary<int, (Player Player, RectTransform Rect)> peers =
        new Dictionary<int, (Player, RectTransform)>();
    private readonly HashSet<int> livePeerIds = new HashSet<int>();
    private readonly List<int> stalePeerIds = new List<int>();
    /// <summary>
    /// Unscaled time at which the next peer membership scan may run; zero forces a scan on the next
    /// Update.
    /// </summary>
    private float nextPeerRefresh;
    private float size;
    private float zoom;
    private bool circular;
    private bool disposed;

    /// <summary>
    /// Unity's overloaded null check makes a destroyed root compare equal to null, so this also
    /// turns false if the root is destroyed elsewhere.
    /// </summary>
    internal bool IsAlive => root != null && !disposed;
    internal bool IsBoundTo(MapApp app) { return source == app; }

    internal MinimapHud(MapApp app)
    {
        source = app;
        root = new GameObject("Schedule I Minimap HUD");
        try
        {
            root.AddComponent<RectTransform>();
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 5;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            // The scaler uses a 1920x1080 reference with a 0.5 width/height match, so size, margin
            // and offset settings are in reference pixels. For example, at 3840x2160 the scale
            // factor is 2 and a 240 size draws 480 screen pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            group = root.AddComponent<CanvasGroup>();
            // The overlay must not take clicks from the game UI, so the group disables interaction
            // and raycast blocking, and every Image also clears raycastTarget.
            group.interactable = false;
            group.blocksRaycasts = false;

            (circleTexture, circleSprite) = MakeSprite(128, (x, y) =>
            {
                // Coordinates run from -1 to 1 across the texture. Alpha is (1 - distance) * 64,
                // clamped, which gives a hard disc with a rim 1/64 of the radius wide. For the
                // 128-pixel texture that rim is about one pixel.
                double distance = Math.Sqrt(x * x + y * y);
                return new Color(1f, 1f, 1f,
                                 (float)Math.Clamp((1.0 - distance) * 64.0, 0.0, 1.0));
            });
            (arrowTexture, arrowSprite) = MakeSprite(64, (x, y) =>
            {
                // The triangle's tip is at y = 0.9, pointing up, and it widens to a base at y =
                // -0.65 with half-width about 0.74. The notch removes a smaller wedge below y =
                // -0.1, about 0.21 half-width at the base, which leaves a chevron-shaped tail.
                bool triangle = y > -0.65 && y < 0.9 && Math.Abs(x) < (0.9 - y) * 0.48;
                bool notch = y < -0.1 && Math.Abs(x) < (-0.1 - y) * 0.38;
                return triangle && !notch ? Color.white : Color.clear;
            });

            // Sibling order is draw order: outline first, then frame, then viewport. The outline
            // and frame are larger than the viewport, so only rings of them show around it.
            outline = NewRect("Outer outline", root.transform);
            outline.gameObject.AddComponent<Image>().raycastTarget = false;
            frame = NewRect("Frame", root.transform);
            Image frameImage = frame.gameObject.AddComponent<Image>();
            frameImage.raycastTarget = false;
            frameImage.color = new Color(0.06f, 0.075f, 0.09f, 0.98f);
            viewport = NewRect("Viewport", root.transform);
            maskImage = viewport.gameObject.AddComponent<Image>();
            maskImage.raycastTarget = false;
            maskImage.color = Color.white;
            // The Mask clips every child of the viewport to this image's shape, a circle sprite or
            // a plain rectangle. showMaskGraphic false keeps the white mask itself from being
            // drawn.
            viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            RectTransform background = NewRect("Backdrop", viewport);
            Stretch(background);
            Image backdrop = background.gameObject.AddComponent<Image>();
            backdrop.raycastTarget = false;
            backdrop.color = new Color(0.08f, 0.1f, 0.12f, 1f);

            // Rotation lives on mapLayer, while zoom and offset live on its child image. This way
            // the map always turns about the viewport centre, where the player sits.
            mapLayer = NewRect("Map rotation", viewport);
            RectTransform mapRect = NewRect("Native map", mapLayer);
            mapImage = mapRect.gameObject.AddComponent<Image>();
            mapImage.raycastTarget = false;
            mapImage.color = Color.white;
            mapImage.type = Image.Type.Simple;
            mapImage.preserveAspect = false;
            RectTransform customerLayer = NewRect("Customers", viewport);
            // Font fallback chain: a label from the phone map, then the HUD's fps label, then
            // Unity's built-in legacy runtime font.
            Font font = null;
            if (source.LabelGroup != null)
            {
                font = source.LabelGroup.GetComponentInChildren<Text>(true)?.font;
            }
            HUD hud = Singleton<HUD>.Instance;
            if (font == null && hud != null && hud.fpsLabel != null) { font = hud.fpsLabel.font; }
            if (font == null)
            {
                font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            }
            customers = new CustomerMarkers(customerLayer, circleSprite, font);
            worldMarkers = new WorldMarkers(viewport, circleSprite, font);
            worldMarkers.PlaceVehiclesBehind(customerLayer);
            // Created last so the player arrow draws above the map and all markers. RefreshPeers
            // moves it back to last after adding dots.
            arrow = NewRect("You", viewport);
            arrow.sizeDelta = new Vector2(24f, 24f);
            Image arrowImage = arrow.gameObject.AddComponent<Image>();
            arrowImage.sprite = arrowSprite;
            arrowImage.color = new Color(1f, 0.9f, 0.32f, 1f);
            arrowImage.raycastTarget = false;
            root.SetActive(false);
        }
        catch
        {
            // The caller never receives a half-built HUD, so release what was created so far.
            UnityEngine.Object.Destroy(root);
            // An exception may be thrown partway through, so any of these fields can still be null
            // here.
            if (customers != null) { customers.Dispose(); }
            if (worldMarkers != null) { worldMarkers.Dispose(); }
            if (circleSprite != null) { UnityEngine.Object.Destroy(circleSprite); }
            if (arrowSprite != null) { UnityEngine.Object.Destroy(arrowSprite); }
            if (circleTexture != null) { UnityEngine.Object.Destroy(circleTexture); }
            if (arrowTexture != null) { UnityEngine.Object.Destroy(arrowTexture); }
            throw;
        }
    }

    /// <summary>
    /// Every numeric setting passes through ClampFinite, so NaN, infinity or out-of-range config
    /// values become a bounded value or a default instead of a broken layout.
    /// </summary>
    internal void Apply(Settings settings)
    {
        size = (float)MapMath.ClampFinite(settings.Size.Value, 120.0, 480.0, 240.0);
        zoom = (float)MapMath.ClampZoom(settings.Zoom.Value);
        group.alpha = (float)MapMath.ClampFinite(settings.Opacity.Value, 0.1, 1.0, 0.95);
        // Any shape value other than Square is treated as circular, including undefined enum
        // values.
        circular = settings.Shape.Value != MapShape.Square;
        maskImage.sprite = circular ? circleSprite : null;
        Image borderImage = frame.GetComponent<Image>();
        Image outlineImage = outline.GetComponent<Image>();
        borderImage.sprite = outlineImage.sprite = circular ? circleSprite : null;
        borderImage.color = ClampColor(settings.BorderColor.Value,
                                       new Color(0.18f, 0.22f, 0.27f, 1f));
        outlineImage.color = ClampColor(settings.OutlineColor.Value,
                                        new Color(0.02f, 0.025f, 0.03f, 1f));
        // A disabled border or outline gets zero width. That both hides its object and removes it
        // from the margin calculation.
        float borderWidth = settings.BorderEnabled.Value
            ? (float)MapMath.ClampFinite(settings.BorderWidth.Value, 0.0, 24.0, 4.0) : 0f;
        float outlineWidth = settings.OutlineEnabled.Value
            ? (float)MapMath.ClampFinite(settings.OutlineWidth.Value, 0.0, 12.0, 2.0) : 0f;
        frame.gameObject.SetActive(borderWidth > 0f);
        outline.gameObject.SetActive(outlineWidth > 0f);
        // An undefined corner value, for example one from a bad config integer, falls back to
        // TopRight.
        MapCorner corner = Enum.IsDefined(typeof(MapCorner), settings.Corner.Value)
            ? settings.Corner.Value : MapCorner.TopRight;
        bool right = corner == MapCorner.TopRight || corner == MapCorner.BottomRight;
        bool top = corner == MapCorner.TopRight || corner == MapCorner.TopLeft;
        Vector2 anchor = new Vector2(right ? 1f : 0f, top ? 1f : 0f);
        // Example: TopRight, margin 24, border 4, outline 2, size 240 gives 24 + 4 + 2 + 120 =
        // 150. The centre sits at (-150, -150) from the top-right anchor. The outline is 252 wide,
        // so its outer edge lands 150 - 126 = 24 px from the screen edges.
        float horizontal = (float)MapMath.ClampFinite(settings.Margin.Value, 0.0, 200.0, 24.0)
            + borderWidth + outlineWidth + size * 0.5f;
        Vector2 offset = new Vector2(right ? -horizontal : horizontal,
                                     top ? -horizontal : horizontal);
        offset += new Vector2(
            (float)MapMath.ClampFinite(settings.OffsetX.Value, -1000.0, 1000.0, 0.0),
            (float)MapMath.ClampFinite(settings.OffsetY.Value, -1000.0, 1000.0, 0.0));
        Place(viewport, anchor, offset, size);
        Place(frame, anchor, offset, size + 2f * borderWidth);
        Place(outline, anchor, offset, size + 2f * (borderWidth + outlineWidth));
        // Resetting the timer makes the next Update rescan peers immediately instead of waiting
        // for the one-second interval.
        nextPeerRefresh = 0f;
        customers.Apply(settings);
        worldMarkers.Apply(settings);
    }

    internal void SetVisible(bool visible)
    {
        if (root.activeSelf != visible) { root.SetActive(visible); }
    }

    internal void Update(Player player, PlayerCamera camera, MapPositionUtility utility,
                         Settings settings)
    {
        Image nativeImage = source.BackgroundImage;
        // Sprite priority follows what a Unity Image displays: overrideSprite, then sprite. The
        // app's MainMapSprite is the last resort.
        Sprite sprite = nativeImage.overrideSprite != null ? nativeImage.overrideSprite :
            nativeImage.sprite != null ? nativeImage.sprite : source.MainMapSprite;
        if (sprite == null) { SetVisible(false); return; }
        RectTransform nativeRect = nativeImage.rectTransform;
        // Without preserveAspect the sprite fills the whole rect; with it the sprite is fitted
        // to its own aspect. The rect is used unchanged until both sprite dimensions are nonzero.
        Rect drawing = DrawingRect(nativeRect.rect, nativeRect.pivot, sprite,
                                   nativeImage.preserveAspect);
        if (drawing.width <= 0f || drawing.height <= 0f) { SetVisible(false); return; }
        mapImage.sprite = sprite;
        // The image gets the drawing rect's size at zoom 1 and is then scaled. One projected unit
        // therefore equals zoom HUD pixels, the same factor RelativePoint applies to markers.
        mapImage.rectTransform.sizeDelta = new Vector2(drawing.width, drawing.height);
        mapImage.rectTransform.localScale = new Vector3(zoom, zoom, 1f);

        // Prefer the parent of the player's own map marker so projected points match the game's
        // marker placement. Without it, the PoI container is used, with its rect centre as the
        // offset.
        RectTransform poi = player.PoI != null ? player.PoI.UI : null;
        Transform poiParent;
        Vector3 poiOffset;
        if (poi != null && poi.parent != null)
        {
            poiParent = poi.parent;
            poiOffset = poi.localPosition - new Vector3(poi.anchoredPosition.x,
                                                        poi.anchoredPosition.y, 0f);
        }
        else
        {
            poiParent = source.PoIContainer;
            Vector2 center = source.PoIContainer.rect.center;
            poiOffset = new Vector3(center.x, center.y, 0f);
        }
        MapProjection projection = new MapProjection(utility, poiParent, poiOffset,
                                                     nativeRect, drawing);
        Transform playerTransform = player.IsInVehicle && player.CurrentVehicle != null
            ? player.CurrentVehicle.transform : player.transform;
        Vector3 playerPosition = playerTransform.position;
        Vector2 center2D = projection.Project(playerPosition);
        // The camera's facing is flattened onto the ground plane. If the camera looks almost
        // straight up or down, meaning a horizontal length under about 0.032, the body or vehicle
        // forward is used instead.
        Vector3 forward = camera != null && camera.Camera != null
            ? camera.Camera.transform.forward : playerTransform.forward;
        forward.y = 0f;
        if (forward.sqrMagnitude < 0.001f) { forward = playerTransform.forward; }
        // Heading is measured by projecting a point one world unit ahead. Any rotation or flip
        // between world axes and map axes is therefore carried into the angle.
        Vector2 forward2D = projection.Project(playerPosition + forward) - center2D;
        float heading = (float)MapMath.Heading(forward2D.x, forward2D.y);
        // With rotation on, the map turns by the heading and the arrow stays upright. With
        // rotation off, the map is fixed and the arrow turns by minus the heading. Example:
        // heading 90 (facing map +x). Rotate mode turns the map 90 degrees counter-clockwise, so
        // +x points up. Fixed mode turns the arrow -90 degrees, so it points right.
        float layerAngle = settings.Rotate.Value ? heading : 0f;
        mapLayer.localRotation = Quaternion.Euler(0f, 0f, layerAngle);
        // Shifts the map so the player's projected point sits at the viewport centre. Example:
        // centre2D (100, 50) at zoom 3 gives (-300, -150).
        mapImage.rectTransform.anchoredPosition = -center2D * zoom;
        arrow.localRotation = Quaternion.Euler(0f, 0f, layerAngle - heading);

        // Order matters. Sources are refreshed first. Customer markers then receive the dealer NPC
        // IDs from the world markers, and the world markers afterwards receive the label slots the
        // customers occupied.
        worldMarkers.RefreshSources();
        customers.Update(settings, projection, center2D, zoom, layerAngle, size, circular,
                         worldMarkers.DealerNpcIds);
        worldMarkers.Update(player, settings.ShowCoop.Value, projection, center2D, zoom,
                            layerAngle, size, circular, customers.OccupiedLabels);
        RefreshPeers(player, settings.ShowCoop.Value);
        foreach (var item in peers.Values)
        {
            Player peer = item.Player;
            // A destroyed peer only has its dot hidden here; dots are removed only during a
            // membership scan.
            if (peer == null) { item.Rect.gameObject.SetActive(false); continue; }
            Transform peerTransform = peer.IsInVehicle && peer.CurrentVehicle != null
                ? peer.CurrentVehicle.transform : peer.transform;
            Vector2 peer2D = projection.Project(peerTransform.position);
            var relative = MapMath.RelativePoint(peer2D.x, peer2D.y, center2D.x, center2D.y,
                                                 zoom, layerAngle);
            // The limit is inset 7 px from the edge so the 12 px dot stays inside the mask.
            // Example: size 240 gives a limit of 113.
            bool inside = MapMath.IsInside(relative.X, relative.Y, size * 0.5 - 7.0,
                                           circular);
            item.Rect.gameObject.SetActive(inside);
            if (inside) { item.Rect.anchoredPosition = new Vector2((float)relative.X,
                                                                   (float)relative.Y); }
        }
    }

    /// <summary>
    /// With co-op display off, every dot is destroyed at once. With it on, membership is rescanned
    /// at most once per second of unscaled time.
    /// </summary>
    private void RefreshPeers(Player local, bool show)
    {
        if (!show)
        {
            if (peers.Count > 0) { ClearPeers(); }
            return;
        }
        // Membership discovery runs once per second; the per-frame loop only repositions
        // existing markers.
        if (Time.unscaledTime < nextPeerRefresh) { return; }
        nextPeerRefresh = Time.unscaledTime + 1f;
        livePeerIds.Clear();
        var players = Player.PlayerList;
        if (players != null)
        {
            for (int index = 0; index < players.Count; index++)
            {
                Player candidate = players[index];
                // The local player and null entries never get a dot. The instance ID ties a dot to
                // one Player object.
                if (candidate == null || candidate == local) { continue; }
                int key = candidate.GetInstanceID();
                livePeerIds.Add(key);
                if (peers.ContainsKey(key)) { continue; }
                RectTransform rect = NewRect("Co-op player", viewport);
                rect.sizeDelta = new Vector2(12f, 12f);
                Image image = rect.gameObject.AddComponent<Image>();
                image.sprite = circleSprite;
                image.color = new Color(0.20f, 0.87f, 1.00f, 1f);
                image.raycastTarget = false;
                peers.Add(key, (candidate, rect));
            }
        }
        // Later siblings draw above earlier siblings, so the arrow stays on top.
        arrow.SetAsLastSibling();
        stalePeerIds.Clear();
        // Stale keys are collected first because removing entries from the dictionary while
        // enumerating its Keys would throw.
        foreach (int key in peers.Keys) { if (!livePeerIds.Contains(key)) { stalePeerIds.Add(key); } }
        foreach (int key in stalePeerIds)
        {
            UnityEngine.Object.Destroy(peers[key].Rect.gameObject);
            peers.Remove(key);
        }
    }

    /// <summary>
    /// Example: rect at (-500, -250), 1000x500, pivot 0.5, square sprite. The rect is wider than
    /// aspect 1, so the fitted width is 500 and x = -500 + 500 * 0.5 = -250, giving (-250, -250,
    /// 500, 500).
    /// </summary>
    private static Rect DrawingRect(Rect rect, Vector2 pivot, Sprite sprite, bool preserveAspect)
    {
        if (!preserveAspect || sprite.rect.height <= 0f || sprite.rect.width <= 0f) { return rect; }
        float spriteAspect = sprite.rect.width / sprite.rect.height;
        var fitted = MapMath.FitAspect(rect.x, rect.y, rect.width, rect.height, spriteAspect,
                                       pivot.x, pivot.y);
        return new Rect((float)fitted.X, (float)fitted.Y, (float)fitted.Width,
                        (float)fitted.Height);
    }

    /// <summary>
    /// Each channel is clamped to 0..1 on its own, and only a non-finite channel is replaced by the
    /// matching fallback channel.
    /// </summary>
    private static Color ClampColor(Color color, Color fallback)
    {
        return new Color((float)MapMath.ClampFinite(color.r, 0.0, 1.0, fallback.r),
                         (float)MapMath.ClampFinite(color.g, 0.0, 1.0, fallback.g),
                         (float)MapMath.ClampFinite(color.b, 0.0, 1.0, fallback.b),
                         (float)MapMath.ClampFinite(color.a, 0.0, 1.0, fallback.a));
    }
    /// <summary>
    /// The new rect has centred anchors and pivot and zero size. Passing false to SetParent keeps
    /// these local values instead of preserving a world position.
    /// </summary>
    private static RectTransform NewRect(string name, Transform parent)
    {
        RectTransform rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = Vector2.zero;
        return rect;
    }
    private static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }
    /// <summary>
    /// Always produces a square. A circular look comes only from the circle sprite on the image.
    /// </summary>
    private static void Place(RectTransform rect, Vector2 anchor, Vector2 position, float diameter)
    {
        rect.anchorMin = rect.anchorMax = anchor; rect.anchoredPosition = position;
        rect.sizeDelta = new Vector2(diameter, diameter);
    }
    /// <summary>
    /// The pixel callback receives pixel-centre coordinates in -1..1. For size 128, pixel 0 maps to
    /// -0.9921875. Row 0 is the bottom row, as SetPixels expects. Apply(false, true) uploads
    /// without mipmaps and makes the texture non-readable.
    /// </summary>
    private static (Texture2D Texture, Sprite Sprite) MakeSprite(int size,
                                                                 Func<float, float, Color> pixel)
    {
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        try
        {
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    pixels[y * size + x] = pixel((x + 0.5f) / size * 2f - 1f,
                                                 (y + 0.5f) / size * 2f - 1f);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply(false, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size),
                                          new Vector2(0.5f, 0.5f), 100f);
            return (texture, sprite);
        }
        catch
        {
            // Do not leak the texture if building the sprite fails.
            UnityEngine.Object.Destroy(texture);
            throw;
        }
    }
    /// <summary>
    /// Also resets the scan timer, so turning co-op display back on shows dots on the next Update.
    /// </summary>
    private void ClearPeers()
    {
        foreach (var item in peers.Values)
        {
            if (item.Rect != null) { UnityEngine.Object.Destroy(item.Rect.gameObject); }
        }
        peers.Clear();
        nextPeerRefresh = 0f;
    }
    /// <summary>
    /// Idempotent through the disposed flag. Destroy is deferred to the end of the frame, so the
    /// root is deactivated first to vanish at once. Peer dots live under the viewport and go with
    /// the root. The sprites and textures are assets, not children, so they are destroyed
    /// separately.
    /// </summary>
    public void Dispose()
    {
        if (disposed) { return; }
        disposed = true;
        if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
        customers.Dispose();
        worldMarkers.Dispose();
        peers.Clear();
        UnityEngine.Object.Destroy(circleSprite);
        UnityEngine.Object.Destroy(arrowSprite);
        UnityEngine.Object.Destroy(circleTexture);
        UnityEngine.Object.Destroy(arrowTexture);
    }
}
