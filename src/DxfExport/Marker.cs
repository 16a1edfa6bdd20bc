using App.Resources;

namespace DxfExport
{
    public class Marker
    {
        private string m_Text = StringTable.GetString128();
        private string m_Note = StringTable.GetString128();

        public string Text { get => m_Text; set => m_Text = value; }
        public string Note { get => m_Note; set => m_Note = value; }

        private double m_Position;
        private double m_Tempo;
        private double m_Velocity;
        private double m_Pitch;
        private double m_Decay;
        private double m_Sustain;
        private SampleData m_Samples;

        public double Position { get => m_Position; set => m_Position = value; }
        public double Tempo { get => m_Tempo; set => m_Tempo = value; }
        public double Velocity { get => m_Velocity; set => m_Velocity = value; }
        public double Pitch { get => m_Pitch; set => m_Pitch = value; }
        public double Decay { get => m_Decay; set => m_Decay = value; }
        public double Sustain { get => m_Sustain; set => m_Sustain = value; }
        public SampleData Samples { get => m_Samples; set => m_Samples = value; }
    }
}
