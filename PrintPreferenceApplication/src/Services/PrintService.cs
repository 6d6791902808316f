/*
 * Loads the print image once and prints it on the connected printer. The first ProcessImage call
 * starts a background load and every later call gets that same task. The load reads the path given
 * as the first command-line argument and retries until the configured timeout, since the driver
 * may still be writing the file. It then raises the static ImageReady. FilmRemaining follows the
 * printer info of the injected service after info retrieval and after each print. PrintAsync sends
 * OutImage with NoOfCopies and the configured quality, updates the shared
 * StateManagingService.currentState, and reports the outcome to the server when log collection is
 * on.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PrintPreferenceApplication.Interfaces;
using PrintPreferenceApplication.Utils;
using TelneVik.Tasks;
using Unity;
using Utils;

namespace PrintPreferenceApplication.Services
{
    /// <summary>
    /// Holds the image the printer driver hands to the program, as loaded and as adjusted, and
    /// prints it on the connected printer.
    /// </summary>
    public class PrintService : IPrintService
    {
        /// <summary>
        /// Time between two attempts to read the image while the driver is still writing it.
        /// </summary>
        private const int ImageRetryDelayMs = 500;

        private readonly ITelneVikService _telneVikService;
        private readonly object _imageLock = new object();
        private Task _imageLoading;
        /// <summary>
        /// Reads -1 until the printer first reports its film count.
        /// </summary>
        private int _filmRemaining = -1;

        /// <summary>
        /// The image was loaded (true) or could not be (false).
        /// </summary>
        public static event Action<bool> ImageReady;

        /// <summary>
        /// The user chose to restore the default settings (true) or not (false).
        /// </summary>
        public static event Action<bool> RestoreDefaultSettingsClicked;

        /// <summary>
        /// The printed job's colour adjustments are cleared, as they were not to be saved.
        /// </summary>
        public static event Action PrintImageDataReset;

        public event Action<int> FilmRemainingChanged;
        public event Action<bool> ImageReadyForPreview;
        public event Action<PrintResult> PrintProgressChanged;

        public PrintService()
        {
            _telneVikService = ContainerAccessor.GetContainer().Resolve<ITelneVikService>();
            // A failed retrieval or missing PrinterInfo leaves the previous film count unchanged.
            _telneVikService.PrinterInfoRetrievalCompleted += isCompleted =>
            {
                if (isCompleted && _telneVikService.PrinterInfo != null)
                {
                    FilmRemaining = _telneVikService.PrinterInfo.FilmRemaining;
                }
            };
            // Forwarded so subscribers need only this service and not the underlying one.
            _telneVikService.PrintProgressChanged += result => PrintProgressChanged?.Invoke(result);
        }

        public Bitmap InputImage { get; set; }

        public Bitmap OutImage { get; set; }

        public int NoOfCopies { get; set; } = 1;

        public int FilmRemaining
        {
            get => _filmRemaining;
            set
            {
                _filmRemaining = value;
                FilmRemainingChanged?.Invoke(value);
            }
        }

        public Task ProcessImage()
        {
            lock (_imageLock)
            {
                // The lock and ??= make concurrent callers share one load task. Once the task is
                // set it is never cleared, so a load that produced no image is not started again.
                return _imageLoading ??= LoadImageAsync();
            }
        }

        public void InvokeImageReadyForPreviewEvent(bool isImageReady)
        {
            ImageReadyForPreview?.Invoke(isImageReady);
        }

        public void InvokeRestoreDefaultSettingsClickedEvent(bool isRestoreClicked)
        {
            RestoreDefaultSettingsClicked?.Invoke(isRestoreClicked);
        }

        public async Task<(bool Success, PrintResult Result)> PrintAsync()
        {
            // Set before the await so the shared state reads Printing for the whole job.
            StateManagingService.currentState = ProcessState.Printing;
            // ImageQuality falls back to Rich when it isn't an integer; for example "abc" gives
            // Rich, while "2" gives filter 2.
            var request = new PrintRequest
            {
                Image = OutImage,
                PrintCount = NoOfCopies,
                ImageFilter = int.TryParse(ConfigManager.ConfigData.ImageQuality, out int imageQuality) ? imageQuality : (int)ImageFilter.Rich,
            };
            Logger.RalvaVo.Info($"Printing {request.PrintCount} copies, image quality {(ImageFilter)request.ImageFilter}, print speed {PrintSpeedSettings.CurrentPrintSpeedIndex}");

            var (success, result) = await _telneVikService.PrintAsync(request);
            // Null when the service has no DeviceInfo; that null is then what gets posted to the
            // server.
            string deviceId = _telneVikService.DeviceInfo?.DeviceId;
            if (_telneVikService.PrinterInfo != null)
            {
                // Refreshed whether or not the print succeeded, so film used before a failure
                // still shows.
                FilmRemaining = _telneVikService.PrinterInfo.FilmRemaining;
            }

            if (success)
            {
                StateManagingService.currentState = ProcessState.PrintDone;
                if (ConfigManager.RegionData.IsLogCollection)
                {
                    ServerEvents.PostPrintSuccessEvent(result.CurrentPrintCount, deviceId);
                }
                if (!ConfigManager.ConfigData.IsSaveSettingsChecked)
                {
                    // With save-settings unchecked, listeners clear this job's colour adjustments
                    // after a successful print.
                    PrintImageDataReset?.Invoke();
                }
            }
            else
            {
                StateManagingService.currentState = ProcessState.DeviceSpecificErrorOccurred;
                // Prefers the printer's error type, then the result's print state; null when both
                // are missing.
                string errorCode = _telneVikService.PrinterInfo?.PrinterErrorType.ToString() ?? result?.PrintState.ToString();
                Logger.RalvaVo.Error($"Print failed: {result?.ErrorMessage} ({errorCode})");
                if (ConfigManager.RegionData.IsLogCollection)
                {
                    ServerEvents.PostPrintFailureEvent(errorCode, deviceId);
                }
            }
            return (success, result);
        }

        /// <summary>
        /// Loads the image named by the first command-line argument, waiting up to
        /// ImageLoadingTimeOut seconds for the printer driver to finish writing it.
        /// </summary>
        private async Task LoadImageAsync()
        {
            string[] arguments = Environment.GetCommandLineArgs();
            string imagePath = arguments.Length > 1 ? arguments[1] : null;
            Logger.RalvaVo.Info($"Loading image {imagePath}");

            // The deadline is fixed before the first attempt; a 10 s timeout allows about 20 tries
            // at 500 ms each.
            DateTime deadline = DateTime.Now.AddSeconds(ConfigManager.ConfigData.ImageLoadingTimeOut);
            Bitmap image = await Task.Run(() =>
            {
                // With no path argument the loop never runs, the result is null and ImageReady
                // reports false.
                while (imagePath != null)
                {
                    try
                    {
                        using (Stream stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (Bitmap loaded = new Bitmap(stream))
                        {
                            // The copy no longer depends on the stream, so the stream and file can
                            // be closed by the using blocks.
                            return new Bitmap(loaded);
                        }
                    }
                    catch (Exception exception) when (exception is IOException || exception is ArgumentException || exception is UnauthorizedAccessException)
                    {
                        // These exceptions cover a file that is locked, missing or only partly
                        // written. Other exception types are not caught and fault the load task.
                        if (DateTime.Now >= deadline)
                        {
                            Logger.RalvaVo.Error($"Image {imagePath} could not be loaded: {exception.Message}");
                            return null;
                        }
                    }
                    Thread.Sleep(ImageRetryDelayMs);
                }
                return null;
            });

            // InputImage is assigned before the event, so ImageReady handlers can already read it.
            InputImage = image;
            ImageReady?.Invoke(image != null);
        }
    }
}
