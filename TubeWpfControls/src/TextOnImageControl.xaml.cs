using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace TubeWpfControls
{
    /// <summary>
    /// Interaction logic for TextOnImageControl.xaml
    /// </summary>
    public partial class TextOnImageControl : UserControl
    {
        /// <summary>
        /// The BackgroundImageSource DependencyProperty
        /// </summary>
        public static readonly DependencyProperty BackgroundImageSourceProperty = DependencyProperty.Register("BackgroundImageSource", typeof(ImageSource), typeof(TextOnImageControl));

        /// <summary>
        /// The ForegroundTextProperty DependencyProperty
        /// </summary>
        public static readonly DependencyProperty ForegroundTextProperty = DependencyProperty.Register("ForegroundText", typeof(string), typeof(TextOnImageControl));

        /// <summary>
        /// The DescriptionTextProperty DependencyProperty
        /// </summary>
        public static readonly DependencyProperty DescriptionTextProperty = DependencyProperty.Register("DescriptionText", typeof(string), typeof(TextOnImageControl));

        /// <summary>
        /// Gets or sets the BackgroundImageSource
        /// </summary>
        public ImageSource BackgroundImageSource
        {
            // The three properties are registered without metadata, so each defaults to null and
            // has no change callback. Any reader must accept null.
            get { return (ImageSource)GetValue(BackgroundImageSourceProperty); }
            set { SetValue(BackgroundImageSourceProperty, value); }
        }

        /// <summary>
        /// Gets or sets the ForegroundText
        /// </summary>
        public string ForegroundText
        {
            get { return (string)GetValue(ForegroundTextProperty); }
            set { SetValue(ForegroundTextProperty, value); }
        }

        /// <summary>
        /// Gets or sets the DescriptionText
        /// </summary>
        public string DescriptionText
        {
            get { return (string)GetValue(DescriptionTextProperty); }
            set { SetValue(DescriptionTextProperty, value); }
        }

        /// <summary>
        /// InitializeComponent creates Maingrid from the XAML; Maingrid cannot be used before it
        /// runs.
        /// </summary>
        public TextOnImageControl()
        {
            InitializeComponent();
        }
    }
}
