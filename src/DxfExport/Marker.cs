/*
 * Stores a marker's text, note, six numeric settings and sample data as plain properties with no
 * validation or derived values; nothing here relates MaxGrade, SlopeFactor or Tolerance to one
 * another.
 */
using App.Resources;

namespace DxfExport
{
    public class Marker
    {
        /// <summary>
        /// Both strings are initialised from StringTable per instance, so Text and Note hold that
        /// result until a caller sets them.
        /// </summary>
        private string m_Text = StringTable.GetString128();
        private string m_Note = StringTable.GetString128();

        public string Text { get => m_Text; set => m_Text = value; }
        public string Note { get => m_Note; set => m_Note = value; }

        private double m_Width;
        private double m_MaxGrade;
        private double m_LandingLength;
        private double m_Tolerance;
        private double m_SlopeFactor;
        private double m_Offset;
        /// <summary>
        /// Null until assigned; the reference is stored as given, without copying.
        /// </summary>
        private SampleData m_Samples;

        public double Width { get => m_Width; set => m_Width = value; }
        public double MaxGrade { get => m_MaxGrade; set => m_MaxGrade = value; }
        public double LandingLength { get => m_LandingLength; set => m_LandingLength = value; }
        public double Tolerance { get => m_Tolerance; set => m_Tolerance = value; }
        public double SlopeFactor { get => m_SlopeFactor; set => m_SlopeFactor = value; }
        public double Offset { get => m_Offset; set => m_Offset = value; }
        public SampleData Samples { get => m_Samples; set => m_Samples = value; }
    }
}
