/*
 * Subclasses the base window behavior with only an empty public constructor.
 */
namespace TubeScan
{
    class BUG_WindowBehavior:TubeBase.Behaviors.WindowBehavior
    {
        public BUG_WindowBehavior()
        {

        }
    }
}
