/*
 * Holds the six colour-adjustment values that ServerEvents attaches to each print-success event
 * through ConfigManager.LogColorValues.
 */
namespace Utils
{
    public class ColorValues
    {
        public double LogCyanValue { get; set; }
        public double LogMagentaValue { get; set; }
        public double LogYellowValue { get; set; }
        public double LogBrightnessValue { get; set; }
        public double LogContrastValue { get; set; }
        public double LogSaturationValue { get; set; }
    }
}
