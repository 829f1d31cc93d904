/*
 * Host console command that measures every tee platform through OverflowSpotProvider's cached
 * measurement, writes each platform's report to the log and marks accepted positions with
 * temporary spheres. PreviewSpots hands each platform the marker budget still left,
 * PreviewPlatform logs and places up to that many, and CreateMarker colours each marker by tier.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MorePlayersPlus;

/// <summary>
/// Lets a host see where the mod would put extra spawn spots, without a second player: every measured candidate is logged
/// with its tier and accept or reject reason, and up to a few are marked with floating spheres that disappear on their own.
/// </summary>
internal static class PreviewSpotsCommand
{
    /// <summary>
    /// Markers are destroyed this many seconds after creation.
    /// </summary>
    private const float MARKER_SECONDS = 45f;
    private const float MARKER_SCALE = 0.6f;
    private const int DEFAULT_MARKER_COUNT = 12;

    [CCommand("morePlayersPreviewSpots",
              "Show where extra spawn spots would go: morePlayersPreviewSpots [count]",
              true,
              false)]
    private static void PreviewSpots(int count = DEFAULT_MARKER_COUNT)
    {
        // NetworkServer.active is true only where a server runs, so clients get the message
        // instead.
        if (!Mirror.NetworkServer.active || !SingletonBehaviour<GolfTeeManager>.HasInstance)
        {
            Debug.Log("[MorePlayersPlus] Run this as the host, inside a hole or the driving range.");
            return;
        }

        int shown = 0;
        int platformCount = 0;
        // Inactive platforms are measured too. Their results are flagged in the log and measured
        // again once they become active.
        foreach (GolfTeeingPlatform platform in SingletonBehaviour<GolfTeeManager>.Instance.allTeeingPlaforms)
        {
            // The budget shrinks as markers are placed: with count 12 and 8 shown on the first
            // platform, the next gets 4, and later platforms are still logged with 0 markers. A
            // negative count gives 0.
            shown += PreviewPlatform(platform, Mathf.Max(0, count - shown));
            platformCount++;
        }

        Debug.Log($"[MorePlayersPlus] Measured {platformCount} platform(s), showed {shown} marker(s). " +
                  "See LogOutput.log for every candidate and reason.");
    }

    private static int PreviewPlatform(GolfTeeingPlatform platform, int remaining)
    {
        // Measuring here fills the same cache spawn placement uses, so the preview shows the
        // candidates placement will draw from.
        OverflowSpotProvider.GetPreview(platform, out IReadOnlyList<OverflowSpotProvider.Candidate> candidates,
                                        out IReadOnlyList<string> report);

        string activity = OverflowSpotProvider.WasMeasuredWhileActive(platform)
            ? string.Empty
            : " [inactive platform: its colliders may be off, ground results unreliable]";
        Plugin.Log.LogInfo($"[Preview] {platform.name} (active={platform.IsActive}, vanilla spots=" +
                           $"{platform.teeingSpots?.Length ?? 0}): {candidates.Count} accepted of " +
                           $"{report.Count} tried{activity}");
        foreach (string line in report)
        {
            Plugin.Log.LogInfo($"[Preview]   {line}");
        }

        int shown = 0;
        // Candidates are marked in list order, including ones already turned into spots.
        foreach (OverflowSpotProvider.Candidate candidate in candidates)
        {
            if (shown >= remaining)
            {
                break;
            }

            CreateMarker(candidate.TeePosition, candidate.Tier);
            shown++;
        }

        return shown;
    }

    private static void CreateMarker(Vector3 position, SpotTier tier)
    {
        GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        marker.name = "MorePlayersPlus preview marker";
        marker.transform.position = position;
        marker.transform.localScale = Vector3.one * MARKER_SCALE;

        // The collider is removed so the marker cannot block balls or the ground and line-of-fire
        // raycasts of later measurements.
        Collider collider = marker.GetComponent<Collider>();
        if (collider != null)
        {
            Object.Destroy(collider);
        }

        Renderer renderer = marker.GetComponent<Renderer>();
        if (renderer != null)
        {
            // renderer.material gives this sphere its own material instance, so recolouring it
            // leaves other objects unchanged.
            renderer.material.color = TierColor(tier);
        }

        Object.Destroy(marker, MARKER_SECONDS);
    }

    /// <summary>
    /// ElevatedRear and any other tier not listed fall through to cyan.
    /// </summary>
    private static Color TierColor(SpotTier tier) => tier switch
    {
        SpotTier.InBetween => Color.white,
        SpotTier.SideLine => Color.green,
        SpotTier.StaggeredRear => Color.yellow,
        SpotTier.Squeeze => Color.red,
        _ => Color.cyan
    };
}
