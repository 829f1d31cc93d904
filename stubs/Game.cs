// Stand-in for the golf game's own types (course, tees, menus, lobby, players, console): only
// the members the plug-in uses, written from its calls. The methods that the plug-in patches
// hold the vanilla code its patches look for.
using System;
using System.Collections.Generic;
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
}

public class LobbyBrowser : MonoBehaviour
{
    /// <summary>Keeps the lobbies whose size fits the advanced filter's player option.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<BEosLobby> FilterLobbies(List<BEosLobby> lobbies, LobbyBrowserAdvancedFilters.FilterData filter)
    {
        List<BEosLobby> matches = new List<BEosLobby>();
        foreach (BEosLobby lobby in lobbies)
        {
            if (lobby.MaxMembers <= filter.MaxPlayerCount)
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
