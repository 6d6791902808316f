/*
 * Hosts the terms and privacy panel. It creates a TermsAndConditionsViewModel as both view model
 * and DataContext and, while active, binds to it the privacy-policy and region combo boxes with
 * their items, selected indexes and visibility, plus the two view buttons. Once loaded, the
 * hosting window, if there is one, is handed to the view model.
 */
using PrintPreferenceApplication.ViewModel;
using ReactiveUI;
using System.Reactive.Disposables;
using System.Windows;

namespace PrintPreferenceApplication.View
{
    public class TermsAndConditionsViewBase : ReactiveUserControl<TermsAndConditionsViewModel>
    {
    }
    public partial class TermsAndConditions : TermsAndConditionsViewBase
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public TermsAndConditions()
        {
            this.InitializeComponent();
            ViewModel = new TermsAndConditionsViewModel();
            // The view model is set as DataContext as well, so XAML bindings see the same instance
            // that ReactiveUI binds to.
            DataContext = this.ViewModel;
            Loaded += ParentUserControl_Loaded;

            // All bindings made here are disposed when the view deactivates.
            this.WhenActivated(disposableRegistration =>
            {
                this.OneWayBind(ViewModel, vm => vm.PrivacyPolicyPair, view => view.CmboBoxPrivacyPolicy.ItemsSource).DisposeWith(disposableRegistration);

                this.OneWayBind(ViewModel, vm => vm.RegionPair, view => view.CmboBoxRegionSettings.ItemsSource).DisposeWith(disposableRegistration);

                this.BindCommand(ViewModel,
               vm => vm.ViewTermsConditionsCommand,
               view => view.ViewTermsConditionsBtn)
               .DisposeWith(disposableRegistration);

                this.BindCommand(ViewModel,
               vm => vm.ViewPrivacyPolicyCommand,
               view => view.ViewPrivacyPolicyBtn)
               .DisposeWith(disposableRegistration);

                // LogCollectionPreference is two-way bound to the selected index, so its values
                // follow the order of PrivacyPolicyPair.
                this.Bind(ViewModel, vm => vm.LogCollectionPreference, view => view.CmboBoxPrivacyPolicy.SelectedIndex).DisposeWith(disposableRegistration);

                // SelectedRegionIndex is likewise a position in RegionPair.
                this.Bind(ViewModel, vm => vm.SelectedRegionIndex, view => view.CmboBoxRegionSettings.SelectedIndex).DisposeWith(disposableRegistration);

                // The view model sets the privacy combo box's Visibility directly.
                this.OneWayBind(ViewModel, vm => vm.IsPrivacyPolicyCmboBoxVisible, view => view.CmboBoxPrivacyPolicy.Visibility).DisposeWith(disposableRegistration);
            });

        }

        /// <summary>
        /// Parent user control loaded set parent window
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ParentUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var window = System.Windows.Window.GetWindow(this);

            // With no hosting WPF Window, GetWindow returns null and SetParentWindow is skipped.
            if (window != null)
            {
                ViewModel.SetParentWindow(window);
            }
        }
    }
}
