// Stand-in for the golf game's own types (course, tees, menus, lobby, players, console): only
// the members the plug-in uses, written from its calls. The methods that the plug-in patches
// hold the vanilla code its patches look for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[AttributeUsage(AttributeTargets.Method)]
public class CCommandAttribute : Attribute
{
    public CCommandAttribute(string name, string description, bool serverOnly, bool cheat)
    {
        Name = name;
        Description = description;
    }

    public string Name { get; }
    public string Description { get; }
}

/// <summary>
/// The game console: runs the [CCommand] method, in a plug-in the Chainloader loaded, named by a typed
/// line; an argument that does not fit its parameter gets an answer instead of a run.
/// </summary>
public static class GameConsole
{
    public static bool Run(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        MethodInfo command = BepInEx.Bootstrap.Chainloader.PluginInfos.Values
            .Select(p => p.Instance.GetType().Assembly)
            .Distinct()
            .SelectMany(a => a.GetTypes())
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .FirstOrDefault(m => words.Length > 0 && m.GetCustomAttribute<CCommandAttribute>()?.Name == words[0]);
        if (command == null)
        {
            return false;
        }

        object[] arguments;
        try
        {
            arguments = command.GetParameters()
                .Select((p, i) => i + 1 < words.Length
                    ? Convert.ChangeType(words[i + 1], p.ParameterType, CultureInfo.InvariantCulture)
                    : p.DefaultValue)
                .ToArray();
        }
        catch (Exception e) when (e is FormatException || e is OverflowException)
        {
            Debug.Log($"Invalid argument for {words[0]}: {string.Join(" ", words.Skip(1))}");
            return true;
        }

        command.Invoke(null, arguments);
        return true;
    }
}

/// <summary>
/// The game's scenes as the start and the tests load them: a hosted lobby with its menus and HUD,
/// then a hole with its tee platforms on solid ground.
/// </summary>
public static class Scenes
{
    private static int lobbyNumber;

    /// <summary>Hosts a new Epic lobby with the local player, the menus, the scoreboard and the pause menu.</summary>
    public static void HostLobby()
    {
        PlayerLoop.UnloadScene();
        NetworkServer.connections.Clear();
        GameManager.RemotePlayers.Clear();
        NetworkServer.active = NetworkClient.active = true;
        BNetworkManager network = new GameObject("NetworkManager").AddComponent<BNetworkManager>();
        NetworkManager.singleton = network;
        new GameObject("CourseManager").AddComponent<CourseManager>();
        new GameObject("Scoreboard").AddComponent<Scoreboard>();
        PauseMenu pause = new GameObject("PauseMenu").AddComponent<PauseMenu>();
        pause.resumeButton = new GameObject("Resume").AddComponent<Button>();
        pause.exitGameButton = new GameObject("Exit game").AddComponent<Button>();
        pause.allButtons.AddRange(new[] { pause.resumeButton, pause.exitGameButton });

        MatchSetupMenu setup = new GameObject("MatchSetupMenu").AddComponent<MatchSetupMenu>();
        setup.maxPlayersSlider = setup.gameObject.AddComponent<Slider>();
        setup.playerCountRecommendation = new GameObject("Player count recommendation");
        setup.playerCountRecommendation.AddComponent<TMP_Text>().text = "Recommended: 8 players or fewer.";
        setup.playerCountRecommendation.SetActive(false);
        new GameObject("LobbyInitializationMenu").AddComponent<LobbyInitializationMenu>().maxPlayersSlider =
            new GameObject("Max players slider").AddComponent<Slider>();
        LobbyBrowser browser = new GameObject("LobbyBrowser").AddComponent<LobbyBrowser>();
        browser.advancedFilters = browser.gameObject.AddComponent<LobbyBrowserAdvancedFilters>();
        foreach (int size in new[] { 4, 8, 16, 24, 40, 64 })
        {
            browser.foundLobbies.Add(new BEosLobby { Id = $"public-{size}", MaxMembers = size });
        }

        BEosLobby lobby = new BEosLobby { Id = $"lobby-{++lobbyNumber}", MaxMembers = 64, LocalUserId = new ProductUserId("local") };
        BEosLobbyManager.CurrentLobby = lobby;
        GameManager.LocalPlayerInfo = network.ServerAddPlayer(lobby.LocalUserId.Id, new BEosLobbyMember(), true);
    }

    /// <summary>Loads a hole: two tee platforms on ground, a tower in front of one side and a mound behind.</summary>
    public static void LoadHole()
    {
        new GameObject("GolfTeeManager").AddComponent<GolfTeeManager>();
        Box("Ground A", new Vector3(2f, -0.5f, 0f), new Vector3(26f, 1f, 30f));
        Box("Tower", new Vector3(9f, 5f, 4f), new Vector3(2f, 10f, 2f));
        Box("Mound", new Vector3(0f, 1f, -6f), new Vector3(8f, 4f, 2f));
        Box("Ground B", new Vector3(100f, -0.5f, 0f), new Vector3(30f, 1f, 30f));
        foreach ((string name, float x) in new[] { ("Tee platform A", 0f), ("Tee platform B", 100f) })
        {
            GameObject platform = new GameObject(name);
            platform.transform.position = new Vector3(x, 0f, 0f);
            platform.AddComponent<GolfTeeingPlatform>();
        }

        CourseManager.Instance.holeIndex++;
    }

    private static void Box(string name, Vector3 center, Vector3 size)
    {
        GameObject box = new GameObject(name);
        box.transform.position = center;
        box.transform.localScale = size;
        box.AddComponent<Collider>();
    }
}

public abstract class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
{
    protected SingletonBehaviour() => Instance = (T)this;

    public static T Instance { get; private set; }
    public static bool HasInstance => Instance != null;
}

public abstract class SingletonNetworkBehaviour<T> : NetworkBehaviour where T : SingletonNetworkBehaviour<T>
{
    protected SingletonNetworkBehaviour() => Instance = (T)this;

    public static T Instance { get; private set; }
    public static bool HasInstance => Instance != null;
}

public enum MatchState { Lobby, TeeOff, Playing, HoleFinished }

public class CourseManager : SingletonNetworkBehaviour<CourseManager>
{
    public readonly List<PlayerInfo> activePlayers = new List<PlayerInfo>();
    public int holeIndex;
    public MatchState matchState;

    public static int CurrentHoleCourseIndex => Instance.holeIndex;
    public static MatchState MatchState => Instance.matchState;

    public static int CountTotalActivePlayers() => HasInstance ? Instance.activePlayers.Count : 0;

    /// <summary>Starts the hole: every active player reserves a teeing spot.</summary>
    public void ServerReserveTeeingSpots()
    {
        matchState = MatchState.TeeOff;
        foreach (PlayerInfo player in activePlayers)
        {
            ReserveTeeingSpotFor(player);
        }

        static void ReserveTeeingSpotFor(PlayerInfo player)
        {
            TeeingSpot spot = GolfTeeManager.Instance.GetAvailableTeeingSpot();
            if (spot == null)
            {
                throw new InvalidOperationException("No available teeing spot for " + player.name);
            }

            spot.Status = TeeingSpotStatus.Reserved;
            player.teeingSpot = spot;
        }
    }
}

public enum TeeingSpotStatus { Free, Reserved, Occupied }

public class TeeingSpot
{
    public GolfTeeingPlatform teeingPlatform;
    public GolfTee teePrefab;
    public Vector3 teeWorldPosition;
    public Quaternion teeWorldRotation;
    public Vector3 playerWorldPosition;
    public Quaternion playerWorldRotation;

    public TeeingSpotStatus Status { get; set; }
}

public class GolfTee
{
    public Vector3 playerLocalOffset = new Vector3(0f, 0f, -0.8f);

    public Vector3 GetPlayerWorldSpawnPosition(Matrix4x4 teeMatrix) => teeMatrix.MultiplyPoint3x4(playerLocalOffset);
}

public class TeeingPlatformSettings
{
    public GolfTee TeePrefab { get; set; } = new GolfTee();
    public float FirstTeeOffset { get; set; } = 3f;
    public float TeeVerticalOffset { get; set; }
    public float DistanceBetweenTees { get; set; } = 2f;
    public int MaxTeeCount { get; set; } = 4;
}

public class GolfTeeingPlatform : MonoBehaviour
{
    public TeeingSpot[] teeingSpots;

    public bool IsActive { get; set; } = true;
    public int MinPlayerCount { get; set; }
    public TeeingPlatformSettings Settings { get; set; } = new TeeingPlatformSettings();

    /// <summary>Lays out the vanilla tees in a line along the platform, centred on it.</summary>
    private void Awake()
    {
        teeingSpots = new TeeingSpot[Settings.MaxTeeCount];
        Quaternion rotation = transform.rotation;
        for (int i = 0; i < teeingSpots.Length; i++)
        {
            float x = (i - (teeingSpots.Length - 1) / 2f) * Settings.DistanceBetweenTees;
            Vector3 tee = transform.position + transform.right * x + Vector3.up * Settings.TeeVerticalOffset;
            teeingSpots[i] = new TeeingSpot
            {
                teeingPlatform = this,
                teePrefab = Settings.TeePrefab,
                teeWorldPosition = tee,
                teeWorldRotation = rotation,
                playerWorldPosition = Settings.TeePrefab.GetPlayerWorldSpawnPosition(Matrix4x4.TRS(tee, rotation, Vector3.one)),
                playerWorldRotation = rotation
            };
        }

        GolfTeeManager.Instance.allTeeingPlaforms.Add(this);
    }

    public int GetAvailableTeeingSpotCount()
    {
        int count = 0;
        foreach (TeeingSpot spot in teeingSpots)
        {
            if (spot.Status == TeeingSpotStatus.Free)
            {
                count++;
            }
        }

        return count;
    }
}

public class GolfTeeManager : SingletonBehaviour<GolfTeeManager>
{
    public readonly List<GolfTeeingPlatform> allTeeingPlaforms = new List<GolfTeeingPlatform>();

    public TeeingSpot GetAvailableTeeingSpot() => GetAvailableTeeingSpotInternal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private TeeingSpot GetAvailableTeeingSpotInternal()
    {
        foreach (GolfTeeingPlatform platform in allTeeingPlaforms)
        {
            if (!platform.IsActive || platform.teeingSpots == null)
            {
                continue;
            }

            foreach (TeeingSpot spot in platform.teeingSpots)
            {
                if (spot.Status == TeeingSpotStatus.Free)
                {
                    return spot;
                }
            }
        }

        return null;
    }
}

public class ScoreboardEntry : MonoBehaviour
{
}

public class Scoreboard : SingletonBehaviour<Scoreboard>
{
    public readonly List<ScoreboardEntry> entries = new List<ScoreboardEntry>();
    public readonly List<ScoreboardEntry> redTeamEntries = new List<ScoreboardEntry>();
    public readonly List<ScoreboardEntry> blueTeamEntries = new List<ScoreboardEntry>();
    public bool visible;

    public static bool IsVisible => HasInstance && Instance.visible;

    public void MarkDirty() => Refresh();

    /// <summary>Shows one row for each active player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh()
    {
        int players = CourseManager.CountTotalActivePlayers();
        while (entries.Count < players)
        {
            GameObject row = new GameObject("Scoreboard row " + entries.Count);
            row.transform.parent = transform;
            entries.Add(row.AddComponent<ScoreboardEntry>());
        }

        for (int i = 0; i < entries.Count; i++)
        {
            entries[i].gameObject.SetActive(i < players);
        }
    }
}

public class PlayerVolumeSlider : MonoBehaviour
{
    public Slider Slider { get; set; }
}

public class PauseMenuPlayerEntry : MonoBehaviour
{
    public PlayerVolumeSlider volumeSlider;
    public Button kickButton;
    public Button muteButton;

    public void SetVerticalNavigationTarget(PauseMenuPlayerEntry target, bool upwards) =>
        SetVerticalNavigationTarget(target.volumeSlider.Slider, upwards);

    public void SetVerticalNavigationTarget(Selectable target, bool upwards)
    {
        Navigation navigation = volumeSlider.Slider.navigation;
        if (upwards)
        {
            navigation.selectOnUp = target;
        }
        else
        {
            navigation.selectOnDown = target;
        }

        volumeSlider.Slider.navigation = navigation;
    }
}

public class PauseMenu : SingletonBehaviour<PauseMenu>
{
    public readonly List<PauseMenuPlayerEntry> playerEntries = new List<PauseMenuPlayerEntry>();
    public readonly List<Button> allButtons = new List<Button>();
    public Button exitGameButton;
    public Button resumeButton;
    public bool isPaused;

    public static bool IsPaused => HasInstance && Instance.isPaused;

    /// <summary>Shows one row for each active player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlayerEntries()
    {
        int players = CourseManager.CountTotalActivePlayers();
        while (playerEntries.Count < players)
        {
            GameObject row = new GameObject("Player row " + playerEntries.Count);
            row.transform.parent = transform;
            PauseMenuPlayerEntry entry = row.AddComponent<PauseMenuPlayerEntry>();
            entry.volumeSlider = row.AddComponent<PlayerVolumeSlider>();
            entry.volumeSlider.Slider = row.AddComponent<Slider>();
            entry.kickButton = row.AddComponent<Button>();
            entry.muteButton = row.AddComponent<Button>();
            playerEntries.Add(entry);
        }

        for (int i = 0; i < playerEntries.Count; i++)
        {
            playerEntries[i].gameObject.SetActive(i < players);
        }
    }
}

public enum PlayerTeam { Red, Blue }

public class MatchSetupMenu : MonoBehaviour
{
    public Slider maxPlayersSlider;
    public GameObject playerCountRecommendation;
    public int maxPlayers;
    public readonly Dictionary<PlayerTeam, int> teamSizes = new Dictionary<PlayerTeam, int> { [PlayerTeam.Red] = 0, [PlayerTeam.Blue] = 0 };
    public string teamChangeFailureMessage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStartClient()
    {
        maxPlayersSlider.minValue = 2f;
        maxPlayersSlider.maxValue = 16f;
    }

    /// <summary>Applies the saved or chosen value through the server's clamp.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadValues(int savedMaxPlayers)
    {
        Action<int> apply = value => maxPlayers = Math.Min(value, 16);
        apply(savedMaxPlayers);
        BNetworkManager.MaxPlayers = maxPlayers;
    }

    /// <summary>The slider's value-changed handler: the warning follows it and the server applies it.</summary>
    public void OnMaxPlayersSliderMoved(float value)
    {
        maxPlayersSlider.value = value;
        OnMaxPlayersSliderValueChange();
        LoadValues((int)maxPlayersSlider.value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMaxPlayersSliderValueChange()
    {
        playerCountRecommendation.SetActive(maxPlayersSlider.value > 8f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSetTeam(PlayerTeam team) => teamSizes[team] < 15;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DisplayTeamChangeFailureMessage()
    {
        teamChangeFailureMessage = string.Format("That team is full: at most {0} players per team.", 15);
    }

    public bool TrySetTeam(PlayerTeam team)
    {
        if (!CanSetTeam(team))
        {
            DisplayTeamChangeFailureMessage();
            return false;
        }

        teamSizes[team]++;
        return true;
    }
}

public class LobbyInitializationMenu : MonoBehaviour
{
    public Slider maxPlayersSlider;
    public int maxPlayers;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadSaveDataAndInitialize(int savedMaxPlayers)
    {
        maxPlayersSlider.minValue = 2f;
        maxPlayersSlider.maxValue = 16f;
        Action<int> apply = value => maxPlayers = Math.Min(value, 16);
        apply(savedMaxPlayers);
        maxPlayersSlider.value = maxPlayers;
    }
}

public class LobbyBrowserAdvancedFilters : MonoBehaviour
{
    public struct FilterData
    {
        public int MaxPlayerCount;
    }

    public FilterData filterData;

    /// <summary>
    /// Chooses a player-count option such as "9-16": its upper bound is the filter's maximum. Returns
    /// false, and keeps the filter, when the bound is not a number.
    /// </summary>
    public bool SetPlayerCountOption(string option)
    {
        if (!int.TryParse(option.Substring(option.IndexOf('-') + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int bound))
        {
            return false;
        }

        filterData.MaxPlayerCount = bound;
        return true;
    }
}

public class LobbyBrowser : MonoBehaviour
{
    /// <summary>The public lobbies the Epic lobby search returned.</summary>
    public readonly List<BEosLobby> foundLobbies = new List<BEosLobby>();
    public LobbyBrowserAdvancedFilters advancedFilters;

    public List<BEosLobby> Search() => FilterLobbies(foundLobbies);

    /// <summary>Keeps the lobbies whose size fits the advanced filter's player option.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<BEosLobby> FilterLobbies(List<BEosLobby> lobbies)
    {
        List<BEosLobby> matches = new List<BEosLobby>();
        foreach (BEosLobby lobby in lobbies)
        {
            if (lobby.MaxMembers <= advancedFilters.filterData.MaxPlayerCount)
            {
                matches.Add(lobby);
            }
        }

        return matches;
    }
}

public class MatchSetupRules : SingletonNetworkBehaviour<MatchSetupRules>
{
    public enum Rule { HitOtherPlayersBalls }

    public readonly Dictionary<Rule, bool> values = new Dictionary<Rule, bool>();

    public static bool GetValueAsBool(Rule rule) => Instance.values.TryGetValue(rule, out bool value) && value;
}

public class LayerSettings
{
    public int StationaryBallLayer { get; set; } = 8;
    public int DynamicBallLayer { get; set; } = 9;
    public int PlayerLayer { get; set; } = 10;
    public int HittablesLayer { get; set; } = 11;
}

public class GolfSettings
{
    public Vector3 GetLocalPlayerEffectiveSwingHitBoxSize() => new Vector3(1.5f, 1.5f, 1.5f);
    public Vector3 GetLocalPlayerEffectiveSwingHitBoxLocalCenter() => new Vector3(0f, 0.75f, 0.75f);
}

public static class GameManager
{
    public static LayerSettings LayerSettings { get; set; } = new LayerSettings();
    public static GolfSettings GolfSettings { get; set; } = new GolfSettings();
    public static PlayerInfo LocalPlayerInfo { get; set; }
    public static List<PlayerInfo> RemotePlayers { get; } = new List<PlayerInfo>();
}

public class ProjectileSettings
{
    public bool CanBeHitBySwingProjectiles { get; set; } = true;
}

public class Hittable : MonoBehaviour
{
    public ProjectileSettings ProjectileSettings { get; set; } = new ProjectileSettings();
}

public class BPredictedRigidbodySettings
{
    public float PositionCorrectionThreshold { get; set; } = 0.1f;
    public float RotationCorrectionThreshold { get; set; } = 5f;
    public float SmoothingDecayRate { get; set; } = 10f;
    public string ReconciliationCollisionDetectionMode { get; set; } = "Discrete";
}

public class BPredictedRigidbody : MonoBehaviour
{
    public bool suppressCorrections;
    public BPredictedRigidbodySettings settings;
    public bool IsApplyingVisualSmoothing { get; set; }
}

public class Entity
{
    public BPredictedRigidbody PredictedRigidbody { get; set; }
}

public class GolfBall : MonoBehaviour
{
    public Rigidbody Rigidbody => GetComponent<Rigidbody>();
    public Entity AsEntity { get; } = new Entity();
}

public class PlayerMovement : MonoBehaviour
{
    public Collider UprightCollider { get; set; } = new Collider();
    public Collider HittableCollider { get; set; } = new Collider();
}

public class PlayerInfo : NetworkBehaviour
{
    public TeeingSpot teeingSpot;

    public PlayerMovement Movement => GetComponent<PlayerMovement>();
    public Hittable AsHittable => GetComponent<Hittable>();
}

public class BNetworkManager : NetworkManager
{
    public static new BNetworkManager singleton => NetworkManager.singleton as BNetworkManager;
    public static int MaxPlayers { get; set; } = 16;

    public readonly Dictionary<int, ulong> playerGuidPerConnectionId = new Dictionary<int, ulong>();
    public readonly Dictionary<int, ProductUserId> productUserIdPerConnectionId = new Dictionary<int, ProductUserId>();

    /// <summary>
    /// A player joins the hosted lobby: a Mirror connection, an Epic member, a player object in the
    /// course, and a place on the red team, or on the blue one when red is full.
    /// </summary>
    public PlayerInfo ServerAddPlayer(string userId, BEosLobbyMember member, bool isLocal)
    {
        int connectionId = NetworkServer.connections.Count;
        NetworkServer.connections[connectionId] = new NetworkConnectionToClient(connectionId);
        ProductUserId productUserId = new ProductUserId(userId);
        productUserIdPerConnectionId[connectionId] = productUserId;
        playerGuidPerConnectionId[connectionId] = (ulong)(1000 + connectionId);
        BEosLobbyManager.CurrentLobby.Members[productUserId] = member;

        GameObject body = new GameObject(userId);
        body.AddComponent<Rigidbody>();
        body.AddComponent<PlayerMovement>();
        body.AddComponent<Hittable>();
        PlayerInfo player = body.AddComponent<PlayerInfo>();
        player.isLocalPlayer = isLocal;
        CourseManager.Instance.activePlayers.Add(player);
        if (!isLocal)
        {
            GameManager.RemotePlayers.Add(player);
        }

        foreach (MatchSetupMenu menu in FindObjectsByType<MatchSetupMenu>(FindObjectsSortMode.None))
        {
            if (!menu.TrySetTeam(PlayerTeam.Red))
            {
                menu.TrySetTeam(PlayerTeam.Blue);
            }
        }

        return player;
    }

    public bool ServerTryGetEosPlayerProductUserId(NetworkConnectionToClient connection, out ProductUserId productUserId) =>
        productUserIdPerConnectionId.TryGetValue(connection.connectionId, out productUserId);
}

public class BEosAttribute
{
    public BEosAttribute(string key, string value, LobbyAttributeVisibility visibility)
    {
        Key = key;
        StringValue = value;
        Visibility = visibility;
    }

    public string Key { get; }
    public string StringValue { get; }
    public LobbyAttributeVisibility Visibility { get; }
}

public class BEosLobbyMember
{
    public Dictionary<string, BEosAttribute> Attributes { get; } = new Dictionary<string, BEosAttribute>();
}

public class BEosLobby
{
    public enum OngoingProcessStatus { None, Joining, Updating, Leaving }

    public string Id { get; set; }
    public int MaxMembers { get; set; }
    public ProductUserId LocalUserId { get; set; }
    public OngoingProcessStatus ProcessStatus { get; set; }
    public Dictionary<ProductUserId, BEosLobbyMember> Members { get; } = new Dictionary<ProductUserId, BEosLobbyMember>();
    public int MemberCount => Members.Count;

    public bool IsValid() => !string.IsNullOrEmpty(Id);

    public void SetOwnMemberAttribute(BEosAttribute attribute) =>
        Members[LocalUserId].Attributes[attribute.Key] = attribute;
}

public static class BEosLobbyManager
{
    public static BEosLobby CurrentLobby { get; set; }
}
