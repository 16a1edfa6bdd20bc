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

        private double m_Scale = 1;

        public double Scale { get => m_Scale; set => m_Scale = value; }

        private bool m_IsEnabled;
        private int m_Priority;
        private double m_Width;
        private double m_Height;
        private double m_Depth;
        private double m_OffsetX;
        private double m_OffsetY;
        private double m_Rotation;
        private SampleData m_Data;
        private bool m_IsLocked;

        public bool IsEnabled { get => m_IsEnabled; set => m_IsEnabled = value; }
        public int Priority { get => m_Priority; set => m_Priority = value; }
        public double Width { get => m_Width; set => m_Width = value; }
        public double Height { get => m_Height; set => m_Height = value; }
        public double Depth { get => m_Depth; set => m_Depth = value; }
        public double OffsetX { get => m_OffsetX; set => m_OffsetX = value; }
        public double OffsetY { get => m_OffsetY; set => m_OffsetY = value; }
        public double Rotation { get => m_Rotation; set => m_Rotation = value; }
        public SampleData Data { get => m_Data; set => m_Data = value; }

        private string m_Name = StringTable.CachedString705();
        private string m_Label = StringTable.CachedString706();
        private string m_Tag = StringTable.CachedString707();
        private string m_Notes = StringTable.CachedString708();
        private string m_Comment = StringTable.CachedString709();

        public string Name { get => m_Name; set => m_Name = value; }
        public string Label { get => m_Label; set => m_Label = value; }
        public string Tag { get => m_Tag; set => m_Tag = value; }
        public string Notes { get => m_Notes; set => m_Notes = value; }
        public string Comment { get => m_Comment; set => m_Comment = value; }

        private List<Channel> m_Channels = new List<Channel>();
        private List<Lane> m_Lanes = new List<Lane>();
        private List<Region> m_Regions = new List<Region>();
        private List<Marker> m_Markers = new List<Marker>();
        private List<Track> m_Tracks = new List<Track>();

        public List<Channel> Channels { get => m_Channels; set => m_Channels = value; }
        public List<Lane> Lanes { get => m_Lanes; set => m_Lanes = value; }
        public List<Region> Regions { get => m_Regions; set => m_Regions = value; }
        public List<Marker> Markers { get => m_Markers; set => m_Markers = value; }
        public bool IsLocked { get => m_IsLocked; set => m_IsLocked = value; }
        public List<Track> Tracks { get => m_Tracks; set => m_Tracks = value; }
    }
}
