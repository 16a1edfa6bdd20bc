/*
 * Defines the contracts for a site-planning workflow. An ISiteModel gathers vertices, level
 * stores, feature points and regions, and planners turn a model into an IReportWriter that exposes
 * the resulting rows, paths, faces and summary. IPlanner and IPlannerAsync offer the same two
 * entry points, and the async one also takes a progress reporter. IGeometryBuilder.Extend needs a
 * DxfPoint and a MeasureResult, which Intersect and Measure return.
 */
using System.Collections.Generic;
using System.Threading;
using App.RampRules;
using DxfExport;
using MeshPrimitives;

namespace App.Commands
{
    public interface IMetricSource
    {
        int Count { get; }
        int Total { get; }
        int Index { get; }
    }

    public interface ISiteModel
    {
        List<Vertex2D> Vertices { get; }
        List<IIndexedStore> Levels { get; }
        List<HullPoint> Features { get; }
        List<SiteRegion> Regions { get; }
        bool IsLocked { get; set; }
        bool IsVisible { get; set; }
        SiteSummary Report();
        void Add(Vertex2D vertex);
        /// <summary>
        /// The overloads differ by their second argument: a bool marks the store or loop as virtual
        /// and defaults to false, while an int places it on a given level.
        /// </summary>
        void Add(IIndexedStore store, bool isVirtual = false);
        void Add(IIndexedStore store, int level);
        void Add(VertexLoop loop, int level);
        void Add(VertexLoop loop, bool isVirtual = false);
        void Add(VertexLoop loop, HullPoint point);
    }

    public interface IRangeValues
    {
        int Minimum { get; set; }
        int Maximum { get; set; }
        double Step { get; set; }
        Vertex2D VertexAt(int index);
        int Sum(int index);
        /// <summary>
        /// Returns another IRangeValues, so a slice can itself be sliced.
        /// </summary>
        IRangeValues Slice(int index);
        int Rank(int index);
        IIndexedStore Lookup(int index);
    }

    public interface IGeometryBuilder
    {
        void Place(int x, int y, int z);
        void Reset();
        DxfPoint Intersect(double x, double y);
        ExtendResult Extend(DxfPoint point, MeasureResult measure);
        MeasureResult Measure(Vertex2D vertex);
    }

    public interface ISegmentCollection
    {
        HullPoint[] Items { get; }
        ICollection<SegmentEntry> Entries { get; }
        IEnumerable<IMetricSource> Hits { get; }
    }

    public interface IPlanner
    {
        IReportWriter CreatePlan(ISiteModel model);
        IReportWriter CreatePlanWithOptions(ISiteModel model, TriangulationOptions options);
    }

    public interface IReportWriter
    {
        ICollection<Vertex2D> Rows { get; }
        IEnumerable<RampPath> Paths { get; }
        ICollection<FaceRecord> Tables { get; }
        ICollection<TriangleFace> Groups { get; }
        IList<HullPoint> Columns { get; }
        SiteSummary Summary { get; }
        void Clear();
        /// <summary>
        /// The token defaults to an uncancellable one, so callers that never cancel can leave it
        /// out.
        /// </summary>
        void WriteAsync(IProgressReporter progress, bool overwrite, CancellationToken cancellationToken = default);
    }

    public interface IPlannerAsync
    {
        IReportWriter CreatePlan(ISiteModel model, IProgressReporter progress);
        IReportWriter CreatePlanWithOptions(ISiteModel model, TriangulationOptions options, IProgressReporter progress);
    }

    public interface IValidator
    {
        bool Validate(string value);
    }
}
