/*
 * A WPF alert pop-up control that builds its own PopUpViewModel, binds its OK and Cancel buttons,
 * their visibility, the message text and a hyperlink to it while active, and hands the view model
 * its hosting window once loaded. The same namespace also declares non-generic ReactiveUI base
 * classes that other views derive from.
 */
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using PrintPreferenceApplication.ViewModel;
using ReactiveUI;

namespace PrintPreferenceApplication.View
{
    /// <summary>
    /// Interaction logic for AlertPopUp.xaml
    /// </summary>
    public partial class AlertPopUp : AlertPopUpViewBase
    {
        public AlertPopUp()
        {
            InitializeComponent();

            // The same instance serves as ViewModel for the ReactiveUI bindings below and as
            // DataContext for any XAML bindings, so both read the same state.
            ViewModel = new PopUpViewModel(null);
            DataContext = ViewModel;

            Loaded += ParentUserControl_Loaded;

            // Bindings are created on each activation and disposed through DisposeWith on
            // deactivation, so they do not outlive the control.
            this.WhenActivated(disposableRegistration =>
            {
                this.BindCommand(ViewModel,
                    vm => vm.OkButtonCommand, view => view.OkButton)
                   .DisposeWith(disposableRegistration);
                this.BindCommand(ViewModel,
                    vm => vm.CancelButtonCommand, view => view.CancelButton)
                   .DisposeWith(disposableRegistration);
                this.OneWayBind(ViewModel,
                    vm => vm.IsOkButtonVisible, view => view.OkButton.Visibility)
                   .DisposeWith(disposableRegistration);
                this.OneWayBind(ViewModel,
                    vm => vm.IsCancelButtonVisible, view => view.CancelButton.Visibility)
                   .DisposeWith(disposableRegistration);
                // Bind is two-way, so the message text and the view model property track each
                // other.
                this.Bind(ViewModel,
                    vm => vm.PopUpMessage, view => view.PopUpMessage.Text)
                    .DisposeWith(disposableRegistration);
                // The view model's Url is passed as the command parameter when the hyperlink is
                // clicked.
                this.BindCommand(ViewModel,
                    vm => vm.OpenLinkCommand, view => view.hyperlink, vm => vm.Url)
                   .DisposeWith(disposableRegistration);

            });

        }

        /// <summary>
        /// The parent window is only reachable once the control is in the visual tree, so the
        /// lookup waits for Loaded; when the control is not hosted in a Window, GetWindow returns
        /// null and nothing is set.
        /// </summary>
        private void ParentUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // 親ウィンドウを取得
            Window parentWindow = Window.GetWindow(this);

            // 親ウィンドウが存在する場合、ViewModelに設定
            if (parentWindow != null)
            {
                this.ViewModel.SetParentWindow(parentWindow);
            }
        }
    }

    /// <summary>
    /// Nomal View base
    /// </summary>
    public class PopUpWindowViewBase : ReactiveWindow<object>
    {
    }


    /// <summary>
    /// Print Preview View base
    /// </summary>
    public class PrintPreviewPopUpViewBase : ReactiveUserControl<PopUpViewModel>
    {
    }

    /// <summary>
    /// Privacy Policy
    /// </summary>
    public class PrivacyPolicyPopUpViewBase : ReactiveUserControl<PopUpViewModel>
    {
    }


    /// <summary>
    /// Nomal View base
    /// </summary>
    public class OssInformationViewBase : ReactiveUserControl<OssInformationViewModel>
    {
    }


    /// <summary>
    /// Nomal View base
    /// </summary>
    public class ProductInformationViewBase : ReactiveUserControl<ProductInformationViewModel>
    {
    }


    /// <summary>
    /// Non-generic base so AlertPopUp.xaml can use it as its root element.
    /// </summary>
    public class AlertPopUpViewBase : ReactiveUserControl<PopUpViewModel>
    {
    }
}
