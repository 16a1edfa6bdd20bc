/*
 * Holds one channel's measurements and sample data as plain settable properties, with no
 * validation or derived values; both strings are filled from StringTable when an instance is
 * constructed.
 */
using App.Resources;

namespace DxfExport
{
    public class Channel
    {
        private string m_Name = StringTable.GetString128();
        public string Name { get => m_Name; set => m_Name = value; }

        private string m_Label = StringTable.GetString128();
        public string Label { get => m_Label; set => m_Label = value; }

        private double m_WallThickness;
        public double WallThickness { get => m_WallThickness; set => m_WallThickness = value; }

        private double m_WallHeight;
        public double WallHeight { get => m_WallHeight; set => m_WallHeight = value; }

        private double m_Offset;
        public double Offset { get => m_Offset; set => m_Offset = value; }

        private double m_Length;
        public double Length { get => m_Length; set => m_Length = value; }

        /// <summary>
        /// Starts null; the setter keeps the caller's reference, so later changes to that
        /// SampleData object show through here.
        /// </summary>
        private SampleData m_Samples;
        public SampleData Samples { get => m_Samples; set => m_Samples = value; }
    }
}
