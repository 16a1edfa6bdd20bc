/*
 * Describes one track: an identifier, material and classification strings, a display colour,
 * thickness, area and sample data, all held as plain settable properties. Nothing here computes
 * Area or Thickness or checks them against the samples.
 */
using System;
using App.Resources;

namespace DxfExport
{
    public class Track
    {
        /// <summary>
        /// No value is generated here; Identifier keeps the Guid default until a caller assigns
        /// one.
        /// </summary>
        private Guid m_Identifier ; 
         
        public Guid Identifier { get => m_Identifier; set => m_Identifier = value; }

        private string m_MaterialName = StringTable.GetString128();

        public string MaterialName { get => m_MaterialName; set => m_MaterialName = value; }

        /// <summary>
        /// Its default comes from a different StringTable call than the other text fields, which
        /// all use GetString128.
        /// </summary>
        private string m_DisplayColor = StringTable.CachedString444();

        public string DisplayColor { get => m_DisplayColor; set => m_DisplayColor = value; }

        private double m_Thickness;

        public double Thickness { get => m_Thickness; set => m_Thickness = value; }

        private string m_Description = StringTable.GetString128();
        private string m_Category = StringTable.GetString128();
        private string m_Manufacturer = StringTable.GetString128();
        private string m_IfcMaterialName = StringTable.GetString128();
        private string m_ClassificationSystem = StringTable.GetString128();
        private string m_ClassificationCode = StringTable.GetString128();

        public string Description { get => m_Description; set => m_Description = value; }
        public string Category { get => m_Category; set => m_Category = value; }
        public string Manufacturer { get => m_Manufacturer; set => m_Manufacturer = value; }
        public string IfcMaterialName { get => m_IfcMaterialName; set => m_IfcMaterialName = value; }
        public string ClassificationSystem { get => m_ClassificationSystem; set => m_ClassificationSystem = value; }
        public string ClassificationCode { get => m_ClassificationCode; set => m_ClassificationCode = value; }

        /// <summary>
        /// Samples is null until set; the setter stores the given reference without copying.
        /// </summary>
        private SampleData m_Samples;
        private double m_Area;

        public SampleData Samples { get => m_Samples; set => m_Samples = value; }
        public double Area { get => m_Area; set => m_Area = value; }
    }
}
