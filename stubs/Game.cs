// Stand-in for the game's assemblies: only the types and members that src/, example/ and the
// tests name. The host fills the fields and sets the singletons; nothing here runs the game.
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}

namespace Il2CppFishNet.Object
{
    /// <summary>The network object a seated player's CurrentVehicle points at.</summary>
    public class NetworkObject : MonoBehaviour { }
}

namespace Il2CppScheduleOne.DevUtilities
{
    public class Singleton<T> : MonoBehaviour where T : class { public static T? Instance { get; set; } }
    public class PlayerSingleton<T> : MonoBehaviour where T : class { public static T? Instance { get; set; } }
    public class NetworkSingleton<T> : MonoBehaviour where T : class { public static T? Instance { get; set; } }
}

namespace Il2CppScheduleOne.Persistence
{
    public class LoadManager : DevUtilities.Singleton<LoadManager>
    {
        public bool IsGameLoaded, IsLoading;
    }
}

namespace Il2CppScheduleOne.Map
{
    public class POI : MonoBehaviour { public RectTransform? UI; }

    public class MapRegionData { public string Region = ""; public bool IsUnlocked; }

    public class Map : DevUtilities.Singleton<Map>
    {
        public readonly System.Collections.Generic.List<MapRegionData> Regions = new();
        public MapRegionData? GetRegionData(string region) => Regions.Find(r => r.Region == region);
    }

    /// <summary>Maps a world position's x and z to the phone map: (world - Origin) * Scale.</summary>
    public class MapPositionUtility : DevUtilities.Singleton<MapPositionUtility>
    {
        public Transform? Origin;
        public float Scale = 1f;
        public Vector2 GetMapPosition(Vector3 world)
        {
            // With no origin set this throws, as the game's own utility does before it is set up.
            Vector3 origin = Origin!.position;
            return new Vector2((world.x - origin.x) * Scale, (world.z - origin.z) * Scale);
        }
    }
}

namespace Il2CppScheduleOne.Vehicles
{
    public class LandVehicle : MonoBehaviour
    {
        public bool IsPlayerOwned;
        public string VehicleCode = "", VehicleName = "";
    }

    public class VehicleManager : DevUtilities.NetworkSingleton<VehicleManager>
    {
        public Il2CppSystem.Collections.Generic.List<LandVehicle> PlayerOwnedVehicles = new(), AllVehicles = new();
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player? Local;
        public static Il2CppSystem.Collections.Generic.List<Player> PlayerList = new();
        public bool IsInVehicle;
        public Il2CppFishNet.Object.NetworkObject? CurrentVehicle;
        public Map.POI? PoI;
    }

    public class PlayerCamera : DevUtilities.PlayerSingleton<PlayerCamera>
    {
        public int ActiveUIElementCount;
        public Camera? Camera;
    }
}

namespace Il2CppScheduleOne.NPCs
{
    public class NPCRelationData { public bool Unlocked; }
    public class NPCHealth { public bool IsDead; }

    public class NPC : MonoBehaviour
    {
        public NPCRelationData? RelationData = new();
        public string Region = "";
        public NPCHealth? Health = new();
        public Sprite? MugshotSprite;
        public string FirstName = "", FullName = "";
        public bool IsInVehicle;
        public Vehicles.LandVehicle? CurrentVehicle;
    }
}

namespace Il2CppScheduleOne.Quests
{
    public enum EQuestState { Inactive, Active, Completed, Failed, Expired, Cancelled }
    public class Contract { public EQuestState State; }
}

namespace Il2CppScheduleOne.Economy
{
    public class Customer : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<Customer> UnlockedCustomers = new(), LockedCustomers = new();
        public NPCs.NPC? NPC;
        public Map.POI? potentialCustomerPoI;
        public Quests.Contract? CurrentContract;
        /// <summary>Null lets an offer through; otherwise the offer is refused with this reason.</summary>
        public string? OfferRefusal;
        public bool OfferDealValid(out string? invalidReason)
        {
            invalidReason = OfferRefusal;
            return OfferRefusal is null;
        }
    }

    public class Dealer : NPCs.NPC
    {
        public static Il2CppSystem.Collections.Generic.List<Dealer> AllPlayerDealers = new();
        public bool IsRecruited;
    }
}

namespace Il2CppScheduleOne.UI
{
    public class PauseMenu : DevUtilities.Singleton<PauseMenu> { public bool IsPaused; }
    public class HUD : DevUtilities.Singleton<HUD> { public Text? fpsLabel; }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public class Phone : DevUtilities.PlayerSingleton<Phone> { public bool IsOpen; }
}

namespace Il2CppScheduleOne.UI.Phone.Map
{
    public class MapApp : DevUtilities.PlayerSingleton<MapApp>
    {
        public Image? BackgroundImage;
        public RectTransform? PoIContainer, LabelGroup;
        public Sprite? MainMapSprite;
    }
}
