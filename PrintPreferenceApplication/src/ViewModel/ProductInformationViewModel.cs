/*
 * View model for a product information window that opens hyperlinks and shows the open-source
 * information view as a modal child dialog. When a link fails to open, it shows a localized
 * connection-error message box. SetParentWindow must be called before DisplayOssInformation,
 * because the dialog is owned by that window and is closed by searching the window's owned windows
 * when the dialog's view model raises CloseRequested. ImageProcess forwards to the IPrintService
 * resolved from the shared Unity container.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Windows;
using PrintPreferenceApplication.Interfaces;
using PrintPreferenceApplication.Resources;
using PrintPreferenceApplication.Utils;
using PrintPreferenceApplication.View;
using ReactiveUI;
using Unity;

namespace PrintPreferenceApplication.ViewModel
{
    public class ProductInformationViewModel : ReactiveObject
    {
        private Window _parentWindow { get; set; }

        public ReactiveCommand<string, Unit> OpenLinkCommand { get; }
        public ReactiveCommand<Unit, Unit> OssInformationDisplayCommand { get; }
        /// <summary>
        /// This field initializer runs before the constructor body, so _container is already set
        /// when the constructor resolves IPrintService.
        /// </summary>
        private IUnityContainer _container = ContainerAccessor.GetContainer();
        private IPrintService _printService;

        private const string ConnectionErrorMessageKey = "ConnectionError";


        public ProductInformationViewModel()
        {
            Logger.RalvaVo.Debug("ProductInformationViewModel loaded..");
            _printService = _container.Resolve<IPrintService>();
            OssInformationDisplayCommand = ReactiveCommand.Create(DisplayOssInformation);
            OpenLinkCommand = ReactiveCommand.Create<string>(url =>
            {
                OpenLink(url);
            });
        }

        public void SetParentWindow(Window parentWindow)
        {
            _parentWindow = parentWindow;
        }

        public void DisplayOssInformation()
        {
            // A borderless, fixed 400 by 350 dialog, centred over the parent window and kept out
            // of the taskbar.
            Window ossInformationWindow = new Window
            {
                WindowStyle = WindowStyle.None,
                Content = new OssInformation(),
                Width = 400,
                Height = 350,
                ResizeMode = ResizeMode.NoResize,
                Owner = _parentWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                
            };
            var viewModel = ((OssInformation)ossInformationWindow.Content).DataContext as OssInformationViewModel;
            // The subscription must come before ShowDialog, because ShowDialog blocks until the
            // dialog closes.
            viewModel.CloseRequested += CloseOssInformationWindow;
            ossInformationWindow.ShowDialog();
        }

        private void CloseOssInformationWindow(object sender, EventArgs eventArgs)
        {
            // This closes the first window owned by the parent, not the event sender, so it
            // assumes the OSS dialog is the parent's only owned window.
            Window contentWindow = _parentWindow.OwnedWindows.OfType<Window>().FirstOrDefault();
            if (contentWindow != null)
            {
                contentWindow.Close();
            }
        }

        private async void OpenLink(string url)
        {
            try
            {
                await HyperLinkControl.OpenLink(url);
            }
            catch (Exception exp)
            {
                Logger.RalvaVo.Error($"An error occured while open the hyper link : {exp}");
                // The message text is looked up by the ConnectionError resource key, and the
                // caption is left empty.
                MessageBox.Show(ResourceLoader.GetStringResource(ConnectionErrorMessageKey), "", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
            }            
        }

        /// <summary>
        /// Because this method is async void, callers cannot await completion, and exceptions from
        /// ProcessImage are not caught here.
        /// </summary>
        public async void ImageProcess()
        {
            await _printService.ProcessImage();
        }
    }
}
