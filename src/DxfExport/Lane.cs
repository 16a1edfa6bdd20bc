using App.Resources;

namespace DxfExport
{
    public class Lane
    {
        private string m_Name = StringTable.GetString128();
        private string m_Label = StringTable.GetString128();

        public string Name { get => m_Name; set => m_Name = value; }
        public string Label { get => m_Label; set => m_Label = value; }

        private double m_Volume;
        private double m_Balance;
        private double m_Attack;
        private double m_Release;
        private SampleData m_Samples;

        public double Volume { get => m_Volume; set => m_Volume = value; }
        public double Balance { get => m_Balance; set => m_Balance = value; }
        public double Attack { get => m_Attack; set => m_Attack = value; }
        public double Release { get => m_Release; set => m_Release = value; }
        public SampleData Samples { get => m_Samples; set => m_Samples = value; }
    }
}
