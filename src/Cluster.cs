/*
 * Declares the ClusterDrawMode values and an empty unsafe Cluster struct.
 */
namespace BioImageOperation
{
    // Cluster draw mode
    public enum ClusterDrawMode { None=0, Point=1, Circle=2, Box=4, Angle=8, Label=16, Labeln = 32, Track=64, Tracks=128, Fill=256, ClusterDefault=256, TracksDefault=128 };


    unsafe struct Cluster
    {

    };
}
