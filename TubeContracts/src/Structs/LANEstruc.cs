/*
 * Mutable struct for one lane: left position, width and an enabled flag.
 */
namespace TubeContracts.Structs
{
    public struct LANEstruc
    {
        public int left_pos;
        public int width;
        public bool enabled;
    }
}
