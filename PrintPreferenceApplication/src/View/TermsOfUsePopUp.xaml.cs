using System.Windows;
using System.Windows.Controls;

namespace PrintPreferenceApplication.View
{
    /// <summary>
    /// Interaction logic for TermsOfUsePopUp.xaml
    /// </summary>
    public partial class TermsOfUsePopUp : UserControl
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public TermsOfUsePopUp()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Click event to close the pop up window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes the whole hosting window, not just this control. Does nothing while the
            // control is not in a window.
            Window window = Window.GetWindow(this);

            if (window != null)
            {
                window.Close();
            }
        }
    }
}
