/*
 * Registers the mod with BepInEx, binds every setting the rest of the mod reads through static
 * ConfigEntry fields, applies the Harmony patches and creates a persistent object carrying the
 * list paging and diagnostics components. Awake runs these steps in a fixed order: logger, config,
 * patches, components, then a startup line listing the patched methods. The static helpers return
 * the configured player limit and pass it, or the lobby filter's player count, to TeamCap and
 * LobbyFilterCap.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MorePlayersPlus.Patches;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MorePlayersPlus;

/// <summary>
/// This mod raises the lobby cap above the vanilla 16 to a configurable limit by patching the game's hardcoded
/// limits. When the vanilla spawn positions are full it adds extra spawn spots on the course (in-between positions,
/// the line beside the tee platform, then clearly-higher ground behind), and keeps the scoreboard and Esc menu
/// usable with more players than rows (pages).
/// </summary>
[BepInPlugin("com.mivatix.moreplayersplus", "More Players Plus", "1.1.1")]
[BepInIncompatibility("com.othermodder.moregolfers")]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "com.mivatix.moreplayersplus";
    public const string NAME = "More Players Plus";
    public const string VERSION = "1.1.1";

    private const string MORE_GOLFERS_GUID = "com.othermodder.moregolfers";

    private const string SECTION_GENERAL = "General";
    private const string SECTION_SPAWNS = "Spawns";
    private const string SECTION_LISTS = "Lists";
    private const string SECTION_ADVANCED = "Advanced";

    /// <summary>
    /// Quoted in the MaxPlayers description.
    /// </summary>
    internal const int VANILLA_MAX_PLAYERS = 16;
    private const int DEFAULT_MAX_PLAYERS = 32;
    private const int MIN_MAX_PLAYERS = 1;
    private const int MAX_MAX_PLAYERS = 64;   // Epic EOS caps lobbies at 64 no matter what
    private const float DEFAULT_MAX_SIDE_SPOT_DISTANCE = 14f;
    private const int DEFAULT_ROWS_PER_PAGE = 16;

    /// <summary>
    /// Set first in Awake and static, so other classes can log through the plugin's source.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// Each ConfigEntry field below is null until BindConfig runs in Awake.
    /// </summary>
    internal static ConfigEntry<int> MaxPlayersConfig;
    internal static ConfigEntry<float> ExtraSpotSpacing;
    internal static ConfigEntry<float> MaxSideSpotDistance;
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

        // Config is bound before any patch is applied, so patched code reading these static
        // entries never finds them unset.
        BindConfig();

        Harmony harmony = new(GUID);
        // PatchAll applies the attribute-declared patches in this assembly. The classes after it
        // add theirs through their own Apply methods.
        harmony.PatchAll();
        PatchSliderLimits.Apply(harmony);
        PatchLoadValuesLambda.Apply(harmony);
        PatchLobbyBrowserFilter.Apply(harmony);
        PatchReserveSpotGuard.Apply(harmony);
        // Components are added only after patching.
        CreatePersistentComponents();

        Log.LogInfo($"{NAME} v{VERSION} loaded. MaxPlayers={MaxPlayersConfig.Value}");
        // Logged after every Apply call, so the list covers patches from both routes.
        LogPatchedMethods(harmony);
    }

    private static void LogPatchedMethods(Harmony harmony)
    {
        List<string> methods = new();
        foreach (MethodBase method in harmony.GetPatchedMethods())
        {
            // DeclaringType can be null, which prints an empty type name before the dot.
            methods.Add($"{method.DeclaringType?.Name}.{method.Name}");
        }

        // Sorted so the list is easy to scan and compare between runs.
        methods.Sort();
        Log.LogInfo($"[Startup] {methods.Count} game method(s) patched: {string.Join(", ", methods)}");
    }

    /// <summary>
    /// Reads the live config value on each call, so a change made while running is returned at
    /// once.
    /// </summary>
    public static int GetCustomMaxPlayers() => MaxPlayersConfig.Value;

    /// <summary>Team cap for the configured lobby size.</summary>
    public static int GetMaxTeamPlayers() => TeamCap.Resolve(MaxPlayersConfig.Value);

    public static int GetLobbyFilterMaxPlayers(ref LobbyBrowserAdvancedFilters.FilterData filterData) =>
        LobbyFilterCap.Resolve(filterData.MaxPlayerCount, ShowLargeLobbiesInFilter.Value);

    private void BindConfig()
    {
        // AcceptableValueRange makes BepInEx clamp out-of-range values, so MaxPlayers stays within
        // 1 to 64. The default is 32.
        MaxPlayersConfig = Config.Bind(
            SECTION_GENERAL, "MaxPlayers", DEFAULT_MAX_PLAYERS,
            new ConfigDescription(
                $"Maximum number of players allowed in a lobby ({MIN_MAX_PLAYERS}-{MAX_MAX_PLAYERS}; " +
                $"{MAX_MAX_PLAYERS} is the limit of the game's Epic lobbies). The game was built for " +
                $"{VANILLA_MAX_PLAYERS}: above about 32 it becomes laggy and unstable.",
                new AcceptableValueRange<int>(MIN_MAX_PLAYERS, MAX_MAX_PLAYERS)));

        // The default of 0 makes ResolveSpacing derive spacing from the platform's own tees. Every
        // Spawns setting is read only when a platform is measured, so a change reaches platforms
        // measured afterwards, not ones already cached.
        ExtraSpotSpacing = Config.Bind(
            SECTION_SPAWNS, "ExtraSpotSpacing", 0f,
            new ConfigDescription(
                "Distance in metres between extra spawn spots. 0 uses the game's own tee spacing.",
                new AcceptableValueRange<float>(0f, 10f)));

        MaxSideSpotDistance = Config.Bind(
            SECTION_SPAWNS, "MaxSideSpotDistance", DEFAULT_MAX_SIDE_SPOT_DISTANCE,
            new ConfigDescription(
                "Furthest a side, rear or elevated extra spawn spot may be from the tee platform, in metres. " +
                "In-between and squeeze spots are always on the platform and ignore this.",
                new AcceptableValueRange<float>(5f, 150f)));

        // In-between and squeeze spots skip this check in Evaluate whatever the setting says.
        RequireClearLineOfFire = Config.Bind(
            SECTION_SPAWNS, "RequireClearLineOfFire", true,
            "Only use extra spawn spots with an unobstructed shot straight ahead, so a ball is not blocked " +
            "by the tower or a wall on tee-off.");

        AllowElevatedRearSpots = Config.Bind(
            SECTION_SPAWNS, "AllowElevatedRearSpots", true,
            "When there is not enough room beside the tee line, also use ground behind the platform that is " +
            "clearly higher than it. Turn off to use only the tee line and the rows beside it.");

        InBetweenSpots = Config.Bind(
            SECTION_SPAWNS, "InBetweenSpots", true,
            "When the normal spawn spots are full, use spots halfway between them on the same platform first " +
            "(about half the normal spacing). They always have valid ground and the same line of fire as the " +
            "normal spots.");

        SqueezeLevels = Config.Bind(
            SECTION_SPAWNS, "SqueezeLevels", 1,
            new ConfigDescription(
                "Last resort so nobody is sent to spectator: after every other spot is used, add spots between " +
                "the in-between ones (1 = quarter steps, about 0.8 m; 2 = eighth steps, very tight). 0 turns it off.",
                new AcceptableValueRange<int>(0, 2)));

        MinSpotGap = Config.Bind(
            SECTION_SPAWNS, "MinSpotGap", 0.8f,
            new ConfigDescription(
                "The closest two squeeze spots may be to each other, in metres.",
                new AcceptableValueRange<float>(0.3f, 3f)));

        PaginateScoreboard = Config.Bind(
            SECTION_LISTS, "PaginateScoreboard", true,
            "Show the Tab scoreboard in pages when there are more players than RowsPerPage. Page with " +
            "the mouse wheel or PageUp / PageDown while it is open.");

        PaginatePauseMenu = Config.Bind(
            SECTION_LISTS, "PaginatePauseMenu", true,
            "Show the Esc menu player list in pages (kick, mute and volume stay reachable on every page).");

        // The upper bound equals the largest allowed lobby, so one page can hold a full lobby.
        RowsPerPage = Config.Bind(
            SECTION_LISTS, "RowsPerPage", DEFAULT_ROWS_PER_PAGE,
            new ConfigDescription(
                "How many players fit on one page of the scoreboard and Esc menu lists.",
                new AcceptableValueRange<int>(4, MAX_MAX_PLAYERS)));

        PublishPresence = Config.Bind(
            SECTION_ADVANCED, "PublishPresence", true,
            "Tell the lobby host that you have this mod by storing its version in your own lobby member data " +
            "(an Epic lobby attribute named MPP). Vanilla players never read it. Lets a host that has this mod " +
            "tell who can use features that need the mod on the player's own machine.");

        ShowLargeLobbiesInFilter = Config.Bind(
            SECTION_GENERAL, "ShowLargeLobbiesInFilter", true,
            "In the lobby browser, make the advanced filter's \"9-16\" player option also match lobbies of " +
            "up to 64 players. Without it, changing any advanced filter hides every lobby above 16 players " +
            "from your search.");

        // 0 turns it off, because IsDebugExhausted returns false for any value of 0 or less.
        DebugOverflowAfterPlayers = Config.Bind(
            SECTION_ADVANCED, "DebugOverflowAfterPlayers", 0,
            new ConfigDescription(
                "Testing aid for the host: pretend the normal spawn spots are full once this many players " +
                "have one, so extra spawn spots can be tested with a few real players. 0 turns it off. Leave at " +
                "0 for normal play.",
                new AcceptableValueRange<int>(0, 100)));

        LogPerformance = Config.Bind(
            SECTION_ADVANCED, "LogPerformance", true,
            "In lobbies of 17 or more players, write a frame-time and network line to the BepInEx log every 30 " +
            "seconds, and a line for every frame longer than a quarter of a second. Useful when reporting lag.");
    }

    private void CreatePersistentComponents()
    {
        GameObject holder = new("MorePlayersPlus");
        // DontDestroyOnLoad keeps this object, and the components on it, alive across scene
        // loads.
        DontDestroyOnLoad(holder);
        holder.AddComponent<ListPager>();
        holder.AddComponent<PresencePublisher>();
        holder.AddComponent<DiagnosticsReporter>();
    }
}
