/*
 * Loads the mod under BepInEx. Awake binds every setting to the config file in five numbered
 * sections and ties the three settings that decide what is tracked to SourceTable.MarkDirty. It
 * then applies the assembly's Harmony patches. Update hands control to Sites.Tick every frame, and
 * OnDestroy removes the patches again. The settings live in static fields, so the rest of the mod
 * reads them without a plugin instance.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Wispbone;

/// <summary>
/// BepInEx loads the plugin only into valheim.exe, and the GUID here is reused as the Harmony ID
/// below.
/// </summary>
[BepInPlugin("com.callazo.wispbone", "Wispbone", "0.3.0")]
[BepInProcess("valheim.exe")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// These stay null until Awake binds them, despite the null! initialisers, so nothing may read
    /// them before Awake has run.
    /// </summary>
    internal static ManualLogSource Log = null!;
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<string> Tracked = null!;
    internal static ConfigEntry<bool> FindDungeons = null!;
    internal static ConfigEntry<string> IgnoredSources = null!;
    internal static ConfigEntry<float> Range = null!;
    internal static ConfigEntry<float> HoverDistance = null!;
    internal static ConfigEntry<bool> Ping = null!;
    internal static ConfigEntry<float> PingSilentWithin = null!;
    internal static ConfigEntry<bool> LogTimings = null!;
    internal static ConfigEntry<bool> LogDungeons = null!;

    /// <summary>
    /// Giving Harmony the plugin's GUID lets UnpatchSelf in OnDestroy remove just the patches made
    /// under this ID.
    /// </summary>
    private readonly Harmony _harmony = new Harmony("com.callazo.wispbone");

    /// <summary>
    /// The number prefixes make any listing that sorts sections by name show them in this order.
    /// </summary>
    private const string GeneralSection = "1 - General";
    private const string TrackingSection = "2 - Tracking";
    private const string WispSection = "3 - Wisp";
    private const string PingSection = "4 - Ping";
    private const string DebugSection = "5 - Debug";

    // The Configuration Manager sorts the settings of a section by their Order tag.
    private static ConfigurationManagerAttributes Order(int order) =>
        new ConfigurationManagerAttributes { Order = order };

    private void Awake()
    {
        // This is set first because ModLog writes through this field, so a log call before this
        // line would hit null.
        Log = Logger;

        Enabled = Config.Bind(GeneralSection, "Enabled", true,
            "Turn the wisp's attraction and the ping on or off.");

        // Order 3, 2 and 1 give Tracked, FindDungeons and IgnoredSources a fixed order within the
        // Tracking section.
        Tracked = Config.Bind(TrackingSection, "Tracked", "Softtissue",
            new ConfigDescription(
                "Comma-separated item IDs (the names the spawn command uses), object IDs and location IDs. " +
                "Items: the wisp is drawn to them on the ground, in treasure chests and pickups, to anything " +
                "that drops one, and to the portal of a dungeon holding one. Objects, such as " +
                "Spawner_GreydwarfNest: to each one, but a chest only while it holds something and a pickable " +
                "only while there's something to pick. Locations: to each one, a dungeon by its portal. A name " +
                "without its number covers every variant: Crypt covers Crypt2, Crypt3 and Crypt4. * is a " +
                "wildcard. BepInEx/LogOutput.log lists every location ID when you load a world. Keep it to " +
                "rare things: Wood would make every tree a target.",
                null, Order(3)));

        FindDungeons = Config.Bind(TrackingSection, "FindDungeons", false,
            new ConfigDescription(
                "The wisp is drawn to the portal of every dungeon, whatever is inside, as if every dungeon " +
                "type were in Tracked.",
                null, Order(2)));

        IgnoredSources = Config.Bind(TrackingSection, "IgnoredSources", "",
            new ConfigDescription(
                "Comma-separated IDs of sources, objects, chests or locations to skip, matched the same way " +
                "as Tracked: Dverger* skips every kind of dvergr, an item's own ID skips it on the ground (chests and " +
                "pickups holding it still count), SunkenCrypt stops sunken crypts drawing the wisp to their portals.",
                null, Order(1)));

        // AcceptableValueRange makes BepInEx keep the value between 10 and 100, so a value of 150
        // in the file is read as 100.
        Range = Config.Bind(WispSection, "Range", 40f,
            new ConfigDescription(
                "How close a target (an item source, an object, a location or a dungeon portal) must be, in " +
                "meters, before the wisp is drawn to it. The nearest one wins.",
                new AcceptableValueRange<float>(10f, 100f), Order(2)));

        HoverDistance = Config.Bind(WispSection, "HoverDistance", 8f,
            new ConfigDescription(
                "Within this distance the wisp flies over and hovers above the target, clearing the mist " +
                "around it. 0 = never hover.",
                new AcceptableValueRange<float>(0f, 30f), Order(1)));

        // This shares the key Enabled with the general switch, but the sections differ, so they
        // are two separate settings.
        Ping = Config.Bind(PingSection, "Enabled", true,
            "Play the Wishbone's ping sound (no visual), faster the closer you get.");

        PingSilentWithin = Config.Bind(PingSection, "SilentWithin", 4f,
            new ConfigDescription(
                "The ping stops once you're this close (meters) to the target; the wisp keeps hovering. " +
                "0 = never go quiet.",
                new AcceptableValueRange<float>(0f, 20f)));

        LogTimings = Config.Bind(DebugSection, "LogTimings", false,
            "Every 30 seconds, log how long the mod's work took, one line per part. For checking " +
            "performance; leave off otherwise.");

        LogDungeons = Config.Bind(DebugSection, "LogDungeons", false,
            "Log what the mod can see inside each dungeon that loads near you: the tracked things, chests, " +
            "pickups and pickables, with their IDs. At most one dungeon a second. Each report is a long line " +
            "that takes a few milliseconds to write, so leave off otherwise.");

        // These three decide what is tracked, so each change calls SourceTable.MarkDirty. Range,
        // HoverDistance and the ping settings have no handler here.
        Tracked.SettingChanged += (_, __) => SourceTable.MarkDirty();
        FindDungeons.SettingChanged += (_, __) => SourceTable.MarkDirty();
        IgnoredSources.SettingChanged += (_, __) => SourceTable.MarkDirty();

        // Patching comes after every setting is bound, so a patch that reads one finds it set.
        _harmony.PatchAll();
        Logger.LogInfo("Wispbone 0.3.0 loaded");
    }

    /// <summary>
    /// Unity calls this once per frame while the plugin's component is active.
    /// </summary>
    private void Update() => Sites.Tick();

    private void OnDestroy() => _harmony.UnpatchSelf();
}
