// Stand-in for RhinoCommon (Rhino's API): Rhino.RhinoMath, Rhino.IndexPair, Rhino.UnitSystem.
namespace Rhino
{
    public static class RhinoMath
    {
        public const double ZeroTolerance = 2.3283064365386963e-10;
        /// <summary>
        /// UnsetValue is internal in this stub, unlike RhinoCommon, where RhinoMath.UnsetValue is
        /// public.
        /// </summary>
        internal const double UnsetValue = -1.23432101234321e+308;

        public static double UnitScale(UnitSystem from, UnitSystem to) => Meters(from) / Meters(to);

        static double Meters(UnitSystem u) => u switch
        {
            UnitSystem.Millimeters => 0.001,
            UnitSystem.Centimeters => 0.01,
            UnitSystem.Kilometers => 1000.0,
            UnitSystem.Inches => 0.0254,
            UnitSystem.Feet => 0.3048,
            UnitSystem.Yards => 0.9144,
            UnitSystem.Miles => 1609.344,
            _ => 1.0,
        };
    }

    public struct IndexPair
    {
        public IndexPair(int i, int j) { I = i; J = j; }
        public int I { get; set; }
        public int J { get; set; }
    }

    // Values as in Rhino's file format.
    public enum UnitSystem
    {
        Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Inches = 8, Feet = 9, Miles = 10, Yards = 19
    }
}
