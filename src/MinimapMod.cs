/*
 * Draws a minimap HUD built from the game's phone map app and feeds it dealer and vehicle marker
 * data. MinimapMod runs once per late update. It waits until a game is loaded and the map app's
 * pieces exist, then rebuilds a MinimapHud whenever the old one is gone or bound to another
 * MapApp, reapplies settings only when they are marked dirty, and updates the HUD while it is
 * visible. Settings wraps MelonPreferences entries, and every entry's change event sets that dirty
 * flag. ZoomInput writes the zoom entry from key presses. WorldMarkerReader turns the game's
 * dealer, vehicle and player lists into marker records and skips any item that throws.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppScheduleOne.Vehicles;

[assembly: MelonInfo(typeof(ScheduleIMinimap.MinimapMod), "Minimap", "1.0.1", null)]

namespace ScheduleIMinimap;

/// <summary>
/// Keeps at most one HUD alive and throttles retries through retryAt, so a missing map or a thrown
/// exception costs at most one attempt per delay window.
/// </summary>
public sealed class MinimapMod : MelonMod
{
    /// <summary>
    /// Assigned in OnInitializeMelon; OnLateUpdate still checks it for null before using it.
    /// </summary>
    private Settings settings = null!;
    /// <summary>
    /// retryAt is compared against unscaled time. settingsDirty starts true so the first HUD
    /// receives Apply before its first Update.
    /// </summary>
    private MinimapHud? hud; private float retryAt; private bool settingsDirty = true;
    /// <summary>
    /// Limits warnings to the start of a failure streak: `consecutiveFailures++ &lt; 3` is true for
    /// 0, 1 and 2, so only three warnings are logged until a successful frame or a scene load
    /// resets the count.
    /// </summary>
    private int consecutiveFailures;
    private readonly ZoomInput zoomInput = new();
    public override void OnInitializeMelon()
    {
        // The callback only raises the dirty flag; the actual Apply waits for the next late
        // update, so several entries changed together cost one Apply.
        settings = new Settings(() => settingsDirty = true); LoggerInstance.Msg("v1.0.1 local dealer/vehicle marker test. Settings are available in Mod Manager & Phone App.");
    }
    public override void OnLateUpdate()
    {
        // Unscaled time keeps the retry timer running while the game is paused with timeScale 0.
        if (settings == null || Time.unscaledTime < retryAt) return;
        // Any exception below destroys the HUD and pushes the next attempt 5 seconds out.
        try
        {
            var load = Singleton<Il2CppScheduleOne.Persistence.LoadManager>.Instance;
            Player? player = Player.Local;
            // Before a game is loaded no delay is set, so this check repeats every frame until
            // loading finishes.
            if (load == null || !load.IsGameLoaded || load.IsLoading || player == null) { DestroyHud(); return; }
            MapApp? app = PlayerSingleton<MapApp>.Instance; MapPositionUtility? util = Singleton<MapPositionUtility>.Instance;
            // The map app can exist before its background and PoI container do, so the check waits
            // one second before trying again.
            if (app == null || util == null || app.BackgroundImage == null || app.PoIContainer == null) { DestroyHud(); retryAt = Time.unscaledTime + 1f; return; }
            Phone? phone = PlayerSingleton<Phone>.Instance; PauseMenu? pause = Singleton<PauseMenu>.Instance; PlayerCamera? camera = PlayerSingleton<PlayerCamera>.Instance;
            // Phone open, pause menu, any camera-tracked UI element, or a frozen timescale all
            // count as a menu state.
            bool gameplayBlocked = (phone != null && phone.IsOpen) || (pause != null && pause.IsPaused) || (camera != null && camera.ActiveUIElementCount > 0) || Time.timeScale == 0f;
            // Zoom keys are ignored in menus and while the map is disabled. Setting Zoom.Value
            // also fires the entry's change callback, but the flag is set here as well.
            if (!gameplayBlocked && settings.Enabled.Value && zoomInput.Update(settings)) settingsDirty = true;
            // A HUD bound to a stale MapApp instance is replaced, and marking settings dirty makes
            // the new HUD get Apply in this same frame.
            if (hud == null || !hud.IsAlive || !hud.IsBoundTo(app)) { DestroyHud(); hud = new MinimapHud(app); settingsDirty = true; LoggerInstance.Msg("Minimap HUD created from the native phone map."); }
            if (settingsDirty) { hud.Apply(settings); settingsDirty = false; }
            // Example: Enabled true and HideInMenus false keeps the map visible with the phone
            // open; with HideInMenus true, the same menu state hides it.
            bool visible = settings.Enabled.Value && (!settings.HideInMenus.Value || !gameplayBlocked);
            hud.SetVisible(visible);
            if (visible) hud.Update(player, camera, util, settings);
            // Reaching this line ends any failure streak, so later failures log again.
            consecutiveFailures = 0;
        }
        catch (Exception e) { DestroyHud(); retryAt = Time.unscaledTime + 5f; if (consecutiveFailures++ < 3) LoggerInstance.Warning("Minimap unavailable; retrying in 5s: " + e.GetType().Name + ": " + e.Message); }
    }
    /// <summary>
    /// Clearing retryAt lets the first frame in a new scene try immediately instead of waiting out
    /// an old delay.
    /// </summary>
    public override void OnSceneWasLoaded(int buildIndex, string sceneName) { DestroyHud(); retryAt = 0; consecutiveFailures = 0; }
    /// <summary>
    /// Dispose unsubscribes every entry handler so no change callbacks remain after
    /// deinitialization.
    /// </summary>
    public override void OnDeinitializeMelon() { DestroyHud(); settings?.Dispose(); }
    private void DestroyHud() { hud?.Dispose(); hud = null; }
}

/// <summary>
/// Reads the zoom keys once a frame. Update returns true when a key changed the zoom; the new
/// zoom is saved at once.
/// </summary>
internal sealed class ZoomInput
{
    internal bool Update(Settings settings)
    {
        // When both keys are pressed in the same frame, zoom in wins and the zoom-out key is not
        // read.
        bool zoomIn = IsDown(settings.ZoomInKey.Value);
        if (!zoomIn && !IsDown(settings.ZoomOutKey.Value)) return false;
        float zoom = MapMath.NextZoom(settings.Zoom.Value, settings.ZoomStep.Value, zoomIn);
        // At a limit the step changes nothing, so nothing is saved.
        if (zoom == settings.Zoom.Value) return false;
        // Assigning Value fires the entry's change handler; Save then writes the category so the
        // new zoom persists.
        settings.Zoom.Value = zoom; settings.Save();
        return true;
    }
    /// <summary>
    /// GetKeyDown is true only on the frame the key goes down, so holding the key zooms one step.
    /// KeyCode.None turns the binding off.
    /// </summary>
    private static bool IsDown(KeyCode key) => key != KeyCode.None && Input.GetKeyDown(key);
}

internal enum MapShape { Circle, Square }
internal enum MapCorner { TopLeft, TopRight, BottomLeft, BottomRight }
/// <summary>
/// Shared by customer and dealer marker styles.
/// </summary>
internal enum CustomerMarkerStyle { Portrait, Dot }

/// <summary>
/// Creates every preference entry up front, and each entry routes its change event to one shared
/// callback. Dispose must be called to detach those handlers.
/// </summary>
internal sealed class Settings
{
    private readonly MelonPreferences_Category category;
    /// <summary>
    /// Holds one remover closure per entry created through Add.
    /// </summary>
    private readonly List<Action> unsubscribe = new();
    internal readonly MelonPreferences_Entry<bool> Enabled, Rotate, HideInMenus, ShowCoop;
    internal readonly MelonPreferences_Entry<MapShape> Shape;
    internal readonly MelonPreferences_Entry<MapCorner> Corner;
    internal readonly MelonPreferences_Entry<int> Size, Margin, OffsetX, OffsetY, BorderWidth, OutlineWidth, CustomerMarkerSize, CustomerNameSize;
    internal readonly MelonPreferences_Entry<int> DealerMarkerSize, DealerNameSize, VehicleMarkerSize, VehicleNameSize;
    internal readonly MelonPreferences_Entry<float> Zoom, Opacity, ZoomStep;
    internal readonly MelonPreferences_Entry<KeyCode> ZoomInKey, ZoomOutKey;
    internal readonly MelonPreferences_Entry<bool> BorderEnabled, OutlineEnabled;
    internal readonly MelonPreferences_Entry<Color> BorderColor, OutlineColor;
    internal readonly MelonPreferences_Entry<bool> ShowCustomers, ShowPotentialCustomers, HighlightPotentialCustomers, ShowAlreadyPurchased, ShowActiveDeals, ShowRegionLockedCustomers;
    internal readonly MelonPreferences_Entry<Color> CustomerColor, PotentialCustomerColor, AlreadyPurchasedColor, ActiveDealColor, RegionLockedColor;
    internal readonly MelonPreferences_Entry<bool> ShowDealers, ShowVehicles, ShowVehicleNames;
    internal readonly MelonPreferences_Entry<CustomerMarkerStyle> CustomerStyle, DealerStyle;
    internal readonly MelonPreferences_Entry<Color> DealerColor, VehicleColor;
    internal Settings(Action changed)
    {
        category = MelonPreferences.CreateCategory("ScheduleIMinimap","Minimap");
        // The ranges in the descriptions are only user-facing text; nothing in this class clamps
        // the values.
        Enabled = Add("Enabled",true,"Show minimap","Enable or disable the HUD map.",changed); Shape = Add("Shape",MapShape.Circle,"Map shape","Circle or square clipping.",changed); Corner = Add("Corner",MapCorner.TopRight,"Screen corner","Choose a corner to avoid other HUD mods.",changed);
        Size = Add("Size",240,"Map size","120–480 units, relative to a 1920x1080 HUD.",changed); Zoom = Add("Zoom",3f,"Zoom","0.1–12. Lower values show much more of the town.",changed); Opacity=Add("Opacity",.95f,"Opacity","0.1–1. Applies to the entire minimap.",changed); Rotate=Add("Rotate",false,"Rotate with view","Keep your viewing direction at the top.",changed); HideInMenus=Add("HideInMenus",true,"Hide during menus","Hide while the phone, pause menu or another game UI is open.",changed); ShowCoop=Add("ShowCoop",true,"Show co-op players","Show nearby connected players in cyan.",changed); Margin=Add("Margin",24,"Corner margin","0–200 units from the screen edges.",changed); OffsetX=Add("OffsetX",0,"Horizontal offset","-1000–1000 HUD units. Positive moves right from the chosen corner.",changed); OffsetY=Add("OffsetY",0,"Vertical offset","-1000–1000 HUD units. Positive moves up from the chosen corner.",changed); ZoomInKey=Add("ZoomInKey",KeyCode.PageUp,"Zoom in key","Keyboard key; None disables it. Ignored while a menu is open.",changed); ZoomOutKey=Add("ZoomOutKey",KeyCode.PageDown,"Zoom out key","Keyboard key; None disables it. Ignored while a menu is open.",changed); ZoomStep=Add("ZoomStep",0.5f,"Zoom per key press","0.1–3. Each press saves the new zoom level.",changed);
        BorderEnabled=Add("BorderEnabled",true,"Show border","Show a border around either map shape.",changed); BorderWidth=Add("BorderWidth",4,"Border thickness","0–24 reference HUD units.",changed); BorderColor=Add("BorderColor",new Color(.18f,.22f,.27f,1),"Border color","Color and transparency of the border.",changed); OutlineEnabled=Add("OutlineEnabled",true,"Show outer outline","Draw an outer outline around the border.",changed); OutlineWidth=Add("OutlineWidth",2,"Outline thickness","0–12 reference HUD units.",changed); OutlineColor=Add("OutlineColor",new Color(.02f,.025f,.03f,1),"Outline color","Color and transparency of the outer outline.",changed);
        ShowCustomers=Add("ShowCustomers",true,"Show customers","Show customers and eligible potential customers on the map.",changed); CustomerStyle=Add("CustomerStyle",CustomerMarkerStyle.Portrait,"Customer marker style","Small faces or dots with names. Missing faces use named dots.",changed); CustomerMarkerSize=Add("CustomerMarkerSize",24,"Customer marker size","12–40 reference HUD units for portraits. Dots are smaller.",changed); CustomerNameSize=Add("CustomerNameSize",11,"Customer name size","8–18 reference HUD units.",changed);
        ShowPotentialCustomers=Add("ShowPotentialCustomers",true,"Show potential customers","Show the potential customers identified by the game's map.",changed); HighlightPotentialCustomers=Add("HighlightPotentialCustomers",true,"Highlight potential customers","Give potential customers a colored halo.",changed); CustomerColor=Add("CustomerColor",new Color(.25f,.9f,.65f,1),"Customer color","Color of customer dots and portrait borders.",changed); PotentialCustomerColor=Add("PotentialCustomerColor",new Color(.75f,.35f,1,1),"Potential customer color","Highlight color for potential customers.",changed);
        ShowAlreadyPurchased=Add("ShowAlreadyPurchased",true,"Show already purchased","Show a check while a completed purchase blocks another offer in the game's dialogue.",changed); ShowActiveDeals=Add("ShowActiveDeals",true,"Show active deals","Show a clock for accepted deals awaiting delivery.",changed); AlreadyPurchasedColor=Add("AlreadyPurchasedColor",new Color(.2f,.85f,.3f,1),"Already purchased color","Color of the completed-purchase check badge.",changed); ActiveDealColor=Add("ActiveDealColor",new Color(.25f,.65f,1,1),"Active deal color","Color of the accepted-deal clock badge.",changed);
        ShowRegionLockedCustomers=Add("ShowRegionLockedCustomers",true,"Show region-locked customers","Show customers in locked regions with a lock badge.",changed); RegionLockedColor=Add("RegionLockedColor",new Color(.7f,.72f,.77f,1),"Region lock color","Color of locked-region customer markers and lock badges.",changed);
        ShowDealers=Add("ShowDealers",true,"Show dealers","Show hired dealers on the minimap.",changed); DealerStyle=Add("DealerStyle",CustomerMarkerStyle.Portrait,"Dealer marker style","Portraits or dots with names, plus a dealer badge. Missing faces use named dots.",changed); DealerMarkerSize=Add("DealerMarkerSize",24,"Dealer marker size","12–40 reference HUD units for portraits. Dots are smaller.",changed); DealerNameSize=Add("DealerNameSize",11,"Dealer name size","8–18 reference HUD units for dealer names.",changed); DealerColor=Add("DealerColor",new Color(1f,.7f,.2f,1),"Dealer color","Color of dealer dots, portrait borders, and dealer badges.",changed);
        ShowVehicles=Add("ShowVehicles",true,"Show owned vehicles","Show owned vehicles. Hide your current vehicle, and occupied co-op vehicles while co-op markers are shown.",changed); ShowVehicleNames=Add("ShowVehicleNames",true,"Show vehicle names","Show the native vehicle name or vehicle code beside its icon.",changed); VehicleMarkerSize=Add("VehicleMarkerSize",18,"Vehicle marker size","12–32 reference HUD units for car and bike icons.",changed); VehicleNameSize=Add("VehicleNameSize",11,"Vehicle name size","8–18 reference HUD units for vehicle names.",changed); VehicleColor=Add("VehicleColor",new Color(.5f,.8f,1f,1),"Vehicle color","Color of owned vehicle icons.",changed);
        // Writing the file after all entries exist puts every key, with its default or loaded
        // value, into the saved config.
        category.SaveToFile(false);
    }
    /// <summary>
    /// Called by ZoomInput after a key press changes the zoom.
    /// </summary>
    internal void Save() => category.SaveToFile(false);
    private MelonPreferences_Entry<T> Add<T>(string key,T defaultValue,string title,string description,Action changed)
    {
        var entry=category.CreateEntry(key,defaultValue,title,description);
        // The handler ignores the old and new values and only signals that something changed.
        LemonAction<T,T> handler=(_,_)=>changed(); entry.OnEntryValueChanged.Subscribe(handler);
        // The closure captures this exact handler instance, so Unsubscribe removes the same
        // delegate that was subscribed.
        unsubscribe.Add(()=>entry.OnEntryValueChanged.Unsubscribe(handler));
        return entry;
    }
    /// <summary>
    /// Clearing the list after running the removers makes a second Dispose a no-op.
    /// </summary>
    internal void Dispose() { foreach(Action remove in unsubscribe) remove(); unsubscribe.Clear(); }
}

internal enum WorldMarkerKind { Dealer, Car, Bike }

/// <summary>
/// Id is the Unity instance ID used for de-duplication. Tracking is the transform to place, which
/// can differ from Target's own transform when a dealer is in a vehicle. Portrait is always null
/// for vehicles.
/// </summary>
internal readonly record struct WorldMarkerSource(int Id,WorldMarkerKind Kind,UnityEngine.Object Target,Transform Tracking,string Name,Sprite? Portrait);

internal static class WorldMarkerReader
{
    /// <summary>
    /// Caps how many entries of any game list are scanned in one read.
    /// </summary>
    private const int MaximumScanItems=4096;
    /// <summary>
    /// Returns recruited, active, living dealers. Each item has its own try, so one bad dealer is
    /// skipped, and if the list access itself fails, whatever was gathered so far is returned.
    /// </summary>
    internal static List<WorldMarkerSource> ReadDealers()
    {
        var result=new List<WorldMarkerSource>(); var seen=new HashSet<int>();
        try
        {
            var dealers=Il2CppScheduleOne.Economy.Dealer.AllPlayerDealers; if(dealers is null) return result;
            int count=Math.Min(dealers.Count,MaximumScanItems);
            for(int i=0;i<count;i++) { try
            {
                var dealer=dealers[i]; if(dealer == null || !dealer.IsRecruited || dealer.gameObject == null || !dealer.gameObject.activeInHierarchy) continue;
                // A dealer with no health component counts as alive.
                var health=dealer.Health; if(health!=null && health.IsDead) continue;
                Transform? tracking=dealer.transform;
                // A dealer inside a vehicle is tracked at the vehicle's position. If neither
                // transform is available, the dealer is skipped.
                if(dealer.IsInVehicle && dealer.CurrentVehicle!=null) tracking=dealer.CurrentVehicle.transform; if(tracking == null) continue;
                int id=dealer.GetInstanceID(); string name=KnownName(dealer.FullName,dealer.FirstName,"Dealer"); var portrait=dealer.MugshotSprite;
                // The duplicate check runs after the reads above, so a repeated dealer still has
                // its name and portrait read before it is dropped.
                if(!seen.Add(id)) continue;
                result.Add(new(id,WorldMarkerKind.Dealer,dealer,tracking,name,portrait));
            } catch {} }
        }
        catch {}
        return result;
    }
    /// <summary>
    /// Scans the owned list first and then all vehicles with one shared seen set, so a vehicle in
    /// both lists appears once. A failure in the first list does not stop the second.
    /// </summary>
    internal static List<WorldMarkerSource> ReadVehicles()
    {
        var result=new List<WorldMarkerSource>(); var seen=new HashSet<int>();
        try
        {
            var vehicleManager=NetworkSingleton<VehicleManager>.Instance; if(vehicleManager == null) return result;
            try { AddVehicles(vehicleManager.PlayerOwnedVehicles,result,seen); } catch {}
            try { AddVehicles(vehicleManager.AllVehicles,result,seen); } catch {}
        }
        catch {}
        return result;
    }
    private static void AddVehicles(Il2CppSystem.Collections.Generic.List<LandVehicle>? vehicles,List<WorldMarkerSource> result,HashSet<int> seen)
    {
        if(vehicles is null) return;
        int count=Math.Min(vehicles.Count,MaximumScanItems);
        for(int i=0;i<count;i++) { try
        {
            // AllVehicles is filtered by IsPlayerOwned too, so only owned, active vehicles with a
            // transform become markers.
            var vehicle=vehicles[i]; if(vehicle == null || !vehicle.IsPlayerOwned || vehicle.gameObject == null || !vehicle.gameObject.activeInHierarchy || vehicle.transform == null) continue;
            int id=vehicle.GetInstanceID(); string code=vehicle.VehicleCode; string name=KnownName(vehicle.VehicleName,code,"Vehicle");
            // Either the code or the display name can mark a bike; for example a name containing
            // "Bicycle" becomes Bike regardless of the code.
            var kind=IsBikeName(code) || IsBikeName(name) ? WorldMarkerKind.Bike : WorldMarkerKind.Car;
            if(!seen.Add(id)) continue;
            result.Add(new(id,kind,vehicle,vehicle.transform,name,null));
        } catch {} }
    }
    /// <summary>
    /// Rebuilds the set from scratch each call: the local player's vehicle first, then every listed
    /// player's vehicle when includePeers is true. The set absorbs duplicates if the local player
    /// also appears in PlayerList.
    /// </summary>
    internal static void FillOccupiedVehicleIds(Player? local,bool includePeers,HashSet<int> result)
    {
        result.Clear(); AddOccupiedVehicle(local,result); if(!includePeers) return;
        try
        {
            var players=Player.PlayerList; if(players is null) return; int count=Math.Min(players.Count,MaximumScanItems);
            for(int i=0;i<count;i++) { try { AddOccupiedVehicle(players[i],result); } catch {} }
        } catch {}
    }
    private static void AddOccupiedVehicle(Player? player,HashSet<int> occupied)
    {
        try
        {
            if(player == null || !player.IsInVehicle) return;
            var networkObject=player.CurrentVehicle; if(networkObject == null) return;
            // The LandVehicle is looked up on the object itself, then its parents, then its
            // children, and the first match wins.
            var land=networkObject.GetComponent<LandVehicle>(); if(land == null) land=networkObject.GetComponentInParent<LandVehicle>();
            if(land == null) land=networkObject.GetComponentInChildren<LandVehicle>();
            if(land!=null) occupied.Add(land.GetInstanceID());
        } catch {}
    }
    /// <summary>
    /// Returns the trimmed primary if it has text, else the trimmed secondary, else the fallback;
    /// for example primary null and secondary " Van " give "Van", and two blank values give
    /// "Vehicle" for a vehicle.
    /// </summary>
    private static string KnownName(string? primary,string? secondary,string fallback) => string.IsNullOrWhiteSpace(primary)?(string.IsNullOrWhiteSpace(secondary)?fallback:secondary!.Trim()):primary!.Trim();
    /// <summary>
    /// Case-insensitive substring test, so "Dirtbike" and "MOTORCYCLE" both match, while null or
    /// blank input never matches.
    /// </summary>
    private static bool IsBikeName(string? value) => !string.IsNullOrWhiteSpace(value) && (value!.Contains("bike",StringComparison.OrdinalIgnoreCase) || value.Contains("motorcycle",StringComparison.OrdinalIgnoreCase) || value.Contains("bicycle",StringComparison.OrdinalIgnoreCase));
}
