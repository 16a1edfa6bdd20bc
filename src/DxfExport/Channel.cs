using App.Resources;

namespace DxfExport
{
    public class Channel
    {
        private string m_Name = StringTable.GetString128();
        public string Name { get => m_Name; set => m_Name = value; }

        private string m_Label = StringTable.GetString128();
        public string Label { get => m_Label; set => m_Label = value; }

        private double m_Gain;
        public double Gain { get => m_Gain; set => m_Gain = value; }

        private double m_Pan;
        public double Pan { get => m_Pan; set => m_Pan = value; }

        private double m_Delay;
        public double Delay { get => m_Delay; set => m_Delay = value; }

        private double m_Length;
        public double Length { get => m_Length; set => m_Length = value; }

        private SampleData m_Samples;
        public SampleData Samples { get => m_Samples; set => m_Samples = value; }
    }
}
