/*
 * Measures the current hole's tee platforms as the host and marks the accepted overflow spots with
 * temporary spheres. PreviewSpots walks every platform the tee manager lists and gives each one
 * the part of the marker budget still unused. PreviewPlatform asks OverflowSpotProvider for the
 * accepted candidates and the rejection reasons, logs all of them, and draws no more markers than
 * its share. CreateMarker builds one sphere, coloured by tier through TierColor. Only the drawing
 * is capped: every platform is still measured and logged.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace MorePlayersPlus
{
    /// <summary>
    /// Draws a marker where each extra player would be accommodated, without moving anyone.
    ///
    /// Run as the host, inside a hole or the driving range:
    ///   morePlayersPreviewSpots        -> up to 12 markers
    ///   morePlayersPreviewSpots 16     -> up to 16 markers
    ///
    /// Markers are plain coloured primitives that expire after 45 seconds.
    /// Nothing is spawned on the network.
    /// </summary>
    internal static class PreviewSpotsCommand
    {
        const float MARKER_SECONDS = 45f;
        const float MARKER_SCALE = 0.6f;
        const int DEFAULT_MARKER_COUNT = 12;

        [CCommand("morePlayersPreviewSpots",
                  "Show where extra spawn spots would go: morePlayersPreviewSpots [count]", true, false)]
        static void PreviewSpots(int count = DEFAULT_MARKER_COUNT)
        {
            // Both checks must pass before Instance is read. On a client, or in a scene without a
            // tee manager, the command only prints the hint.
            if (!NetworkServer.active || !GolfTeeManager.HasInstance)
            {
                Debug.Log("[MorePlayersPlus] Run this as the host, inside a hole or the driving range.");
                return;
            }

            GolfTeeManager teeManager = GolfTeeManager.Instance;

            int drawn = 0;
            int platformsFound = 0;

            foreach (GolfTeeingPlatform platform in teeManager.allTeeingPlaforms)
            {
                // Budget example: with count 16, a first platform that draws 10 leaves 6 for the
                // second. Every later platform gets 0 but is still measured and logged. Mathf.Max
                // turns a negative count into a budget of 0.
                drawn += PreviewPlatform(platform, Mathf.Max(0, count - drawn));
                platformsFound++;
            }

            Debug.Log($"[MorePlayersPlus] Measured {platformsFound} platform(s), showed {drawn} marker(s). " +
                      "See LogOutput.log for every candidate and reason.");
        }

        static int PreviewPlatform(GolfTeeingPlatform platform, int remaining)
        {
            OverflowSpotProvider.GetPreview(
                platform,
                out IReadOnlyList<OverflowSpotProvider.Candidate> acceptedSpots,
                out IReadOnlyList<string> rejectedSpots);

            bool measuredWhileActive = OverflowSpotProvider.WasMeasuredWhileActive(platform);
            string activityNote = measuredWhileActive
                ? string.Empty
                : " [inactive platform: its colliders may be off, ground results unreliable]";

            Plugin.Log.LogInfo($"[Preview] {platform.name} (active={platform.IsActive}, vanilla spots=" +
                               $"{platform.teeingSpots?.Length ?? 0}): {acceptedSpots.Count} accepted of " +
                               $"{rejectedSpots.Count} tried{activityNote}");

            foreach (string reason in rejectedSpots)
            {
                Plugin.Log.LogInfo("[Preview]   " + reason);
            }

            int drawn = 0;
            foreach (OverflowSpotProvider.Candidate candidate in acceptedSpots)
            {
                // The rejection reasons are logged above even when the budget is already spent.
                if (drawn >= remaining)
                {
                    break;
                }

                CreateMarker(candidate.TeePosition, candidate.Tier);
                drawn++;
            }

            return drawn;
        }

        static void CreateMarker(Vector3 position, SpotTier tier)
        {
            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            marker.name = "MorePlayersPlus preview marker";
            marker.transform.position = position;
            marker.transform.localScale = Vector3.one * MARKER_SCALE;

            // A visual aid must never become something a player bumps into on a fairway.
            Collider stray = marker.GetComponent<Collider>();
            if (stray != null)
            {
                UnityEngine.Object.Destroy(stray);
            }

            Renderer renderer = marker.GetComponent<Renderer>();
            if (renderer != null)
            {
                // Reading material gives this marker its own material copy, so the colour does not
                // spread to other objects that share the primitive's default material.
                renderer.material.color = TierColor(tier);
            }

            UnityEngine.Object.Destroy(marker, MARKER_SECONDS);
        }

        static Color TierColor(SpotTier tier)
        {
            switch (tier)
            {
                case SpotTier.InBetween:
                    return Color.white;
                case SpotTier.SideLine:
                    return Color.green;
                case SpotTier.StaggeredRear:
                    return Color.yellow;
                case SpotTier.Squeeze:
                    return Color.red;
                // Any other tier value shows cyan.
                default:
                    return Color.cyan;
            }
        }
    }
}
