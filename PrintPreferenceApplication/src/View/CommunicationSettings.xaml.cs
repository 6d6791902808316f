using PrintPreferenceApplication.Model;
using PrintPreferenceApplication.Resources;
using PrintPreferenceApplication.ViewModel;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PrintPreferenceApplication.View
{
    public partial class CommunicationSettings : CommunicationSettingsViewBase
    {
        public CommunicationSettings()
        {
            InitializeComponent();
            // The view model is created here so it exists before WhenActivated runs the bindings.
            ViewModel = new CommunicationSettingsViewModel();
            DataContext = ViewModel;

            // Window.GetWindow returns null until the control is in a visual tree, so the lookup
            // waits for Loaded.
            Loaded += ParentUserControl_Loaded;

            this.WhenActivated(disposableRegistration =>
            {
                InitializeCommunicationSettingsComponents(disposableRegistration);
            });
        }

        /// <summary>
        /// This function will trigger when CommunicationSetting window is loaded.
        /// For wpf inside winform, parent window will be null, when view model is use to handle window popup.
        /// At that time parent window of view need to re assign.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ParentUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Window parentWindow = Window.GetWindow(this);
            // Without a window, the view model's parent window is left unset.
            if (parentWindow != null)
            {
                ViewModel.SetParentWindow(parentWindow);
            }
        }

        private void InitializeCommunicationSettingsComponents(CompositeDisposable disposableRegistration)
        {
            this.BindCommand(ViewModel, vm => vm.PrinterSearchCommand, view => view.PrinterSearchButton)
              .DisposeWith(disposableRegistration);

            // Runs on each IsSearching change, and the subscription ends when the view
            // deactivates. Each change replaces the label binding, and the one it replaces is
            // disposed.
            var searchLabelBinding = new SerialDisposable().DisposeWith(disposableRegistration);
            this.ViewModel.WhenAnyValue(vm => vm.IsSearching)
                .Subscribe(isSearching =>
                {
                    // The label is chosen only from isSearching. The bound PrinterSearch value is
                    // ignored.
                    searchLabelBinding.Disposable = this.OneWayBind(ViewModel, vm => vm.PrinterSearch, view => view.PrinterSearchButton.Content, _ =>
                        isSearching ? ResourceLoader.GetStringResource("PrinterStopSearch") : ResourceLoader.GetStringResource("PrinterSearch"));

                    // The button is wider while searching and returns to the XAML default of 80
                    // when idle.
                    PrinterSearchButton.Width = isSearching ? 100 : 80;
                    // Collapsed rather than hidden, so the idle spinner takes no layout space.
                    PrinterSearchSpinner.Visibility = isSearching ? Visibility.Visible : Visibility.Collapsed;
                })
                .DisposeWith(disposableRegistration);

            this.OneWayBind(ViewModel, vm => vm.PrinterDeviceDiscovered, view => view.BluetoothDevices.ItemsSource)
              .DisposeWith(disposableRegistration);

            this.OneWayBind(ViewModel, vm => vm.ConnectedDeviceName, view => view.ConnectedDevice.Content)
              .DisposeWith(disposableRegistration);

            this.OneWayBind(ViewModel, vm => vm.FwVersion, view => view.FwVersion.Content).DisposeWith(disposableRegistration);

            this.BindCommand(ViewModel, vm => vm.OpenLinkCommand, view => view.ConnectionIssue, Observable.Return(ResourceLoader.GetStringResource("ConnectionIssueUrl")))
              .DisposeWith(disposableRegistration);
        }
    }
}
