/*
 * Entry point of the BepInEx IL2CPP plugin. Load binds every setting to a static ConfigEntry field
 * that other classes read, hands the logger and the licence list to GameState, and copies the map
 * and weapon gating switches into it. It then registers CommandRouter.Handle as the bridge handler
 * before trying to open the loopback port, applies the weapon, item and control patches, and adds
 * the per-frame components. BridgePump is among those components and pumps the bridge and the
 * curse tier guard each frame, while Unload stops the bridge.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

namespace SoulstoneAP;

/// <summary>
/// The plugin id and version come from the constants below, so BepInEx sees the same values that
/// code reads.
/// </summary>
[BepInPlugin(Guid, "Soulstone Survivors Archipelago", Version)]
public sealed class Plugin : BasePlugin
{
    public const string Guid = "soulstone.ap.bridge";
    public const string Version = "1.3.0";

    /// <summary>
    /// These statics stay null until Load runs, and RuneNodes reaches Logger only through the
    /// null-conditional operator.
    /// </summary>
    internal static BepInEx.Logging.ManualLogSource Logger;
    internal static ConfigEntry<int> Port;
    internal static ConfigEntry<int> AllowedProfile;
    internal static ConfigEntry<bool> EnableGrants;
    internal static ConfigEntry<bool> BypassWeaponRequirements;
    internal static ConfigEntry<bool> EnforceItemGating;
    internal static ConfigEntry<int> GrantedCurseTier;
    internal static ConfigEntry<int> GrantedWeaponCap;
    internal static ConfigEntry<bool> ItemOnlyMaps;
    internal static ConfigEntry<bool> ItemOnlyWeapons;
    internal static ConfigEntry<string> Server;
    internal static ConfigEntry<string> Slot;
    internal static ConfigEntry<string> Password;
    internal static ConfigEntry<bool> AutoConnect;
    internal static ConfigEntry<bool> ShowPanelOnSlotScreen;
    internal static ConfigEntry<bool> OpenPanelAfterSaveLoad;
    internal static ConfigEntry<bool> FeedSounds;
    internal static ConfigEntry<int> AppliedItems;
    internal static ConfigEntry<string> AppliedSeed;
    internal static ConfigEntry<string> HeldItems;
    internal static ConfigEntry<string> LicensedCrafters;

    public static Plugin Instance { get; private set; }

    public override void Load()
    {
        // Instance is set first so that anything resolved during Load can already reach the
        // plugin.
        Instance = this;
        Logger = Log;

        Port = Config.Bind("Bridge", "Port", 47821,
            "Loopback TCP port the external Archipelago client connects to (optional; the in-game panel does not need it).");
        AllowedProfile = Config.Bind("Safety", "AllowedProfileIndex", 1,
            "Only this save slot may be read from or written to. Slot 0 is never touched.");
        EnableGrants = Config.Bind("Safety", "EnableGrants", true,
            "Allow Archipelago items to be applied to the allowed profile.");
        EnforceItemGating = Config.Bind("Gating", "ItemOnlyUnlocks", true,
            "Characters, rune nodes and the two endgame modes can only be unlocked by an Archipelago item; the in-game achievement routes are blocked.");
        GrantedCurseTier = Config.Bind("Gating", "GrantedCurseTier", 0,
            "Internal: highest curse tier an item has granted. Any tier above this is cleared from the save once no run is live. Set to 0 to stop the guard (tiers then unlock the vanilla way).");
        ItemOnlyMaps = Config.Bind("Gating", "ItemOnlyMaps", true,
            "A map can only be played once its Map: item has arrived. On by default and already active before connecting; a seed that ships no map items turns it off by itself.");
        ItemOnlyWeapons = Config.Bind("Gating", "ItemOnlyWeapons", true,
            "A weapon can only be crafted at the blacksmith once its Weapon: item has arrived. On by default; a seed that ships no weapon items turns it off by itself.");
        GrantedWeaponCap = Config.Bind("Gating", "GrantedWeaponCap", 1,
            "Internal: highest weapon level an item has granted (1 = no upgrades, -1 = unlimited). The blacksmith refuses levels above it.");
        BypassWeaponRequirements = Config.Bind("Blacksmith", "IgnoreWeaponLevelRequirements", true,
            "A weapon the save already owns can be crafted and levelled at the blacksmith without the character-level achievement that normally gates it.");
        Server = Config.Bind("Archipelago", "Server", "localhost:38281",
            "host:port of the Archipelago server, as typed in the in-game panel.");
        Slot = Config.Bind("Archipelago", "SlotName", "Survivor",
            "Slot name to join with.");
        Password = Config.Bind("Archipelago", "Password", "",
            "Password for the slot, if the room has one.");
        AutoConnect = Config.Bind("Archipelago", "AutoConnect", false,
            "Join the saved server/slot automatically on launch instead of using the panel.");
        ShowPanelOnSlotScreen = Config.Bind("Panel", "ShowOnSlotScreen", false,
            "Pop the panel up on the save-slot screen at boot. Off means it appears only after you pick your save (or via F8).");
        OpenPanelAfterSaveLoad = Config.Bind("Panel", "OpenAfterSaveLoad", true,
            "Open the panel once by itself when the save you picked has loaded. F8 always toggles it.");
        FeedSounds = Config.Bind("HUD", "Sounds", true,
            "Play a short tone when a progression item or a trap arrives.");

        // Internal bookkeeping: how many received items already produced a grant this seed.
        AppliedItems = Config.Bind("Archipelago", "AppliedItems", 0,
            "Internal: number of received items already applied. Reset to 0 to re-apply the whole seed.");
        AppliedSeed = Config.Bind("Archipelago", "AppliedSeed", "",
            "Internal: seed and slot the AppliedItems counter belongs to. Joining a different seed starts the counter over.");
        HeldItems = Config.Bind("Archipelago", "HeldItems", "",
            "Internal: indices of received items whose grant is still held. They are granted when the server sends them again.");
        LicensedCrafters = Config.Bind("Archipelago", "CraftingLicences", "",
            "Internal: characters whose Craft: item has arrived this seed. Cleared when the seed changes.");

        // Attach the log sink before any gate starts observing the game.
        GameState.Log = Log;
        // This runs after every Config.Bind above and after GameState.Log is set, so any entry it
        // reads already exists and anything it logs has a sink.
        GameState.LoadLicences();
        // A failed console mirror is logged as a warning and Load carries on.
        try { ConsoleLog.Install(); }
        catch (System.Exception ex) { Log.LogWarning("console mirror unavailable: " + ex.Message); }

        // The two gating switches are copied here once as plain values, and from this point
        // GameState holds its own copies.
        GameState.MapsFromItems = ItemOnlyMaps.Value;
        GameState.WeaponsFromItems = ItemOnlyWeapons.Value;

        // The handler is assigned before Bridge.Start, so the listener never runs without a
        // router.
        Bridge.Handler = CommandRouter.Handle;

        // A port clash must not take the client down with it: the in-game panel works
        // without the bridge.
        try
        {
            // Only the start call and its success message sit in the try, so a failed start skips
            // the listening message.
            Bridge.Start(Port.Value);
            Log.LogInfo($"Archipelago bridge listening on 127.0.0.1:{Port.Value}");
        }
        catch (System.Exception ex)
        {
            Log.LogError($"Could not start bridge on port {Port.Value}: {ex.Message}");
        }

        // These patches receive the ConfigEntry objects themselves rather than their current
        // values, while ControlEffects takes no setting.
        WeaponGate.Apply(BypassWeaponRequirements);
        ItemGating.Apply(EnforceItemGating);
        ControlEffects.Apply();

        // BasePlugin.AddComponent registers each MonoBehaviour type with the IL2CPP runtime and
        // attaches an instance, so every type added here needs a pointer constructor like the one
        // on BridgePump.
        AddComponent<BridgePump>();
        AddComponent<ApRuntime>();
        AddComponent<ApPanel>();
        AddComponent<CheckBadges>();
        AddComponent<CheckListPanel>();
        AddComponent<RuneOverlay>();
        AddComponent<TopLeftFeed>();
        AddComponent<StatusHud>();
        AddComponent<ScreenEffects>();
        AddComponent<ControlEffects>();
        AddComponent<CursedChoice>();

        Log.LogInfo("In-game Archipelago panel ready (F8 to open).");
    }

    public override bool Unload()
    {
        // Closing the bridge is the only teardown; the added components and patches are left in
        // place.
        Bridge.Stop();
        return true;
    }
}

// Drives the bridge and the curse tier guard once per frame.
public sealed class BridgePump : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop constructs injected MonoBehaviours through this pointer constructor when it
    /// wraps the native object.
    /// </summary>
    public BridgePump(System.IntPtr ptr) : base(ptr) { }

    void Update()
    {
        // Update runs on Unity's main thread, so both calls happen there, the bridge first and
        // then the tier guard.
        Bridge.Pump();
        GameState.TickTierGuard();
    }
}
