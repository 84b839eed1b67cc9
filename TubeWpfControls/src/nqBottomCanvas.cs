/*
 * Canvas that publishes a read-only SmallWidth, equal to its rendered width minus 80 and
 * recalculated on every render size change, for other elements to bind to.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

namespace TubeWpfControls
{
    public class nqBottomCanvas : Canvas
    {
        [Bindable(true, BindingDirection.TwoWay)]
        public double SmallWidth
        {
            get { return (double)GetValue(SmallWidthProperty); }
        }

        /// <summary>
        /// The key is internal, so only this assembly can set the value; it stays NaN until the
        /// first layout, and a 300-wide canvas gives 220.
        /// </summary>
        internal static readonly DependencyPropertyKey SmallWidthPropertyKey = DependencyProperty.RegisterReadOnly(
            "SmallWidth",
            typeof (double),
            typeof (nqBottomCanvas),
            new PropertyMetadata(double.NaN));

        public static readonly DependencyProperty SmallWidthProperty = SmallWidthPropertyKey.DependencyProperty;

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            SetValue(SmallWidthPropertyKey, sizeInfo.NewSize.Width - 80);
        }
    }
}
