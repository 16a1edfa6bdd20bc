/*
 * Tests the 2D triangulator and the terrain meshes built on it. MeshBuilder collects vertices,
 * segments and loops, and Triangulator.Triangulate turns them into a TriangleMesh. The helpers
 * then compare results by edges, signed areas and sorted coordinate strings. Later tests pass
 * sketches through SketchPartitioner into TerrainMeshBuilder, check that a shared Triangulator2
 * cache updated step by step matches a full build, and have ModelValidator judge a mesh before and
 * after it is damaged. Scatter uses fixed seeds, so every run triangulates the same points.
 */
using App.Commands;
using App.Contours;
using App.RampRules;
using App.Resources;
using MeshPrimitives;
using Rhino.Geometry;
using Xunit;

namespace LandArchGrade.Tests;

public class TriangulationTests
{
    /// <summary>
    /// Keeps the input order, so loop corners and polyline points can be reached by index.
    /// </summary>
    static List<Vertex2D> Ring(params (double X, double Y)[] points) => points.Select(p => new Vertex2D(p.X, p.Y)).ToList();

    /// <summary>
    /// A fixed seed gives the same points on every run, spread uniformly over [0, size) on both
    /// axes.
    /// </summary>
    static List<Vertex2D> Scatter(int count, int seed, double size)
    {
        var random = new Random(seed);
        return Enumerable.Range(0, count).Select(_ => new Vertex2D(random.NextDouble() * size, random.NextDouble() * size)).ToList();
    }

    /// <summary>
    /// Null options fall back to defaults. The quality argument is passed through unchanged, and
    /// the result is cast to TriangleMesh.
    /// </summary>
    static TriangleMesh Run(MeshBuilder builder, TriangulationOptions options = null, IProgressReporter quality = null)
        => (TriangleMesh)Triangulator.Triangulate(builder, options ?? new TriangulationOptions(), quality, default);

    static (double X, double Y)[] Corners(TriangleFace t)
    {
        // Reads the three corners through the IRangeValues cast, in the order 0, 1, 2.
        var v = (IRangeValues)t;
        return Enumerable.Range(0, 3).Select(i => (v.VertexAt(i).X, v.VertexAt(i).Y)).ToArray();
    }

    /// <summary>
    /// Stores each edge as a (min, max) id pair, so an edge shared by two triangles appears once.
    /// It also asserts that the first id of each edge is a vertex of the mesh.
    /// </summary>
    static HashSet<(long, long)> Edges(TriangleMesh mesh)
    {
        var ids = mesh.Rows.ToDictionary(v => v.Id);
        var edges = new HashSet<(long, long)>();
        foreach (var t in mesh.Groups)
            for (int i = 0; i < 3; i++)
            {
                int a = t.GetVertex(i), b = t.GetVertex((i + 1) % 3);
                edges.Add((Math.Min(a, b), Math.Max(a, b)));
                Assert.True(ids.ContainsKey(a));
            }
        return edges;
    }

    // The triangles as sorted coordinate triples, to compare meshes built in different ways.
    static List<string> Shape(TriangleMesh mesh) => mesh.Groups
        .Select(t => string.Join(";", Corners(t).Select(c => $"{c.X:R},{c.Y:R}").OrderBy(s => s, StringComparer.Ordinal)))
        .OrderBy(s => s, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Half the cross product of the two edges leaving c[0]. It is positive for counter-clockwise
    /// corners; for example, (0,0), (1,0), (0,1) gives 0.5.
    /// </summary>
    static double Area((double X, double Y)[] c) => 0.5 * ((c[1].X - c[0].X) * (c[2].Y - c[0].Y) - (c[2].X - c[0].X) * (c[1].Y - c[0].Y));

    [Fact]
    public void PointsAndSegmentsBecomeVerticesAndEdgesOfADelaunayMesh()
    {
        // 300 points in a 100 × 100 square, from seed 1.
        var points = Scatter(300, 1, 100);
        var builder = new MeshBuilder();
        points.ForEach(builder.Add);
        var line = Ring((10.5, 20.25), (50.5, 70.75), (90.25, 30.5));
        // The two segments share line[1] and form an open polyline. Both must appear as mesh
        // edges.
        builder.Add(new Segment2D(line[0], line[1]), true);
        builder.Add(new Segment2D(line[1], line[2]), true);
        builder.Add(new Vertex2D(points[0].X, points[0].Y)); // a duplicate is merged
        var options = new TriangulationOptions();
        options.SetUnconstrained(true); // keep the convex hull: the segments enclose nothing

        var mesh = Run(builder, options);

        var edges = Edges(mesh);
        Assert.Contains((Math.Min(line[0].Id, line[1].Id), Math.Max(line[0].Id, line[1].Id)), edges);
        Assert.Contains((Math.Min(line[1].Id, line[2].Id), Math.Max(line[1].Id, line[2].Id)), edges);
        // The merged duplicate is the one vertex counted by UndeadCount.
        Assert.Equal(1, mesh.UndeadCount);
        var used = mesh.Groups.SelectMany(t => new[] { t.GetVertex(0), t.GetVertex(1), t.GetVertex(2) }).ToHashSet();
        // Every scattered point and every polyline point must be a corner of some triangle.
        Assert.All(points.Concat(line), v => Assert.Contains(v.Id, used));
        // A positive area for every triangle also means they all share one orientation.
        Assert.All(mesh.Groups, t => Assert.True(Area(Corners(t)) > 0));
        // Convex hull covered: Euler's relation for a triangulated convex point set.
        Assert.Equal(2 * (mesh.Vertices.Count - mesh.UndeadCount) - 2 - mesh.HullSize, mesh.Triangles.Count);
        // Two subsegments means neither constraint segment was split.
        Assert.Equal(2, mesh.SubSegments.Count);
    }

    [Fact]
    public void BoundaryAndHoleLimitTheMesh()
    {
        var builder = new MeshBuilder();
        // The outer square is added with false and the inner square with true. The area and
        // centroid checks below show that the second one is cut out.
        builder.Add(new VertexLoop(Ring((0, 0), (10, 0), (10, 10), (0, 10))), false);
        builder.Add(new VertexLoop(Ring((4, 4), (4, 6), (6, 6), (6, 4))), true);
        foreach (var p in Scatter(200, 2, 14))
            builder.Add(new Vertex2D(p.X - 2, p.Y - 2)); // some outside the boundary, some inside the hole
        builder.Add(new Vertex2D(5, 5)); // a vertex at the hole's point

        var mesh = Run(builder);

        // The 10 × 10 square minus the 2 × 2 hole gives 96.
        Assert.Equal(96, mesh.Groups.Sum(t => Area(Corners(t))), 6);
        foreach (var t in mesh.Groups)
        {
            var c = Corners(t);
            double cx = c.Average(p => p.X), cy = c.Average(p => p.Y);
            Assert.InRange(cx, 0, 10);
            Assert.InRange(cy, 0, 10);
            // Centroids are checked: every triangle must lie inside the square and none inside the
            // hole.
            Assert.False(cx > 4 && cx < 6 && cy > 4 && cy < 6);
        }
        // Three collinear points enclose nothing, so adding them as a loop throws.
        Assert.Throws<InvalidOperationException>(() => new MeshBuilder().Add(new VertexLoop(Ring((0, 0), (1, 1), (2, 2))), true));
    }

    [Fact]
    public void RefinementRespectsMinimumAngleAndMaximumArea()
    {
        var builder = new MeshBuilder();
        // The pentagon is a 20 × 1 strip with area 20, topped by a triangle of base 20 and height
        // 5 with area 50. That makes 70, which the last assertion checks.
        builder.Add(new VertexLoop(Ring((0, 0), (20, 0), (20, 1), (10, 6), (0, 1))), false);
        var quality = new IProgressReporter();
        quality.SetMargin(25);
        // The loop below checks both limits: every angle is at least 25° and every triangle area
        // is at most 4.
        quality.MaximumArea = 4;

        var mesh = Run(builder, null, quality);

        foreach (var t in mesh.Groups)
        {
            var c = Corners(t);
            Assert.True(Area(c) <= 4 + 1e-9);
            for (int i = 0; i < 3; i++)
            {
                var (o, a, b) = (c[i], c[(i + 1) % 3], c[(i + 2) % 3]);
                // atan2 of the cross and dot products gives the angle at o between the edges to a
                // and b, in the range 0 to π.
                double angle = Math.Abs(Math.Atan2((a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X), (a.X - o.X) * (b.X - o.X) + (a.Y - o.Y) * (b.Y - o.Y)));
                Assert.True(angle * 180 / Math.PI >= 25 - 1e-6, $"angle {angle * 180 / Math.PI}");
            }
        }
        Assert.Equal(20 + 0.5 * 20 * 5, mesh.Groups.Sum(t => Area(Corners(t))), 6);
    }

    [Fact]
    public void CrossingConstraintsThrowWhenAskedAndAreSplitOtherwise()
    {
        // Builds the same input for each run: a square with two diagonals that cross at (5, 5).
        MeshBuilder Cross()
        {
            var builder = new MeshBuilder();
            builder.Add(new VertexLoop(Ring((0, 0), (10, 0), (10, 10), (0, 10))), false);
            builder.Add(new Segment2D(new Vertex2D(1, 1), new Vertex2D(9, 9)), true);
            builder.Add(new Segment2D(new Vertex2D(1, 9), new Vertex2D(9, 1)), true);
            return builder;
        }
        var strict = new TriangulationOptions();
        strict.SetExceptionOnCrossingConstraint(true);
        // With the exception option on, the crossing constraints make the triangulation throw.
        Assert.Throws<InvalidOperationException>(() => Run(Cross(), strict));

        var mesh = Run(Cross());
        // Without that option, the crossing point (5, 5) becomes a vertex.
        Assert.Contains(mesh.Rows, v => Math.Abs(v.X - 5) < 1e-9 && Math.Abs(v.Y - 5) < 1e-9);
        // Each diagonal is cut in two at (5, 5), giving 4 pieces, and the four square sides
        // remain, giving 8 subsegments.
        Assert.Equal(4 + 4, mesh.SubSegments.Count);
    }

    [Fact]
    public void IncrementalInsertAndDeleteEqualAFullRebuild()
    {
        // 120 points in a 50 × 50 square, from seed 3.
        var points = Scatter(120, 3, 50);
        TriangleMesh Full(IEnumerable<Vertex2D> sites)
        {
            var b = new MeshBuilder();
            foreach (var p in sites) b.Add(new Vertex2D(p.X, p.Y));
            var options = new TriangulationOptions();
            options.SetUnconstrained(true);
            return Run(b, options);
        }
        var mesh = Full(points);
        mesh.Behavior.SetSplitMode(1);

        // The new vertex takes the next free id and is registered in Vertices before InsertVertex
        // is called.
        var added = new Vertex2D(25.125, 24.875, 0) { Id = mesh.NextVertexId++ };
        mesh.Vertices.Add(added.Id, added);
        // The search cursor starts at mesh.Dummy. The same cursor and state are reused for the
        // insert at the end.
        var cursor = new EdgeCursor { Triangle = mesh.Dummy };
        var state = default(EdgeState);
        Assert.Equal(InsertResult.Successful, mesh.InsertVertex(added, ref cursor, ref state));
        // The result is compared by sorted coordinates, so it must match a full rebuild triangle
        // for triangle whatever the ids.
        Assert.Equal(Shape(Full(points.Append(added))), Shape(mesh));

        // MakeVertexMap runs before victim.Edge is read, and that edge is passed by ref to
        // DeleteVertex.
        mesh.MakeVertexMap();
        // The victim is the vertex nearest (20, 30) by Manhattan distance.
        var victim = mesh.Vertices.Values.OrderBy(v => Math.Abs(v.X - 20) + Math.Abs(v.Y - 30)).First();
        var edge = victim.Edge;
        mesh.DeleteVertex(ref edge);
        // The rebuild drops the victim by its coordinates, because Full copies points into new
        // Vertex2D objects with their own ids.
        Assert.Equal(Shape(Full(points.Append(added).Where(p => p.X != victim.X || p.Y != victim.Y))), Shape(mesh));

        var outside = new Vertex2D(-5, -5, 0);
        // (−5, −5) lies outside the convex hull of points in [0, 50), and this insert is expected
        // to report Violating.
        Assert.Equal(InsertResult.Violating, mesh.InsertVertex(outside, ref cursor, ref state));
    }

    /// <summary>
    /// Points go into a single stroke when stroke is true, and into Points otherwise. ComputeHash
    /// runs last, after every field is set.
    /// </summary>
    static Sketch Feature(string label, Guid id, IEnumerable<(double, double, double)> points, bool stroke = false, bool flag = false)
    {
        var sketch = new Sketch();
        sketch.SetId(id);
        sketch.SetLabel(label);
        sketch.SetFlag(flag);
        if (stroke) sketch.Strokes.Add(points.ToList()); else sketch.Points.AddRange(points);
        sketch.ComputeHash();
        return sketch;
    }

    /// <summary>
    /// Returns the index of the first vertex within 1e-6 in x and y, ignoring z, or −1 if none is
    /// found.
    /// </summary>
    static int VertexAt(Mesh mesh, double x, double y)
    {
        for (int i = 0; i < mesh.Vertices.Count; i++)
            if (Math.Abs(mesh.Vertices[i].X - x) < 1e-6 && Math.Abs(mesh.Vertices[i].Y - y) < 1e-6) return i;
        return -1;
    }

    [Fact]
    public void TerrainMeshBuilderHonoursSpotHeightsBreakLineBoundaryAndHole()
    {
        // The 60 points span −5 to 25, and each takes the unshifted x divided by 10 as its height.
        // Some fall outside the 0–20 boundary and some inside the 14–18 × 12–16 hole.
        var spots = Scatter(60, 4, 30).Select(v => (v.X - 5, v.Y - 5, v.X / 10)).ToList();
        var breakLine = new List<(double, double, double)> { (3, 3, 1), (12, 17, 2.5), (17, 4, 1.5) };
        var sketches = new List<Sketch>
        {
            Feature(StringTable.GetString14(), Guid.NewGuid(), spots),
            Feature("BreakLine", Guid.NewGuid(), breakLine, stroke: true),
            Feature(StringTable.GetString275(), Guid.NewGuid(), new[] { (0.0, 0.0, 0.0), (20, 0, 0), (20, 20, 0), (0, 20, 0) }, stroke: true, flag: true),
            Feature(StringTable.GetString276(), Guid.NewGuid(), new[] { (14.0, 12.0, 0.0), (18, 12, 0), (18, 16, 0), (14, 16, 0) }, stroke: true),
        };

        Mesh mesh = TerrainMeshBuilder.BuildMesh(SketchPartitioner.Partition(sketches));

        // Only spots strictly inside the boundary and outside the hole are required to survive as
        // vertices with their own heights.
        foreach (var (x, y, z) in spots.Where(p => p.Item1 > 0 && p.Item1 < 20 && p.Item2 > 0 && p.Item2 < 20 && !(p.Item1 > 14 && p.Item1 < 18 && p.Item2 > 12 && p.Item2 < 16)))
        {
            int i = VertexAt(mesh, x, y);
            Assert.True(i >= 0, $"spot {x},{y}");
            Assert.Equal(z, mesh.Vertices[i].Z, 4);
        }
        var edges = new HashSet<(int, int)>();
        for (int f = 0; f < mesh.Faces.Count; f++)
        {
            var face = mesh.Faces[f];
            var corners = new[] { face.A, face.B, face.C };
            for (int k = 0; k < 3; k++)
                edges.Add((Math.Min(corners[k], corners[(k + 1) % 3]), Math.Max(corners[k], corners[(k + 1) % 3])));
            double cx = corners.Average(c => mesh.Vertices[c].X), cy = corners.Average(c => mesh.Vertices[c].Y);
            Assert.InRange(cx, 0, 20);
            Assert.InRange(cy, 0, 20);
            // Every face centroid must lie within 0–20 and outside the hole.
            Assert.False(cx > 14 && cx < 18 && cy > 12 && cy < 16, "face inside the hole");
        }
        for (int k = 0; k + 1 < breakLine.Count; k++)
        {
            int a = VertexAt(mesh, breakLine[k].Item1, breakLine[k].Item2), b = VertexAt(mesh, breakLine[k + 1].Item1, breakLine[k + 1].Item2);
            // Each consecutive pair of break line points must be joined directly by a mesh edge.
            Assert.Contains((Math.Min(a, b), Math.Max(a, b)), edges);
        }
    }

    [Fact]
    public void MovedAndAddedSpotHeightsUpdateTheCachedTriangulationLikeAFullBuild()
    {
        // One Triangulator2 is shared by every build below, so each call after the first starts
        // from the cached state.
        var cache = new Triangulator2();
        Guid field = Guid.NewGuid(), single = Guid.NewGuid();
        var spots = Scatter(80, 5, 40).Select(v => (v.X, v.Y, v.Y / 7)).ToList();
        // Two sketches are built: a field of 80 points, and a single point whose id is reused
        // later to move it.
        var sketches = new List<Sketch> { Feature(StringTable.GetString14(), field, spots), Feature(StringTable.GetString14(), single, new[] { (20.5, 20.25, 3.0) }) };
        TerrainMeshBuilder.BuildMeshWithCache(SketchPartitioner.Partition(sketches), sketches, cache, true);
        Assert.True(cache.HasMesh(), cache.GetErrorMessage());

        // Faces become sorted coordinate strings, with x and y to 5 places and z to 4, so vertex
        // indices and order don't matter.
        List<string> Faces(Mesh mesh) => Enumerable.Range(0, mesh.Faces.Count)
            .Select(f => string.Join(";", new[] { mesh.Faces[f].A, mesh.Faces[f].B, mesh.Faces[f].C }
                .Select(i => $"{mesh.Vertices[i].X:F5},{mesh.Vertices[i].Y:F5},{mesh.Vertices[i].Z:F4}").OrderBy(t => t, StringComparer.Ordinal)))
            .OrderBy(t => t, StringComparer.Ordinal).ToList();

        // Step 0 moves the single point to (22.75, 18.5, 4). Step 1 keeps that move and adds a
        // third sketch.
        var steps = new[]
        {
            new List<Sketch> { sketches[0], Feature(StringTable.GetString14(), single, new[] { (22.75, 18.5, 4.0) }) },
            new List<Sketch> { sketches[0], Feature(StringTable.GetString14(), single, new[] { (22.75, 18.5, 4.0) }), Feature(StringTable.GetString14(), Guid.NewGuid(), new[] { (11.125, 27.5, 1.0) }) },
        };
        for (int k = 0; k < steps.Length; k++)
        {
            Mesh incremental = TerrainMeshBuilder.BuildMeshWithCache(SketchPartitioner.Partition(steps[k]), steps[k], cache, true);
            // The cache version rises by one per update: 1 after the move and 2 after the
            // addition.
            Assert.Equal(k + 1, cache.GetVersion());
            Assert.Equal(Faces(TerrainMeshBuilder.BuildMesh(SketchPartitioner.Partition(steps[k]))), Faces(incremental));
        }
    }

    [Fact]
    public void ModelValidatorPassesAGoodMeshAndReportsABrokenOne()
    {
        var builder = new MeshBuilder();
        Scatter(100, 6, 10).ForEach(builder.Add);
        var mesh = Run(builder);
        // A mesh straight from the triangulator passes both checks.
        Assert.True(ModelValidator.Validate(mesh));
        Assert.True(ModelValidator.ValidateExtended(mesh));

        // Picks the first triangle none of whose neighbours has id −1.
        var face = mesh.Triangles.First(t => t.Neighbors.All(n => n.Triangle.Id != -1));
        (face.V[0], face.V[1]) = (face.V[1], face.V[0]);
        // Swapping the first two entries of face.V makes Validate fail, and repeating the swap
        // undoes it.
        Assert.False(ModelValidator.Validate(mesh));
        (face.V[0], face.V[1]) = (face.V[1], face.V[0]);

        Assert.True(ModelValidator.Validate(mesh));

        // Pulling the neighbour's apex next to the shared edge keeps the mesh valid but not Delaunay.
        var across = face.Neighbors[0];
        // d is the apex reached across neighbour 0, and (mx, my) is the midpoint of b and c.
        Vertex2D b = face.V[1], c = face.V[2], d = across.Apex();
        double mx = (b.X + c.X) / 2, my = (b.Y + c.Y) / 2;
        // The new point sits 1 % of the way from that midpoint toward d.
        across.Triangle.V[across.Orient] = new Vertex2D(mx + 0.01 * (d.X - mx), my + 0.01 * (d.Y - my));
        // ValidateBasic is expected to report the change.
        Assert.False(ModelValidator.ValidateBasic(mesh));
    }
}
