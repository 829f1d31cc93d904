/*
 * Adds extra tee spots to platforms whose normal spots are all taken. Candidate offsets from
 * SpotCandidates are measured once per platform, and again if first measured while inactive. Each
 * offset is raycast for ground, checked for spacing and, where required, for a clear shot, and the
 * result is cached in a PlatformState in order. TryAddSpot asks SpotPlatformChooser for a
 * platform, takes that platform's next candidate, rechecks its spacing against every current tee,
 * and appends a new TeeingSpot to the platform's array. New spots are recorded with their tier in
 * a weak table, and that record is how later code tells them from the platform's own spots.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace MorePlayersPlus;

/// <summary>
/// Creates tee spots once the normal ones are full, so an extra player spawns on the course instead of spectating.
///
/// Extra spots are appended to a platform's teeingSpots array. Candidate points (see SpotCandidates) are accepted
/// only when there is walkable ground at a suitable height, no other spot too close and, where required, a clear
/// line of fire.
/// </summary>
internal static class OverflowSpotProvider
{
    /// <summary>
    /// Keyed weakly by platform, so an entry goes away with its platform object and the table keeps
    /// no destroyed platform alive.
    /// </summary>
    private static readonly ConditionalWeakTable<GolfTeeingPlatform, PlatformState> States = new();
    /// <summary>
    /// Membership in this table is the only marker of an extra spot. IsExtraSpot, DescribeSpot and
    /// the normal-spot counts all read it.
    /// </summary>
    private static readonly ConditionalWeakTable<TeeingSpot, TierBox> ExtraSpotTiers = new();

    /// <summary>
    /// Holds a tier in a heap object: ConditionalWeakTable needs a reference type for its values.
    /// </summary>
    private sealed class TierBox
    {
        internal SpotTier Tier;
    }

    /// <summary>
    /// Tracks how far along the ranked candidates each platform is, how many extras it has created (for the log),
    /// and whether its candidates were measured while it was active.
    /// </summary>
    private sealed class PlatformState
    {
        /// <summary>
        /// Index of the next untried entry in Candidates. It only grows, so each candidate is
        /// offered at most once per measurement, whether it ends up added or skipped.
        /// </summary>
        internal int Next;
        /// <summary>
        /// Extras appended from this state. It is the spot number in the log and is passed to
        /// SpotPlatformChooser as AddedSoFar.
        /// </summary>
        internal int Added;
        /// <summary>
        /// Candidates dropped at add time because a tee now sits within their gap.
        /// </summary>
        internal int SkippedClose;
        /// <summary>
        /// Decides in GetState whether this cached result is reused or measured again.
        /// </summary>
        internal bool BuiltWhileActive;
        /// <summary>
        /// Accepted positions in the order SpotCandidates produced them, consumed front to back
        /// through Next.
        /// </summary>
        internal readonly List<Candidate> Candidates = new();
        /// <summary>
        /// One line per tried offset, accepted or rejected with its reason, read by the preview
        /// command.
        /// </summary>
        internal readonly List<string> Report = new();
    }

    /// <summary>
    /// A validated location where an extra spot can be placed safely in world space.
    /// </summary>
    internal readonly struct Candidate
    {
        /// <summary>
        /// MinGap is kept with the position so the same spacing is applied again when the candidate
        /// is finally used.
        /// </summary>
        internal Candidate(Vector3 teePosition, SpotTier tier, float minGap)
        {
            TeePosition = teePosition;
            Tier = tier;
            MinGap = minGap;
        }

        internal Vector3 TeePosition { get; }
        internal SpotTier Tier { get; }
        internal float MinGap { get; }
    }

    /// <summary>
    /// Totals for the per-platform capacity log line. It is a class so Evaluate can update one
    /// shared instance across all offsets.
    /// </summary>
    private sealed class RejectionCounts
    {
        public int Ground;
        public int TooClose;
        public int LineOfFire;
    }

    /// <summary>
    /// Area tag passed with every Diag line written here.
    /// </summary>
    private const string AREA = "Spawn";

    // Extra spots are found by raycasting straight down at a point beside the platform. A hit only counts when it
    // is walkable and close to the platform's own height.
    private const float GROUND_RAY_RISE = 2f;

    /// <summary>
    /// Starting 2 m above platform height, the 5 m ray reaches 3 m below it, past the 0.75 m band.
    /// Ground just outside the band is therefore hit and rejected by height instead of being
    /// missed.
    /// </summary>
    private const float GROUND_RAY_LENGTH = 5f;
    private const float GROUND_HEIGHT_TOLERANCE = 0.75f;
    private const float MIN_WALKABLE_NORMAL_Y = 0.7f;   // ~45 degrees; walls must not count as a floor

    // Line-of-fire test: a horizontal ray above the tee, straight ahead.
    private const float LINE_RAY_HEIGHT = 0.5f;

    /// <summary>
    /// Any non-trigger collider within 10 m straight ahead counts as blocking.
    /// </summary>
    private const float CLEAR_LINE_DISTANCE = 10f;

    // Elevated rear spots ray from above the highest accepted elevation down to just below the tee, and accept only
    // clearly raised ground.
    private const float MIN_ELEVATION = 1.5f;

    /// <summary>
    /// With the 1 m margin the elevated ray starts 13 m above the platform. TryFindGround adds the
    /// tolerance to its length, so the ray ends 0.75 m below platform height.
    /// </summary>
    private const float MAX_ELEVATION = 12f;
    private const float ELEVATED_RAY_MARGIN = 1f;

    /// <returns>Whether the spot was added by this mod (a spot without the marker is vanilla).</returns>
    internal static bool IsExtraSpot(TeeingSpot spot) =>
        spot != null && ExtraSpotTiers.TryGetValue(spot, out _);

    /// <summary>
    /// Friendly label for scene/log output.
    /// </summary>
    internal static string DescribeSpot(TeeingSpot spot) =>
        spot != null && ExtraSpotTiers.TryGetValue(spot, out TierBox box) ? box.Tier.ToString() : "vanilla";

    /// <returns>Whether any active platform currently offers a free spot.</returns>
    internal static bool HasFreeSpot(GolfTeeManager manager)
    {
        // Inactive platforms are skipped, so a free spot on one of them does not count.
        foreach (GolfTeeingPlatform platform in manager.allTeeingPlaforms)
        {
            if (platform.IsActive && platform.GetAvailableTeeingSpotCount() > 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Ensures at least one free spot exists, adding one when needed.
    /// </summary>
    /// <returns>False when no safe spot could be added (vanilla behaviour then applies, as before).</returns>
    internal static bool EnsureFreeSpot(GolfTeeManager manager) =>
        HasFreeSpot(manager) || TryAddSpot(manager, out _);

    /// <summary>
    /// Host-only testing aid: once the configured number of players hold normal spots, they count as exhausted so
    /// extra-spot assignment can be exercised with few clients.
    /// </summary>
    /// <returns>Whether normal spawn handling should be skipped so the extra-spot path is exercised.</returns>
    internal static bool IsDebugExhausted(GolfTeeManager manager)
    {
        // Zero or less turns the aid off, which is the config default.
        int threshold = Plugin.DebugOverflowAfterPlayers.Value;
        if (threshold <= 0)
        {
            return false;
        }

        // Only the platform's own spots that are not Free are counted. Extras never count, so with
        // a threshold of 2 the switch happens once two players hold normal spots, however many
        // extras are taken.
        int occupiedNormal = 0;
        foreach (GolfTeeingPlatform platform in manager.allTeeingPlaforms)
        {
            if (!platform.IsActive || platform.teeingSpots == null)
            {
                continue;
            }

            foreach (TeeingSpot spot in platform.teeingSpots)
            {
                if (!IsExtraSpot(spot) && spot.Status != TeeingSpotStatus.Free)
                {
                    occupiedNormal++;
                }
            }
        }

        return occupiedNormal >= threshold;
    }

    /// <summary>
    /// Finds a free debug spot, adding one if required.
    /// </summary>
    /// <returns>Whether a free extra spot is available to use.</returns>
    internal static bool TryGetDebugSpot(GolfTeeManager manager, out TeeingSpot spot)
    {
        // An existing free extra spot is reused first, so repeated debug spawns do not grow the
        // array while one is still open.
        foreach (GolfTeeingPlatform platform in manager.allTeeingPlaforms)
        {
            if (!platform.IsActive || platform.teeingSpots == null)
            {
                continue;
            }

            foreach (TeeingSpot candidate in platform.teeingSpots)
            {
                if (IsExtraSpot(candidate) && candidate.Status == TeeingSpotStatus.Free)
                {
                    spot = candidate;
                    return true;
                }
            }
        }

        return TryAddSpot(manager, out spot);
    }

    /// <summary>
    /// Each pass rebuilds the platform view, because GetState can remeasure a platform that became
    /// active and earlier passes have moved Next. A pass consumes exactly one candidate, either
    /// appending it or skipping it as too close. The method returns only when a spot is added or
    /// the chooser returns a negative index.
    /// </summary>
    private static bool TryAddSpot(GolfTeeManager manager, out TeeingSpot added)
    {
        added = null;

        while (true)
        {
            List<GolfTeeingPlatform> platforms = new();
            List<PlatformState> states = new();
            List<(bool HasCandidate, SpotTier Tier, int AddedSoFar)> view = new();
            CollectPlatforms(manager, platforms, states, view);

            // Indices into view line up with platforms and states, because CollectPlatforms adds
            // to all three together.
            int chosen = SpotPlatformChooser.Choose(view);
            if (chosen < 0)
            {
                LogOutOfSpots(platforms, states);
                return false;
            }

            PlatformState state = states[chosen];
            // Post-increment: the candidate is used up here even if the spacing check below
            // rejects it.
            Candidate candidate = state.Candidates[state.Next++];

            // Spacing is checked again against every tee now on the course. Spots added after
            // measuring, on any platform, were not in the list the candidate was measured against.
            if (TooCloseToAny(candidate.TeePosition, CollectOccupiedPositions(), candidate.MinGap))
            {
                state.SkippedClose++;
                Diag.Info(AREA, $"skipped a {candidate.Tier} spot on {platforms[chosen].name} at " +
                                $"{candidate.TeePosition}: too close to another platform's spot");
                continue;
            }

            // Counted before the log line, so the first extra on a platform is logged as #1.
            state.Added++;
            added = Append(platforms[chosen], candidate);
            Diag.Info(AREA, $"added extra spot #{state.Added} ({candidate.Tier}) on {platforms[chosen].name} at " +
                            $"{candidate.TeePosition}. Players: {CourseManager.CountTotalActivePlayers()}.");
            return true;
        }
    }

    private static void CollectPlatforms(GolfTeeManager manager, List<GolfTeeingPlatform> platforms,
                                         List<PlatformState> states,
                                         List<(bool HasCandidate, SpotTier Tier, int AddedSoFar)> view)
    {
        foreach (GolfTeeingPlatform platform in manager.allTeeingPlaforms)
        {
            // Inactive platforms and ones without a spot array are left out of all three lists.
            if (!platform.IsActive || platform.teeingSpots == null)
            {
                continue;
            }

            // This can trigger the first measurement, or a new one if the platform was measured
            // while inactive.
            PlatformState state = GetState(platform);
            // True while this platform has untried candidates. The view gives the chooser that
            // flag, the next candidate's tier and the extras added so far.
            bool hasCandidate = state.Next < state.Candidates.Count;
            platforms.Add(platform);
            states.Add(state);
            view.Add((hasCandidate, hasCandidate ? state.Candidates[state.Next].Tier : SpotTier.Squeeze,
                      state.Added));
        }
    }

    private static void LogOutOfSpots(List<GolfTeeingPlatform> platforms, List<PlatformState> states)
    {
        StringBuilder perPlatform = new();
        for (int i = 0; i < platforms.Count; i++)
        {
            GolfTeeingPlatform platform = platforms[i];
            // candidatesLeft is Count minus Next, so 0 means every measured candidate was tried.
            perPlatform.Append($" [{platform.name}: spots={platform.teeingSpots.Length} " +
                               $"free={platform.GetAvailableTeeingSpotCount()} " +
                               $"extrasAdded={states[i].Added} " +
                               $"candidatesLeft={states[i].Candidates.Count - states[i].Next} " +
                               $"skippedClose={states[i].SkippedClose}]");
        }

        Diag.Warn(AREA,
                  $"No free spawn spot and no valid extra position: every active tee platform is full " +
                  $"(players={CourseManager.CountTotalActivePlayers()}, platforms={platforms.Count}).{perPlatform} " +
                  "No in-between, side, rear or squeeze candidate passed the ground and spacing checks, so the " +
                  "player will spectate as in vanilla. Try SqueezeLevels=2, a higher MaxSideSpotDistance or " +
                  "AllowElevatedRearSpots, and send this log.");
    }

    /// <summary>
    /// Adds a spot to a platform's array; the player position is derived through the tee's own transform matrix.
    /// </summary>
    /// <returns>The new spot.</returns>
    private static TeeingSpot Append(GolfTeeingPlatform platform, Candidate candidate)
    {
        // Tee rotation comes from the platform the candidate was measured on.
        Quaternion rotation = platform.transform.rotation;
        GolfTee prefab = platform.Settings.TeePrefab;

        // Unit scale, so the matrix holds only the candidate position and the platform rotation
        // when the prefab derives the player spawn from it.
        Matrix4x4 teeMatrix = Matrix4x4.TRS(candidate.TeePosition, rotation, Vector3.one);

        TeeingSpot spot = new()
        {
            teeingPlatform = platform,
            teePrefab = prefab,
            teeWorldPosition = candidate.TeePosition,
            teeWorldRotation = rotation,
            playerWorldPosition = prefab.GetPlayerWorldSpawnPosition(teeMatrix),
            playerWorldRotation = rotation
        };

        int oldLength = platform.teeingSpots.Length;
        // Array.Resize copies into a new array and assigns it back to the field, so a reference to
        // the old array held elsewhere does not see the new spot.
        Array.Resize(ref platform.teeingSpots, oldLength + 1);
        platform.teeingSpots[oldLength] = spot;
        // The spot is a freshly created object, so Add cannot meet an existing key. This entry is
        // what makes IsExtraSpot true for it.
        ExtraSpotTiers.Add(spot, new TierBox { Tier = candidate.Tier });
        return spot;
    }

    /// <summary>
    /// Runs the measurement for one platform and returns it for scene diagnostics; no tee is placed.
    /// </summary>
    internal static void GetPreview(GolfTeeingPlatform platform,
                                    out IReadOnlyList<Candidate> candidates, out IReadOnlyList<string> report)
    {
        // Uses the cached measurement when there is one. The lists returned are the same live
        // lists spawn placement consumes, including candidates already used.
        PlatformState state = GetState(platform);
        candidates = state.Candidates;
        report = state.Report;
    }

    /// <returns>Whether the candidates were measured while the platform was active (they can be trusted).</returns>
    internal static bool WasMeasuredWhileActive(GolfTeeingPlatform platform) =>
        GetState(platform).BuiltWhileActive;

    // Candidates are measured once per platform. A result measured while the platform was inactive is kept while it
    // stays inactive and measured again once it becomes active.
    private static PlatformState GetState(GolfTeeingPlatform platform)
    {
        if (States.TryGetValue(platform, out PlatformState existing))
        {
            // Reused when it was measured while active, or when the platform is still inactive,
            // since a new measurement would be no better.
            if (existing.BuiltWhileActive || !platform.IsActive)
            {
                return existing;
            }
        }

        // A fresh state starts Next, Added and SkippedClose at zero, so replacing an inactive-time
        // measurement resets its counters too.
        PlatformState state = BuildState(platform);
        // Remove does nothing when there is no entry, while Add would throw on a key still
        // present.
        States.Remove(platform); // stale entry measured while inactive
        States.Add(platform, state);
        return state;
    }

    private static PlatformState BuildState(GolfTeeingPlatform platform)
    {
        PlatformState state = new() { BuiltWhileActive = platform.IsActive };
        TeeingPlatformSettings settings = platform.Settings;
        Transform transform = platform.transform;
        // Only the platform's own spots feed the layout, so extras appended earlier do not shift
        // later measurements.
        List<float> vanillaX = GetVanillaLocalX(platform);
        float spacing = ResolveSpacing(vanillaX, settings);
        float baseHeight = transform.position.y;   // platform height the ground hits are compared with

        IReadOnlyList<SpotOffset> offsets = SpotCandidates.GenerateForPlatform(
            vanillaX, spacing, settings.FirstTeeOffset,
            Plugin.MaxSideSpotDistance.Value, Plugin.AllowElevatedRearSpots.Value,
            Plugin.InBetweenSpots.Value, Plugin.SqueezeLevels.Value, Plugin.MinSpotGap.Value);

        // Snapshot of every tee on the course at measuring time. Spots added later are checked
        // again in TryAddSpot.
        List<Vector3> occupied = CollectOccupiedPositions();
        RejectionCounts rejected = new();
        Dictionary<SpotTier, int> acceptedPerTier = new();

        foreach (SpotOffset offset in offsets)
        {
            // Offsets are tried in the order returned, so the accepted list keeps that order.
            Candidate? candidate = Evaluate(offset, transform, settings, baseHeight, occupied, state.Report, rejected);
            if (candidate != null)
            {
                state.Candidates.Add(candidate.Value);
                occupied.Add(candidate.Value.TeePosition); // a candidate may not sit on another candidate either
                // TryGetValue leaves count at 0 for a tier not yet seen, so its first acceptance
                // stores 1.
                acceptedPerTier.TryGetValue(offset.Tier, out int count);
                acceptedPerTier[offset.Tier] = count + 1;
            }
        }

        LogCapacity(platform, vanillaX.Count, acceptedPerTier, rejected);
        if (!platform.IsActive)
        {
            Diag.Info(AREA, $"note: {platform.name} is inactive, so its deck colliders may be switched off and " +
                            "'ground' rejections above can be false; it is measured again when it becomes active.");
        }

        return state;
    }

    /// <summary>
    /// Validates one candidate and converts it to a world position, or returns null with a reason recorded.
    /// </summary>
    private static Candidate? Evaluate(SpotOffset offset, Transform transform, TeeingPlatformSettings settings,
                                       float baseHeight, List<Vector3> occupied, List<string> report,
                                       RejectionCounts rejected)
    {
        // Offset X runs along the platform's right axis and Z along its forward axis, starting
        // from the platform origin's height, which the ground hit replaces below. X=2, Z=-3 is 2 m
        // right of and 3 m behind the origin.
        Vector3 flat = transform.position + transform.right * offset.X + transform.forward * offset.Z;
        string label = $"{offset.Tier} x={offset.X:0.0} z={offset.Z:0.0}";

        if (!TryFindGround(flat, baseHeight, offset.Tier, out float groundY))
        {
            rejected.Ground++;
            report.Add($"{label}: rejected (no suitable ground)");
            return null;
        }

        // Tee height is the ground hit plus the platform settings' TeeVerticalOffset.
        Vector3 position = new(flat.x, groundY + settings.TeeVerticalOffset, flat.z);

        // Spacing uses the MinGap carried by this offset, against existing tees and candidates
        // already accepted here.
        if (TooCloseToAny(position, occupied, offset.MinGap))
        {
            rejected.TooClose++;
            report.Add($"{label}: rejected (too close to another spot)");
            return null;
        }

        // In-between and squeeze spots lie on the vanilla line and share its line of fire.
        bool checkLineOfFire = offset.Tier != SpotTier.InBetween
                               && offset.Tier != SpotTier.Squeeze
                               && Plugin.RequireClearLineOfFire.Value;
        // The ray follows the platform's forward axis, the same rotation Append gives every extra
        // tee.
        if (checkLineOfFire && IsLineBlocked(position, transform.forward))
        {
            rejected.LineOfFire++;
            report.Add($"{label}: rejected (line of fire blocked)");
            return null;
        }

        report.Add($"{label}: ACCEPTED at {position}");
        return new Candidate(position, offset.Tier, offset.MinGap);
    }

    private static void LogCapacity(GolfTeeingPlatform platform, int vanillaCount,
                                    Dictionary<SpotTier, int> accepted, RejectionCounts rejected)
    {
        StringBuilder perTier = new();
        // Every tier is listed, with 0 for tiers with no accepted candidate. The trailing comma
        // and space are trimmed afterwards.
        foreach (SpotTier tier in (SpotTier[])Enum.GetValues(typeof(SpotTier)))
        {
            accepted.TryGetValue(tier, out int count);
            perTier.Append($"{tier} {count}, ");
        }

        Diag.Info(AREA, $"platform {platform.name}: vanilla spots {vanillaCount}; extras available: " +
                        $"{perTier.ToString().TrimEnd(',', ' ')}; rejected: ground {rejected.Ground}, " +
                        $"too close {rejected.TooClose}, line of fire {rejected.LineOfFire}");
    }

    /// <summary>
    /// Local X (along the platform's right axis) of the platform's own, non-extra spots.
    /// </summary>
    private static List<float> GetVanillaLocalX(GolfTeeingPlatform platform)
    {
        List<float> local = new();
        // No spot array gives an empty list, which ResolveSpacing answers with the settings' tee
        // distance.
        if (platform.teeingSpots == null)
        {
            return local;
        }

        Transform transform = platform.transform;
        foreach (TeeingSpot spot in platform.teeingSpots)
        {
            if (!IsExtraSpot(spot))
            {
                // Projecting onto the right axis drops height and forward offset: a tee 3 m to the
                // right and 1 m ahead gives 3.
                local.Add(Vector3.Dot(spot.teeWorldPosition - transform.position, transform.right));
            }
        }

        return local;
    }

    private static float ResolveSpacing(List<float> vanillaX, TeeingPlatformSettings settings)
    {
        // A positive configured spacing overrides the measured one.
        if (Plugin.ExtraSpotSpacing.Value > 0f)
        {
            return Plugin.ExtraSpotSpacing.Value;
        }
        if (vanillaX.Count > 1)
        {
            float minX = float.MaxValue, maxX = float.MinValue;
            foreach (float x in vanillaX)
            {
                minX = Mathf.Min(minX, x);
                maxX = Mathf.Max(maxX, x);
            }

            // Average gap across the span, independent of order: vanilla X of 1, -3, 3 and -1
            // gives (3 - -3) / 3 = 2.
            return (maxX - minX) / (vanillaX.Count - 1);
        }

        // With zero or one normal spot there is no gap to measure, so the settings' tee distance
        // is used.
        return settings.DistanceBetweenTees;
    }

    /// <summary>
    /// Finds valid ground probe results for a candidate.
    /// </summary>
    /// <returns>Whether the candidate lands on usable ground.</returns>
    private static bool TryFindGround(Vector3 flat, float baseHeight, SpotTier tier, out float groundY)
    {
        bool elevated = tier == SpotTier.ElevatedRear;
        // With baseHeight 10, a normal probe runs from 12 down to 7 and an elevated one from 23
        // down to 9.25.
        float rayTop = elevated ? baseHeight + MAX_ELEVATION + ELEVATED_RAY_MARGIN : baseHeight + GROUND_RAY_RISE;
        float rayLength = elevated
            ? MAX_ELEVATION + ELEVATED_RAY_MARGIN + GROUND_HEIGHT_TOLERANCE
            : GROUND_RAY_LENGTH;

        // Only the first collider hit is considered, so a roof or overhang above the ground
        // decides the result. Trigger colliders are ignored.
        if (!Physics.Raycast(new Vector3(flat.x, rayTop, flat.z), Vector3.down,
                             out RaycastHit hit, rayLength, Physics.DefaultRaycastLayers,
                             QueryTriggerInteraction.Ignore))
        {
            // groundY carries meaning only when true is returned.
            groundY = 0f;
            return false;
        }

        // Steep hits such as walls fail here even at the right height.
        if (hit.normal.y < MIN_WALKABLE_NORMAL_Y)
        {
            groundY = 0f;
            return false;
        }

        // With baseHeight 10, a hit at 10.5 passes a normal probe (0.5 is within 0.75) but fails
        // an elevated one (below 1.5). A hit at 13 passes only the elevated one.
        float elevation = hit.point.y - baseHeight;
        bool heightOk = elevated
            ? elevation >= MIN_ELEVATION && elevation <= MAX_ELEVATION
            : Mathf.Abs(elevation) <= GROUND_HEIGHT_TOLERANCE;

        if (!heightOk)
        {
            groundY = 0f;
            return false;
        }

        groundY = hit.point.y;
        return true;
    }

    /// <summary>
    /// True when scene geometry blocks a straight shot ahead of the tee.
    /// </summary>
    private static bool IsLineBlocked(Vector3 tee, Vector3 forward) =>
        Physics.Raycast(tee + Vector3.up * LINE_RAY_HEIGHT, forward, CLEAR_LINE_DISTANCE,
                        Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);

    private static List<Vector3> CollectOccupiedPositions()
    {
        List<Vector3> occupied = new();
        // With no tee manager there is nothing to compare against, and the empty list lets every
        // position pass the spacing test.
        if (!SingletonBehaviour<GolfTeeManager>.HasInstance)
        {
            return occupied;
        }

        // All platforms, active or not, and all their spots, free or taken, normal or extra, count
        // as occupied.
        foreach (GolfTeeingPlatform platform in SingletonBehaviour<GolfTeeManager>.Instance.allTeeingPlaforms)
        {
            if (platform.teeingSpots == null)
            {
                continue;
            }

            foreach (TeeingSpot spot in platform.teeingSpots)
            {
                occupied.Add(spot.teeWorldPosition);
            }
        }

        return occupied;
    }

    private static bool TooCloseToAny(Vector3 position, List<Vector3> others, float minGap)
    {
        // Squared distances avoid a square root: MinGap 0.8 gives 0.64, so tees 0.7 m apart (0.49)
        // are too close. Because the test is strict, tees exactly 0.8 m apart pass.
        float minDistanceSquared = minGap * minGap;
        foreach (Vector3 other in others)
        {
            if ((other - position).sqrMagnitude < minDistanceSquared)
            {
                return true;
            }
        }

        return false;
    }
}
