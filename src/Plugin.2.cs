/*
 * Loads the mod: it binds the settings, applies the Harmony patches and then creates one
 * persistent object that carries the list pager, presence publisher and diagnostics components.
 * Settings are held in static ConfigEntry fields, so patches and components read the current value
 * through .Value each time they run and a change made in the config file takes effect without a
 * reload. Awake keeps a fixed order: config first, because patched code and the public getters
 * read those entries; patches next; components after that; the patch list last, so it includes the
 * patches applied by hand.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Generic;
using MorePlayersPlus.Patches;
using UnityEngine;

namespace MorePlayersPlus;

/// <summary>
/// BepInEx does not load this plugin when a plugin with the listed GUID is also installed.
/// </summary>
[BepInPlugin(GUID, NAME, VERSION)]
[BepInIncompatibility("com.melrovel.moregolfers")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony instance id, and BepInEx names this plugin's config file after it,
    /// so changing it would start users on a fresh config file.
    /// </summary>
    public const string GUID = "com.sbg.moreplayersplus";
    public const string NAME = "More Players Plus";
    /// <summary>
    /// This same string is written to the lobby as the presence marker, so hosts see it as this
    /// player's mod version.
    /// </summary>
    public const string VERSION = "1.1.0";

    private const string MORE_GOLFERS_GUID = "com.melrovel.moregolfers";

    private const string SECTION_GENERAL = "General";
    private const string SECTION_SPAWNS = "Spawns";
    private const string SECTION_LISTS = "Lists";
    private const string SECTION_ADVANCED = "Advanced";

    private const int DEFAULT_MAX_PLAYERS = 32;
    private const int MIN_MAX_PLAYERS = 1;
    private const int MAX_MAX_PLAYERS = 64;
    /// <summary>
    /// Zero is a sentinel rather than a distance: ResolveSpacing only uses the setting when it is
    /// above zero and otherwise measures the vanilla tees.
    /// </summary>
    private const float AUTO_SPACING = 0f;
    private const float DEFAULT_MAX_SIDE_SPOT_DISTANCE = 14f;
    private const int DEFAULT_ROWS_PER_PAGE = 16;

    /// <summary>
    /// Assigned at the start of Awake, so it is null until the plugin has loaded.
    /// </summary>
    internal static ManualLogSource Log;

    // Configuration bindings, read live through .Value
    internal static ConfigEntry<int> MaxPlayersConfig;
    internal static ConfigEntry<float> ExtraSpotSpacing;
    internal static ConfigEntry<float> MaxExtraSpotDistance;
    internal static ConfigEntry<bool> RequireClearLineOfFire;
    internal static ConfigEntry<bool> AllowElevatedRearSpots;
    internal static ConfigEntry<bool> InBetweenSpots;
    internal static ConfigEntry<int> SqueezeLevels;
    internal static ConfigEntry<float> MinSpotGap;
    internal static ConfigEntry<bool> PaginateScoreboard;
    internal static ConfigEntry<bool> PaginatePauseMenu;
    internal static ConfigEntry<int> RowsPerPage;
    internal static ConfigEntry<bool> PublishPresence;
    internal static ConfigEntry<bool> ShowLargeLobbiesInFilter;
    internal static ConfigEntry<int> DebugOverflowAfterPlayers;
    internal static ConfigEntry<bool> LogPerformance;

    private void Awake()
    {
        Log = Logger;

        // Must run before any patch is applied, since patched methods dereference these
        // ConfigEntry fields and would find them null.
        BindConfig();

        var harmony = new Harmony(GUID);
        // PatchAll applies the attribute-based patch classes in this assembly, and the four Apply
        // calls then add the patches that are set up in code.
        harmony.PatchAll();
        PatchSliderLimits.Apply(harmony);
        PatchLoadValuesLambda.Apply(harmony);
        PatchLobbyBrowserFilter.Apply(harmony);
        PatchReserveSpotGuard.Apply(harmony);

        CreatePersistentComponents();

        Log.LogInfo($"{NAME} v{VERSION} loaded. MaxPlayers={MaxPlayersConfig.Value}");
        // Runs after every Apply call, so the logged list includes the hand-applied patches as
        // well as those from PatchAll.
        LogPatchedMethods(harmony);
    }

    //Records every patch that actually applied, so a log shows which
    //game methods this version changes.
    private static void LogPatchedMethods(Harmony harmony)
    {
        var names = new List<string>();
        foreach (var method in harmony.GetPatchedMethods())
            names.Add(method.DeclaringType?.Name + "." + method.Name);
        // Sorting keeps the logged order the same from run to run, so two logs can be compared
        // line by line.
        names.Sort();

        Log.LogInfo($"[Startup] {names.Count} game method(s) patched: {string.Join(", ", names)}");
    }

    // The configured player cap, for other mods that want to support this mod.
    public static int GetCustomMaxPlayers()
    {
        return MaxPlayersConfig.Value;
    }

    public static int GetMaxTeamPlayers()
    {
        return TeamCap.Resolve(MaxPlayersConfig.Value);
    }

    /// <summary>
    /// Only the filter's MaxPlayerCount and the ShowLargeLobbiesInFilter setting are passed on to
    /// LobbyFilterCap.Resolve.
    /// </summary>
    public static int GetLobbyFilterMaxPlayers(ref LobbyBrowserAdvancedFilters.FilterData filterData)
    {
        return LobbyFilterCap.Resolve(filterData.MaxPlayerCount, ShowLargeLobbiesInFilter.Value);
    }

    private void BindConfig()
    {
        // AcceptableValueRange makes BepInEx clamp an out-of-range value from the config file, so
        // a hand-edited 100 is read as 64.
        MaxPlayersConfig = Config.Bind(
            SECTION_GENERAL,
            "MaxPlayers",
            DEFAULT_MAX_PLAYERS,
            new ConfigDescription(
                $"Maximum number of players allowed in a lobby ({MIN_MAX_PLAYERS}-{MAX_MAX_PLAYERS}; {MAX_MAX_PLAYERS} is the limit of the game's Epic lobbies). The game was built for 16: above about 32 it becomes laggy and unstable.",
                new AcceptableValueRange<int>(MIN_MAX_PLAYERS, MAX_MAX_PLAYERS)
            )
        );

        ExtraSpotSpacing = Config.Bind(
            SECTION_SPAWNS,
            "ExtraSpotSpacing",
            AUTO_SPACING,
            new ConfigDescription(
                "Distance in metres between extra spawn spots. 0 uses the game's own tee spacing.",
                new AcceptableValueRange<float>(0f, 10f)
            )
        );

        // The key stored in the config file is "MaxSideSpotDistance", not the field name; renaming
        // the key would make BepInEx drop users' saved values and fall back to the default.
        MaxExtraSpotDistance = Config.Bind(
            SECTION_SPAWNS,
            "MaxSideSpotDistance",
            DEFAULT_MAX_SIDE_SPOT_DISTANCE,
            new ConfigDescription(
                "Furthest a side, rear or elevated extra spawn spot may be from the tee platform, in metres. In-between and squeeze spots are always on the platform and ignore this.",
                new AcceptableValueRange<float>(5f, 150f)
            )
        );

        RequireClearLineOfFire = Config.Bind(
            SECTION_SPAWNS,
            "RequireClearLineOfFire",
            true,
            "Only use extra spawn spots with an unobstructed shot straight ahead, so a ball is not blocked by the tower or a wall on tee-off."
        );

        AllowElevatedRearSpots = Config.Bind(
            SECTION_SPAWNS,
            "AllowElevatedRearSpots",
            true,
            "When there is not enough room beside the tee line, also use ground behind the platform that is clearly higher than it. Turn off to use only the tee line and the rows beside it."
        );

        InBetweenSpots = Config.Bind(
            SECTION_SPAWNS,
            "InBetweenSpots",
            true,
            "When the normal spawn spots are full, use spots halfway between them on the same platform first (about half the normal spacing). They always have valid ground and the same line of fire as the normal spots."
        );

        // Passed unchanged to SpotCandidates.GenerateForPlatform when a platform is measured, so a
        // new value only applies to platforms that are measured after the change.
        SqueezeLevels = Config.Bind(
            SECTION_SPAWNS,
            "SqueezeLevels",
            1,
            new ConfigDescription(
                "Last resort so nobody is sent to spectator: after every other spot is used, add spots between the in-between ones (1 = quarter steps, about 0.8 m; 2 = eighth steps, very tight). 0 turns it off.",
                new AcceptableValueRange<int>(0, 2)
            )
        );

        // Handed to the candidate generator; each candidate then keeps its own minimum gap, and
        // TooCloseToAny tests against that gap.
        MinSpotGap = Config.Bind(
            SECTION_SPAWNS,
            "MinSpotGap",
            0.8f,
            new ConfigDescription(
                "The closest two squeeze spots may be to each other, in metres.",
                new AcceptableValueRange<float>(0.3f, 3f)
            )
        );

        PaginateScoreboard = Config.Bind(
            SECTION_LISTS,
            "PaginateScoreboard",
            true,
            "Show the Tab scoreboard in pages when there are more players than RowsPerPage. Page with the mouse wheel or PageUp / PageDown while it is open."
        );

        PaginatePauseMenu = Config.Bind(
            SECTION_LISTS,
            "PaginatePauseMenu",
            true,
            "Show the Esc menu player list in pages (kick, mute and volume stay reachable on every page)."
        );

        // The lower bound of 4 stops a page from being set to zero rows.
        RowsPerPage = Config.Bind(
            SECTION_LISTS,
            "RowsPerPage",
            DEFAULT_ROWS_PER_PAGE,
            new ConfigDescription(
                "How many players fit on one page of the scoreboard and Esc menu lists.",
                new AcceptableValueRange<int>(4, MAX_MAX_PLAYERS)
            )
        );

        // The attribute key is PresenceRegistry.MEMBER_ATTRIBUTE_KEY and the stored value is
        // VERSION; turning this off stops new writes but does not remove a marker that has already
        // been written.
        PublishPresence = Config.Bind(
            SECTION_ADVANCED,
            "PublishPresence",
            true,
            "Tell the lobby host that you have this mod by storing its version in your own lobby member data (an Epic lobby attribute named MPP). Vanilla players never read it. Lets a host that has this mod tell who can use features that need the mod on the player's own machine."
        );

        // BepInEx groups entries by section, so this entry appears under General even though it is
        // bound after entries in other sections.
        ShowLargeLobbiesInFilter = Config.Bind(
            SECTION_GENERAL,
            "ShowLargeLobbiesInFilter",
            true,
            "In the lobby browser, make the advanced filter's \"9-16\" player option also match lobbies of up to 64 players. Without it, changing any advanced filter hides every lobby above 16 players from your search."
        );

        // Read by OverflowSpotProvider.IsDebugExhausted, which counts only vanilla spots in use;
        // the extra spots added during a test do not count toward the limit.
        DebugOverflowAfterPlayers = Config.Bind(
            SECTION_ADVANCED,
            "DebugOverflowAfterPlayers",
            0,
            new ConfigDescription(
                "Testing aid for the host: pretend the normal spawn spots are full once this many players have one, so extra spawn spots can be tested with a few real players. 0 turns it off. Leave at 0 for normal play.",
                new AcceptableValueRange<int>(0, 100)
            )
        );

        LogPerformance = Config.Bind(
            SECTION_ADVANCED,
            "LogPerformance",
            true,
            "In lobbies of 17 or more players, write a frame-time and network line to the BepInEx log every 30 seconds, and a line for every frame longer than a quarter of a second. Useful when reporting lag."
        );
    }

    private void CreatePersistentComponents()
    {
        var host = new GameObject("MorePlayersPlus");
        // DontDestroyOnLoad keeps the object and its components across scene loads, so their
        // per-instance state (such as the last lobby the marker was written to) survives changing
        // holes or scenes.
        UnityEngine.Object.DontDestroyOnLoad(host);
        host.AddComponent<ListPager>();
        host.AddComponent<PresencePublisher>();
        host.AddComponent<DiagnosticsReporter>();
    }
}
