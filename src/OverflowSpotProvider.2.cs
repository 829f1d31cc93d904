/*
 * Hands out extra tee spots when the game's own are used up: EnsureFreeSpot returns at once if any
 * active platform still has a free spot, and otherwise TryAddSpot asks SpotPlatformChooser for a
 * platform and appends that platform's next measured candidate to its teeingSpots array. A
 * candidate is an offset from SpotCandidates that passes raycast checks for level, walkable
 * ground, a minimum distance from every existing tee and, for side and rear tiers, a clear shot
 * forward. State is kept in ConditionalWeakTables keyed by the game's own objects, so entries
 * lapse with those objects and nothing has to be cleared between holes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace MorePlayersPlus;

//Builds the extra tee spots that are added when every active tee platform
//is full. Each platform is measured once (ground, spacing, line of fire)
//and its accepted candidates are handed out in order; a platform measured
//while inactive is measured again once it becomes active.
internal static class OverflowSpotProvider
{
    /// <summary>
    /// Area tag passed to every Diag line written here.
    /// </summary>
    private const string AREA = "Spawn";

    /// <summary>
    /// The normal ground ray starts 2 m above the platform origin and is 5 m long, so it reaches 3
    /// m below the origin.
    /// </summary>
    private const float GROUND_RAY_RISE = 2f;
    private const float GROUND_RAY_LENGTH = 5f;
    /// <summary>
    /// A normal ground hit counts only within 0.75 m above or below the platform origin's height.
    /// </summary>
    private const float GROUND_HEIGHT_TOLERANCE = 0.75f;
    /// <summary>
    /// A hit normal with y of at least 0.7 means a slope of about 45 degrees or less.
    /// </summary>
    private const float MIN_WALKABLE_NORMAL_Y = 0.7f;
    /// <summary>
    /// The line-of-fire ray starts 0.5 m above the tee and checks 10 m straight ahead.
    /// </summary>
    private const float LINE_RAY_HEIGHT = 0.5f;
    private const float CLEAR_LINE_DISTANCE = 10f;
    /// <summary>
    /// Elevated rear ground must be 1.5 to 12 m above the platform: the ray starts 12 + 1 = 13 m up
    /// and is 12 + 1 + 0.75 = 13.75 m long, so it reaches 0.75 m below the platform.
    /// </summary>
    private const float MIN_ELEVATION = 1.5f;
    private const float MAX_ELEVATION = 12f;
    private const float ELEVATED_RAY_MARGIN = 1f;
    private const int FIRST_EXTRA_NUMBER = 1;

    //Indexes into the per-platform rejection counters
    private const int REJECTED_GROUND = 0;
    private const int REJECTED_TOO_CLOSE = 1;
    private const int REJECTED_LINE_OF_FIRE = 2;

    /// <summary>
    /// One measuring state per platform; the weak keys let a platform object be collected without
    /// its state keeping it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<GolfTeeingPlatform, PlatformState> States =
        new ConditionalWeakTable<GolfTeeingPlatform, PlatformState>();

    //The mod's own spots by reference, with the tier each was built from
    private static readonly ConditionalWeakTable<TeeingSpot, TierBox> ExtraSpotTiers =
        new ConditionalWeakTable<TeeingSpot, TierBox>();

    internal static bool IsExtraSpot(TeeingSpot spot)
    {
        // The lookup compares by reference, so only TeeingSpot objects created by Append count as
        // extra; every spot the game builds reads as vanilla.
        return spot != null && ExtraSpotTiers.TryGetValue(spot, out _);
    }

    internal static string DescribeSpot(TeeingSpot spot)
    {
        // A null spot is reported as "vanilla" as well.
        if (spot == null || !ExtraSpotTiers.TryGetValue(spot, out var box))
            return "vanilla";

        return box.Tier.ToString();
    }

    internal static bool HasFreeSpot(GolfTeeManager manager)
    {
        // Inactive platforms are ignored even when they have free spots, so a full active set
        // leads to an extra spot being added.
        foreach (var platform in manager.allTeeingPlaforms)
        {
            if (platform.IsActive && platform.GetAvailableTeeingSpotCount() > 0)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Adds at most one spot per call, and returns false only when no platform has a candidate left
    /// that passes the final gap check.
    /// </summary>
    internal static bool EnsureFreeSpot(GolfTeeManager manager)
    {
        if (HasFreeSpot(manager))
            return true;

        return TryAddSpot(manager, out _);
    }

    //Counts the vanilla spots that are in use against the debug setting
    internal static bool IsDebugExhausted(GolfTeeManager manager)
    {
        var limit = Plugin.DebugOverflowAfterPlayers.Value;
        if (limit <= 0)
            return false;

        var taken = 0;
        foreach (var platform in manager.allTeeingPlaforms)
        {
            if (!platform.IsActive || platform.teeingSpots == null)
                continue;

            foreach (var spot in platform.teeingSpots)
            {
                // The default status is treated as free and any other status as taken; extra spots
                // are left out, so the limit counts only vanilla spots.
                if (!IsExtraSpot(spot) && spot.Status != default(TeeingSpotStatus))
                    taken++;
            }
        }

        // With a limit of 2, two vanilla spots in use make this true, even if other vanilla spots
        // are still free.
        return taken >= limit;
    }

    /// <summary>
    /// Returns the first free extra spot on an active platform before adding a new one, so repeated
    /// debug overflows reuse spots and do not grow the array on every call.
    /// </summary>
    internal static bool TryGetDebugSpot(GolfTeeManager manager, out TeeingSpot spot)
    {
        foreach (var platform in manager.allTeeingPlaforms)
        {
            if (!platform.IsActive || platform.teeingSpots == null)
                continue;

            foreach (var candidate in platform.teeingSpots)
            {
                if (IsExtraSpot(candidate) && candidate.Status == default(TeeingSpotStatus))
                {
                    spot = candidate;
                    return true;
                }
            }
        }

        return TryAddSpot(manager, out spot);
    }

    private static bool TryAddSpot(GolfTeeManager manager, out TeeingSpot added)
    {
        added = null;

        // Each pass uses up one candidate through state.Next++, so the loop does not revisit a
        // skipped candidate and runs out once no platform has any left.
        while (true)
        {
            // The lists are rebuilt on each pass because a skip moves a platform's next candidate,
            // which can change its next tier in the view given to the chooser.
            var platforms = new List<GolfTeeingPlatform>();
            var states = new List<PlatformState>();
            var view = new List<(bool, SpotTier, int)>();
            CollectPlatforms(manager, platforms, states, view);

            // The chooser sees only whether each platform has a candidate, that candidate's tier
            // and how many extras the platform has already received, and it answers with an index
            // into these parallel lists or a negative value.
            var index = SpotPlatformChooser.Choose(view);
            if (index < 0)
            {
                LogOutOfSpots(platforms, states);
                return false;
            }

            var state = states[index];
            // Next moves forward before the check below, so a candidate that fails it is used up
            // rather than offered again.
            var candidate = state.Candidates[state.Next++];

            //Another platform's spot may have been added nearby since this one was measured
            if (TooCloseToAny(candidate.TeePosition, CollectOccupiedPositions(), candidate.MinGap))
            {
                state.SkippedClose++;
                Diag.Info(AREA, $"skipped a {candidate.Tier} spot on {platforms[index].name} at "
                                + $"{candidate.TeePosition}: too close to another platform's spot");
                continue;
            }

            // Added is counted only on success, so the number in the log line is this platform's
            // own count of extras.
            state.Added++;
            added = Append(platforms[index], candidate);
            Diag.Info(AREA, $"added extra spot #{state.Added} ({candidate.Tier}) on {platforms[index].name} at "
                            + $"{candidate.TeePosition}. Players: {CourseManager.CountTotalActivePlayers()}.");
            return true;
        }
    }

    /// <summary>
    /// The three lists stay aligned by index; a platform that is skipped is added to none of them.
    /// </summary>
    private static void CollectPlatforms(
        GolfTeeManager manager,
        List<GolfTeeingPlatform> platforms,
        List<PlatformState> states,
        List<(bool, SpotTier, int)> view
    )
    {
        foreach (var platform in manager.allTeeingPlaforms)
        {
            if (!platform.IsActive || platform.teeingSpots == null)
                continue;

            var state = GetState(platform);
            var hasCandidate = state.Next < state.Candidates.Count;
            platforms.Add(platform);
            states.Add(state);
            // SpotTier.None marks a platform whose candidates are used up.
            view.Add((hasCandidate, hasCandidate ? state.Candidates[state.Next].Tier : SpotTier.None, state.Added));
        }
    }

    private static void LogOutOfSpots(List<GolfTeeingPlatform> platforms, List<PlatformState> states)
    {
        var details = new StringBuilder();
        for (var i = 0; i < platforms.Count; i++)
        {
            var platform = platforms[i];
            // teeingSpots is not null here, because CollectPlatforms only lists platforms that
            // have the array.
            details.Append($" [{platform.name}: spots={platform.teeingSpots.Length} free={platform.GetAvailableTeeingSpotCount()} "
                           + $"extrasAdded={states[i].Added} candidatesLeft={states[i].Candidates.Count - states[i].Next} "
                           + $"skippedClose={states[i].SkippedClose}]");
        }

        Diag.Warn(AREA, "No free spawn spot and no valid extra position. Context: every active tee platform is full "
                        + $"(players={CourseManager.CountTotalActivePlayers()}, platforms={platforms.Count}).{details} "
                        + "Cause: no in-between, side, rear or squeeze candidate passed the ground and spacing checks. "
                        + "Resolution: the player will spectate as in vanilla; try SqueezeLevels=2, a higher MaxExtraSpotDistance "
                        + "or AllowElevatedRearSpots, and send this log.");
    }

    private static TeeingSpot Append(GolfTeeingPlatform platform, Candidate candidate)
    {
        // The extra tee faces the same way as the platform, so it shares the vanilla tees' forward
        // direction.
        var rotation = platform.transform.rotation;
        var teePrefab = platform.Settings.TeePrefab;
        // The tee's world matrix lets the prefab work out where the player stands relative to this
        // tee, the same way it does for a vanilla tee.
        var teeMatrix = Matrix4x4.TRS(candidate.TeePosition, rotation, Vector3.one);

        var spot = new TeeingSpot
        {
            teeingPlatform = platform,
            teePrefab = teePrefab,
            teeWorldPosition = candidate.TeePosition,
            teeWorldRotation = rotation,
            playerWorldPosition = teePrefab.GetPlayerWorldSpawnPosition(teeMatrix),
            playerWorldRotation = rotation
        };

        var count = platform.teeingSpots.Length;
        // Array.Resize creates a new array and assigns it back to the field through ref, so code
        // still holding the old array does not see the new spot.
        Array.Resize(ref platform.teeingSpots, count + 1);
        platform.teeingSpots[count] = spot;
        // Registering the spot here is what makes IsExtraSpot and DescribeSpot recognise it; the
        // spot is a new object, so the key cannot already be in the table.
        ExtraSpotTiers.Add(spot, new TierBox { Tier = candidate.Tier });
        return spot;
    }

    internal static void GetPreview(
        GolfTeeingPlatform platform,
        out IReadOnlyList<Candidate> candidates,
        out IReadOnlyList<string> report
    )
    {
        // Asking for a preview measures the platform if no suitable state exists yet, so calling
        // it can cast rays and write a capacity log line.
        var state = GetState(platform);
        candidates = state.Candidates;
        report = state.Report;
    }

    internal static bool WasMeasuredWhileActive(GolfTeeingPlatform platform)
    {
        return GetState(platform).BuiltWhileActive;
    }

    //A state built while the platform was inactive is rebuilt once it is active
    private static PlatformState GetState(GolfTeeingPlatform platform)
    {
        if (States.TryGetValue(platform, out var existing))
        {
            // For example, a platform first measured while inactive is measured again on the next
            // call after it becomes active, while one measured while active keeps its state even
            // after it goes inactive.
            if (existing.BuiltWhileActive || !platform.IsActive)
                return existing;
        }

        // A rebuild starts Next and Added from zero, but spots already appended stay in
        // teeingSpots, and the gap check against occupied positions keeps new candidates away from
        // them.
        var state = BuildState(platform);
        // Remove comes first because ConditionalWeakTable.Add throws when the key is already
        // present.
        States.Remove(platform);
        States.Add(platform, state);
        return state;
    }

    private static PlatformState BuildState(GolfTeeingPlatform platform)
    {
        var state = new PlatformState { BuiltWhileActive = platform.IsActive };
        var settings = platform.Settings;
        var transform = platform.transform;
        // Extras are left out of the vanilla positions, so a rebuild measures spacing from the
        // game's own tees only.
        var vanillaX = GetVanillaLocalX(platform);
        var spacing = ResolveSpacing(vanillaX, settings);
        // Every ground check in Evaluate is relative to the platform origin's height.
        var baseHeight = transform.position.y;

        var offsets = SpotCandidates.GenerateForPlatform(
            vanillaX,
            spacing,
            settings.FirstTeeOffset,
            Plugin.MaxExtraSpotDistance.Value,
            Plugin.AllowElevatedRearSpots.Value,
            Plugin.InBetweenSpots.Value,
            Plugin.SqueezeLevels.Value,
            Plugin.MinSpotGap.Value
        );

        // Each accepted candidate is added to occupied, so later candidates on this platform must
        // also keep their gap from it.
        var occupied = CollectOccupiedPositions();
        // Indexed by the REJECTED_ constants.
        var rejected = new int[3];
        var accepted = new Dictionary<SpotTier, int>();
        foreach (var offset in offsets)
        {
            var candidate = Evaluate(offset, transform, settings, baseHeight, occupied, state.Report, rejected);
            if (!candidate.HasValue)
                continue;

            state.Candidates.Add(candidate.Value);
            occupied.Add(candidate.Value.TeePosition);
            // TryGetValue leaves count at 0 for a tier not seen yet, so the first hit stores 1.
            accepted.TryGetValue(offset.Tier, out var count);
            accepted[offset.Tier] = count + 1;
        }

        LogCapacity(platform, vanillaX.Count, accepted, rejected);
        if (!platform.IsActive)
        {
            Diag.Info(AREA, "note: " + platform.name + " is inactive, so its deck colliders may be switched off and "
                            + "'ground' rejections above can be false; it is measured again when it becomes active.");
        }

        return state;
    }

    private static Candidate? Evaluate(
        SpotOffset offset,
        Transform transform,
        TeeingPlatformSettings settings,
        float baseHeight,
        List<Vector3> occupied,
        List<string> report,
        int[] rejected
    )
    {
        // A point at the platform origin's height, offset X along the platform's right axis and Z
        // along its forward axis; the ground ray finds the real height.
        var flat = transform.position + transform.right * offset.X + transform.forward * offset.Z;
        var label = string.Format("{0} x={1:0.0} z={2:0.0}", offset.Tier, offset.X, offset.Z);

        if (!TryFindGround(flat, baseHeight, offset.Tier, out var groundY))
        {
            rejected[REJECTED_GROUND]++;
            report.Add(label + ": rejected (no suitable ground)");
            return null;
        }

        // The tee sits TeeVerticalOffset above the ground that was found, just as the settings
        // place vanilla tees.
        var tee = new Vector3(flat.x, groundY + settings.TeeVerticalOffset, flat.z);
        // The checks run in the order ground, gap, line of fire, so each rejection counter records
        // only the first check that failed.
        if (TooCloseToAny(tee, occupied, offset.MinGap))
        {
            rejected[REJECTED_TOO_CLOSE]++;
            report.Add(label + ": rejected (too close to another spot)");
            return null;
        }

        //In-between and squeeze spots share the normal spots' line of fire
        var sharesVanillaLine = offset.Tier == SpotTier.InBetween || offset.Tier == SpotTier.Squeeze;
        // Side and rear tiers are checked only when RequireClearLineOfFire is on.
        if (!sharesVanillaLine && Plugin.RequireClearLineOfFire.Value && IsLineBlocked(tee, transform.forward))
        {
            rejected[REJECTED_LINE_OF_FIRE]++;
            report.Add(label + ": rejected (line of fire blocked)");
            return null;
        }

        report.Add($"{label}: ACCEPTED at {tee}");
        return new Candidate(tee, offset.Tier, offset.MinGap);
    }

    private static void LogCapacity(
        GolfTeeingPlatform platform,
        int vanillaCount,
        Dictionary<SpotTier, int> accepted,
        int[] rejected
    )
    {
        var tiers = new StringBuilder();
        // Every tier, None included, is listed with its count, so a tier with no accepted spots
        // shows 0 rather than being left out.
        foreach (SpotTier tier in Enum.GetValues(typeof(SpotTier)))
        {
            accepted.TryGetValue(tier, out var count);
            tiers.Append($"{tier} {count}, ");
        }

        Diag.Info(AREA, $"platform {platform.name}: vanilla spots {vanillaCount}; extras available: "
                        + $"{tiers.ToString().TrimEnd(',', ' ')}; rejected: ground {rejected[REJECTED_GROUND]}, "
                        + $"too close {rejected[REJECTED_TOO_CLOSE]}, line of fire {rejected[REJECTED_LINE_OF_FIRE]}");
    }

    //Offsets of the vanilla tees along the platform's right axis
    private static List<float> GetVanillaLocalX(GolfTeeingPlatform platform)
    {
        var xs = new List<float>();
        if (platform.teeingSpots == null)
            return xs;

        var transform = platform.transform;
        foreach (var spot in platform.teeingSpots)
        {
            if (!IsExtraSpot(spot))
                xs.Add(Vector3.Dot(spot.teeWorldPosition - transform.position, transform.right));
        }

        return xs;
    }

    private static float ResolveSpacing(List<float> vanillaX, TeeingPlatformSettings settings)
    {
        // Any positive setting overrides the measured spacing.
        if (Plugin.ExtraSpotSpacing.Value > 0f)
            return Plugin.ExtraSpotSpacing.Value;

        if (vanillaX.Count > 1)
        {
            var min = float.MaxValue;
            var max = float.MinValue;
            foreach (var x in vanillaX)
            {
                min = Mathf.Min(min, x);
                max = Mathf.Max(max, x);
            }

            // The mean gap across the row: tees at -3, 0 and 3 give (3 - -3) / 2 = 3 m.
            return (max - min) / (vanillaX.Count - 1);
        }

        // With fewer than two vanilla tees no gap can be measured, so the settings' tee distance
        // is used.
        return settings.DistanceBetweenTees;
    }

    //Elevated rear spots cast from above the highest allowed ground and must land
    //clearly higher than the platform; every other tier must land level with it.
    private static bool TryFindGround(Vector3 flat, float baseHeight, SpotTier tier, out float groundY)
    {
        groundY = 0f;
        var elevated = tier == SpotTier.ElevatedRear;
        // For a platform at height 10, an elevated ray starts at 23 and reaches down to 9.25, and
        // a normal ray starts at 12 and reaches down to 7.
        var rayStart = elevated ? baseHeight + MAX_ELEVATION + ELEVATED_RAY_MARGIN : baseHeight + GROUND_RAY_RISE;
        var rayLength = elevated ? MAX_ELEVATION + ELEVATED_RAY_MARGIN + GROUND_HEIGHT_TOLERANCE : GROUND_RAY_LENGTH;

        // Only the first collider hit is tested, with trigger colliders ignored, so a roof or
        // overhang above the ground can reject the spot.
        if (!Physics.Raycast(new Vector3(flat.x, rayStart, flat.z), Vector3.down, out var hit, rayLength,
                             Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        // Steeper surfaces are rejected even when their height is within range.
        if (hit.normal.y < MIN_WALKABLE_NORMAL_Y)
            return false;

        var height = hit.point.y - baseHeight;
        var heightOk = elevated
                           ? height >= MIN_ELEVATION && height <= MAX_ELEVATION
                           : Mathf.Abs(height) <= GROUND_HEIGHT_TOLERANCE;
        if (!heightOk)
            return false;

        groundY = hit.point.y;
        return true;
    }

    /// <summary>
    /// Any collider in the default raycast layers within 10 m in front of the tee counts as
    /// blocking.
    /// </summary>
    private static bool IsLineBlocked(Vector3 tee, Vector3 forward)
    {
        return Physics.Raycast(tee + Vector3.up * LINE_RAY_HEIGHT, forward, CLEAR_LINE_DISTANCE,
                               Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
    }

    private static List<Vector3> CollectOccupiedPositions()
    {
        var positions = new List<Vector3>();
        // It reads the singleton and not a manager passed in; with no instance the list is empty
        // and no gap check can fail.
        if (!SingletonBehaviour<GolfTeeManager>.HasInstance)
            return positions;

        foreach (var platform in SingletonBehaviour<GolfTeeManager>.Instance.allTeeingPlaforms)
        {
            if (platform.teeingSpots == null)
                continue;

            foreach (var spot in platform.teeingSpots)
                positions.Add(spot.teeWorldPosition);
        }

        return positions;
    }

    private static bool TooCloseToAny(Vector3 position, List<Vector3> others, float minGap)
    {
        var minGapSquared = minGap * minGap;
        foreach (var other in others)
        {
            // Comparing squared distances avoids a square root; a distance of exactly minGap
            // passes.
            if ((other - position).sqrMagnitude < minGapSquared)
                return true;
        }

        return false;
    }

    /// <summary>
    /// ConditionalWeakTable only accepts reference-type values, so the tier is wrapped in a class.
    /// </summary>
    private sealed class TierBox
    {
        internal SpotTier Tier;
    }

    //Measuring state of one platform: its accepted candidates in the order they
    //are handed out, and a readable line per tested offset
    private sealed class PlatformState
    {
        /// <summary>
        /// Next is the index of the next candidate to hand out, Added the number appended to the
        /// platform, and SkippedClose the number dropped by the final gap check.
        /// </summary>
        internal int Next;
        internal int Added;
        internal int SkippedClose;
        /// <summary>
        /// Tells GetState whether this state may be kept or must be rebuilt once the platform
        /// becomes active.
        /// </summary>
        internal bool BuiltWhileActive;
        internal readonly List<Candidate> Candidates = new List<Candidate>();
        internal readonly List<string> Report = new List<string>();
    }

    internal readonly struct Candidate
    {
        internal Candidate(Vector3 teePosition, SpotTier tier, float minGap)
        {
            TeePosition = teePosition;
            Tier = tier;
            MinGap = minGap;
        }

        internal Vector3 TeePosition { get; }
        internal SpotTier Tier { get; }
        /// <summary>
        /// The gap this candidate's tier needs, taken from its offset and checked again just before
        /// the spot is appended.
        /// </summary>
        internal float MinGap { get; }
    }
}
