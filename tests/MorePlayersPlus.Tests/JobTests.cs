using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace MorePlayersPlus.Tests;

[Collection("plugin")]
public class JobTests
{
    [Fact]
    public void LoadWritesEverySettingClampsAndPatches()
    {
        string cfg = File.ReadAllText(PluginFixture.ConfigPath);
        foreach (string section in new[] { "[General]", "[Spawns]", "[Lists]", "[Advanced]" })
        {
            Assert.Contains(section, cfg);
        }

        Assert.Contains("PublishPresence = true", cfg);
        Assert.Equal(64, Plugin.GetCustomMaxPlayers());
        Assert.Contains("More Players Plus v1.1.1 loaded. MaxPlayers=64", PluginFixture.Log);
        Assert.Contains("game method(s) patched:", PluginFixture.Log);
        GameObject holder = PluginFixture.Find<ListPager>().gameObject;
        Assert.NotNull(holder.GetComponent<DiagnosticsReporter>());
        Assert.NotNull(holder.GetComponent<PresencePublisher>());
    }

    [Fact]
    public void MatchSetupSliderReachesMaxPlayers()
    {
        MatchSetupMenu setup = PluginFixture.Find<MatchSetupMenu>();
        setup.OnStartClient();
        Assert.Equal(64f, setup.maxPlayersSlider.maxValue);
    }

    [Fact]
    public void LobbyCreationSliderReachesMaxPlayersAndKeepsTheValue()
    {
        LobbyInitializationMenu create = PluginFixture.Find<LobbyInitializationMenu>();
        create.LoadSaveDataAndInitialize(40);
        Assert.Equal(64f, create.maxPlayersSlider.maxValue);
        Assert.Equal(40, create.maxPlayers);
    }

    [Fact]
    public void WarningShowsAbove32Only()
    {
        MatchSetupMenu setup = PluginFixture.Find<MatchSetupMenu>();
        setup.OnStartClient();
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
        var own = Chainloader.PluginInfos["com.mivatix.moreplayersplus"];
        Chainloader.PluginInfos.Remove("com.mivatix.moreplayersplus");
        try
        {
            Assert.NotNull(Chainloader.LoadPlugin(typeof(MoreGolfersPlugin)));
            Assert.Null(Chainloader.LoadPlugin(typeof(Plugin)));
            Assert.Contains("incompatible with: com.othermodder.moregolfers", PluginFixture.Log);
        }
        finally
        {
            Chainloader.PluginInfos.Remove("com.othermodder.moregolfers");
            Chainloader.PluginInfos["com.mivatix.moreplayersplus"] = own;
        }
    }
}
