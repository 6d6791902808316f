/*
 * Holds six colour adjustment values (cyan, magenta, yellow, brightness, contrast, saturation) and
 * produces the adjusted image that the print service previews and prints. The values start from
 * ConfigManager.ConfigData, each setter mirrors its value, rounded, into
 * ConfigManager.LogColorValues, and a setter writes back to the config only while the
 * save-settings flag is on. The constructor subscribes to three static PrintService events. When
 * the image is ready, the print service's input bitmap is converted on the UI dispatcher, adjusted
 * if any value is nonzero, and handed back as OutImage before the preview event is raised. The
 * reset handlers zero all six values; an invalid image shows an error and shuts the application
 * down.
 */
using ImageProcLibrary;
using Logger;
using PrintPreferenceApplication.Interfaces;
using PrintPreferenceApplication.Resources;
using PrintPreferenceApplication.Services;
using PrintPreferenceApplication.Utils;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reactive;
using System.Windows;
using System.Windows.Media.Imaging;
using Unity;
using Utils;

namespace PrintPreferenceApplication.ViewModel
{
    public class ImageAdjustmentViewModel : ReactiveObject
    {
        /// <summary>
        /// Resource key for the localized text shown when the image-ready event reports failure.
        /// </summary>
        private const string InvalidErrorMessageKey = "ErrorInvalidImage";
        private IPrintService _printService;
        /// <summary>
        /// Assigned only through SetParentWindow and used as the owner of the invalid-image
        /// message.
        /// </summary>
        Window _parentWindow;

        private ImageProcLib _imageProcLib = new ImageProcLib();
        private readonly IUnityContainer _container = Utils.ContainerAccessor.GetContainer();

        /// <summary>
        /// Starts true so the spinner shows until the image-ready handler succeeds and clears it.
        /// </summary>
        [Reactive] public bool IsSpinnerVisible { get; set; } = true;

        /// <summary>
        /// Initial values are read once from the config when the view model is created.
        /// </summary>
        private double _yellowValue = ConfigManager.ConfigData.YellowValue;
        private double _brightnessValue = ConfigManager.ConfigData.BrightnessValue;
        private double _magentaValue = ConfigManager.ConfigData.MagentaValue;
        private double _cyanValue = ConfigManager.ConfigData.CyanValue;
        private double _contrastValue = ConfigManager.ConfigData.ContrastValue;
        private double _saturationValue = ConfigManager.ConfigData.SaturationValue;

        /// <summary>
        /// Has no backing field of its own and reads and writes ConfigManager.ConfigData directly;
        /// the equality check stops a change notification when the value is unchanged.
        /// </summary>
        public bool IsSaveSettingsChecked
        {
            get
            {
                return ConfigManager.ConfigData.IsSaveSettingsChecked;
            }

            set
            {
                if (ConfigManager.ConfigData.IsSaveSettingsChecked == value) return;
                ConfigManager.ConfigData.IsSaveSettingsChecked = value;
                this.RaisePropertyChanged(nameof(IsSaveSettingsChecked));
            }
        }

        /// <summary>
        /// Gets or sets the Cyan Value.
        /// </summary>
        public double CyanValue
        {
            get => _cyanValue;
            set
            {
                // The local value always changes, but the config is written only while the save
                // flag is on, so changes made after unchecking are not persisted. The log copy is
                // a whole number, for example 12.6 becomes 13, and with Math.Round's default
                // to-even rule 12.5 becomes 12. The setter does not reprocess the image and raises
                // a notification even for an unchanged value.
                _cyanValue = value;
                ConfigManager.LogColorValues.LogCyanValue = Math.Round(value, 0);
                if (IsSaveSettingsChecked)
                {
                    ConfigManager.ConfigData.CyanValue = value;
                }
                this.RaisePropertyChanged(nameof(CyanValue));
            }
        }

        /// <summary>
        /// Gets or sets the Magenta Value.
        /// </summary>
        public double MagentaValue
        {
            get => _magentaValue;
            set
            {
                // Same pattern as CyanValue: always updated locally and in the log copy, written
                // to the config only when saving is enabled.
                _magentaValue = value;
                ConfigManager.LogColorValues.LogMagentaValue = Math.Round(value, 0);
                if (IsSaveSettingsChecked)
                {
                    ConfigManager.ConfigData.MagentaValue = value;
                }
                this.RaisePropertyChanged(nameof(MagentaValue));
            }
        }

        /// <summary>
        /// Gets or sets the Yellow Value.
        /// </summary>
        public double YellowValue
        {
            get => _yellowValue;
            set
            {
                _yellowValue = value;
                ConfigManager.LogColorValues.LogYellowValue= Math.Round(value, 0);
                if (IsSaveSettingsChecked)
                {
                    ConfigManager.ConfigData.YellowValue = value;
                }
                this.RaisePropertyChanged(nameof(YellowValue));
            }
        }

        /// <summary>
        /// Gets or sets the brightness value.
        /// </summary>
        public double BrightnessValue
        {
            get => _brightnessValue;
            set
            {
                _brightnessValue = value;
                ConfigManager.LogColorValues.LogBrightnessValue = Math.Round(value, 0);
                if (IsSaveSettingsChecked)
                {
                    ConfigManager.ConfigData.BrightnessValue = value;
                }
                this.RaisePropertyChanged(nameof(BrightnessValue));
            }
        }

        /// <summary>
        /// Gets or sets the contrast value.
        /// </summary>
        public double ContrastValue
        {
            get => _contrastValue;
            set
            {
                _contrastValue = value;
                ConfigManager.LogColorValues.LogContrastValue = Math.Round(value, 0);
                if (IsSaveSettingsChecked)
                {
                    ConfigManager.ConfigData.ContrastValue = value;
                }
                this.RaisePropertyChanged(nameof(ContrastValue));
            }
        }

        /// <summary>
        /// Gets or sets the saturation Value.
        /// </summary>
        public double SaturationValue
        {
            get => _saturationValue;
            set
            {
                _saturationValue = value;
                ConfigManager.LogColorValues.LogSaturationValue = Math.Round(value, 0);
                if (IsSaveSettingsChecked)
                {
                    ConfigManager.ConfigData.SaturationValue = value;
                }
                this.RaisePropertyChanged(nameof(SaturationValue));
            }
        }

        /// <summary>
        /// Gets or sets the original image.
        /// </summary>
        [Reactive]

        public BitmapImage OriginalImage { get; set; }

        /// <summary>
        /// Gets or sets the image after applying filter.
        /// </summary>
        [Reactive]

        public BitmapImage ImageAfterProcess { get; set; }

        /// <summary>
        /// Gets the ResetCommand command.
        /// </summary>
        public ReactiveCommand<Unit, Unit> ResetCommand { get; }

        /// <summary>
        /// Gets or sets the reset button clickedOrNot.
        /// </summary>
        [Reactive]

        public bool IsResetClicked { get; set; }

        /// <summary>
        /// Gets or sets the isimageadjustmentenable.
        /// </summary>
        [Reactive]
        public bool IsImageAdjustmentEnable { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageAdjustmentViewModel" /> class.
        /// </summary>
        public ImageAdjustmentViewModel()
        {

            RalvaVo.Debug("ImageAdjustmentViewModel loaded...");

            // The Reset button's command runs ResetValues.
            ResetCommand = ReactiveCommand.Create(ResetValues);

            _printService = _container.Resolve<IPrintService>();
            // These events are static on PrintService, so the handlers stay attached after this
            // view model is gone, except ImageReady, which detaches itself.
            PrintService.ImageReady += ImageReadyEventHandler;
            PrintService.RestoreDefaultSettingsClicked += RestoreDefaultSettingsClicked;
            PrintService.PrintImageDataReset += OnPrintImageDataReset;
            // The setters have not run yet, so the log values are seeded here from the
            // config-loaded fields.
            ConfigManager.LogColorValues.LogCyanValue = Math.Round(_cyanValue,0);
            ConfigManager.LogColorValues.LogMagentaValue = Math.Round(_magentaValue,0);
            ConfigManager.LogColorValues.LogYellowValue = Math.Round(_yellowValue,0);
            ConfigManager.LogColorValues.LogSaturationValue = Math.Round(_saturationValue,0);
            ConfigManager.LogColorValues.LogBrightnessValue =Math.Round(_brightnessValue,0);
            ConfigManager.LogColorValues.LogContrastValue=Math.Round(_contrastValue,0);

        }

        private void ImageReadyEventHandler(bool isImageReady)
        {
            // Detached first, so the handler runs at most once for this instance.
            PrintService.ImageReady -= ImageReadyEventHandler;
            if (isImageReady)
            {
                // Dispatcher.Invoke is synchronous, so the image and any adjustment are finished
                // before the checks below run.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    OriginalImage = _imageProcLib.BitmapToBitmapImage(_printService.InputImage);
                    RalvaVo.Debug("Converted Bitmap to BitmapImage.");
                    ImageAfterProcess = OriginalImage;
                    // Must be set before AdjustImage, which does nothing unless the state is
                    // ImageReady.
                    StateManagingService.currentImageState = ImageState.ImageReady;

                    // Processing is skipped when all six values are zero, since the output would
                    // match the input.
                    if (CyanValue != 0 || MagentaValue != 0 || YellowValue != 0
                        || ContrastValue != 0 || BrightnessValue != 0 || SaturationValue != 0)
                    {
                        AdjustImage();
                        RalvaVo.Debug("Process completed for image color Adjustment.");
                    }
                });

                // In the all-zero case OutImage is the unprocessed input bitmap; otherwise
                // AdjustImage has already set it inside the dispatcher call.
                if (CyanValue == 0 && MagentaValue == 0 && YellowValue == 0
                    && ContrastValue == 0 && BrightnessValue == 0 && SaturationValue == 0)
                {
                    _printService.OutImage = _printService.InputImage;
                }

                StateManagingService.currentImageState = ImageState.ImageReady;
                // Raised in both cases, so after a nonzero adjustment the preview event fires
                // twice, once from AdjustImage and once here.
                _printService.InvokeImageReadyForPreviewEvent(true);
                IsSpinnerVisible = false;
                this.IsImageAdjustmentEnable = true;
            }
            else
            {
                // The state is marked invalid before the message, so any later AdjustImage call
                // does nothing.
                StateManagingService.currentImageState = ImageState.InvalidImage;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    string errorMessage = ResourceLoader.GetStringResource(InvalidErrorMessageKey);
                    RalvaVo.Error("Image conversion failed..");
                    MessageUtil.ShowMessage(errorMessage, _parentWindow);
                    // Runs after ShowMessage returns, ending the application on a failed image.
                    System.Windows.Application.Current.Shutdown();
                });
            }
        }
        /// <summary>
        /// Method to adjust image according to cyan,magenta,yello,contrast,brightness and saturation values.
        /// </summary>
        public void AdjustImage()
        {
            // Before the image is ready, or after it is marked invalid, value changes have no
            // effect on the output.
            if (StateManagingService.currentImageState == ImageState.ImageReady)
            {
                // Always starts from OriginalImage, so adjustments do not build on each other:
                // setting cyan to 10 and then 20 gives the result for 20, not 30.
                ImageAfterProcess = _imageProcLib.ProcessImage(OriginalImage, CyanValue, MagentaValue,
                    YellowValue, ContrastValue, BrightnessValue, SaturationValue);

                // The print service works with a Bitmap, so the processed BitmapImage is converted
                // back before it is stored and previewed.
                _printService.OutImage = ImageProcLib.BitmapImageToBitmap(ImageAfterProcess);
                _printService.InvokeImageReadyForPreviewEvent(true);
            }
        }

        /// <summary>
        /// To save the current application settings.
        /// </summary>
        public void SaveSettings()
        {
            // Writes all six values whatever the save-settings flag is.
            ConfigManager.ConfigData.CyanValue = CyanValue;
            ConfigManager.ConfigData.MagentaValue = MagentaValue;
            ConfigManager.ConfigData.YellowValue = YellowValue;
            ConfigManager.ConfigData.ContrastValue = ContrastValue;
            ConfigManager.ConfigData.BrightnessValue = BrightnessValue;
            ConfigManager.ConfigData.SaturationValue = SaturationValue;
        }

        public void SetParentWindow(Window parentWindow) 
        {
            _parentWindow = parentWindow;
        }


        /// <summary>
        /// Gets or sets the CallBackAction.
        /// </summary>
        public Action<bool> CallBackAction { get; set; }

        private void ResetValues()
        {
            // Clearing the flag before zeroing keeps the zero values from being written to the
            // config by the setters.
            IsSaveSettingsChecked = false;
            ConfigManager.ConfigData.IsSaveSettingsChecked = false;
            // Stays true only while the values are being zeroed and is cleared at the end.
            IsResetClicked = true;

            // Captured before zeroing, so a reset with everything already zero skips reprocessing.
            bool isAllValueZero = CyanValue == 0 && MagentaValue == 0 && YellowValue == 0 &&
                                  BrightnessValue == 0 && ContrastValue == 0 && SaturationValue == 0;

            CyanValue = 0;
            MagentaValue = 0;
            YellowValue = 0;
            BrightnessValue = 0;
            ContrastValue = 0;
            SaturationValue = 0;

            if (!isAllValueZero)
            {
                // Reprocesses OriginalImage with all-zero values rather than reusing the original,
                // and updates the print service's OutImage and preview.
                AdjustImage();
            }

            IsResetClicked = false;
        }

        /// <summary>
        /// Acts only when the event reports true.
        /// </summary>
        private void RestoreDefaultSettingsClicked(bool isRestoreClicked)
        {
            if(isRestoreClicked)
            {
                ResetValues();
            }
        }

        private void OnPrintImageDataReset()
        {
            // Zeroes the values on the UI thread and shows the original image without calling
            // AdjustImage, so the print service's OutImage and the preview are not updated here.
            // The save flag is not cleared, so if it is on, the zeros are written to the config.
            Application.Current.Dispatcher.Invoke(() =>
            {
                CyanValue = 0;
                MagentaValue = 0;
                YellowValue = 0;
                BrightnessValue = 0;
                ContrastValue = 0;
                SaturationValue = 0;

                ImageAfterProcess = OriginalImage;
            });
        }
    }
}
