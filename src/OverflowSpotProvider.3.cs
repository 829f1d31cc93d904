/*
 * Adds extra teeing spots at run time when every active tee platform is full. The first time a
 * platform is needed, BuildState asks SpotCandidates for offsets, tests each one with physics
 * raycasts and spacing checks, and caches the ones that pass, in order, in a PlatformState. That
 * state lives in a weak table keyed by the platform. TryAddSpot then picks a platform through
 * SpotPlatformChooser, takes that platform's next candidate, checks its gap against every current
 * spot again and appends a new TeeingSpot to the platform's array. A second weak table marks each
 * appended spot with its tier, and the rest of the class uses it to tell vanilla spots from extra
 * ones.
 */
namespace MorePlayersPlus
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Text;
    using UnityEngine;

    /// <summary>
    /// Adds teeing spots when the vanilla ones are full. Extras are measured once per
    /// platform (pure geometry, no instantiation), then appended one at a time as needed.
    ///
    /// Every candidate needs collider ground with a normal of at least MIN_WALKABLE_NORMAL_Y,
    /// a height within ±0.75 m of the platform (elevated rear spots: MIN_ELEVATION..MAX_ELEVATION
    /// above it) and its minimum gap to every other spot. All tiers except in-between and
    /// squeeze spots also need a clear 10 m line of fire ahead when RequireClearLineOfFire is on.
    /// </summary>
    internal static class OverflowSpotProvider
    {
        private const string AREA = "Spawn";
        /// <summary>
        /// Non-elevated ground rays start 2 m above the platform base and run 5 m down, so they
        /// reach 3 m below it; hits are then kept only within the 0.75 m tolerance.
        /// </summary>
        private const float GROUND_RAY_RISE = 2f;
        private const float GROUND_RAY_LENGTH = 5f;
        private const float GROUND_HEIGHT_TOLERANCE = 0.75f;
        /// <summary>
        /// A hit normal with y below 0.7 is a slope steeper than about 45.6 degrees, and it counts
        /// as unwalkable.
        /// </summary>
        private const float MIN_WALKABLE_NORMAL_Y = 0.7f;
        /// <summary>
        /// The line-of-fire ray starts 0.5 m above the tee and runs 10 m along the platform's
        /// forward axis.
        /// </summary>
        private const float LINE_RAY_HEIGHT = 0.5f;
        private const float CLEAR_LINE_DISTANCE = 10f;
        private const float MIN_ELEVATION = 1.5f;
        private const float MAX_ELEVATION = 12f;
        /// <summary>
        /// Elevated rays start MAX_ELEVATION plus this margin above the base. For a base at y = 0
        /// they start at 13 m and, with a length of 12 + 1 + 0.75 = 13.75 m, end 0.75 m below the
        /// base.
        /// </summary>
        private const float ELEVATED_RAY_MARGIN = 1f;
        private const int FIRST_EXTRA_NUMBER = 1;

        // Cache keyed by platform identity, so no field needs adding to the game's type.
        private static readonly ConditionalWeakTable<GolfTeeingPlatform, PlatformState> States =
            new ConditionalWeakTable<GolfTeeingPlatform, PlatformState>();

        // Records which spots are our extras and which tier each came from.
        private static readonly ConditionalWeakTable<TeeingSpot, TierBox> ExtraSpotTiers =
            new ConditionalWeakTable<TeeingSpot, TierBox>();

        /// <summary>
        /// Wraps the tier in a class because ConditionalWeakTable only accepts reference-type
        /// values, and SpotTier is an enum.
        /// </summary>
        private sealed class TierBox
        {
            internal SpotTier Tier;
        }

        private sealed class PlatformState
        {
            /// <summary>
            /// Holds the accepted candidates in evaluation order; TryAddSpot takes them from the
            /// front to the back.
            /// </summary>
            internal readonly List<Candidate> Candidates = new List<Candidate>();
            internal readonly List<string> Report = new List<string>();
            /// <summary>
            /// Index of the next candidate not yet taken. It advances whether the candidate is
            /// appended or skipped, so a skipped candidate is never tried again.
            /// </summary>
            internal int Next;
            /// <summary>
            /// Counts extras actually appended to this platform; the chooser receives it and the
            /// log uses it to number spots.
            /// </summary>
            internal int Added;
            internal int SkippedClose;
            /// <summary>
            /// Records whether the platform was active when it was measured; GetState rebuilds a
            /// state built while inactive once the platform becomes active.
            /// </summary>
            internal bool BuiltWhileActive;
        }

        /// <summary>True for a spot that was appended by this class.</summary>
        internal static bool IsExtraSpot(TeeingSpot spot)
        {
            TierBox _;
            // Only spots registered by Append are in the table, so both a vanilla spot and null
            // give false.
            return spot != null && ExtraSpotTiers.TryGetValue(spot, out _);
        }

        /// <summary>Which measured tier an extra spot belongs to, for logging.</summary>
        internal static string DescribeSpot(TeeingSpot spot)
        {
            if (spot == null)
            {
                return "vanilla";
            }
            return ExtraSpotTiers.TryGetValue(spot, out TierBox box) ? box.Tier.ToString() : "vanilla";
        }

        /// <summary>
        /// Counts extra spots as well as vanilla ones, because it uses the platform's own free
        /// count; inactive platforms are ignored.
        /// </summary>
        internal static bool HasFreeSpot(GolfTeeManager manager)
        {
            foreach (GolfTeeingPlatform platform in manager.allTeeingPlaforms)
            {
                if (platform.IsActive && platform.GetAvailableTeeingSpotCount() > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Adds an extra spot only if no active platform has a free one.</summary>
        internal static bool EnsureFreeSpot(GolfTeeManager manager)
        {
            if (HasFreeSpot(manager))
            {
                return true;
            }
            return TryAddSpot(manager, out _);
        }

        /// <summary>True once DebugOverflowAfterPlayers vanilla spots are in use, so the
        /// normal spots must count as full.</summary>
        internal static bool IsDebugExhausted(GolfTeeManager manager)
        {
            // A threshold of 0 or less turns the check off.
            int threshold = Plugin.DebugOverflowAfterPlayers.Value;
            if (threshold <= 0)
            {
                return false;
            }
            int taken = 0;
            foreach (GolfTeeingPlatform platform in manager.allTeeingPlaforms)
            {
                if (!platform.IsActive || platform.teeingSpots == null)
                {
                    continue;
                }
                foreach (TeeingSpot spot in platform.teeingSpots)
                {
                    // Extra spots are left out of the count. With a threshold of 3 and three
                    // vanilla spots in use, the result is true however many extras are taken.
                    if (!IsExtraSpot(spot) && spot.Status != TeeingSpotStatus.NotUsing)
                    {
                        taken++;
                    }
                }
            }
            return taken >= threshold;
        }

        /// <summary>An unused extra spot on an active platform, or a newly added one.</summary>
        internal static bool TryGetDebugSpot(GolfTeeManager manager, out TeeingSpot spot)
        {
            // Reuses the first idle extra on an active platform before asking for a new one, so
            // repeated debug requests do not grow the arrays while an extra is free.
            foreach (GolfTeeingPlatform platform in manager.allTeeingPlaforms)
            {
                if (!platform.IsActive || platform.teeingSpots == null)
                {
                    continue;
                }
                foreach (TeeingSpot candidate in platform.teeingSpots)
                {
                    if (IsExtraSpot(candidate) && candidate.Status == TeeingSpotStatus.NotUsing)
                    {
                        spot = candidate;
                        return true;
                    }
                }
            }
            return TryAddSpot(manager, out spot);
        }

        /// <summary>
        /// Each pass rebuilds the platform view, because a skipped candidate changes what the
        /// chooser sees. A negative choice means no platform was picked, and the method gives up
        /// with a warning.
        /// </summary>
        private static bool TryAddSpot(GolfTeeManager manager, out TeeingSpot added)
        {
            added = null;
            while (true)
            {
                List<GolfTeeingPlatform> platforms = new List<GolfTeeingPlatform>();
                List<PlatformState> states = new List<PlatformState>();
                List<(bool, SpotTier, int)> view = new List<(bool, SpotTier, int)>();
                CollectPlatforms(manager, platforms, states, view);

                int chosen = SpotPlatformChooser.Choose(view);
                if (chosen < 0)
                {
                    LogOutOfSpots(platforms, states);
                    return false;
                }

                PlatformState state = states[chosen];
                // Indexing here relies on the chosen platform still having a candidate left, as
                // its view entry reported. Next moves on before the gap check.
                Candidate candidate = state.Candidates[state.Next++];
                // Candidates were spaced only against spots that existed when their platform was
                // measured. They are checked again here against every current spot, including
                // extras added since then on any platform.
                if (TooCloseToAny(candidate.TeePosition, CollectOccupiedPositions(), candidate.MinGap))
                {
                    state.SkippedClose++;
                    Diag.Info(AREA, $"skipped a {candidate.Tier} spot on {platforms[chosen].name} at " +
                              $"{candidate.TeePosition}: too close to another platform's spot");
                    continue;
                }

                // Added is raised before Append so that the log numbers extra spots from 1.
                state.Added++;
                added = Append(platforms[chosen], candidate);
                Diag.Info(AREA, $"added extra spot #{state.Added} ({candidate.Tier}) on " +
                          $"{platforms[chosen].name} at {candidate.TeePosition}. Players: {CourseManager.CountTotalActivePlayers()}.");
                return true;
            }
        }

        /// <summary>
        /// Fills three parallel lists with one entry per active platform that has a spot array, so
        /// an index from the chooser selects the same platform in each list. Each view entry holds
        /// whether candidates remain, the next candidate's tier (Overflow as filler when none
        /// remain) and how many extras were already added.
        /// </summary>
        private static void CollectPlatforms(GolfTeeManager manager,
                                              List<GolfTeeingPlatform> platforms,
                                              List<PlatformState> states,
                                              List<(bool, SpotTier, int)> view)
        {
            foreach (GolfTeeingPlatform platform in manager.allTeeingPlaforms)
            {
                if (!platform.IsActive || platform.teeingSpots == null)
                {
                    continue;
                }

                // GetState may measure or re-measure the platform here.
                PlatformState state = GetState(platform);
                bool has = state.Next < state.Candidates.Count;
                platforms.Add(platform);
                states.Add(state);
                view.Add((has, has ? state.Candidates[state.Next].Tier : SpotTier.Overflow, state.Added));
            }
        }

        private static void LogOutOfSpots(List<GolfTeeingPlatform> platforms, List<PlatformState> states)
        {
            StringBuilder why = new StringBuilder();
            for (int i = 0; i < platforms.Count; i++)
            {
                GolfTeeingPlatform platform = platforms[i];
                why.Append($" [{platform.name}: spots={platform.teeingSpots.Length} free={platform.GetAvailableTeeingSpotCount()} " +
                           $"extrasAdded={states[i].Added} candidatesLeft={states[i].Candidates.Count - states[i].Next} " +
                           $"skippedClose={states[i].SkippedClose}]");
            }
            Diag.Warn(AREA, $"No free spawn spot and no valid extra position. Context: every active tee platform is full " +
                      $"(players={CourseManager.CountTotalActivePlayers()}, platforms={platforms.Count}).{why} " +
                      "Cause: no in-between, side, rear or squeeze candidate passed the ground and spacing checks. " +
                      "Resolution: the player will spectate as in vanilla; try SqueezeLevels=2, a higher MaxExtraSpotDistance or " +
                      "AllowElevatedRearSpots, and send this log.");
        }

        /// <summary>
        /// Builds the spot with the platform's rotation and tee prefab, then grows the platform's
        /// spot array by one.
        /// </summary>
        private static TeeingSpot Append(GolfTeeingPlatform platform, Candidate candidate)
        {
            Quaternion rotation = platform.transform.rotation;
            GolfTee tee = platform.Settings.TeePrefab;

            // The player position is derived from the platform's tee prefab at the candidate position.
            Matrix4x4 localMatrix = Matrix4x4.TRS(candidate.TeePosition, rotation, Vector3.one);
            TeeingSpot spot = new TeeingSpot
            {
                teeingPlatform = platform,
                teePrefab = tee,
                teeWorldPosition = candidate.TeePosition,
                teeWorldRotation = rotation,
                playerWorldPosition = tee.GetPlayerWorldSpawnPosition(localMatrix),
                playerWorldRotation = rotation,
            };

            int index = platform.teeingSpots.Length;
            // Array.Resize allocates a new array and stores it back through the ref to the field,
            // so code still holding the old array will not see the new spot.
            Array.Resize(ref platform.teeingSpots, index + 1);
            platform.teeingSpots[index] = spot;
            // Registering the spot marks it as an extra for IsExtraSpot, DescribeSpot and
            // GetVanillaLocalX. Add would throw for a key already present, but this spot was just
            // created.
            ExtraSpotTiers.Add(spot, new TierBox { Tier = candidate.Tier });
            return spot;
        }

        /// <summary>The measured candidates of a platform and the report of every evaluated position.</summary>
        internal static void GetPreview(GolfTeeingPlatform platform,
                                        out IReadOnlyList<Candidate> candidates,
                                        out IReadOnlyList<string> report)
        {
            // GetState may build or rebuild the cache, so a preview can trigger raycasts.
            PlatformState state = GetState(platform);
            candidates = state.Candidates;
            report = state.Report;
        }

        /// <summary>False when the cached spots were measured while the platform was inactive
        /// and may be wrong; they are measured again once it is active.</summary>
        internal static bool WasMeasuredWhileActive(GolfTeeingPlatform platform)
        {
            return GetState(platform).BuiltWhileActive;
        }

        private static PlatformState GetState(GolfTeeingPlatform platform)
        {
            // A cached state is kept if it was built while the platform was active. It is also
            // kept if the platform is still inactive, since a rebuild would see the same
            // switched-off colliders.
            if (States.TryGetValue(platform, out PlatformState state) && (state.BuiltWhileActive || !platform.IsActive))
            {
                return state;
            }

            // Inactive platforms disable their colliders; 'no ground' would be a false
            // rejection, so an asleep platform is measured again once it is really running.
            PlatformState built = BuildState(platform);
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first.
            States.Remove(platform);
            States.Add(platform, built);
            return built;
        }

        /// <summary>
        /// Measures every candidate offset once. Each accepted position joins the occupied list as
        /// it passes, so later offsets must keep their gap from earlier accepted ones, and the
        /// order of offsets decides which of two close candidates survives.
        /// </summary>
        private static PlatformState BuildState(GolfTeeingPlatform platform)
        {
            PlatformState state = new PlatformState { BuiltWhileActive = platform.IsActive };
            TeeingPlatformSettings settings = platform.Settings;
            Transform transform = platform.transform;
            // Extras are excluded from the vanilla positions, so a rebuild after extras were
            // appended still starts from the original layout.
            List<float> vanillaX = GetVanillaLocalX(platform);
            float vanillaSpacing = ResolveSpacing(vanillaX, settings);
            float baseHeight = transform.position.y;

            IReadOnlyList<SpotOffset> offsets = SpotCandidates.GenerateForPlatform(
                vanillaX,
                vanillaSpacing,
                settings.FirstTeeOffset,
                Plugin.MaxExtraSpotDistance.Value,
                Plugin.AllowElevatedRearSpots.Value,
                Plugin.InBetweenSpots.Value,
                Plugin.SqueezeLevels.Value,
                Plugin.MinSpotGap.Value);

            // Starts from every existing spot on all platforms, extras included.
            List<Vector3> occupied = CollectOccupiedPositions();
            // Counts rejections by reason: index 0 for no ground, 1 for too close, 2 for a blocked
            // line of fire.
            int[] rejected = new int[3];
            Dictionary<SpotTier, int> accepted = new Dictionary<SpotTier, int>();

            foreach (SpotOffset offset in offsets)
            {
                Candidate? candidate = Evaluate(offset, transform, settings, baseHeight, occupied, state.Report, rejected);
                if (candidate == null)
                {
                    continue;
                }

                state.Candidates.Add(candidate.Value);
                occupied.Add(candidate.Value.TeePosition);
                // TryGetValue leaves previous at 0 the first time a tier is accepted.
                accepted.TryGetValue(offset.Tier, out int previous);
                accepted[offset.Tier] = previous + 1;
            }

            LogCapacity(platform, vanillaX.Count, accepted, rejected);
            if (!platform.IsActive)
            {
                Diag.Info(AREA, $"note: {platform.name} is inactive, so its deck colliders may be switched off and " +
                          "'ground' rejections above can be false; it is measured again when it becomes active.");
            }
            return state;
        }

        /// <summary>
        /// Turns the offset into world space along the platform's right and forward axes from its
        /// origin. The checks run in a fixed order (ground, then spacing, then line of fire), so
        /// each rejected offset is counted only under the first check it fails.
        /// </summary>
        private static Candidate? Evaluate(SpotOffset offset, Transform transform, TeeingPlatformSettings settings,
                                           float baseHeight, List<Vector3> occupied,
                                           List<string> report, int[] rejected)
        {
            Vector3 flat = transform.position + transform.right * offset.X + transform.forward * offset.Z;
            string label = $"{offset.Tier} x={offset.X:0.0} z={offset.Z:0.0}";
            if (!TryFindGround(flat, baseHeight, offset.Tier, out float groundY))
            {
                rejected[0]++;
                report.Add($"{label}: rejected (no suitable ground)");
                return null;
            }

            // The tee sits the prefab's vertical offset above the ground that was found, and
            // spacing and line of fire are measured from this raised point.
            Vector3 tee = new Vector3(flat.x, groundY + settings.TeeVerticalOffset, flat.z);

            if (TooCloseToAny(tee, occupied, offset.MinGap))
            {
                rejected[1]++;
                report.Add($"{label}: rejected (too close to another spot)");
                return null;
            }

            // NormalFill and Squeeze offsets skip the line-of-fire test.
            if (offset.Tier != SpotTier.NormalFill && offset.Tier != SpotTier.Squeeze
                && Plugin.RequireClearLineOfFire.Value && IsLineBlocked(tee, transform.forward))
            {
                rejected[2]++;
                report.Add($"{label}: rejected (line of fire blocked)");
                return null;
            }

            report.Add($"{label}: ACCEPTED at {tee}");
            return new Candidate(tee, offset.Tier, offset.MinGap);
        }

        private static void LogCapacity(GolfTeeingPlatform platform, int vanillaCount,
                                        Dictionary<SpotTier, int> accepted, int[] rejected)
        {
            StringBuilder line = new StringBuilder();
            // Goes through every SpotTier value so that tiers with no accepted spots still appear
            // with 0; TrimEnd then strips the trailing comma and space.
            foreach (SpotTier tier in (SpotTier[])Enum.GetValues(typeof(SpotTier)))
            {
                accepted.TryGetValue(tier, out int count);
                line.Append($"{tier} {count}, ");
            }
            Diag.Info(AREA, $"platform {platform.name}: vanilla spots {vanillaCount}; extras available: " +
                      $"{line.ToString().TrimEnd(',', ' ')}; rejected: ground {rejected[0]}, too close {rejected[1]}, " +
                      $"line of fire {rejected[2]}");
        }

        /// <summary>
        /// Returns each vanilla tee's signed offset along the platform's right axis. For a platform
        /// at the origin with right along +x, a tee at (3, 0, 1) gives 3. A null spot array gives
        /// an empty list.
        /// </summary>
        private static List<float> GetVanillaLocalX(GolfTeeingPlatform platform)
        {
            List<float> result = new List<float>();
            if (platform.teeingSpots == null)
            {
                return result;
            }

            Transform transform = platform.transform;
            foreach (TeeingSpot spot in platform.teeingSpots)
            {
                if (IsExtraSpot(spot))
                {
                    continue;
                }
                result.Add(Vector3.Dot(spot.teeWorldPosition - transform.position, transform.right));
            }
            return result;
        }

        /// <summary>
        /// A positive ExtraSpotSpacing wins. Otherwise the average step between the outermost
        /// vanilla tees is used: offsets -3, 0 and 3 give (3 - -3) / 2 = 3. With fewer than two
        /// vanilla tees, the settings' DistanceBetweenTees is returned.
        /// </summary>
        private static float ResolveSpacing(List<float> vanillaX, TeeingPlatformSettings settings)
        {
            if (Plugin.ExtraSpotSpacing.Value > 0f)
            {
                return Plugin.ExtraSpotSpacing.Value;
            }
            if (vanillaX.Count > 1)
            {
                float min = float.MaxValue;
                float max = float.MinValue;
                foreach (float x in vanillaX)
                {
                    min = Mathf.Min(min, x);
                    max = Mathf.Max(max, x);
                }
                return (max - min) / (vanillaX.Count - 1);
            }
            return settings.DistanceBetweenTees;
        }

        /// <summary>
        /// Casts straight down, ignoring trigger colliders, and accepts only the first hit, and
        /// only if it is walkable and at the right height for the tier. For a platform at y = 10, a
        /// normal hit at 10.5 passes (offset 0.5) and one at 11 fails. An elevated rear hit at 13
        /// passes (offset 3), and one at 10.5 fails because it is less than 1.5 m up.
        /// </summary>
        private static bool TryFindGround(Vector3 flat, float baseHeight, SpotTier tier, out float groundY)
        {
            // groundY stays 0 on every failure path; callers use it only when true is returned.
            groundY = 0f;
            bool elevated = tier == SpotTier.ElevatedRear;
            float startY = elevated ? baseHeight + MAX_ELEVATION + ELEVATED_RAY_MARGIN : baseHeight + GROUND_RAY_RISE;
            float distance = elevated ? MAX_ELEVATION + ELEVATED_RAY_MARGIN + GROUND_HEIGHT_TOLERANCE : GROUND_RAY_LENGTH;
            if (!Physics.Raycast(new Vector3(flat.x, startY, flat.z), Vector3.down, out RaycastHit hit,
                                 distance, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            // Only the first hit is judged, so a steep surface above good ground still rejects the
            // spot.
            if (hit.normal.y < MIN_WALKABLE_NORMAL_Y)
            {
                return false;
            }

            float offset = hit.point.y - baseHeight;
            bool acceptable = elevated
                ? offset >= MIN_ELEVATION && offset <= MAX_ELEVATION
                : Mathf.Abs(offset) <= GROUND_HEIGHT_TOLERANCE;
            if (!acceptable)
            {
                return false;
            }

            groundY = hit.point.y;
            return true;
        }

        /// <summary>
        /// Any non-trigger collider in the default raycast layers within the distance counts as
        /// blocking.
        /// </summary>
        private static bool IsLineBlocked(Vector3 tee, Vector3 forward)
        {
            Vector3 from = tee + Vector3.up * LINE_RAY_HEIGHT;
            return Physics.Raycast(from, forward, CLEAR_LINE_DISTANCE,
                                   Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Collects tee positions from every platform, active or not, extras included. With no
        /// GolfTeeManager instance the list is empty, and every spacing check passes.
        /// </summary>
        private static List<Vector3> CollectOccupiedPositions()
        {
            List<Vector3> result = new List<Vector3>();
            if (!SingletonBehaviour<GolfTeeManager>.HasInstance)
            {
                return result;
            }

            foreach (GolfTeeingPlatform platform in SingletonBehaviour<GolfTeeManager>.Instance.allTeeingPlaforms)
            {
                if (platform.teeingSpots == null)
                {
                    continue;
                }
                foreach (TeeingSpot spot in platform.teeingSpots)
                {
                    result.Add(spot.teeWorldPosition);
                }
            }
            return result;
        }

        /// <summary>
        /// Compares squared distances to avoid square roots. The comparison is strict, so a spot
        /// exactly minGap away is allowed, and an empty list never rejects.
        /// </summary>
        private static bool TooCloseToAny(Vector3 position, List<Vector3> others, float minGap)
        {
            float minSqr = minGap * minGap;
            foreach (Vector3 other in others)
            {
                if ((other - position).sqrMagnitude < minSqr)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>A position that passed every acceptance check, with the tier and exclusion
        /// gap it was evaluated under.</summary>
        internal readonly struct Candidate
        {
            /// <summary>
            /// Holds the tee's world position (ground plus the prefab's vertical offset) and the
            /// gap its tier required; TryAddSpot reuses that gap for its later check.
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
    }
}
