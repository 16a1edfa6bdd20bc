namespace App.Contours;

/// <summary>
/// Deterministická integer fixed-point kvantizace koordinát pro Clipper2.
/// Scale = 1e10 dá precision 1e-10 model-unit.
/// Range overflow margin: i při koordinátce <c>1e6</c> model-unit zabírá
/// <c>1e16</c>, zbývá rezerva v ±9.22e18.
/// </summary>
public static class CoordinateScale
{
    /// <summary>
    /// Scale into Clipper2's integer domain.
    /// </summary>
    public const double Multiplier = 1e10;

    /// <summary>
    /// Single 1-D coordinate (typically <c>b.X</c> or <c>b.Y</c> in model
    /// units) quantised into Clipper2's integer domain at scale
    /// <see cref="Multiplier" />.
    /// </summary>
    public static long ToScaledValue(double value)
    {
        return (long)System.Math.Round(value * 1e10);
    }

    /// <summary> 2-D overload.</summary>
    public static (long X, long Y) ToScaledValue(double x, double y) => (ToScaledValue(x), ToScaledValue(y));
}
