/*
 * A check box drawn as an image plus a text label, whose checked and enabled state is not kept in
 * fields but read back from which of four bitmap resources the image currently shows. The Checked
 * and Enabled setters both repaint through UpdateImageSource, each keeping the other flag, and a
 * left click on the image toggles Checked, which raises CheckedChanged.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace TubeWpfControls
{
    /// <summary>
    /// Interaction logic for CustomCheckBox.xaml
    /// </summary>
    public partial class CustomCheckBox 
    {
        public CustomCheckBox()
        {
            InitializeComponent();
            // Enabled's getter reads the current image, so this does nothing when an enabled
            // bitmap is already shown; otherwise it sets the enabled text brush and image.
            Enabled = true;
        }

        public bool Checked
        {
            get
            {
                // Comparison is by reference, so it relies on the resource lookup returning the
                // same instance that UpdateImageSource assigned.
                return image.Source == ImageByKey("CheckboxCheckedEnabledImage") ||
                       image.Source == ImageByKey("CheckboxCheckedDisabledImage");
            }
            set
            {
                if(value == Checked) return;
                UpdateImageSource(Enabled, value);       
                // Raised after the image changes, so a handler reading Checked sees the new value;
                // it is not raised when the value is unchanged.
                if (CheckedChanged != null) CheckedChanged(value);
            }
        }

        public bool Enabled
        {
            get
            {
                return image.Source == ImageByKey("CheckboxCheckedEnabledImage") ||
                       image.Source == ImageByKey("CheckboxUncheckedEnabledImage");
            }
            set
            {
                if (value == Enabled) return;
                text.Foreground = (value) ? Resources["CheckBoxEnabledBrush"] as System.Windows.Media.SolidColorBrush : Resources["CheckBoxDisabledBrush"] as System.Windows.Media.SolidColorBrush;
                UpdateImageSource(value, Checked);
            }
        }

        public string Text
        {
            get { return text.Content as string; }
            set { text.Content = value; }
        }

        public delegate void CheckedChangedHandler(bool isChecked);

        public event CheckedChangedHandler CheckedChanged;

        private void controlMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            image.CaptureMouse();
        }

        private void controlMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Toggles only when the press began on the image, which took the mouse capture, and
            // the control is enabled; capture is released on both paths.
            if (!image.IsMouseCaptured || !Enabled)
            {
                image.ReleaseMouseCapture();
                return;
            }

            Checked = !Checked;
            image.ReleaseMouseCapture();
        }

        private void UpdateImageSource(bool isEnabled, bool isChecked)
        {
            if (isEnabled)
            {
                image.Source = isChecked ? ImageByKey("CheckboxCheckedEnabledImage") : ImageByKey("CheckboxUncheckedEnabledImage");
                return;
            }
            image.Source = isChecked ? ImageByKey("CheckboxCheckedDisabledImage") : ImageByKey("CheckboxUncheckedDisabledImage");
        }

        private BitmapImage ImageByKey(string key)
        {
            return Resources[key] as BitmapImage;
        }
    }
}
