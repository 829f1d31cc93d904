/*
 * Loads the mod under BepInEx. It binds the settings into static config entries, applies Harmony
 * patches, creates a persistent object carrying the list pager, presence publisher and diagnostics
 * components, and logs which game methods were patched. Other classes read the static entries
 * directly, for example the spot provider's spacing, distance, tier and debug settings, so the
 * entries must be bound before any patched game code runs. The incompatibility attribute makes
 * BepInEx refuse to load this plugin alongside the one with that GUID.
 */
namespace MorePlayersPlus
{
    using System.Collections.Generic;
    using BepInEx;
    using BepInEx.Configuration;
    using BepInEx.Logging;
    using HarmonyLib;
    using MorePlayersPlus.Patches;

    /// <summary>
    /// More Players Plus: raises the player cap and adds extra spawn spots for crowded games,
    /// with Steam presence, diagnostics and paginated lists.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInIncompatibility(MORE_GOLFERS_GUID)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also serves as the Harmony instance id, so every patch applied here is grouped
        /// under it.
        /// </summary>
        public const string GUID = "com.sbg.moreplayersplus";
        public const string NAME = "More Players Plus";
        /// <summary>
        /// VERSION is also the value PresencePublisher writes into Steam lobby member data.
        /// </summary>
        public const string VERSION = "1.0.2";

        // Conflicts with the original mod (not a dependency: that is More Golfers).
        private const string MORE_GOLFERS_GUID = "com.melrovel.moregolfers";
        private const string SECTION_GENERAL = "General";
        private const string SECTION_SPAWNS = "Spawns";
        private const string SECTION_LISTS = "Lists";
        private const string SECTION_ADVANCED = "Advanced";
        private const int DEFAULT_MAX_PLAYERS = 32;
        private const int MIN_MAX_PLAYERS = 1;
        private const int MAX_MAX_PLAYERS = 100;
        /// <summary>
        /// OverflowSpotProvider.ResolveSpacing treats 0 as a signal to derive the spacing from the
        /// vanilla tees.
        /// </summary>
        private const float AUTO_SPACING = 0f;
        private const float DEFAULT_MAX_SIDE_SPOT_DISTANCE = 14f;
        private const int DEFAULT_ROWS_PER_PAGE = 16;

        /// <summary>
        /// Stays null until Awake runs.
        /// </summary>
        internal static ManualLogSource Log;

        // Values read by the patches (kept static so they can be read from anywhere).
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
        internal static ConfigEntry<int> DebugOverflowAfterPlayers;
        internal static ConfigEntry<bool> LogPerformance;

        /// <summary>
        /// Order matters here. Config is bound before patching so patched methods never read an
        /// unbound, null entry, and the patched-method log runs last so it includes the two patches
        /// applied by hand.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            BindConfig();

            var harmony = new Harmony(GUID);
            // PatchAll applies the attribute-declared patch classes in this assembly.
            harmony.PatchAll();

            // These patches are applied by hand rather than through PatchAll.
            PatchLoadValuesLambda.Apply(harmony);

            PatchReserveSpotGuard.Apply(harmony);

            CreatePersistentComponents();

            Log.LogInfo($"{NAME} v{VERSION} loaded. MaxPlayers={MaxPlayersConfig.Value}");
            LogPatchedMethods(harmony);
        }

        private static void LogPatchedMethods(Harmony harmony)
        {
            // Lists every game method that now runs patched.
            var names = new List<string>();
            foreach (var method in harmony.GetPatchedMethods())
            {
                // A method without a declaring type contributes just ".Name", since concatenating
                // null gives an empty string.
                names.Add(method.DeclaringType?.Name + "." + method.Name);
            }
            names.Sort();
            Log.LogInfo($"[Startup] {names.Count} game method(s) patched: {string.Join(", ", names)}");
        }

        /// <summary>The configured limit (for the host; clients take theirs from the lobby).</summary>
        public static int GetCustomMaxPlayers()
        {
            return MaxPlayersConfig.Value;
        }

        /// <summary>
        /// The team limit resolved from the configured player limit (see TeamCap.Resolve).
        /// </summary>
        public static int GetMaxTeamPlayers()
        {
            return TeamCap.Resolve(MaxPlayersConfig.Value);
        }

        private void BindConfig()
        {
            // AcceptableValueRange makes BepInEx clamp the value into range, so a hand-edited file
            // cannot push MaxPlayers outside 1 to 100.
            MaxPlayersConfig = Config.Bind(SECTION_GENERAL, "MaxPlayers", DEFAULT_MAX_PLAYERS,
                new ConfigDescription("Maximum number of players allowed in a lobby (1-100). The game was built for 16: above about 32 it becomes laggy and unstable.",
                    new AcceptableValueRange<int>(MIN_MAX_PLAYERS, MAX_MAX_PLAYERS)));

            // OverflowSpotProvider.BuildState reads these spawn settings when it measures a
            // platform, so a changed value affects only platforms measured after the change.
            ExtraSpotSpacing = Config.Bind(SECTION_SPAWNS, "ExtraSpotSpacing", AUTO_SPACING,
                new ConfigDescription("Distance in metres between extra spawn spots. 0 uses the game's own tee spacing.",
                    new AcceptableValueRange<float>(0f, 10f)));

            // The file key is MaxSideSpotDistance while the field is MaxExtraSpotDistance;
            // changing the key would make existing config files fall back to the default.
            MaxExtraSpotDistance = Config.Bind(SECTION_SPAWNS, "MaxSideSpotDistance", DEFAULT_MAX_SIDE_SPOT_DISTANCE,
                new ConfigDescription("Furthest a side, rear or elevated extra spawn spot may be from the tee platform, in metres. In-between and squeeze spots are always on the platform and ignore this.",
                    new AcceptableValueRange<float>(5f, 150f)));

            RequireClearLineOfFire = Config.Bind(SECTION_SPAWNS, "RequireClearLineOfFire", true,
                "Only use extra spawn spots with an unobstructed shot straight ahead, so a ball is not blocked by the tower or a wall on tee-off.");

            AllowElevatedRearSpots = Config.Bind(SECTION_SPAWNS, "AllowElevatedRearSpots", true,
                "When there is not enough room beside the tee line, also use ground behind the platform that is clearly higher than it. Turn off to use only the tee line and the rows beside it.");

            InBetweenSpots = Config.Bind(SECTION_SPAWNS, "InBetweenSpots", true,
                "When the normal spawn spots are full, use spots halfway between them on the same platform first (about half the normal spacing). They always have valid ground and the same line of fire as the normal spots.");

            SqueezeLevels = Config.Bind(SECTION_SPAWNS, "SqueezeLevels", 1,
                new ConfigDescription("Last resort so nobody is sent to spectator: after every other spot is used, add spots between the in-between ones (1 = quarter steps, about 0.8 m; 2 = eighth steps, very tight). 0 turns it off.",
                    new AcceptableValueRange<int>(0, 2)));

            MinSpotGap = Config.Bind(SECTION_SPAWNS, "MinSpotGap", 0.8f,
                new ConfigDescription("The closest two squeeze spots may be to each other, in metres.",
                    new AcceptableValueRange<float>(0.3f, 3f)));

            PaginateScoreboard = Config.Bind(SECTION_LISTS, "PaginateScoreboard", true,
                "Show the Tab scoreboard in pages when there are more players than RowsPerPage. Page with the mouse wheel or PageUp / PageDown while it is open.");

            PaginatePauseMenu = Config.Bind(SECTION_LISTS, "PaginatePauseMenu", true,
                "Show the Esc menu player list in pages (kick, mute and volume stay reachable on every page).");

            RowsPerPage = Config.Bind(SECTION_LISTS, "RowsPerPage", DEFAULT_ROWS_PER_PAGE,
                new ConfigDescription("How many players fit on one page of the scoreboard and Esc menu lists.",
                    new AcceptableValueRange<int>(4, 64)));

            PublishPresence = Config.Bind(SECTION_ADVANCED, "PublishPresence", true,
                "Tell the lobby host that you have this mod by storing its version in your Steam lobby member data. Vanilla players never read it. Lets a host that has this mod tell who can use features that need the mod on the player's own machine.");

            // OverflowSpotProvider.IsDebugExhausted treats 0 as off.
            DebugOverflowAfterPlayers = Config.Bind(SECTION_ADVANCED, "DebugOverflowAfterPlayers", 0,
                new ConfigDescription("Testing aid for the host: pretend the normal spawn spots are full once this many players have one, so extra spawn spots can be tested with a few real players. 0 turns it off. Leave at 0 for normal play.",
                    new AcceptableValueRange<int>(0, 100)));

            LogPerformance = Config.Bind(SECTION_ADVANCED, "LogPerformance", true,
                "In lobbies of 17 or more players, write a frame-time and network line to the BepInEx log every 30 seconds, and a line for every frame longer than a quarter of a second. Useful when reporting lag.");
        }

        /// <summary>
        /// DontDestroyOnLoad keeps the host object and its three components alive across scene
        /// loads; Awake calls this once.
        /// </summary>
        private void CreatePersistentComponents()
        {
            var host = new UnityEngine.GameObject("MorePlayersPlus");
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<ListPager>();
            host.AddComponent<PresencePublisher>();
            host.AddComponent<DiagnosticsReporter>();
        }
    }
}
