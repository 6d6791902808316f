/*
 * Backs the Printing Preferences tab. The number of copies lives in the print service and changes
 * either from the box's text, checked against the 1–10 range, or through the step buttons, which
 * clamp. Image quality and print speed are combo-box indices stored as decimal text in
 * ConfigManager.ConfigData and PrintSpeedSettings. The preview pop-up gets the output image
 * through IUserNotifier, at once if it is ready, or later from ImageReadyForPreview while the
 * pop-up is open.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Windows;
using ImageProcLibrary;
using Logger;
using PrintPreferenceApplication.Interfaces;
using PrintPreferenceApplication.Resources;
using PrintPreferenceApplication.Services;
using PrintPreferenceApplication.View;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using Unity;
using Utils;

namespace PrintPreferenceApplication.ViewModel
{
    /// <summary>
    /// View model of the Printing Preferences tab: film, image quality, print speed, copies and the print preview.
    /// </summary>
    public class PrintingPreferencesViewModel : ReactiveObject
    {
        private const int MinNoOfCopies = 1;
        /// <summary>
        /// Both the typed value and the step buttons are held to 1–10.
        /// </summary>
        private const int MaxNoOfCopies = 10;

        private readonly IUnityContainer _container;
        private readonly IPrintService _printService;
        private readonly ImageProcLib _imageProcLib = new ImageProcLib();
        private Window _parentWindow;
        private bool _isPreviewOpen;
        /// <summary>
        /// Raw box text, which can be out of range or not a number; such text is shown but not
        /// applied.
        /// </summary>
        private string _noOfCopies;

        [Reactive] public string FilmType { get; set; }

        [Reactive] public string FilmsRemaining { get; set; }

        /// <summary>
        /// The copies box's text; a number from 1 to 10 becomes the number of copies to print.
        /// </summary>
        public string NoOfCopies
        {
            get => _noOfCopies;
            set
            {
                this.RaiseAndSetIfChanged(ref _noOfCopies, value);
                // Runs on every set, even when the text did not change, so a valid typed value
                // reaches the print service.
                SetNoOfCopies();
            }
        }

        /// <summary>
        /// In the order of Utils.ImageFilter, so the selected index is the stored image quality.
        /// </summary>
        public List<string> ComboBoxImageQualityPair { get; }

        /// <summary>
        /// In the order of Utils.PrintSpeed, so the selected index is the stored print speed.
        /// </summary>
        public List<string> ComboBoxPrintSpeedOptions { get; }

        public int SelectedImageQuality
        {
            // Unparsable or null text falls back to Rich; a parsed number is not range-checked, so
            // "5" returns 5.
            get => int.TryParse(ConfigManager.ConfigData.ImageQuality, out int index) ? index : (int)ImageFilter.Rich;
            set
            {
                ConfigManager.ConfigData.ImageQuality = value.ToString();
                this.RaisePropertyChanged();
            }
        }

        public int SelectedPrintSpeed
        {
            // Same scheme as image quality, with High as the fallback.
            get => int.TryParse(PrintSpeedSettings.CurrentPrintSpeedIndex, out int index) ? index : (int)PrintSpeed.High;
            set
            {
                PrintSpeedSettings.CurrentPrintSpeedIndex = value.ToString();
                this.RaisePropertyChanged();
            }
        }

        public ReactiveCommand<Unit, Unit> IncrementNoOfCopiesCommand { get; }

        public ReactiveCommand<Unit, Unit> DecrementNoOfCopiesCommand { get; }

        public ReactiveCommand<Unit, Unit> PrintPreviewCommand { get; }

        public PrintingPreferencesViewModel()
        {
            RalvaVo.Debug("PrintingPreferencesViewModel loaded...");
            _container = Utils.ContainerAccessor.GetContainer();
            _printService = _container.Resolve<IPrintService>();

            FilmType = ConfigManager.ConfigData.FilmType;
            ComboBoxImageQualityPair = new List<string> { ResourceLoader.GetStringResource("ImageQualityRich"), ResourceLoader.GetStringResource("ImageQualityNatural") };
            ComboBoxPrintSpeedOptions = new List<string>
            {
                ResourceLoader.GetStringResource("PrintSpeedHigh"),
                ResourceLoader.GetStringResource("PrintSpeedNormal"),
                ResourceLoader.GetStringResource("PrintSpeedLow"),
            };
            // Goes through the property, so SetNoOfCopies writes the same count back when it is in
            // range.
            NoOfCopies = _printService.NoOfCopies.ToString();
            ShowFilmsRemaining(_printService.FilmRemaining);

            // Steps start from the print service's count, not the box text: with "abc" typed and 3
            // stored, + gives 4.
            IncrementNoOfCopiesCommand = ReactiveCommand.Create(() => ChangeNoOfCopies(1));
            DecrementNoOfCopiesCommand = ReactiveCommand.Create(() => ChangeNoOfCopies(-1));
            PrintPreviewCommand = ReactiveCommand.Create(ShowPrintPreview);

            _printService.FilmRemainingChanged += ShowFilmsRemaining;
            _printService.ImageReadyForPreview += OnImageReadyForPreview;
            PrintService.RestoreDefaultSettingsClicked += RestoreDefaultSettingsClicked;
        }

        public void SetParentWindow(Window parentWindow)
        {
            _parentWindow = parentWindow;
        }

        /// <summary>
        /// Takes the number typed in the copies box as the number of copies to print.
        /// </summary>
        public void SetNoOfCopies()
        {
            // Non-numeric or out-of-range text changes nothing: "0", "11" or "x" keep the previous
            // count, and "5" sets 5.
            if (int.TryParse(NoOfCopies, out int copies) && copies >= MinNoOfCopies && copies <= MaxNoOfCopies)
            {
                _printService.NoOfCopies = copies;
            }
        }

        private void ChangeNoOfCopies(int change)
        {
            // Clamps to the range: 10 + 1 gives min(10, 11) = 10, and 1 − 1 gives max(1, 0) = 1;
            // the result goes through NoOfCopies, which applies it.
            int copies = Math.Max(MinNoOfCopies, Math.Min(MaxNoOfCopies, _printService.NoOfCopies + change));
            NoOfCopies = copies.ToString();
        }

        private void ShowFilmsRemaining(int filmRemaining)
        {
            // Any negative count shows the unknown text instead of a number.
            FilmsRemaining = filmRemaining < 0
                ? ResourceLoader.GetStringResource("FilmsRemainingUnknown")
                : string.Format(ResourceLoader.GetStringResource("FilmsRemainingFormat"), filmRemaining);
        }

        /// <summary>
        /// Shows the image as it will print; the pop-up's spinner turns until the image is ready.
        /// </summary>
        private void ShowPrintPreview()
        {
            var popUpWindow = new PopUpWindow
            {
                Content = new PrintPreviewPopUp(),
                Owner = _parentWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            // Set before ShowDialog and cleared after it returns, so OnImageReadyForPreview
            // forwards images only while the dialog is open.
            _isPreviewOpen = true;
            // An image that is already ready is sent before the dialog shows; otherwise it arrives
            // through OnImageReadyForPreview.
            if (StateManagingService.currentImageState == ImageState.ImageReady && _printService.OutImage != null)
            {
                ShowPreviewImage();
            }
            popUpWindow.ShowDialog();
            _isPreviewOpen = false;
        }

        private void OnImageReadyForPreview(bool isImageReady)
        {
            if (!isImageReady || !_isPreviewOpen)
            {
                return;
            }

            // Invoke runs ShowPreviewImage on the UI thread and waits for it, since the pop-up is
            // a WPF object tied to that thread.
            Application.Current.Dispatcher.Invoke(ShowPreviewImage);
        }

        /// <summary>
        /// Passes the image as it will print to the open preview pop-up.
        /// </summary>
        private void ShowPreviewImage()
        {
            // Converts the print service's output bitmap with ImageProcLib and hands it to the
            // notifier.
            _container.Resolve<IUserNotifier>().SetPreviewImage(_imageProcLib.BitmapToBitmapImage(_printService.OutImage));
        }

        private void RestoreDefaultSettingsClicked(bool isRestoreClicked)
        {
            // Only a confirmed restore (true) resets; Cancel sends false and changes nothing. The
            // setters store the values and notify the view, and "1" also sets the print service's
            // count to 1.
            if (isRestoreClicked)
            {
                SelectedImageQuality = (int)ImageFilter.Rich;
                SelectedPrintSpeed = (int)PrintSpeed.High;
                NoOfCopies = MinNoOfCopies.ToString();
            }
        }
    }
}
