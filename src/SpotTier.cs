/*
 * Five spot tiers with explicit values zero to four.
 */
namespace MorePlayersPlus;

internal enum SpotTier
{
    InBetween = 0,
    SideLine = 1,
    StaggeredRear = 2,
    ElevatedRear = 3,
    Squeeze = 4,
}
