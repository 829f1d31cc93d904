/*
 * Host-only console command that places temporary coloured spheres where OverflowSpotProvider
 * would put extra spawn spots. For each tee platform it logs every candidate the provider tried
 * and warns when a platform was not measured while active. It draws markers for accepted
 * candidates until the requested total is used up. The spheres have their colliders removed and
 * are destroyed after 45 seconds.
 */
using Mirror;
using UnityEngine;

namespace MorePlayersPlus;

internal static class PreviewSpotsCommand
{
    private const float MARKER_SECONDS = 45f;
    private const float MARKER_SCALE = 0.6f;
    private const int DEFAULT_MARKER_COUNT = 12;

    [CCommand("morePlayersPreviewSpots", "Show where extra spawn spots would go: morePlayersPreviewSpots [count]", true, false)]
    private static void PreviewSpots(int count = DEFAULT_MARKER_COUNT)
    {
        // Both the server and a GolfTeeManager are needed, so clients and scenes without tees get
        // a hint and return early.
        if (!NetworkServer.active || !GolfTeeManager.HasInstance)
        {
            Debug.Log("[MorePlayersPlus] Run this as the host, inside a hole or the driving range.");
            return;
        }

        int shown = 0;
        int platforms = 0;
        foreach (var platform in GolfTeeManager.Instance.allTeeingPlaforms)
        {
            // Passes the remaining budget. With count 12 and 8 already shown, the next platform
            // may add at most 4. At zero, or with a negative count, later platforms are still
            // logged but get no markers.
            shown += PreviewPlatform(platform, Mathf.Max(0, count - shown));
            platforms++;
        }

        Debug.Log($"[MorePlayersPlus] Measured {platforms} platform(s), showed {shown} marker(s). " +
                  "See LogOutput.log for every candidate and reason.");
    }

    private static int PreviewPlatform(GolfTeeingPlatform platform, int remaining)
    {
        OverflowSpotProvider.GetPreview(platform, out var accepted, out var attempts);
        // The warning is added only for platforms the provider did not measure while they were
        // active.
        string warning = OverflowSpotProvider.WasMeasuredWhileActive(platform)
            ? string.Empty
            : " [inactive platform: its colliders may be off, ground results unreliable]";

        Plugin.Log.LogInfo($"[Preview] {platform.name} (active={platform.IsActive}, vanilla spots=" +
                           $"{platform.teeingSpots?.Length ?? 0}): {accepted.Count} accepted of {attempts.Count} tried" +
                           warning);

        foreach (var line in attempts)
            Plugin.Log.LogInfo("[Preview]   " + line);

        int shown = 0;
        foreach (var candidate in accepted)
        {
            // Stops at the budget. Accepted candidates beyond it are logged above but not drawn.
            if (shown >= remaining) break;
            CreateMarker(candidate.TeePosition, candidate.Tier);
            shown++;
        }

        return shown;
    }

    private static void CreateMarker(Vector3 position, SpotTier tier)
    {
        var marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        marker.name = "MorePlayersPlus preview marker";
        marker.transform.position = position;
        marker.transform.localScale = Vector3.one * MARKER_SCALE;

        var collider = marker.GetComponent<Collider>();
        // Removing the collider stops the marker from physically colliding with anything in the
        // scene.
        if (collider != null)
            Object.Destroy(collider);

        var renderer = marker.GetComponent<Renderer>();
        // Accessing .material gives this marker its own material copy, so the tint does not affect
        // other spheres.
        if (renderer != null)
            renderer.material.color = TierColor(tier);

        // The delayed destroy removes each marker on its own, so nothing has to track or clean
        // them up.
        Object.Destroy(marker, MARKER_SECONDS);
    }

    /// <summary>
    /// Cyan covers any tier not listed.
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
