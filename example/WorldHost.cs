// Plays the mod loader's and the game's part on a world file: it creates the mod from its
// MelonInfo attribute, sets up the stand-in game objects line by line and calls the mod each
// frame. The mod's own work (markers, badges, labels, zoom, settings) all comes from src/.
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Il2CppFishNet.Object;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Persistence;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.UI.Phone.Map;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ScheduleIMinimap.Example;

/// <summary>
/// Runs a world script: Run splits each line, keeps the words after the command in args, and Do
/// acts on the command, reading options through Arg, Number and Has. Objects built for a name are
/// kept in named, so a later line about that name changes the same object. Frames lines advance the
/// clock and call the mod; Tree prints the HUD that results.
/// </summary>
public sealed class WorldHost
{
    private readonly MelonMod mod;
    /// <summary>
    /// Keys are a kind plus a name, such as "customer &lt;name&gt;" or "vehicle &lt;name&gt;".
    /// Components fetched under one key share a GameObject, which puts a vehicle's LandVehicle and
    /// NetworkObject together, and a dealer's Dealer and Customer together.
    /// </summary>
    private readonly Dictionary<string, GameObject> named = new();
    /// <summary>The words of the line being read, after its command.</summary>
    private List<string> args = new();

    /// <summary>Clears what an earlier world left, then loads the mod as the loader does.</summary>
    public WorldHost()
    {
        // The scene's objects, the clocks, the keys, the singletons and the static lists all
        // outlive a host, so each is reset here; otherwise a second world would still see the
        // first world's players and customers. Destroy takes each root's children with it.
        foreach (GameObject old in SceneManager.GetActiveScene().GetRootGameObjects()) Object.Destroy(old);
        Time.unscaledTime = 0f; Time.timeScale = 1f; Input.KeysDown.Clear();
        Singleton<LoadManager>.Instance = null; Singleton<Map>.Instance = null; Singleton<MapPositionUtility>.Instance = null;
        Singleton<PauseMenu>.Instance = null; Singleton<HUD>.Instance = null; PlayerSingleton<MapApp>.Instance = null;
        PlayerSingleton<Phone>.Instance = null; PlayerSingleton<PlayerCamera>.Instance = null; NetworkSingleton<VehicleManager>.Instance = null;
        Player.Local = null; Player.PlayerList.Clear(); Customer.UnlockedCustomers.Clear(); Customer.LockedCustomers.Clear(); Dealer.AllPlayerDealers.Clear();
        // The ! only silences the compiler: an assembly without MelonInfo makes the next line
        // throw NullReferenceException.
        var info = Assembly.Load("ScheduleIMinimap").GetCustomAttribute<MelonInfoAttribute>()!;
        mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
        mod.OnInitializeMelon();
    }

    /// <summary>
    /// Everything after the first # is dropped before the words are matched, so even a # inside
    /// quotes ends the line. For example, customer "A B" x=10 poi # note gives the command customer
    /// and the args A B, x=10 and poi.
    /// </summary>
    public void Run(IEnumerable<string> lines)
    {
        foreach (string line in lines)
        {
            // A word may hold a quoted part with spaces, as in name="Anna Lee"; the quotes are dropped.
            var words = Regex.Matches(line.Split('#')[0], "[^\\s\"]*\"[^\"]*\"|\\S+").Select(m => m.Value.Replace("\"", "")).ToList();
            // A blank or comment-only line gives no words and is skipped, and args keeps the
            // previous line's words.
            if (words.Count == 0) continue;
            args = words.Skip(1).ToList();
            Do(words[0]);
        }
    }

    /// <summary>The loader's last call.</summary>
    public void Stop() => mod.OnDeinitializeMelon();

    public GameObject? Hud => SceneManager.GetActiveScene().GetRootGameObjects().FirstOrDefault(g => g.GetComponent<Canvas>() != null);

    /// <summary>
    /// The first word that starts with key= wins, and the text after the = is returned, so x=12.5
    /// gives "12.5". The word x= gives "" rather than the fallback, and a bare flag never matches.
    /// </summary>
    private string Arg(string key, string fallback = "") => args.FirstOrDefault(a => a.StartsWith(key + "="))?[(key.Length + 1)..] ?? fallback;
    /// <summary>
    /// The fallback is formatted in the invariant culture so that it parses back unchanged. A value
    /// that is not a number, including the "" from x=, throws FormatException.
    /// </summary>
    private float Number(string key, float fallback = 0f) => float.Parse(Arg(key, fallback.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
    /// <summary>
    /// Flags are whole words: poi counts, but poi=1 does not.
    /// </summary>
    private bool Has(string flag) => args.Contains(flag);

    private void Do(string command)
    {
        // The first word after the command is the name even when it looks like an option; with no
        // words it is "".
        string name = args.Count > 0 ? args[0] : "";
        switch (command)
        {
            case "game":
                // The manager is made on the first game line and reused. game loaded sets only
                // IsGameLoaded, game loading sets only IsLoading, and any other word clears both.
                Singleton<LoadManager>.Instance ??= Make<LoadManager>("Load manager");
                Singleton<LoadManager>.Instance.IsGameLoaded = name == "loaded";
                Singleton<LoadManager>.Instance.IsLoading = name == "loading";
                break;
            case "map": SetUpMap(); break;
            case "region":
                Singleton<Map>.Instance ??= Make<Map>("Map");
                // Any earlier entry for the region is dropped first, so a repeated line replaces
                // it and GetRegionData finds only the latest.
                Singleton<Map>.Instance.Regions.RemoveAll(r => r.Region == name);
                Singleton<Map>.Instance.Regions.Add(new MapRegionData { Region = name, IsUnlocked = Has("unlocked") });
                break;
            case "player":
            case "coop":
                // There is one local player; co-op players go by name.
                Player player = Thing<Player>(command == "player" ? "player" : "coop " + name);
                if (command == "player") Player.Local = player;
                if (!Player.PlayerList.Contains(player)) Player.PlayerList.Add(player);
                Place(player);
                // With no vehicle option, the player is on foot and CurrentVehicle is null.
                // Otherwise the NetworkObject comes from the key a vehicle line uses, so it sits
                // on that vehicle's GameObject. If no vehicle line has named it yet, it goes on a
                // new bare object.
                player.IsInVehicle = Arg("vehicle") != "";
                player.CurrentVehicle = player.IsInVehicle ? Thing<NetworkObject>("vehicle " + Arg("vehicle")) : null;
                break;
            case "camera":
                PlayerCamera camera = Cameras();
                camera.Camera ??= new GameObject("Camera").AddComponent<Camera>();
                // Pitch turns about X and facing turns about Y, both in degrees; a missing value
                // counts as 0.
                camera.Camera.transform.rotation = Quaternion.Euler(Number("pitch"), Number("facing"), 0f);
                break;
            case "customer": SetUpCustomer(name); break;
            case "dealer":
                Dealer dealer = Thing<Dealer>("dealer " + name);
                Person(dealer, name);
                dealer.IsRecruited = Has("recruited");
                if (!Dealer.AllPlayerDealers.Contains(dealer)) Dealer.AllPlayerDealers.Add(dealer);
                // A dealer also carries a Customer, as in the game.
                if (Has("customer")) Listed(Thing<Customer>("dealer " + name), dealer, true);
                break;
            case "vehicle":
                LandVehicle vehicle = Thing<LandVehicle>("vehicle " + name);
                Thing<NetworkObject>("vehicle " + name);
                Place(vehicle);
                vehicle.VehicleName = name; vehicle.VehicleCode = Arg("code"); vehicle.IsPlayerOwned = Has("owned");
                var manager = NetworkSingleton<VehicleManager>.Instance ??= Make<VehicleManager>("Vehicle manager");
                manager.PlayerOwnedVehicles.Remove(vehicle); manager.AllVehicles.Remove(vehicle);
                // Because the vehicle is first removed from both lists, a repeated line can move
                // it between them. The default, owned, lists it only in PlayerOwnedVehicles, and
                // list=all lists it only in AllVehicles. Any other word, such as both, passes both
                // checks and lists it in each.
                if (Arg("list", "owned") != "all") manager.PlayerOwnedVehicles.Add(vehicle);
                if (Arg("list", "owned") != "owned") manager.AllVehicles.Add(vehicle);
                break;
            case "phone": (PlayerSingleton<Phone>.Instance ??= Make<Phone>("Phone")).IsOpen = name == "open"; break;
            case "pause": (Singleton<PauseMenu>.Instance ??= Make<PauseMenu>("Pause menu")).IsPaused = name == "on"; break;
            case "ui": Cameras().ActiveUIElementCount = int.Parse(name); break;
            case "timescale": Time.timeScale = float.Parse(name, CultureInfo.InvariantCulture); break;
            // Enum.Parse is case-sensitive, so key Escape works while key escape throws. The key
            // stays down only for the next frame, because the frames loop clears the keys after
            // each call.
            case "key": Input.KeysDown.Add(Enum.Parse<KeyCode>(name)); break;
            case "frames":
                int count = int.Parse(name);
                float step = args.Count > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 0.1f;
                // The second word gives the seconds per frame, 0.1 by default. For example, frames
                // 3 0.5 starting from time 0 calls OnLateUpdate at 0.5, 1.0 and 1.5; timeScale
                // keeps whatever the last timescale line set.
                for (int frame = 0; frame < count; frame++)
                {
                    Time.unscaledTime += step;
                    mod.OnLateUpdate();
                    Input.KeysDown.Clear();
                }
                break;
            case "scene": mod.OnSceneWasLoaded(0, name); break;
            case "tree": Console.Write(Tree()); break;
            case "set":
                // What a settings screen does: the entry is found by category and key, and set.
                MelonPreferences_Entry entry = MelonPreferences.GetCategory(name)!.GetEntry(args[1])!;
                Type type = entry.BoxedValue!.GetType();
                // The type comes from the entry's current value, so a line cannot change that
                // type. Enums are read by name, colours as r,g,b or r,g,b,a, and everything else
                // through Convert.ChangeType in the invariant culture. Assigning BoxedValue goes
                // through Value, so a changed value fires OnEntryValueChanged.
                entry.BoxedValue = type.IsEnum ? Enum.Parse(type, args[2])
                    : type == typeof(Color) ? ParseColor(args[2])
                    : Convert.ChangeType(args[2], type, CultureInfo.InvariantCulture);
                break;
            default: throw new FormatException("Unknown world command: " + command);
        }
    }

    /// <summary>
    /// Each map line builds a new app and background while the earlier ones stay in the scene. The
    /// MapApp singleton points at the newest one unless noapp is given.
    /// </summary>
    private void SetUpMap()
    {
        MapApp app = Make<MapApp>("Map app");
        RectTransform background = new GameObject("Map background").AddComponent<RectTransform>();
        background.SetParent(app.transform, false);
        background.sizeDelta = new Vector2(Number("width", 2048f), Number("height", 2048f));
        Image image = background.gameObject.AddComponent<Image>();
        Sprite sprite = NewSprite("Phone map", (int)background.sizeDelta.x, (int)background.sizeDelta.y);
        // The sprite stands in one slot: the image's override sprite, its own sprite, or the app's main map sprite.
        string slot = Arg("sprite", "image");
        if (slot == "override") image.overrideSprite = sprite; else if (slot == "main") app.MainMapSprite = sprite; else image.sprite = sprite;
        RectTransform container = new GameObject("PoI container").AddComponent<RectTransform>();
        container.SetParent(background, false);
        // Stretched anchors with a zero size delta give the container the background's own rect,
        // so a 2048-wide background yields a 2048-wide container.
        container.anchorMin = Vector2.zero; container.anchorMax = Vector2.one; container.sizeDelta = Vector2.zero;
        app.BackgroundImage = Has("nobackground") ? null : image;
        app.PoIContainer = container;
        PlayerSingleton<MapApp>.Instance = Has("noapp") ? null : app;
        var utility = Singleton<MapPositionUtility>.Instance ??= Make<MapPositionUtility>("Map position utility");
        utility.Scale = Number("scale", 1f);
        utility.Origin = Has("noorigin") ? null : new GameObject("Map origin").transform;
        // Map x is (world x - originx) * scale: with originx=100 and scale=2, a world x of 150
        // maps to 100. With noorigin, GetMapPosition throws.
        if (utility.Origin != null) utility.Origin.position = new Vector3(Number("originx", 0f), 0f, Number("originz", 0f));
        Singleton<Map>.Instance ??= Make<Map>("Map");
    }

    private void SetUpCustomer(string name)
    {
        NPC npc = Thing<NPC>("customer " + name);
        Person(npc, name);
        // The locked flag sets both the relation flag and the list the customer joins, so the two
        // always agree.
        npc.RelationData!.Unlocked = !Has("locked");
        npc.Region = Arg("region", "");
        Customer customer = Thing<Customer>("customer " + name);
        customer.potentialCustomerPoI ??= npc.gameObject.AddComponent<POI>();
        customer.potentialCustomerPoI.enabled = Has("poi");
        string reason = Arg("reason", "");
        // Without a reason option, OfferRefusal is null and OfferDealValid accepts offers. With
        // reason=X, offers are refused with X.
        customer.OfferRefusal = reason == "" ? null : reason;
        string contract = Arg("contract", "");
        customer.CurrentContract = contract == "" ? null : new Contract { State = Enum.Parse<EQuestState>(contract) };
        Listed(customer, npc, !Has("locked"));
    }

    /// <summary>
    /// The customer is removed from both lists before it is added, so it is in exactly one of them,
    /// and a repeated line moves it when its lock state changes.
    /// </summary>
    private static void Listed(Customer customer, NPC npc, bool unlocked)
    {
        customer.NPC = npc;
        Customer.UnlockedCustomers.Remove(customer);
        Customer.LockedCustomers.Remove(customer);
        (unlocked ? Customer.UnlockedCustomers : Customer.LockedCustomers).Add(customer);
    }

    private void Person(NPC npc, string name)
    {
        Place(npc);
        // FirstName is the text up to the first space: "A B" gives "A", and a single word gives
        // itself.
        npc.FullName = name; npc.FirstName = name.Split(' ')[0];
        npc.Health!.IsDead = Has("dead");
        npc.gameObject.SetActive(!Has("inactive"));
        npc.MugshotSprite = Has("mugshot") ? NewSprite("Mugshot " + name, 64, 64) : null;
        npc.IsInVehicle = Arg("vehicle", "") != "";
        npc.CurrentVehicle = npc.IsInVehicle ? Thing<LandVehicle>("vehicle " + Arg("vehicle", "")) : null;
    }

    private void Place(Component thing)
    {
        // Objects lie on the ground plane at y 0, and x, z and facing default to 0. These objects
        // are roots, so the values are world values.
        thing.transform.position = new Vector3(Number("x", 0f), 0f, Number("z", 0f));
        thing.transform.rotation = Quaternion.Euler(0f, Number("facing", 0f), 0f);
    }

    private PlayerCamera Cameras() => PlayerSingleton<PlayerCamera>.Instance ??= Make<PlayerCamera>("Player camera");

    /// <summary>One object per name; a later line about the same name changes it.</summary>
    private T Thing<T>(string key) where T : Component, new()
    {
        // A destroyed object compares equal to null through Object's ==, so a key whose object was
        // destroyed gets a new one.
        if (!named.TryGetValue(key, out GameObject? thing) || thing == null) named[key] = thing = new GameObject(key);
        return thing.GetComponent<T>() ?? thing.AddComponent<T>();
    }

    private static Sprite NewSprite(string name, int width, int height)
    {
        Sprite sprite = Sprite.Create(new Texture2D(width, height, TextureFormat.RGBA32, false), new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }

    private static T Make<T>(string name) where T : Component, new() => new GameObject(name).AddComponent<T>();

    private static Color ParseColor(string text)
    {
        // 1,0,0 gives opaque red and 1,0,0,0.5 gives half-transparent red. Fewer than three parts
        // throws IndexOutOfRangeException.
        float[] parts = text.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        return new Color(parts[0], parts[1], parts[2], parts.Length > 3 ? parts[3] : 1f);
    }

    private static string SpriteName(Sprite? sprite) => sprite == null ? "none"
        : sprite.name != "" ? sprite.name : sprite.texture.name != "" ? sprite.texture.name : $"generated {sprite.rect.width}x{sprite.rect.height}";

    /// <summary>The HUD's objects, one line each, indented by depth.</summary>
    public string Tree()
    {
        var text = new StringBuilder();
        void Write(Transform node, int depth)
        {
            text.Append(' ', depth * 2).Append(node.name).Append(node.gameObject.activeSelf ? " [on]" : " [off]");
            if (node is RectTransform rect) text.Append($" pos {rect.anchoredPosition} size {rect.sizeDelta}");
            float z = node.localRotation.eulerAngles.z;
            // eulerAngles gives z in [0, 360), so a turn of -5 degrees shows as rot 355, while a z
            // within 0.01 of 0 or 360 counts as no turn.
            if (Math.Abs(z) > 0.01f && Math.Abs(z - 360f) > 0.01f) text.Append($" rot {z:0.#}");
            if (node.localScale.x != 1f || node.localScale.y != 1f) text.Append($" scale {node.localScale}");
            if (node.GetComponent<Image>() is Image image) text.Append($" | image {image.color} sprite {SpriteName(image.sprite)}");
            if (node.GetComponent<Text>() is Text label) text.Append($" | text \"{label.text}\" size {label.fontSize}");
            text.AppendLine();
            for (int i = 0; i < node.childCount; i++) Write(node.GetChild(i), depth + 1);
        }
        if (Hud is GameObject hud) Write(hud.transform, 0); else text.AppendLine("(no HUD)");
        return text.ToString();
    }
}
