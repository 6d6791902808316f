/*
 * Hosts the printing preferences panel, which creates its own PrintingPreferencesViewModel and,
 * while active, binds to it the copy buttons, film type, image quality and print speed lists,
 * films remaining and two preview buttons. The copy count typed into CopyCountValue is checked in
 * steps. NumericTextBox_PreviewKeyDown filters keys first, then each key release runs
 * ValidatePageNoInputs, and Return or loss of focus runs ValidateNoOfCopies. Both write the
 * corrected count to ViewModel.NoOfCopies and then call SetNoOfCopies. ParentUserControl_Loaded
 * hands the hosting window to the view model once the control is loaded.
 */
using PrintPreferenceApplication.Resources;
using PrintPreferenceApplication.ViewModel;
using ReactiveUI;
using System;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PrintPreferenceApplication.View
{
    /// <summary>
    /// Closes the generic ReactiveUserControl over PrintingPreferencesViewModel, giving the partial
    /// class below a typed ViewModel property.
    /// </summary>
    public class PrintingPreferencesViewBase : ReactiveUserControl<PrintingPreferencesViewModel>
    {
    }

    public partial class PrintingPreferences : PrintingPreferencesViewBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public PrintingPreferences()
        {
            this.InitializeComponent();
            // The view model is created here and also set as DataContext, so ReactiveUI bindings
            // and XAML bindings work on one instance.
            ViewModel = new PrintingPreferencesViewModel();
            DataContext = this.ViewModel;
            Loaded += ParentUserControl_Loaded;
            // Every binding and subscription registered in this block is disposed when the view
            // deactivates and is created again on the next activation.
            this.WhenActivated(disposableRegistration =>
            {
                this.BindCommand(ViewModel,
                vm => vm.IncrementNoOfCopiesCommand,
                view => view.IncrementButton)
                    .DisposeWith(disposableRegistration);

                this.BindCommand(ViewModel,
                vm => vm.DecrementNoOfCopiesCommand,
                view => view.DecrementButton)
                    .DisposeWith(disposableRegistration);

                this.OneWayBind(ViewModel, vm => vm.FilmType, view => view._lblFilmType.Content).DisposeWith(disposableRegistration);

                this.OneWayBind(ViewModel, vm => vm.ComboBoxImageQualityPair, view => view.cmboBoxImageQuality.ItemsSource).DisposeWith(disposableRegistration);
                // Two-way binding to SelectedIndex, so SelectedImageQuality holds a position in
                // ComboBoxImageQualityPair rather than the item itself.
                this.Bind(ViewModel, vm => vm.SelectedImageQuality, view => view.cmboBoxImageQuality.SelectedIndex).DisposeWith(disposableRegistration);

                this.OneWayBind(ViewModel, vm => vm.ComboBoxPrintSpeedOptions, view => view.cmboBoxPrintSpeed.ItemsSource).DisposeWith(disposableRegistration);
                // SelectedPrintSpeed is likewise an index into ComboBoxPrintSpeedOptions.
                this.Bind(ViewModel, vm => vm.SelectedPrintSpeed, view => view.cmboBoxPrintSpeed.SelectedIndex).DisposeWith(disposableRegistration);
                this.Bind(ViewModel, vm => vm.FilmsRemaining, view => view.CardsRemaining.Content).DisposeWith(disposableRegistration);

                this.BindCommand(ViewModel,
                vm => vm.PrintPreviewCommand,
                view => view.PreviewImageButton)
                .DisposeWith(disposableRegistration);

                // Both preview buttons run the same PrintPreviewCommand.
                this.BindCommand(ViewModel,
                vm => vm.PrintPreviewCommand,
               view => view.ViewPreviewButton)
               .DisposeWith(disposableRegistration);

                // Each key release re-checks the range while typing, and Return also runs the
                // final check that otherwise runs only on losing focus.
                CopyCountValue.Events().KeyUp.Subscribe(x =>
                {
                    ValidatePageNoInputs(this.CopyCountValue);
                    if (x.Key == Key.Return)
                        ValidateNoOfCopies(this.CopyCountValue);
                }).DisposeWith(disposableRegistration);

                CopyCountValue.Events().LostFocus.Subscribe(x =>
                {
                    ValidateNoOfCopies(this.CopyCountValue);
                }).DisposeWith(disposableRegistration);


            });
        }

        private void ValidatePageNoInputs(TextBox PageTextBox)
        {
            try
            {
                int PageNo;

                // Text that is not an integer, including empty text, is left untouched here and is
                // dealt with by ValidateNoOfCopies.
                if (int.TryParse(PageTextBox.Text, out PageNo))
                {
                    // Zero is replaced by 1, and the method returns before SetNoOfCopies runs.
                    if (PageNo == 0)
                    {
                        MessageBox.Show(ResourceLoader.GetStringResource("InvalidNoOfCopiesError"));
                        ViewModel.NoOfCopies = "1";
                        PageTextBox.CaretIndex = PageTextBox.Text.Length;
                        return;
                    }
                    else if (PageNo < 1 || PageNo > 10)
                    {
                        MessageBox.Show(ResourceLoader.GetStringResource("InvalidNoOfCopiesError"));
                        // An out-of-range value loses one trailing digit per pass until it fits,
                        // with at most one pass per digit. For example, 25 becomes 2, and 150
                        // becomes 15 and then 1.
                        for (int i = 0, length = PageNo.ToString().Length; i < length; i++)
                        {
                            if (PageNo < 1 || PageNo > 10)
                                PageNo = PageNo / 10;
                        }
                        ViewModel.NoOfCopies = PageNo.ToString();
                    }
                    // The caret is moved to the end of the text so that typing continues after the
                    // corrected value.
                    PageTextBox.CaretIndex = PageTextBox.Text.Length;
                    ViewModel.SetNoOfCopies();
                }
            }
            catch (Exception)
            {
                // Any exception during the check falls back to one copy.
                ViewModel.NoOfCopies = "1";
                PageTextBox.CaretIndex = PageTextBox.Text.Length;
                ViewModel.SetNoOfCopies();
            }
        }

        /// <summary>
        /// Method to validate the number of copies
        /// </summary>
        /// <param name="PageTextBox"></param>
        private void ValidateNoOfCopies(TextBox PageTextBox)
        {
            // Empty text is the only case that shows a message here, and the out-of-range and
            // non-numeric cases below reset to 1 silently.
            if (PageTextBox.Text == "" || PageTextBox.Text == null)
            {
                MessageBox.Show(ResourceLoader.GetStringResource("InvalidNoOfCopiesError"));
                ViewModel.NoOfCopies = "1";
                PageTextBox.CaretIndex = PageTextBox.Text.Length;
                ViewModel.SetNoOfCopies();
            }

            int PageNo;

            if (int.TryParse(PageTextBox.Text, out PageNo))
            {
                // The accepted range is 1 to 10 copies inclusive, the same bounds that
                // ValidatePageNoInputs uses.
                if (PageNo < 1 || PageNo > 10)
                {
                    ViewModel.NoOfCopies = "1";
                    PageTextBox.CaretIndex = PageTextBox.Text.Length;
                    ViewModel.SetNoOfCopies();
                }
            }
            else
            {
                ViewModel.NoOfCopies = "1";
                PageTextBox.CaretIndex = PageTextBox.Text.Length;
                ViewModel.SetNoOfCopies();
            }
        }

        private void ParentUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // GetWindow returns null when the control is not inside a WPF Window, and the view
            // model then receives no parent window.
            var window = System.Windows.Window.GetWindow(this);

            if (window != null)
            {
                ViewModel.SetParentWindow(window);
            }
        }

        private void PrintingPreferences_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Moving focus to the preview button takes it away from CopyCountValue, so that box's
            // LostFocus validation runs. Marking the event handled stops it from bubbling further
            // up.
            ViewPreviewButton.Focus();
            e.Handled = true;
        }

        private void NumericTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only top-row and keypad digits, Backspace and Return get through. Every other key,
            // including Delete, arrows, Tab and minus, is marked handled and never reaches the
            // text box.
            if (e.Key >= Key.D0 && e.Key <= Key.D9 || e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9 || e.Key == Key.Back || e.Key == Key.Return)
                return;
            else
                e.Handled = true;
        }
    }
}
