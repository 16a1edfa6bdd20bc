/*
 * Holds terrain contracts: TerrainPath bundles an id, a Rhino polyline curve, path data and a
 * grading profile, and ITerrainSource describes itself and builds a RampVerdict from ramp input
 * and data.
 */
using System;
using Rhino.Geometry;

namespace App.Contours
{
    public struct TerrainPath
    {
        public Guid Id;
        public PolylineCurve Curve;
        public LandArchGrade.Terrain.PathData Data;
        public GradingGeometry2.GradingResult Profile;
    }

    public interface ITerrainSource
    {
        string Name { get; }
        string Description { get; }
        string[] Tags { get; }
        string Source { get; }
        RampVerdict Build(RampInput input, LandArchGrade.Terrain.RampData data);
    }

    public enum SlopeKind
    {
        Visible = 0,
        Hidden = 1,
    }
}
