using App.Resources;

namespace DxfExport
{
    public class Region
    {
        private string m_Title = StringTable.GetString128();
        private string m_Subtitle = StringTable.GetString128();

        public string Title { get => m_Title; set => m_Title = value; }
        public string Subtitle { get => m_Subtitle; set => m_Subtitle = value; }

        private double m_Start;
        private int m_Count;
        private double m_Duration;
        private double m_Offset;
        private double m_Amount;
        private SampleData m_Samples;

        public double Start { get => m_Start; set => m_Start = value; }
        public int Count { get => m_Count; set => m_Count = value; }
        public double Duration { get => m_Duration; set => m_Duration = value; }
        public double Offset { get => m_Offset; set => m_Offset = value; }
        public double Amount { get => m_Amount; set => m_Amount = value; }
        public SampleData Samples { get => m_Samples; set => m_Samples = value; }
    }
}
