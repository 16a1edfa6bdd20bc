/*
 * Tests how RegionClipper splits a boundary polygon among exclusion regions, checking the order of
 * the regions and the area Clipper2 reports for each. Earlier exclusions win any overlap, and the
 * ground region takes whatever is left.
 */
using App.Contours;
using Clipper2Lib;
using Xunit;

namespace LandArchGrade.Tests;

public class RegionClipperTests
{
    static readonly (double X, double Y)[] Square10 = { (0, 0), (10, 0), (10, 10), (0, 10) };

    /// <summary>
    /// Clipper.Area is signed by winding, so taking the absolute value keeps the area checks
    /// independent of orientation.
    /// </summary>
    static double Area(PathsD paths) => Math.Abs(Clipper.Area(paths));

    [Fact]
    public void EarlierExclusionTakesPrecedenceAndGroundGetsTheRest()
    {
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), ground = Guid.NewGuid();
        var exclusions = new[]
        {
            new RegionClipper.ExclusionRegion(a, new (double, double)[] { (0, 0), (6, 0), (6, 10), (0, 10) }),
            new RegionClipper.ExclusionRegion(b, new (double, double)[] { (4, 0), (8, 0), (8, 10), (4, 10) }),
        };

        var result = RegionClipper.ComputeRegions(exclusions, Square10, ground);

        Assert.Equal(new[] { a, b, ground }, result.Regions.Select(r => r.RegionId));
        // Square10 has area 100. Region a covers x 0–6 and gets 60. Region b covers x 4–8 but
        // loses 4–6 to a, leaving 20. Ground keeps x 8–10, which is 20.
        Assert.Equal(60, Area(result.Regions[0].Paths), 6);
        Assert.Equal(20, Area(result.Regions[1].Paths), 6);
        Assert.Equal(20, Area(result.Regions[2].Paths), 6);

        var reversed = RegionClipper.ComputeRegionsReversed(exclusions, Square10, ground);
        // With the order reversed, b is clipped first, so it keeps its whole 4 × 10 = 40 and leads
        // the list.
        Assert.Equal(40, Area(reversed.Regions[0].Paths), 6);
        Assert.Equal(b, reversed.Regions[0].RegionId);
    }

    [Fact]
    public void DegenerateBoundaryGivesNoRegions()
    {
        // The third corner rises only 1e-7, so the triangle encloses 5e-8. A sliver this thin,
        // with null exclusions, must yield no regions.
        var result = RegionClipper.ComputeRegions(null, new (double, double)[] { (0, 0), (1, 0), (1, 0.0000001) }, Guid.NewGuid());
        Assert.Empty(result.Regions);
    }
}
