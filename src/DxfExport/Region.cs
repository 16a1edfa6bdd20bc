/*
 * Keeps a region's title, subtitle, dimensions, step count, area and sample data as independent
 * settable values; Area is stored, not computed from Width or Height.
 */
using App.Resources;

namespace DxfExport
{
    public class Region
    {
        private string m_Title = StringTable.GetString128();
        private string m_Subtitle = StringTable.GetString128();

        public string Title { get => m_Title; set => m_Title = value; }
        public string Subtitle { get => m_Subtitle; set => m_Subtitle = value; }

        private double m_Width;
        /// <summary>
        /// Steps is an int, unlike the other measures, and defaults to 0; no range is enforced.
        /// </summary>
        private int m_Steps;
        private double m_Offset;
        private double m_Height;
        private double m_Area;
        private SampleData m_Samples;

        public double Width { get => m_Width; set => m_Width = value; }
        public int Steps { get => m_Steps; set => m_Steps = value; }
        public double Offset { get => m_Offset; set => m_Offset = value; }
        public double Height { get => m_Height; set => m_Height = value; }
        public double Area { get => m_Area; set => m_Area = value; }
        public SampleData Samples { get => m_Samples; set => m_Samples = value; }
    }
}
