using System;
using App.Resources;

namespace DxfExport
{
    public class Track
    {
        private Guid m_Identifier ; 
         
        public Guid Identifier { get => m_Identifier; set => m_Identifier = value; }

        private string m_Caption = StringTable.GetString128();

        public string Caption { get => m_Caption; set => m_Caption = value; }

        private string m_Source = StringTable.CachedString444();

        public string Source { get => m_Source; set => m_Source = value; }

        private double m_Weight;

        public double Weight { get => m_Weight; set => m_Weight = value; }

        private string m_Unit = StringTable.GetString128();
        private string m_Format = StringTable.GetString128();
        private string m_Kind = StringTable.GetString128();
        private string m_Category = StringTable.GetString128();
        private string m_Group = StringTable.GetString128();
        private string m_Owner = StringTable.GetString128();

        public string Unit { get => m_Unit; set => m_Unit = value; }
        public string Format { get => m_Format; set => m_Format = value; }
        public string Kind { get => m_Kind; set => m_Kind = value; }
        public string Category { get => m_Category; set => m_Category = value; }
        public string Group { get => m_Group; set => m_Group = value; }
        public string Owner { get => m_Owner; set => m_Owner = value; }

        private SampleData m_Samples;
        private double m_Level;

        public SampleData Samples { get => m_Samples; set => m_Samples = value; }
        public double Level { get => m_Level; set => m_Level = value; }
    }
}
