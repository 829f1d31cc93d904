/*
 * Runs end-to-end checks of the loaded plug-in inside the game scene that PluginFixture prepares.
 * The checks cover config loading and clamping, the slider and team caps, lobby filtering,
 * tee-spot overflow, the paged scoreboard and pause menu, presence markers, diagnostics and the
 * console commands. Every test shares one plug-in instance, one set of settings and one log file,
 * so a test that changes a setting puts it back in a finally block. Many log assertions first
 * record the log length and then search only the text written after it. NewHoleWithPlayers
 * rebuilds a hosted lobby and hole with a given head count, and PlayerLoop.Step then advances time
 * so the per-frame components react.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Epic.OnlineServices.Lobby;
using MorePlayersPlus.Patches;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MorePlayersPlus.Tests;

[Collection("plugin")]
public class JobTests
{
    [Fact]
    public void LoadWritesEverySettingClampsAndPatches()
    {
        // The fixture's .cfg held only two keys in two sections, so finding all four section
        // headers and PublishPresence shows that loading wrote every setting back with its
        // default.
        string cfg = File.ReadAllText(PluginFixture.ConfigPath);
        foreach (string section in new[] { "[General]", "[Spawns]", "[Lists]", "[Advanced]" })
        {
            Assert.Contains(section, cfg);
        }

        Assert.Contains("PublishPresence = true", cfg);
        // The fixture wrote MaxPlayers = 500 and RowsPerPage = 2, so 64 and 4 here show that both
        // were clamped into range on load.
        Assert.Equal(64, Plugin.GetCustomMaxPlayers());
        Assert.Equal(4, Plugin.RowsPerPage.Value);
        Assert.Contains("More Players Plus v1.1.1 loaded. MaxPlayers=64", PluginFixture.Log);
        Assert.Contains("game method(s) patched:", PluginFixture.Log);
        // The reporter and the publisher are expected on the same GameObject as the ListPager, so
        // finding that one component locates all three.
        GameObject holder = PluginFixture.Find<ListPager>().gameObject;
        Assert.NotNull(holder.GetComponent<DiagnosticsReporter>());
        Assert.NotNull(holder.GetComponent<PresencePublisher>());
    }

    [Fact]
    public void MatchSetupSliderReachesMaxPlayers()
    {
        MatchSetupMenu setup = PluginFixture.Find<MatchSetupMenu>();
        setup.OnStartClient();
        // 64 is the clamped MaxPlayers from the fixture's config, and OnStartClient runs before
        // the slider is read.
        Assert.Equal(64f, setup.maxPlayersSlider.maxValue);
    }

    [Fact]
    public void LobbyCreationSliderReachesMaxPlayersAndKeepsTheValue()
    {
        LobbyInitializationMenu create = PluginFixture.Find<LobbyInitializationMenu>();
        // Passing 40, which is below the new maximum of 64, checks that initialization keeps the
        // saved value as it is.
        create.LoadSaveDataAndInitialize(40);
        Assert.Equal(64f, create.maxPlayersSlider.maxValue);
        Assert.Equal(40, create.maxPlayers);
    }

    [Fact]
    public void WarningShowsAbove32Only()
    {
        MatchSetupMenu setup = PluginFixture.Find<MatchSetupMenu>();
        setup.OnStartClient();
        // 33 is the first value above 32: the handler must show the warning and also push the
        // count into BNetworkManager.MaxPlayers, and moving back to 32 must clear the text.
        setup.OnMaxPlayersSliderMoved(33);
        TMPro.TMP_Text text = setup.playerCountRecommendation.GetComponent<TMPro.TMP_Text>();
        Assert.Contains("More than 32 players", text.text);
        Assert.Equal(33, BNetworkManager.MaxPlayers);
        setup.OnMaxPlayersSliderMoved(32);
        Assert.DoesNotContain("More than 32 players", text.text);
    }

    [Fact]
    public void LobbyFilterShowsLargeLobbiesOnlyWhenSet()
    {
        LobbyBrowser browser = PluginFixture.Find<LobbyBrowser>();
        // With ShowLargeLobbiesInFilter on, as the other tests leave it, the 9-16 bucket also
        // lists a lobby of 40. Turning it off limits the same bucket to 16, matching
        // LobbyFilterCap.Resolve in RuleTests.
        browser.advancedFilters.SetPlayerCountOption("9-16");
        Assert.Contains(40, browser.Search().Select(l => l.MaxMembers));
        Plugin.ShowLargeLobbiesInFilter.Value = false;
        try
        {
            Assert.DoesNotContain(40, browser.Search().Select(l => l.MaxMembers));
            Assert.Contains(16, browser.Search().Select(l => l.MaxMembers));
        }
        finally
        {
            Plugin.ShowLargeLobbiesInFilter.Value = true;
        }
    }

    [Fact]
    public void PublicCallsGiveLiveValues()
    {
        // The getters read the setting on each call, so a change of MaxPlayersConfig to 20 is seen
        // at once by both, and 64 is put back afterwards.
        Assert.Equal(64, Plugin.GetMaxTeamPlayers());
        Plugin.MaxPlayersConfig.Value = 20;
        try
        {
            Assert.Equal(20, Plugin.GetCustomMaxPlayers());
            Assert.Equal(20, Plugin.GetMaxTeamPlayers());
        }
        finally
        {
            Plugin.MaxPlayersConfig.Value = 64;
        }
    }

    [Fact]
    public void IncompatiblePluginIsRefused()
    {
        // The fixture has already registered this plug-in, so its entry is taken out to let
        // LoadPlugin try it again, and the conflicting plug-in is loaded first so that the clash
        // exists.
        var own = Chainloader.PluginInfos["com.mivatix.moreplayersplus"];
        Chainloader.PluginInfos.Remove("com.mivatix.moreplayersplus");
        try
        {
            Assert.NotNull(Chainloader.LoadPlugin(typeof(MoreGolfersPlugin)));
            // A null result means the loader refused the plug-in, and the log line names the
            // conflicting id.
            Assert.Null(Chainloader.LoadPlugin(typeof(Plugin)));
            Assert.Contains("incompatible with: com.othermodder.moregolfers", PluginFixture.Log);
        }
        finally
        {
            // Dropping the other plug-in's entry and restoring the saved one leaves the loader the
            // way the remaining tests expect.
            Chainloader.PluginInfos.Remove("com.othermodder.moregolfers");
            Chainloader.PluginInfos["com.mivatix.moreplayersplus"] = own;
        }
    }

    [Fact]
    public void TeamHoldsMaxPlayersAndTheMessageQuotesIt()
    {
        MatchSetupMenu setup = PluginFixture.Find<MatchSetupMenu>();
        // 15 is the team cap TeamCap.Resolve keeps for small limits (see RuleTests), but here 15
        // must still leave room under a cap of 64, while 64 fills the team and the failure text
        // quotes the cap.
        setup.teamSizes[PlayerTeam.Red] = 15;
        Assert.True(setup.TrySetTeam(PlayerTeam.Red));
        setup.teamSizes[PlayerTeam.Red] = 64;
        Assert.False(setup.TrySetTeam(PlayerTeam.Red));
        Assert.Contains("at most 64 players", setup.teamChangeFailureMessage);
    }

    [Fact]
    public void FullPlatformsGiveExtraSpotsInTierOrder()
    {
        // With 20 players, the asserts expect the first 8 on the platforms' own spots and the
        // other 12 on extra spots, all at distinct positions.
        NewHoleWithPlayers(20);
        // The log length is taken before the call so that only lines written by this reservation
        // are searched.
        int mark = PluginFixture.Log.Length;
        CourseManager.Instance.ServerReserveTeeingSpots();

        TeeingSpot[] spots = CourseManager.Instance.activePlayers.Select(p => p.teeingSpot).ToArray();
        Assert.All(spots, Assert.NotNull);
        Assert.Equal(20, spots.Select(s => s.teeWorldPosition).Distinct().Count());
        Assert.All(spots.Take(8), s => Assert.False(OverflowSpotProvider.IsExtraSpot(s)));
        string[] tiers = spots.Skip(8).Select(OverflowSpotProvider.DescribeSpot).ToArray();
        Assert.Equal("InBetween", tiers[0]);
        Assert.Equal("SideLine", tiers[^1]);
        // Sorting by the SpotTier enum must give the same sequence, so extra spots are handed out
        // tier by tier from InBetween to SideLine, and the first of them, spots[8], sits at the
        // origin.
        Assert.Equal(tiers.OrderBy(t => System.Enum.Parse<SpotTier>(t)), tiers);
        Assert.Equal(new Vector3(0f, 0f, 0f), spots[8].teeWorldPosition);
        Assert.Contains("kind=SideLine", PluginFixture.Log.Substring(mark));
    }

    [Fact]
    public void DebugOverflowUsesExtraSpotsAfterThatManyPlayers()
    {
        NewHoleWithPlayers(4);
        // With the debug setting at 2, overflow starts after the second player even though the
        // platforms hold 8, which gives false, false, true, true for 4 players.
        Plugin.DebugOverflowAfterPlayers.Value = 2;
        try
        {
            CourseManager.Instance.ServerReserveTeeingSpots();
        }
        finally
        {
            Plugin.DebugOverflowAfterPlayers.Value = 0;
        }

        bool[] extra = CourseManager.Instance.activePlayers.Select(p => OverflowSpotProvider.IsExtraSpot(p.teeingSpot)).ToArray();
        Assert.Equal(new[] { false, false, true, true }, extra);
    }

    [Fact]
    public void PlayerWithNoSpotLeftSpectatesWithinTheDistanceLimit()
    {
        // Only side-line spots remain: in-between, elevated rear and squeeze are turned off, and
        // side spots are limited to 5 units. For 14 players, 8 fill normal spots, 4 get side spots
        // at x 5, 105, -5 and 95, and the last 2 get null, which is logged as spectating.
        Plugin.MaxSideSpotDistance.Value = 5f;
        Plugin.InBetweenSpots.Value = Plugin.AllowElevatedRearSpots.Value = false;
        Plugin.SqueezeLevels.Value = 0;
        try
        {
            NewHoleWithPlayers(14);
            CourseManager.Instance.ServerReserveTeeingSpots();
        }
        finally
        {
            // These are the values the rest of the suite runs with, and the diagnostics header
            // check expects MaxSideSpotDistance=14.
            Plugin.MaxSideSpotDistance.Value = 14f;
            Plugin.InBetweenSpots.Value = Plugin.AllowElevatedRearSpots.Value = true;
            Plugin.SqueezeLevels.Value = 1;
        }

        TeeingSpot[] spots = CourseManager.Instance.activePlayers.Select(p => p.teeingSpot).ToArray();
        Assert.Equal(new[] { 5f, 105f, -5f, 95f }, spots.Skip(8).Take(4).Select(s => s.teeWorldPosition.x));
        Assert.Equal(new TeeingSpot[] { null, null }, spots.Skip(12));
        Assert.Contains("That player will spectate", PluginFixture.Log);
    }

    [Fact]
    public void ScoreboardShowsOnePageAndTurnsPages()
    {
        // 6 players at 4 rows per page make two pages, rows 0-3 and rows 4-5.
        NewHoleWithPlayers(6);
        Scoreboard.Instance.visible = true;
        Scoreboard.Instance.MarkDirty();
        // Page Down on page 1 moves to page 2, and a wheel scroll of +1 afterwards moves back to
        // page 1.
        Keyboard.current.pageDownKey.wasPressedThisFrame = true;
        PlayerLoop.Step(PluginFixture.FRAME);
        Assert.Equal(new[] { 4, 5 }, Shown(Scoreboard.Instance.entries));
        // GUI.Drawn.Last() is the most recently drawn label, which carries the row range and the
        // page count.
        Assert.Contains("Players 5-6 of 6  -  page 2/2", GUI.Drawn.Last());

        Mouse.current.scroll.Value = new Vector2(0f, 1f);
        PlayerLoop.Step(PluginFixture.FRAME);
        Assert.Equal(new[] { 0, 1, 2, 3 }, Shown(Scoreboard.Instance.entries));
        Assert.Contains("page 1/2", GUI.Drawn.Last());
    }

    [Fact]
    public void PauseMenuIsPagedAndNavigationRelinked()
    {
        // 7 players split into rows 0-3 on page 1 and rows 4-6 on page 2.
        NewHoleWithPlayers(7);
        PauseMenu menu = PauseMenu.Instance;
        menu.isPaused = true;
        menu.UpdatePlayerEntries();
        // Page Up on the first page must leave it on page 1.
        Keyboard.current.pageUpKey.wasPressedThisFrame = true;
        PlayerLoop.Step(PluginFixture.FRAME);
        Assert.Equal(new[] { 0, 1, 2, 3 }, Shown(menu.playerEntries));
        Assert.Contains("page 1/2", GUI.Drawn.Last());

        Keyboard.current.pageDownKey.wasPressedThisFrame = true;
        PlayerLoop.Step(PluginFixture.FRAME);
        Assert.Equal(new[] { 4, 5, 6 }, Shown(menu.playerEntries));
        List<PauseMenuPlayerEntry> rows = menu.playerEntries;
        // After turning to page 2, navigation links only the visible rows: resume goes right to
        // row 4, row 4 goes down to row 5, row 6 goes down and wraps to row 4, and row 4 goes up
        // and wraps to row 6.
        Assert.Same(rows[4].volumeSlider.Slider, menu.resumeButton.navigation.selectOnRight);
        Assert.Same(rows[5].volumeSlider.Slider, rows[4].volumeSlider.Slider.navigation.selectOnDown);
        Assert.Same(rows[4].volumeSlider.Slider, rows[6].volumeSlider.Slider.navigation.selectOnDown);
        Assert.Same(rows[6].volumeSlider.Slider, rows[4].volumeSlider.Slider.navigation.selectOnUp);
    }

    [Fact]
    public void PresenceMarkerIsPublishedOncePerLobbyAndReadByConnection()
    {
        // 3 players: the asserts expect the host as connection 0, plus two added members of which
        // only the odd-numbered one carries the MPP attribute, matching the registry checks for
        // connections 1 and 2.
        NewHoleWithPlayers(3);
        BEosLobby lobby = BEosLobbyManager.CurrentLobby;
        PlayerLoop.Step(2.5f);
        Assert.Equal("1.1.1", lobby.Members[lobby.LocalUserId].Attributes["MPP"].StringValue);
        Assert.True(PresenceRegistry.TryGetVersion(0, out string version));
        Assert.Equal("1.1.1", version);
        Assert.True(PresenceRegistry.HasMod(1));
        Assert.False(PresenceRegistry.HasMod(2));

        // After the attribute is cleared, another step must leave it empty, because the marker is
        // written once per lobby and not kept up.
        lobby.Members[lobby.LocalUserId].Attributes.Clear();
        PlayerLoop.Step(2.5f);
        Assert.Empty(lobby.Members[lobby.LocalUserId].Attributes);

        // With publishing off, a fresh lobby built by NewHoleWithPlayers(1) gets no attribute at
        // all.
        Plugin.PublishPresence.Value = false;
        try
        {
            NewHoleWithPlayers(1);
            PlayerLoop.Step(2.5f);
            Assert.Empty(BEosLobbyManager.CurrentLobby.Members[BEosLobbyManager.CurrentLobby.LocalUserId].Attributes);
        }
        finally
        {
            Plugin.PublishPresence.Value = true;
        }
    }

    [Fact]
    public void DiagnosticsWriteHeaderMatchPerfAndOneProbe()
    {
        // The config header is written once at load, so the whole log is searched, and 64 and 14
        // are the values the other tests restore.
        Assert.Contains("[Session] config: MaxPlayers=64 ExtraSpotSpacing=0 MaxSideSpotDistance=14", PluginFixture.Log);
        NewHoleWithPlayers(17);
        int mark = PluginFixture.Log.Length;
        CourseManager.Instance.ServerReserveTeeingSpots();
        // A single 31-second step counts as one frame, which the [Perf] line reports as 31000 ms.
        PlayerLoop.Step(31f);
        string written = PluginFixture.Log.Substring(mark);
        Assert.Contains("[Match] role host, hole 1, state TeeOff, players 17", written);
        Assert.Contains("[Perf] slow frame 31000 ms", written);
        Assert.Contains("| fps ", written);
        // This check searches the whole log rather than the marked part, and the later split
        // counts the phrase: after a second hole of 17 with a new reservation, it must still
        // appear exactly once.
        Assert.Contains("automatic: first tee-off with", PluginFixture.Log);

        NewHoleWithPlayers(17);
        CourseManager.Instance.ServerReserveTeeingSpots();
        PlayerLoop.Step(PluginFixture.FRAME);
        // Splitting on the phrase gives one more piece than there are occurrences, so skipping the
        // first piece leaves one item per occurrence.
        Assert.Single(PluginFixture.Log.Split("automatic: first tee-off").Skip(1));
    }

    [Fact]
    public void ProbeCommandWritesTheFacts()
    {
        // With two players, the one added member is odd-numbered and so carries the marker, which
        // the probe reports as connection 1 with the mod.
        NewHoleWithPlayers(2);
        int mark = PluginFixture.Log.Length;
        Assert.True(GameConsole.Run("morePlayersProbe"));
        string written = PluginFixture.Log.Substring(mark);
        Assert.Contains("[Probe] ==== More Players Plus probe (console command) ====", written);
        Assert.Contains("[Probe] plugin=1.1.1 server=True", written);
        Assert.Contains("[Probe] layers Player(10) x Player(10)", written);
        Assert.Contains("[Probe] network: ", written);
        Assert.Contains("[Probe] platform Tee platform A: active=True", written);
        Assert.Contains("[Probe] presence: connection 1 -> mod 1.1.1", written);
        Assert.Contains("[Probe] ==== end of probe ====", written);
    }

    [Fact]
    public void PreviewSpotsPlacesColouredMarkersForAWhile()
    {
        // With one player hosting, the argument 5 gives five markers, the first one white, and the
        // log gives a verdict for each candidate.
        NewHoleWithPlayers(1);
        int mark = PluginFixture.Log.Length;
        Assert.True(GameConsole.Run("morePlayersPreviewSpots 5"));
        Renderer[] markers = Markers();
        Assert.Equal(5, markers.Length);
        Assert.Equal(Color.white, markers[0].material.color);
        string written = PluginFixture.Log.Substring(mark);
        Assert.Contains("InBetween x=0.0 z=0.0: ACCEPTED", written);
        Assert.Contains("rejected (line of fire blocked)", written);
        Assert.Contains("rejected (no suitable ground)", written);

        // Without an argument, 12 more markers are added to the 5 still present, and a 46-second
        // step removes them all.
        GameConsole.Run("morePlayersPreviewSpots");
        Assert.Equal(5 + 12, Markers().Length);
        PlayerLoop.Step(46f);
        Assert.Empty(Markers());

        // With NetworkServer inactive the command answers on the console, so Console.Out is
        // redirected to capture the refusal, and both are restored in finally.
        StringWriter output = new();
        TextWriter console = System.Console.Out;
        System.Console.SetOut(output);
        Mirror.NetworkServer.active = false;
        try
        {
            GameConsole.Run("morePlayersPreviewSpots");
        }
        finally
        {
            Mirror.NetworkServer.active = true;
            System.Console.SetOut(console);
        }

        Assert.Contains("Run this as the host", output.ToString());
    }

    /// <summary>
    /// Preview markers are picked out by their GameObject name.
    /// </summary>
    private static Renderer[] Markers() =>
        Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)
            .Where(r => r.name == "MorePlayersPlus preview marker").ToArray();

    /// <summary>
    /// Returns the indices of rows whose GameObject is active, that is, the page on show; inactive
    /// rows map to -1 and are dropped.
    /// </summary>
    private static int[] Shown<T>(List<T> rows) where T : Component =>
        rows.Select((row, i) => row.gameObject.activeSelf ? i : -1).Where(i => i >= 0).ToArray();

    /// <summary>
    /// Hosts a new lobby, loads a hole and adds total - 1 players, since the host is the first
    /// player. Odd-numbered members get the MPP attribute so that the presence checks see a mix.
    /// </summary>
    private static void NewHoleWithPlayers(int total)
    {
        Scenes.HostLobby();
        Scenes.LoadHole();
        for (int i = 1; i < total; i++)
        {
            BEosLobbyMember member = new();
            if (i % 2 == 1)
            {
                member.Attributes["MPP"] = new BEosAttribute("MPP", "1.1.1", LobbyAttributeVisibility.Public);
            }

            ((BNetworkManager)Mirror.NetworkManager.singleton).ServerAddPlayer("player" + i, member, false);
        }
    }
}
