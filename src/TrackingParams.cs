/*
 * Declares TrackingStats, TrackClusterMatch and TrackingParams as unsafe structs with no members.
 */
namespace BioImageOperation
{
    unsafe struct TrackingStats
    {
    };
    unsafe struct TrackClusterMatch
    {
    };
    unsafe struct TrackingParams
    {
    };
}
