/*
 * Unit checks of the plug-in's pure rules: page windows, tee-spot candidate generation, platform
 * choice, log throttling and caps. It also checks what happens when a patch cannot find its
 * target. The pure helpers are called directly with small inputs whose expected results are traced
 * in the asserts. The patch checks reach private members through reflection and read only the log
 * written after a marked length. The class joins the "plugin" collection so that it runs with the
 * loaded fixture and its log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using MorePlayersPlus.Patches;
using Xunit;

namespace MorePlayersPlus.Tests;

[Collection("plugin")]
public class RuleTests
{
    [Fact]
    public void PageWindowClampsToLastPageAndHandlesEmptyAndExactLists()
    {
        // 10 items at 4 per page make 3 pages, so requested page 5 clamps to the last one,
        // zero-based 2, which covers items 8 up to 10 and is labelled 9-10 of 10.
        PageWindow last = PageWindow.Compute(10, 4, 5);
        Assert.Equal((2, 3, 8, 10, "9-10 of 10"), (last.Page, last.PageCount, last.Start, last.EndExclusive, last.Label));

        // An empty list still counts as one page and is not paged.
        PageWindow empty = PageWindow.Compute(0, 4, 0);
        Assert.Equal((1, "0 of 0", false), (empty.PageCount, empty.Label, empty.IsPaged));

        // A negative page clamps to 0, and 8 items at 4 per page make exactly 2 pages with no
        // empty third.
        Assert.Equal(0, PageWindow.Compute(10, 4, -3).Page);
        Assert.Equal(2, PageWindow.Compute(8, 4, 0).PageCount);
    }

    [Fact]
    public void SpotCandidatesKeepTierOrderDistanceAndSqueezeCap()
    {
        IReadOnlyList<SpotOffset> spots = Generate(2f, 2);

        for (int i = 1; i < spots.Count; i++)
        {
            Assert.True(spots[i - 1].Tier <= spots[i].Tier, $"tier order broken at {i}");
        }

        Assert.All(spots.Where(s => s.Tier != SpotTier.Squeeze && s.Tier != SpotTier.InBetween),
            s => Assert.True(Math.Sqrt((s.X * s.X) + (s.Z * s.Z)) <= MAX_DISTANCE, $"{s.X},{s.Z} beyond the limit"));
        Assert.Contains(spots, s => s.Tier == SpotTier.ElevatedRear);
        Assert.Equal(new[] { 1f, -1f, 3f, -3f },
            spots.Where(s => s.Tier == SpotTier.InBetween).Select(s => s.X));

        // Squeeze 5 yields the same list as squeeze 2, so higher levels add nothing for this
        // three-spot platform, and zero spacing yields no candidates.
        Assert.Equal(Shape(spots), Shape(Generate(2f, 5)));
        Assert.Empty(Generate(0f, 2));
    }

    [Fact]
    public void SpotPlatformChooserPrefersTierThenFewerAddedThenOrder()
    {
        // Each tuple is (usable, tier, spots already added). A lower tier wins over fewer added,
        // so InBetween with 9 beats SideLine with 1. On equal tiers the fewest added wins and the
        // first index breaks ties, and with no usable platform the result is -1.
        Assert.Equal(1, SpotPlatformChooser.Choose(new[]
        {
            (true, SpotTier.SideLine, 1),
            (true, SpotTier.InBetween, 9),
        }));
        Assert.Equal(1, SpotPlatformChooser.Choose(new[]
        {
            (true, SpotTier.SideLine, 5),
            (true, SpotTier.SideLine, 2),
            (true, SpotTier.SideLine, 2),
        }));
        Assert.Equal(-1, SpotPlatformChooser.Choose(new[] { (false, SpotTier.InBetween, 3) }));
    }

    [Fact]
    public void LogThrottleKeepsFirstThreeThenEveryTwoHundredth()
    {
        // Of the counts 0-404, 0 is dropped and 1-3 are kept, then every 200th after 3 is kept,
        // that is, 203 and 403.
        int[] kept = Enumerable.Range(0, 405).Where(LogThrottle.ShouldLog).ToArray();
        Assert.Equal(new[] { 1, 2, 3, 203, 403 }, kept);
    }

    [Fact]
    public void CapsFollowMaxPlayersOnlyWhereTheyShould()
    {
        // A limit of 8 keeps the team cap at 15 and 40 raises it to 40. The lobby filter's bound
        // of 16 becomes 64 only when enabled, and a bound of 8 stays 8.
        Assert.Equal(15, TeamCap.Resolve(8));
        Assert.Equal(40, TeamCap.Resolve(40));
        Assert.Equal(64, LobbyFilterCap.Resolve(16, true));
        Assert.Equal(16, LobbyFilterCap.Resolve(16, false));
        Assert.Equal(8, LobbyFilterCap.Resolve(8, true));
    }

    [Fact]
    public void PatchMissesLeaveCodeAloneAndLogAnError()
    {
        int mark = PluginFixture.Log.Length;
        // The code holds 16 where the transpiler looks for 15, so it must return the instructions
        // unchanged and log the miss.
        var code = new List<CodeInstruction>
        {
            new CodeInstruction(OpCodes.Ldc_I4_S, (sbyte)16),
            new CodeInstruction(OpCodes.Ret),
        };
        MethodInfo transpiler = typeof(PatchTeamCap).GetMethod("Transpiler", BindingFlags.NonPublic | BindingFlags.Static);
        var result = ((IEnumerable<CodeInstruction>)transpiler.Invoke(null,
            new object[] { code, typeof(MatchSetupMenu).GetMethod("CanSetTeam") })).ToList();
        Assert.Equal(new[] { OpCodes.Ldc_I4_S, OpCodes.Ret }, result.Select(c => c.opcode));

        Type lambdas = typeof(PatchTeamCap).Assembly.GetType("MorePlayersPlus.Patches.PatchLoadValuesLambda");
        // ApplyTo looks for a '<LoadValues>b__' method on Scoreboard, which has none, so it only
        // logs an error.
        lambdas.GetMethod("ApplyTo", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { new Harmony("rule.tests"), typeof(Scoreboard), "<LoadValues>b__" });

        string log = PluginFixture.Log.Substring(mark);
        Assert.Contains("Could not find the literal 15 in MatchSetupMenu.CanSetTeam", log);
        Assert.Contains("No '<LoadValues>b__*' method found on Scoreboard", log);
    }

    private const float MAX_DISTANCE = 12f;

    private static IReadOnlyList<SpotOffset> Generate(float spacing, int squeeze) =>
        SpotCandidates.GenerateForPlatform(new[] { -2f, 0f, 2f }, spacing, 3f, MAX_DISTANCE, true, true, squeeze, 0.05f);

    private static string Shape(IEnumerable<SpotOffset> spots) =>
        string.Join(";", spots.Select(s => $"{s.X},{s.Z},{s.Tier}"));
}
