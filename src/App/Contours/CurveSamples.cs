/*
 * Holds sample points and parameters; LastParameter reads the final parameter.
 */
namespace App.Contours
{
    internal sealed class CurveSamples
    {
        public Rhino.Geometry.Point3d[] Points;
        public double[] Parameters;
        public double LastParameter => Parameters[Parameters.Length - 1];
    }
}
