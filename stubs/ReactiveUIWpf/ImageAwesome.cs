// Stand-in for FontAwesome.WPF, which is not served here: the spinner icon the views show while
// they wait, drawn as a plain glyph.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        None,
        Spinner
    }

    /// <summary>
    /// An icon; Spin marks it as turning.
    /// </summary>
    public class ImageAwesome : TextBlock
    {
        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(FontAwesomeIcon), typeof(ImageAwesome), new PropertyMetadata(FontAwesomeIcon.None, OnIconChanged));

        public static readonly DependencyProperty SpinProperty = DependencyProperty.Register(
            nameof(Spin), typeof(bool), typeof(ImageAwesome), new PropertyMetadata(false));

        public FontAwesomeIcon Icon
        {
            get => (FontAwesomeIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public bool Spin
        {
            get => (bool)GetValue(SpinProperty);
            set => SetValue(SpinProperty, value);
        }

        private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ImageAwesome)d).Text = (FontAwesomeIcon)e.NewValue == FontAwesomeIcon.Spinner ? "\u27F3" : string.Empty;
        }
    }
}
