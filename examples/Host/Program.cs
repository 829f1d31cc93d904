// The start: loads More Players Plus through the stand-in Chainloader as BepInEx does, hosts a
// lobby on the stand-in game, and plays the game's part from typed lines (see the README).
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Epic.OnlineServices.Lobby;
using UnityEngine;
using UnityEngine.InputSystem;

// One frame at 60 frames per second; ShowLists and the start always step by it, and frames uses it
// unless given another delta.
const float FRAME = 1f / 60f;
const string USAGE = "usage: console <command> [args] | setup | create | slider <n> | players <n> | team <red|blue> | " +
                     "search <option> | teeoff | tab | esc | wheel <d> | pgdn | pgup | frames <n> [dt] | quit";

// Loading this plug-in first puts its GUID in Chainloader.PluginInfos. A later plug-in that names
// that GUID as incompatible is then refused and logged instead of added.
if (args.Contains("--with-moregolfers"))
{
    Chainloader.LoadPlugin(typeof(MoreGolfersPlugin));
}

Chainloader.LoadPlugins(Assembly.Load("MorePlayersPlus"));
// HostLobby must come first, since it creates the CourseManager whose hole index LoadHole
// increments.
Scenes.HostLobby();
Scenes.LoadHole();
// Both devices exist before the first frame, so the wheel, pgdn and pgup commands have a
// Mouse.current and a Keyboard.current to write to.
Mouse.current = new Mouse();
Keyboard.current = new Keyboard();
PlayerLoop.Step(FRAME);

// Takes the first object FindObjectsByType returns, in no set order; indexing the empty array
// throws when none exists.
T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None)[0];
MatchSetupMenu setup = Find<MatchSetupMenu>();
LobbyInitializationMenu create = Find<LobbyInitializationMenu>();
// setup and create set this to the menu they opened; slider drives the one opened last and falls
// to the usage line while it is null.
MonoBehaviour openMenu = null;

void ShowLists()
{
    PlayerLoop.Step(FRAME);
    if (Scoreboard.IsVisible)
    {
        Console.WriteLine("scoreboard rows: " + Rows(Scoreboard.Instance.entries.Select(e => e.gameObject)));
    }

    if (PauseMenu.IsPaused)
    {
        Console.WriteLine("pause menu rows: " + Rows(PauseMenu.Instance.playerEntries.Select(e => e.gameObject)));
    }

    Console.WriteLine("label: " + (GUI.Drawn.LastOrDefault() ?? "(none)"));
}

// Numbers the rows from 1 and keeps the active ones: rows that are active, inactive, active give
// "1 3".
string Rows(System.Collections.Generic.IEnumerable<GameObject> rows) =>
    string.Join(" ", rows.Select((row, i) => row.activeSelf ? (i + 1).ToString() : null).Where(i => i != null));

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    int number = 0;
    // number stays 0 when the second word is missing or not an integer, and the cases guarded by
    // hasNumber then fall through to the usage line.
    bool hasNumber = words.Length > 1 && int.TryParse(words[1], out number);
    switch (words.FirstOrDefault())
    {
        case "console" when words.Length > 1:
            // Everything after the first space goes to GameConsole.Run, which splits it again;
            // false means no [CCommand] method has that name.
            if (!GameConsole.Run(line.Substring(line.IndexOf(' ') + 1)))
            {
                Console.WriteLine("no such console command: " + words[1]);
            }

            break;
        case "setup":
            openMenu = setup;
            setup.OnStartClient();
            Console.WriteLine($"match setup: max players slider up to {setup.maxPlayersSlider.maxValue}");
            break;
        case "create":
            openMenu = create;
            // The creation menu starts from the server's current maximum as its saved value.
            create.LoadSaveDataAndInitialize(BNetworkManager.MaxPlayers);
            Console.WriteLine($"lobby creation: max players slider up to {create.maxPlayersSlider.maxValue}");
            break;
        case "slider" when hasNumber && openMenu == setup:
            // In the stub, slider 12 gives slider 12, server maximum Math.Min(12, 16) = 12, and
            // the recommendation shown since 12 > 8.
            setup.OnMaxPlayersSliderMoved(number);
            Console.WriteLine($"slider {setup.maxPlayersSlider.value}, server max players {BNetworkManager.MaxPlayers}, recommendation " +
                              (setup.playerCountRecommendation.activeSelf
                                  ? "shown: " + setup.playerCountRecommendation.GetComponent<TMPro.TMP_Text>().text
                                  : "hidden"));
            break;
        case "slider" when hasNumber && openMenu == create:
            // The number is fed in as the saved value, so the printed lobby maximum is that value
            // after the method's clamp.
            create.LoadSaveDataAndInitialize(number);
            Console.WriteLine($"slider {create.maxPlayersSlider.value}, lobby max players {create.maxPlayers}");
            break;
        case "players" when hasNumber:
            // Adds players only until the count reaches number and never removes any; with 3
            // players, players 5 adds player3 and player4.
            for (int i = CourseManager.Instance.activePlayers.Count; i < number; i++)
            {
                BEosLobbyMember member = new();
                // Even indices get a public MPP attribute of 1.1.1 and odd ones none, so members
                // with and without it join together.
                if (i % 2 == 0)
                {
                    member.Attributes["MPP"] = new BEosAttribute("MPP", "1.1.1", LobbyAttributeVisibility.Public);
                }

                ((BNetworkManager)Mirror.NetworkManager.singleton).ServerAddPlayer("player" + i, member, false);
            }

            // ServerAddPlayer puts each player on red, or on blue when red refuses, so these sizes
            // show where the team limit took hold.
            Console.WriteLine($"{CourseManager.CountTotalActivePlayers()} players; red {setup.teamSizes[PlayerTeam.Red]}, " +
                              $"blue {setup.teamSizes[PlayerTeam.Blue]}");
            break;
        // The team name matches without regard to case, so red and RED both work.
        case "team" when words.Length > 1 && Enum.TryParse(words[1], true, out PlayerTeam team):
            Console.WriteLine(setup.TrySetTeam(team)
                ? $"joined {team}: {setup.teamSizes[team]} players"
                : setup.teamChangeFailureMessage);
            break;
        // Needs a dash and a numeric bound, else the usage line prints. With search 9-16 the bound
        // is 16, and the unpatched filter keeps 4, 8 and 16 of the seeded 4, 8, 16, 24, 40 and 64.
        case "search" when words.Length > 1 && words[1].Contains('-') && Find<LobbyBrowser>() is LobbyBrowser browser &&
                           browser.advancedFilters.SetPlayerCountOption(words[1]):
            Console.WriteLine("lobbies found (max players): " + string.Join(" ", browser.Search().Select(l => l.MaxMembers)));
            break;
        case "teeoff":
            // The stub's reservation throws once players outnumber the free spots, eight over two
            // platforms of four; a player left with a null spot prints as spectating.
            CourseManager.Instance.ServerReserveTeeingSpots();
            foreach (PlayerInfo player in CourseManager.Instance.activePlayers)
            {
                TeeingSpot spot = player.teeingSpot;
                Console.WriteLine(spot == null
                    ? $"{player.name}: spectates"
                    : $"{player.name}: {spot.teeingPlatform.name} at {spot.teeWorldPosition}");
            }

            break;
        case "tab":
            Scoreboard.Instance.visible = !Scoreboard.Instance.visible;
            // MarkDirty rebuilds the rows for the current player count before ShowLists lists
            // them.
            Scoreboard.Instance.MarkDirty();
            ShowLists();
            break;
        case "esc":
            PauseMenu.Instance.isPaused = !PauseMenu.Instance.isPaused;
            // Rebuilds the pause menu's player rows for the current player count before they are
            // listed.
            PauseMenu.Instance.UpdatePlayerEntries();
            ShowLists();
            break;
        case "wheel" when hasNumber:
            // The scroll is set before the frame ShowLists steps, so input read during that frame
            // sees it.
            Mouse.current.scroll.Value = new Vector2(0f, number);
            ShowLists();
            break;
        case "pgdn":
            Keyboard.current.pageDownKey.wasPressedThisFrame = true;
            ShowLists();
            break;
        case "pgup":
            Keyboard.current.pageUpKey.wasPressedThisFrame = true;
            ShowLists();
            break;
        case "frames" when hasNumber:
            // A third word sets the step in seconds, parsed with the invariant culture so 0.5
            // reads alike everywhere. For example, frames 3 0.5 steps three frames of 0.5 s; a
            // missing or bad value uses FRAME.
            float delta = words.Length > 2 && float.TryParse(words[2], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float seconds) ? seconds : FRAME;
            for (int i = 0; i < number; i++)
            {
                PlayerLoop.Step(delta);
            }

            Console.WriteLine($"{number} frame(s) of {delta} s");
            break;
        case "quit":
            // Ends the program, as the end of input does when ReadLine returns null.
            return;
        default:
            // Reached by unknown words, an empty line, and commands whose guard fails, such as
            // slider without a number.
            Console.WriteLine(USAGE);
            break;
    }
}
