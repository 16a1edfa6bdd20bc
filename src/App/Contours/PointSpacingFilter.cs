/*
 * Thins screen-space points so that none lands closer than a minimum distance to a point already
 * kept in the same frame. Begin starts a frame: it clears the grid and moves the accepted keys
 * into the previous-frame set. TryAccept and TryAcceptKeyed test a point against the 3×3 cells
 * around it and store it only if no neighbour is too close. Register and RegisterKeyed store a
 * point without testing it. A key accepted in the last frame is tested against the smaller repeat
 * distance.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace App.Contours
{
    /// <summary>
    /// Screen-space spatial hash that rejects points closer than a minimum distance to points
    /// already accepted in the current frame. Keys accepted in the previous frame get a smaller
    /// distance so labels do not flicker between frames.
    /// </summary>
    public sealed class PointSpacingFilter
    {
        /// <summary>
        /// Grid cells keyed by CellKey; each cell holds the points stored in it during the current
        /// frame.
        /// </summary>
        private readonly Dictionary<long, List<Point2d>> _cells = new Dictionary<long, List<Point2d>>();
        private double _minDistance;
        private double _minDistanceSq;
        private double _repeatDistanceSq;
        private double _cellSize = 1.0;
        private HashSet<long> _previousKeys = new HashSet<long>();
        private HashSet<long> _currentKeys = new HashSet<long>();

        public void Begin(double minDistance, double repeatFactor = 1.0)
        {
            // The two key sets are swapped rather than reallocated, so the keys accepted in the
            // last frame become _previousKeys.
            _cells.Clear();
            HashSet<long> swap = _previousKeys;
            _previousKeys = _currentKeys;
            _currentKeys = swap;
            _currentKeys.Clear();

            // A zero or negative distance turns the filter off: every accept call then returns
            // true and nothing is stored.
            _minDistance = minDistance > 0 ? minDistance : 0.0;
            _minDistanceSq = _minDistance * _minDistance;
            // A repeatFactor outside (0, 1] falls back to 1. Example: minDistance 20 and factor
            // 0.6 give _minDistanceSq 400 and _repeatDistanceSq 144, so a key seen last frame
            // needs only 12 px.
            double factor = repeatFactor > 0 && repeatFactor <= 1.0 ? repeatFactor : 1.0;
            _repeatDistanceSq = _minDistanceSq * factor * factor;
            // Cells are at least as wide as the minimum distance, so any point within that
            // distance lies in the 3×3 block that IsOccupied scans. The floor of 1 keeps cells
            // from shrinking below one unit.
            _cellSize = _minDistance > 1.0 ? _minDistance : 1.0;
        }

        private static long CellKey(int x, int y)
        {
            // y is cast to uint so a negative y fills only the low 32 bits. For example, x=1 and
            // y=-1 pack to 0x00000001FFFFFFFF instead of sign-extending over x.
            return (long)x << 32 | (uint)y;
        }

        private bool IsOccupied(Point2d point, int cellX, int cellY, double limitSq)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    if (!_cells.TryGetValue(CellKey(cellX + dx, cellY + dy), out List<Point2d> cell))
                        continue;
                    for (int i = 0; i < cell.Count; i++)
                    {
                        double x = cell[i].X - point.X;
                        double y = cell[i].Y - point.Y;
                        // The comparison is strict, so a point exactly at the limit distance is
                        // accepted.
                        if (x * x + y * y < limitSq)
                            return true;
                    }
                }
            }
            return false;
        }

        private void AddToCell(Point2d point, int cellX, int cellY)
        {
            long key = CellKey(cellX, cellY);
            if (!_cells.TryGetValue(key, out List<Point2d> cell))
            {
                cell = new List<Point2d>();
                _cells[key] = cell;
            }
            cell.Add(point);
        }

        public bool TryAccept(Point2d point)
        {
            if (_minDistance <= 0)
                return true;
            int cellX = (int)Math.Floor(point.X / _cellSize);
            int cellY = (int)Math.Floor(point.Y / _cellSize);
            if (IsOccupied(point, cellX, cellY, _minDistanceSq))
                return false;
            AddToCell(point, cellX, cellY);
            return true;
        }

        public bool TryAcceptKeyed(Point2d point, long key)
        {
            if (_minDistance <= 0)
                return true;
            int cellX = (int)Math.Floor(point.X / _cellSize);
            int cellY = (int)Math.Floor(point.Y / _cellSize);
            // Depends on the set swapped in by Begin, so Begin must run once per frame before any
            // accepts.
            double limitSq = _previousKeys.Contains(key) ? _repeatDistanceSq : _minDistanceSq;
            if (IsOccupied(point, cellX, cellY, limitSq))
                return false;
            AddToCell(point, cellX, cellY);
            _currentKeys.Add(key);
            return true;
        }

        /// <summary>
        /// Reserves the point's spot without testing it, so later accepts keep their distance from
        /// it.
        /// </summary>
        public void Register(Point2d point)
        {
            if (_minDistance <= 0)
                return;
            int cellX = (int)Math.Floor(point.X / _cellSize);
            int cellY = (int)Math.Floor(point.Y / _cellSize);
            AddToCell(point, cellX, cellY);
        }

        public void RegisterKeyed(Point2d point, long key)
        {
            if (_minDistance <= 0)
                return;
            int cellX = (int)Math.Floor(point.X / _cellSize);
            int cellY = (int)Math.Floor(point.Y / _cellSize);
            AddToCell(point, cellX, cellY);
            _currentKeys.Add(key);
        }
    }
}
