using System;
using System.Windows;

namespace ImageUI.WpfControls
{
    /// <summary>
    /// A move of the detail view: its centre before and after, in cylinder image pixels.
    /// </summary>
    public class DetailViewLocationChangedArguments : EventArgs
    {
        public DetailViewLocationChangedArguments(Point newCenterPosition, Point previousCenterPosition)
        {
            NewCenterPosition = newCenterPosition;
            PreviousCenterPosition = previousCenterPosition;
        }

        public Point NewCenterPosition { get; }

        public Point PreviousCenterPosition { get; }

        public Vector Offset => NewCenterPosition - PreviousCenterPosition;
    }
}
