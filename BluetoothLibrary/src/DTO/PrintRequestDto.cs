/*
 * Bundles an image, a filter and a print count for printing.
 */
using System.Drawing;
using Utils;

namespace BluetoothLibrary.DTO
{
    public class PrintRequestDto
    {
        public Image Image { get; set; }
        public ImageFilter ImageFilter { get; set; }
        /// <summary>
        /// Defaults to 1 when left unset.
        /// </summary>
        public int PrintCount { get; set; } = 1;
    }
}
