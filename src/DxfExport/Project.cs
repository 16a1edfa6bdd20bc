/*
 * Gathers everything one export works from: display text, a scale, georeferencing settings,
 * volumes, terrain samples, five colour strings and the lists of channels, lanes, regions, markers
 * and tracks. All members are plain fields behind get/set properties, so callers fill a Project
 * and read it back without any computation or checks here. Defaults come from field initialisers:
 * the strings from StringTable calls, Scale from a literal, the lists as new empty lists, and the
 * rest from the language's zero values.
 */
using System.Collections.Generic;
using System.Text.Json;
using App.Resources;

namespace DxfExport
{
     public class Project
    {
        private string m_Title = StringTable.CachedString704();
        
        public string Title { get => m_Title; set => m_Title = value; }

        private string m_Description = StringTable.CachedString681();

        public string Description { get => m_Description; set => m_Description = value; }

        /// <summary>
        /// Defaults to 1 rather than 0, so a Project whose Scale is never set still carries a
        /// non-zero factor.
        /// </summary>
        private double m_Scale = 1;

        public double Scale { get => m_Scale; set => m_Scale = value; }

        /// <summary>
        /// These start at their zero defaults (false, 0 and 0.0), and TerrainSamples starts null.
        /// </summary>
        private bool m_UseIfc4x3;
        private int m_EpsgCode;
        private double m_OriginEasting;
        private double m_OriginNorthing;
        private double m_OrthogonalHeight;
        private double m_RotationDegrees;
        private double m_CutVolume;
        private double m_FillVolume;
        private SampleData m_TerrainSamples;
        private bool m_SplitByMaterial;

        public bool UseIfc4x3 { get => m_UseIfc4x3; set => m_UseIfc4x3 = value; }
        public int EpsgCode { get => m_EpsgCode; set => m_EpsgCode = value; }
        public double OriginEasting { get => m_OriginEasting; set => m_OriginEasting = value; }
        public double OriginNorthing { get => m_OriginNorthing; set => m_OriginNorthing = value; }
        public double OrthogonalHeight { get => m_OrthogonalHeight; set => m_OrthogonalHeight = value; }
        public double RotationDegrees { get => m_RotationDegrees; set => m_RotationDegrees = value; }
        public double CutVolume { get => m_CutVolume; set => m_CutVolume = value; }
        public double FillVolume { get => m_FillVolume; set => m_FillVolume = value; }
        public SampleData TerrainSamples { get => m_TerrainSamples; set => m_TerrainSamples = value; }

        /// <summary>
        /// Each colour default comes from its own StringTable call, made once per new Project.
        /// </summary>
        private string m_TerrainColor = StringTable.CachedString705();
        private string m_WallColor = StringTable.CachedString706();
        private string m_StairColor = StringTable.CachedString707();
        private string m_PathColor = StringTable.CachedString708();
        private string m_RampColor = StringTable.CachedString709();

        public string TerrainColor { get => m_TerrainColor; set => m_TerrainColor = value; }
        public string WallColor { get => m_WallColor; set => m_WallColor = value; }
        public string StairColor { get => m_StairColor; set => m_StairColor = value; }
        public string PathColor { get => m_PathColor; set => m_PathColor = value; }
        public string RampColor { get => m_RampColor; set => m_RampColor = value; }

        /// <summary>
        /// Created empty so Add works on a fresh Project; the setters can still replace a list with
        /// null or with a list shared elsewhere, since the reference is stored as given.
        /// </summary>
        private List<Channel> m_Channels = new List<Channel>();
        private List<Lane> m_Lanes = new List<Lane>();
        private List<Region> m_Regions = new List<Region>();
        private List<Marker> m_Markers = new List<Marker>();
        private List<Track> m_Tracks = new List<Track>();

        public List<Channel> Channels { get => m_Channels; set => m_Channels = value; }
        public List<Lane> Lanes { get => m_Lanes; set => m_Lanes = value; }
        public List<Region> Regions { get => m_Regions; set => m_Regions = value; }
        public List<Marker> Markers { get => m_Markers; set => m_Markers = value; }
        public bool SplitByMaterial { get => m_SplitByMaterial; set => m_SplitByMaterial = value; }
        public List<Track> Tracks { get => m_Tracks; set => m_Tracks = value; }
    }
}
