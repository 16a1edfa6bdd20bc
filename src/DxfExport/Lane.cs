/*
 * Holds a lane's name, label, four dimensions and sample data as plain get/set pairs; the setters
 * accept any value, including negatives, zero or null, without checks.
 */
using App.Resources;

namespace DxfExport
{
    public class Lane
    {
        /// <summary>
        /// Each new Lane calls StringTable.GetString128 once per string field during construction,
        /// before any constructor body runs.
        /// </summary>
        private string m_Name = StringTable.GetString128();
        private string m_Label = StringTable.GetString128();

        public string Name { get => m_Name; set => m_Name = value; }
        public string Label { get => m_Label; set => m_Label = value; }

        private double m_RiserHeight;
        private double m_Width;
        private double m_Landing;
        private double m_TreadDepth;
        private SampleData m_Samples;

        public double RiserHeight { get => m_RiserHeight; set => m_RiserHeight = value; }
        public double Width { get => m_Width; set => m_Width = value; }
        public double Landing { get => m_Landing; set => m_Landing = value; }
        public double TreadDepth { get => m_TreadDepth; set => m_TreadDepth = value; }
        public SampleData Samples { get => m_Samples; set => m_Samples = value; }
    }
}
