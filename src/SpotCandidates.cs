using System;
using System.Collections.Generic;
using System.Linq;

namespace MorePlayersPlus
{
    /// <summary>
    /// One spot position in range coordinates: X across the mat, Z depth (negative is back).
    /// <see cref="MinGap"/> is how close other spots may legally sit to this one.
    /// </summary>
    internal readonly struct SpotOffset
    {
        internal SpotOffset(float x, float z, SpotTier tier, float minGap)
        {
            X = x;
            Z = z;
            Tier = tier;
            MinGap = minGap;
        }

        internal float X
        {
            get;
        }

        internal float Z
        {
            get;
        }

        internal SpotTier Tier
        {
            get;
        }

        internal float MinGap
        {
            get;
        }
    }

    /// <summary>
    /// Generates candidate spot positions — pure, so the geometry is unit‑testable.
    /// </summary>
    internal static class SpotCandidates
    {
        private const int MAX_REAR_ROWS = 3;
        private const int MAX_SQUEEZE_LEVELS = 2;
        private const float STAGGER_FRACTION = 0.5f;
        private const float GAP_TOLERANCE = 0.9f;
        private const float HALF = 0.5f;

        /// <summary>
        /// Spots for one platform, in priority order: the in‑between spots centre first,
        /// then the side line and rear rows, then the squeeze midpoints.
        /// </summary>
        internal static IReadOnlyList<SpotOffset> GenerateForPlatform(
            IReadOnlyList<float> vanillaX,
            float spacing,
            float fallbackHalfWidth,
            float maxDistance,
            bool includeElevatedRear,
            bool inBetween,
            int squeezeLevels,
            float minSpotGap)
        {
            List<SpotOffset> result = new List<SpotOffset>();
            // Zero or negative spacing would make the stepping loops below never advance, so no
            // spots are produced.
            if (spacing <= 0f)
            {
                return result;
            }

            List<float> line = vanillaX.OrderBy(x => x).ToList();
            // Half-width is the farther of the two outermost vanilla spots, so extra columns start
            // outside the whole line even if it is off-centre.
            float halfWidth = line.Count > 0
                ? Math.Max(Math.Abs(line[0]), Math.Abs(line[line.Count - 1]))
                : fallbackHalfWidth;

            if (inBetween && line.Count > 0)
            {
                List<float> inserted = HalfStepsWithOverhang(line, spacing);
                // In-between spots sit only half a spacing from their neighbours, so their allowed
                // gap is half the usual; e.g. spacing 2 gives gap 0.9.
                AddCenterOut(result, inserted, SpotTier.InBetween, spacing * HALF * GAP_TOLERANCE);
                // The inserted points join the line before squeezing, so squeeze midpoints fall
                // between both vanilla and in-between spots.
                line.AddRange(inserted);
                line.Sort();
            }

            result.AddRange(Generate(spacing, halfWidth, maxDistance, includeElevatedRear));
            // Squeeze levels are capped at MAX_SQUEEZE_LEVELS whatever the config asks for; each
            // level halves the spacing again.
            AddSqueeze(result, line, Math.Min(squeezeLevels, MAX_SQUEEZE_LEVELS), minSpotGap);
            return result;
        }

        /// <summary>Spots with no vanilla line of sight yet.</summary>
        internal static IReadOnlyList<SpotOffset> Generate(
            float spacing,
            float halfWidth,
            float maxDistance,
            bool includeElevatedRear)
        {
            List<SpotOffset> result = new List<SpotOffset>();
            // Without a positive distance nothing can lie within range, and zero spacing would
            // loop forever in the side line.
            if (spacing <= 0f || maxDistance <= 0f)
            {
                return result;
            }

            // Gap tolerance lets neighbours sit slightly closer than a full spacing, absorbing
            // float rounding; spacing 2 gives 1.8.
            float gap = spacing * GAP_TOLERANCE;
            AddSideLine(result, spacing, halfWidth, maxDistance, gap);
            AddStaggeredRear(result, spacing, halfWidth, maxDistance, gap);
            if (includeElevatedRear)
            {
                AddElevatedRear(result, spacing, halfWidth, maxDistance, gap);
            }

            return result;
        }

        /// <summary>
        /// Midpoint of every line neighbour, plus one half‑step the other side of each end,
        /// so the in‑between spots continue the row instead of stopping short of it.
        /// </summary>
        private static List<float> HalfStepsWithOverhang(List<float> sortedLine, float spacing)
        {
            List<float> stepped = new List<float>();
            for (int i = 0; i + 1 < sortedLine.Count; i++)
            {
                stepped.Add((sortedLine[i] + sortedLine[i + 1]) * HALF);
            }

            // Needs at least one line point; the caller only calls this when the line is
            // non-empty.
            stepped.Add(sortedLine[0] - spacing * HALF);
            stepped.Add(sortedLine[sortedLine.Count - 1] + spacing * HALF);
            return stepped;
        }

        /// <summary>
        /// Halve the spacing between adjacent spots by inserting midpoints, one level at a time.
        /// A gap whose half would fall below <paramref name="minSpotGap"/> gets no midpoint.
        /// </summary>
        private static void AddSqueeze(
            List<SpotOffset> result,
            List<float> line,
            int levels,
            float minSpotGap)
        {
            for (int level = 0; level < levels; level++)
            {
                List<(float X, float Gap)> midpoints = new List<(float X, float Gap)>();
                for (int i = 0; i + 1 < line.Count; i++)
                {
                    float halfGap = (line[i + 1] - line[i]) * HALF;
                    // Each midpoint's gap is 90% of the half gap, but never under minSpotGap; e.g.
                    // neighbours 4 apart give halfGap 2 and gap 1.8.
                    float gap = Math.Max(halfGap * GAP_TOLERANCE, minSpotGap);
                    // Pairs already too close for a midpoint are skipped, so later levels stop
                    // adding points once the line is dense enough.
                    if (halfGap < minSpotGap)
                    {
                        continue;
                    }

                    midpoints.Add((X: (line[i] + line[i + 1]) * HALF, Gap: gap));
                }

                // Centre first; of a mirrored pair, the positive side first.
                foreach ((float X, float Gap) in midpoints
                    .OrderBy(m => Math.Abs(m.X))
                    .ThenByDescending(m => m.X))
                {
                    result.Add(new SpotOffset(X, 0f, SpotTier.Squeeze, Gap));
                }

                // The new midpoints join the line only after this level's pass, so one level never
                // splits a gap it just created.
                line.AddRange(midpoints.Select(m => m.X));
                line.Sort();
            }
        }

        /// <summary>
        /// Centre first; of a mirrored pair, the positive side first.
        /// </summary>
        private static void AddCenterOut(List<SpotOffset> result, List<float> xs, SpotTier tier, float gap)
        {
            foreach (float x in xs.OrderBy(v => Math.Abs(v)).ThenByDescending(v => v))
            {
                result.Add(new SpotOffset(x, 0f, tier, gap));
            }
        }

        /// <summary>Further columns beside the edge spots, level with the ball.</summary>
        private static void AddSideLine(
            List<SpotOffset> result,
            float spacing,
            float halfWidth,
            float maxDistance,
            float gap)
        {
            // No fixed upper bound; the loop ends only when x passes maxDistance, which the caller
            // guarantees is positive along with spacing.
            for (int n = 1; ; n++)
            {
                float x = halfWidth + (n * spacing);
                if (x > maxDistance)
                {
                    break;
                }

                result.Add(new SpotOffset(x, 0f, SpotTier.SideLine, gap));
                result.Add(new SpotOffset(-x, 0f, SpotTier.SideLine, gap));
            }
        }

        /// <summary>
        /// Rows behind the line beyond the edge spots, every other row shifted by half a spacing.
        /// </summary>
        private static void AddStaggeredRear(
            List<SpotOffset> result,
            float spacing,
            float halfWidth,
            float maxDistance,
            float gap)
        {
            for (int band = 1; band <= MAX_REAR_ROWS; band++)
            {
                float z = -band * spacing;
                // Odd bands shift by half a spacing so a rear row does not sit directly behind the
                // row in front of it.
                float stagger = band % 2 == 1 ? STAGGER_FRACTION : 0f;
                for (int n = 1; ; n++)
                {
                    float x = halfWidth + ((n + stagger) * spacing);
                    // Distance is measured from the origin in both axes, so deeper bands reach
                    // less far sideways and may add nothing.
                    if (Distance(x, z) > maxDistance)
                    {
                        break;
                    }

                    result.Add(new SpotOffset(x, z, SpotTier.StaggeredRear, gap));
                    result.Add(new SpotOffset(-x, z, SpotTier.StaggeredRear, gap));
                }
            }
        }

        /// <summary>
        /// Full, unstaggered rows behind the line on whole multiples of the spacing.
        /// </summary>
        private static void AddElevatedRear(
            List<SpotOffset> result,
            float spacing,
            float halfWidth,
            float maxDistance,
            float gap)
        {
            for (int band = 1; band <= MAX_REAR_ROWS; band++)
            {
                float z = -band * spacing;
                // Rounded up so the row reaches at least as wide as the line; e.g. half-width 5,
                // spacing 2 gives n from -3 to 3.
                int limit = (int)Math.Ceiling(halfWidth / spacing);
                for (int n = -limit; n <= limit; n++)
                {
                    float x = n * spacing;
                    if (Distance(x, z) > maxDistance)
                    {
                        // Continue rather than break: outer columns can be out of range while
                        // inner ones in the same row still qualify.
                        continue;
                    }

                    result.Add(new SpotOffset(x, z, SpotTier.ElevatedRear, gap));
                }
            }
        }

        private static float Distance(float x, float z) =>
            (float)Math.Sqrt((x * x) + (z * z));
    }
}
