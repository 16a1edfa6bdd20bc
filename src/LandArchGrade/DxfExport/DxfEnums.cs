using System;

namespace DxfExport
{
    public enum Unit
    {
        Meter = 0,
        Foot = 1,
        Yard = 2,
        Mile = 3,
    }

    public enum Layer2
    {
        Base = 0,
        Soil = 1,
        Water = 2,
        Vegetation = 3,
        Road = 4,
        Building = 5,
        Contour = 6,
        Boundary = 7,
        Label = 8,
        Overlay = 9,
    }

    [Flags]
    public enum DisplayFlags
    {
        None = 0,
        Visible = 1,
        Selected = 2,
        Locked = 4,
        Hidden = 8,
        Highlighted = 16,
        Dashed = 32,
        Filled = 64,
        Outlined = 128,
        Labeled = 256,
        Shaded = 512,
        Animated = 1024,
        Exported = 2048,
    }
}
