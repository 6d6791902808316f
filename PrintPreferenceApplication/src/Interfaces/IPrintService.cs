using System;
using System.Drawing;
using System.Threading.Tasks;
using TelneVik.Tasks;

namespace PrintPreferenceApplication.Interfaces
{
    /// <summary>
    /// The image the printer driver handed over and its print.
    /// </summary>
    public interface IPrintService
    {
        /// <summary>
        /// The image as loaded.
        /// </summary>
        Bitmap InputImage { get; set; }

        /// <summary>
        /// The image with the colour adjustments, as it is printed.
        /// </summary>
        Bitmap OutImage { get; set; }

        /// <summary>
        /// Films left in the connected printer; -1 when no printer is connected.
        /// </summary>
        int FilmRemaining { get; set; }

        /// <summary>
        /// Copies to print, 1 to 10.
        /// </summary>
        int NoOfCopies { get; set; }

        event Action<int> FilmRemainingChanged;

        /// <summary>
        /// Raised when OutImage is ready to be previewed.
        /// </summary>
        event Action<bool> ImageReadyForPreview;

        event Action<PrintResult> PrintProgressChanged;

        /// <summary>
        /// Loads the image named by the program's first command-line argument and raises ImageReady; it loads once.
        /// </summary>
        Task ProcessImage();

        void InvokeImageReadyForPreviewEvent(bool isImageReady);

        void InvokeRestoreDefaultSettingsClickedEvent(bool isRestoreClicked);

        /// <summary>
        /// Prints OutImage on the connected printer with the copies, image quality and print speed chosen.
        /// </summary>
        Task<(bool Success, PrintResult Result)> PrintAsync();
    }
}
