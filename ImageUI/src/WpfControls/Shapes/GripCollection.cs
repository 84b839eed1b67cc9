/*
 * A plain dictionary subclass; Grip here is a generic type parameter, not a concrete type.
 */
using System.Collections.Generic;

namespace ImageUI.WpfControls.Shapes
{
    public class GripCollection<T, Grip> : Dictionary<T, Grip>
    {
    }
}
