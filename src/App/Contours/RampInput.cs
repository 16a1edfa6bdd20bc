/*
 * Holds the four ramp dimensions that each rule's Build reads and copies into its verdict.
 */
namespace App.Contours
{
    /// <summary>
    /// 坡道检测的输入尺寸
    /// </summary>
    public class RampInput
    {
        public double Drop { get; set; }

        public double Rise { get; set; }

        public double Length { get; set; }

        public double Width { get; set; }
    }
}
