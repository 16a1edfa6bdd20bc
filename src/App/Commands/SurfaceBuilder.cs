/*
 * Cleans a GeometryBuffer's terrain input and returns it as a new buffer. The point list, the
 * optional ExtraPoints ring, the PointGroups lines and the Outlines rings are copied first. The
 * copies then pass in a fixed order through these stages: removal of non-finite points,
 * closing-point trimming, near-duplicate removal, collinear thinning, spot-height culling, end
 * snapping, and vertex insertion where features touch or cross. Each stage edits the copies in
 * place and returns a count, and BuildSurface adds a message to the caller's list for every
 * positive count. PruneDegenerateFeatures runs after each removal stage, so later stages never see
 * a line with fewer than two points or a ring with fewer than three.
 */
using App.Contours;
using App.Resources;

namespace App.Commands {
    public static class SurfaceBuilder {
        /// <summary>
        /// The caller's messages list is appended to, never cleared, and it is touched only when
        /// some count is positive or the final point total is below three. The source buffer's own
        /// lists are not modified, because every stage works on copies.
        /// </summary>
        public static GeometryBuffer BuildSurface(GeometryBuffer source, double tolerance, System.Collections.Generic.List<string> messages) {
            // A null source gives an empty buffer and adds no message.
            if (source == null) {
                return new GeometryBuffer();
            }

            // Zero or negative tolerances are raised to 1e-10, so the distance tests below still
            // have a positive threshold. tolSq is used by the squared-distance tests, and tol by
            // the perpendicular-distance tests.
            double tol = System.Math.Max(tolerance, 1e-10);
            double tolSq = tol * tol;
            // The boundary stays null when ExtraPoints is null, and every later stage checks for
            // null before using it.
            System.Collections.Generic.List<System.ValueTuple<double, double, double>> boundary =
                CopyOrNull(source.ExtraPoints);
            System.Collections.Generic.List<System.ValueTuple<double, double, double>> spotHeights =
                new System.Collections.Generic.List<System.ValueTuple<double, double, double>>(source.Points);

            // Each group and outline is copied into a new list, so the in-place RemoveAt and
            // Insert calls below never reach the source's lists.
            System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>> breaklines =
                new System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>>(source.PointGroups.Count);
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> group in source.PointGroups) {
                breaklines.Add(new System.Collections.Generic.List<System.ValueTuple<double, double, double>>(group));
            }

            System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>> holes =
                new System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>>(source.Outlines.Count);
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> outline in source.Outlines) {
                holes.Add(new System.Collections.Generic.List<System.ValueTuple<double, double, double>>(outline));
            }

            // Spot heights are filtered for non-finite values here, but they are not passed to the
            // prune step, so they have no minimum count.
            int invalidCount = 0;
            invalidCount += RemoveInvalidPoints(spotHeights);
            if (boundary != null) {
                invalidCount += RemoveInvalidPoints(boundary);
            }
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> line in breaklines) {
                invalidCount += RemoveInvalidPoints(line);
            }
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> hole in holes) {
                invalidCount += RemoveInvalidPoints(hole);
            }
            // The boundary is passed by ref because pruning may set it to null, and the later
            // checks must see that.
            PruneDegenerateFeatures(breaklines, ref boundary, holes);
            if (invalidCount > 0) {
                messages.Add(StringTable.GetString257() + invalidCount + StringTable.GetString258());
            }

            // Only the boundary and holes are trimmed here. A breakline whose last point repeats
            // its first keeps both points.
            int closingCount = 0;
            if (boundary != null) {
                closingCount += RemoveClosingDuplicate(boundary, tolSq);
            }
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> hole in holes) {
                closingCount += RemoveClosingDuplicate(hole, tolSq);
            }
            PruneDegenerateFeatures(breaklines, ref boundary, holes);
            if (closingCount > 0) {
                messages.Add(StringTable.GetString259() + closingCount + StringTable.GetString260());
            }

            // This runs after closing-point trimming, so a ring's wrap-around pair has already
            // been handled and only neighbours along the list are compared.
            int duplicateCount = 0;
            if (boundary != null) {
                duplicateCount += RemoveConsecutiveDuplicates(boundary, tolSq);
            }
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> line in breaklines) {
                duplicateCount += RemoveConsecutiveDuplicates(line, tolSq);
            }
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> hole in holes) {
                duplicateCount += RemoveConsecutiveDuplicates(hole, tolSq);
            }
            PruneDegenerateFeatures(breaklines, ref boundary, holes);
            if (duplicateCount > 0) {
                messages.Add(StringTable.GetString257() + duplicateCount + StringTable.GetString261());
            }

            int collinearCount = 0;
            if (boundary != null) {
                collinearCount += RemoveCollinearVertices(boundary, tol);
            }
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> line in breaklines) {
                collinearCount += RemoveCollinearVertices(line, tol);
            }
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> hole in holes) {
                collinearCount += RemoveCollinearVertices(hole, tol);
            }
            PruneDegenerateFeatures(breaklines, ref boundary, holes);
            if (collinearCount > 0) {
                messages.Add(StringTable.GetString257() + collinearCount + StringTable.GetString262());
            }

            // This runs after all vertex removal, so spots are compared only against feature
            // vertices that survive.
            int spotCount = RemoveOverlappingSpotHeights(spotHeights, breaklines, boundary, holes);
            if (spotCount > 0) {
                messages.Add(StringTable.GetString263() + spotCount + StringTable.GetString264());
            }

            // Snapping only moves existing breakline ends onto other vertices. The touch and
            // crossing stages that follow therefore see the snapped positions.
            int snapCount = SnapBreaklineEnds(breaklines, boundary, holes, tolSq);
            if (snapCount > 0) {
                messages.Add(StringTable.GetString265() + snapCount + StringTable.GetString266());
            }

            int touchCount = InsertVerticesAtTouchPoints(breaklines, boundary, holes, tol);
            if (touchCount > 0) {
                messages.Add(StringTable.GetString267() + touchCount + StringTable.GetString268());
            }

            // Touch insertion runs first, so its new vertices are already in the vertex pool that
            // crossings snap to.
            int crossingCount = InsertVerticesAtCrossings(breaklines, boundary, holes, tol);
            if (crossingCount > 0) {
                messages.Add(StringTable.GetString267() + crossingCount + StringTable.GetString269());
            }

            // Snapping, and the reuse of existing vertices for inserted points, can place a vertex
            // on top of its neighbour. This extra pass removes such pairs, and it runs only when
            // one of those three stages changed something.
            if ((crossingCount > 0 || snapCount > 0) || touchCount > 0) {
                int cleanupCount = 0;
                if (boundary != null) {
                    cleanupCount += RemoveConsecutiveDuplicates(boundary, tolSq);
                }
                foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> line in breaklines) {
                    cleanupCount += RemoveConsecutiveDuplicates(line, tolSq);
                }
                foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> hole in holes) {
                    cleanupCount += RemoveConsecutiveDuplicates(hole, tolSq);
                }
                PruneDegenerateFeatures(breaklines, ref boundary, holes);
                if (cleanupCount > 0) {
                    messages.Add(StringTable.GetString257() + cleanupCount + StringTable.GetString270());
                }
            }

            // Result lists receive the cleaned list objects themselves rather than copies.
            GeometryBuffer result = new GeometryBuffer();
            result.ExtraPoints = boundary;
            result.UseExtraPoints = source.UseExtraPoints;

            foreach (System.ValueTuple<double, double, double> spot in spotHeights) {
                result.Points.Add(spot);
            }
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> line in breaklines) {
                result.PointGroups.Add(line);
            }
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> hole in holes) {
                result.Outlines.Add(hole);
            }
            // Segments are passed through untouched, and each inner list is the same object as in
            // the source.
            foreach (System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double>>> segment in source.Segments) {
                result.Segments.Add(segment);
            }

            // The check uses AllPoints on the result, so it reflects whatever that property totals
            // from the cleaned lists.
            if (result.AllPoints.Count < 3) {
                messages.Add(StringTable.GetString271());
            }

            return result;
        }

        /// <summary>
        /// Minimum sizes are two points for an open line and three for a ring. A ring that falls
        /// below three is dropped entirely rather than kept short.
        /// </summary>
        private static void PruneDegenerateFeatures(System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>> breaklines,
            ref System.Collections.Generic.List<System.ValueTuple<double, double, double>> boundary,
            System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>> holes) {
            breaklines.RemoveAll(bl => bl.Count < 2);
            if (boundary != null && boundary.Count < 3) {
                boundary = null;
            }
            holes.RemoveAll(h => h.Count < 3);
        }

        /// <summary>
        /// Any NaN or infinite coordinate, including Z, removes the whole point. The return value
        /// is the number of points removed.
        /// </summary>
        private static int RemoveInvalidPoints(System.Collections.Generic.List<System.ValueTuple<double, double, double>> pts) {
            return pts.RemoveAll(p => double.IsNaN(p.Item1) || double.IsNaN(p.Item2) || double.IsNaN(p.Item3) ||
                                      double.IsInfinity(p.Item1) || double.IsInfinity(p.Item2) || double.IsInfinity(p.Item3));
        }

        /// <summary>
        /// Only XY distance is compared, so a closing point with a different height still counts as
        /// a repeat of the first point.
        /// </summary>
        private static int RemoveClosingDuplicate(System.Collections.Generic.List<System.ValueTuple<double, double, double>> pts, double toleranceSq) {
            // With fewer than four points nothing is trimmed, so trimming can never take a ring
            // below three points.
            if (pts.Count < 4) {
                return 0;
            }
            System.ValueTuple<double, double, double> first = pts[0];
            System.ValueTuple<double, double, double> last = pts[pts.Count - 1];
            double dx = first.Item1 - last.Item1;
            double dy = first.Item2 - last.Item2;
            // For example, with tol 0.01 (tolSq 1e-4), a first point (0,0) and a last point
            // (0.005,0) give a distSq of 2.5e-5, so the last point is dropped.
            if (dx * dx + dy * dy < toleranceSq) {
                pts.RemoveAt(pts.Count - 1);
                return 1;
            }
            return 0;
        }

        private static int RemoveConsecutiveDuplicates(System.Collections.Generic.List<System.ValueTuple<double, double, double>> pts, double toleranceSq) {
            int removed = 0;
            // The loop walks backward so that RemoveAt never shifts an index still to be visited.
            // Each point is compared with its current predecessor, so chains collapse onto the
            // first point. With tol 1 and points at x = 0, 0.6 and 1.2, the point at 1.2 goes (0.6
            // from 0.6), then the point at 0.6 goes, even though 1.2 is more than tol from 0.
            for (int i = pts.Count - 1; i > 0; i--) {
                double dx = pts[i].Item1 - pts[i - 1].Item1;
                double dy = pts[i].Item2 - pts[i - 1].Item2;
                if (dx * dx + dy * dy < toleranceSq) {
                    pts.RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// The first and last vertices are never removed, and the wrap-around corner of a ring is
        /// not tested. Lists shorter than three points pass through unchanged.
        /// </summary>
        private static int RemoveCollinearVertices(System.Collections.Generic.List<System.ValueTuple<double, double, double>> pts, double tolerance) {
            int removed = 0;

            // Walking backward means that after a removal, the next test uses the surviving vertex
            // as its new next point.
            for (int i = pts.Count - 2; i > 0; i--) {
                System.ValueTuple<double, double, double> prev = pts[i - 1];
                System.ValueTuple<double, double, double> mid = pts[i];
                System.ValueTuple<double, double, double> next = pts[i + 1];

                double d1x = mid.Item1 - prev.Item1;
                double d1y = mid.Item2 - prev.Item2;
                double d2x = next.Item1 - prev.Item1;
                double d2y = next.Item2 - prev.Item2;

                // cross is the 2D cross product of prev→mid and prev→next. |cross| divided by len2
                // is mid's distance from the line through prev and next. Dividing by maxLen
                // instead gives that distance whenever len2 ≥ len1.
                double cross = d1x * d2y - d1y * d2x;
                double len1 = System.Math.Sqrt(d1x * d1x + d1y * d1y);
                double len2 = System.Math.Sqrt(d2x * d2x + d2y * d2y);
                double maxLen = System.Math.Max(len1, len2);

                // For example, with prev (0,0,0), mid (1,0.001,5), next (2,0,10) and tol 0.01:
                // cross = -0.002 and maxLen = 2, and 0.002 < 0.02, so the vertex passes the
                // flatness test.
                if (System.Math.Abs(cross) >= tolerance * maxLen) {
                    continue;
                }

                // Continuing the example, t = len1/len2 ≈ 0.5 gives interpZ = 5, which matches
                // mid, so mid is removed. A mid height of 6 would keep it. When prev and next
                // share XY, the height test is skipped.
                if (len2 > 1e-15) {
                    double t = len1 / len2;
                    double interpZ = prev.Item3 + t * (next.Item3 - prev.Item3);
                    if (System.Math.Abs(mid.Item3 - interpZ) > tolerance) {
                        continue;
                    }
                }
                pts.RemoveAt(i);
                removed++;
            }

            return removed;
        }

        /// <summary>
        /// Spots are compared by the key TerrainMeshBuilder.ToCellKey gives their XY, not by
        /// distance. A spot is dropped if its key matches any feature vertex or a spot already
        /// kept.
        /// </summary>
        private static int RemoveOverlappingSpotHeights(
            System.Collections.Generic.List<System.ValueTuple<double, double, double>> spotHeights,
            System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>> breaklines,
            System.Collections.Generic.List<System.ValueTuple<double, double, double>> boundary,
            System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>> holes) {
            var featurePositions = new System.Collections.Generic.HashSet<System.ValueTuple<long, long>>();
            if (boundary != null) {
                foreach (var p in boundary) {
                    featurePositions.Add(TerrainMeshBuilder.ToCellKey(p.Item1, p.Item2));
                }
            }
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> bl in breaklines) {
                foreach (System.ValueTuple<double, double, double> p in bl) {
                    featurePositions.Add(TerrainMeshBuilder.ToCellKey(p.Item1, p.Item2));
                }
            }
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> h in holes) {
                foreach (System.ValueTuple<double, double, double> p in h) {
                    featurePositions.Add(TerrainMeshBuilder.ToCellKey(p.Item1, p.Item2));
                }
            }

            var seenSpots = new System.Collections.Generic.HashSet<System.ValueTuple<long, long>>();
            int removed = 0;
            // Because the scan runs from the end, the last of several spots with the same key is
            // the one kept.
            for (int i = spotHeights.Count - 1; i >= 0; i--) {
                System.ValueTuple<long, long> grid = TerrainMeshBuilder.ToCellKey(spotHeights[i].Item1, spotHeights[i].Item2);
                if (featurePositions.Contains(grid) || !seenSpots.Add(grid)) {
                    spotHeights.RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// The maxDistSq parameter receives tolSq. The return value counts ends that were moved, up
        /// to two per breakline.
        /// </summary>
        private static int SnapBreaklineEnds(System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>> breaklines,
            System.Collections.Generic.List<System.ValueTuple<double, double, double>> boundary,
            System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>> holes,
            double maxDistSq) {
            // The list holds the caller's own polylines, so assigning into p below edits the
            // breakline directly.
            System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>> allPolylines =
                new System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>>();
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> p in breaklines) {
                allPolylines.Add(p);
            }
            if (boundary != null) {
                allPolylines.Add(boundary);
            }
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> h in holes) {
                allPolylines.Add(h);
            }

            int removed = 0;

            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> p in breaklines) {
                if (p.Count < 2) {
                    continue;
                }

                System.ValueTuple<double, double, double> start = p[0];
                System.ValueTuple<double, double, double> end = p[p.Count - 1];
                // A breakline whose ends share XY exactly is treated as a loop and left alone.
                if (start.Item1 == end.Item1 && start.Item2 == end.Item2) {
                    continue;
                }

                for (int side = 0; side < 2; side++) {
                    int searchIdx = side == 0 ? 0 : p.Count - 1;
                    System.ValueTuple<double, double, double> target = p[searchIdx];
                    double thresholdSq = maxDistSq;
                    System.ValueTuple<double, double, double> snapPt = default;
                    bool snapped = false;

                    // Any vertex of another feature can be a target, including interior vertices
                    // and other breaklines' ends that were already snapped. The result therefore
                    // depends on breakline order.
                    foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> other in allPolylines) {
                        if (other == p) {
                            continue;
                        }
                        for (int k = 0; k < other.Count; k++) {
                            double dx = other[k].Item1 - target.Item1;
                            double dy = other[k].Item2 - target.Item2;
                            double distSq = dx * dx + dy * dy;
                            // The distSq > 0 test skips vertices the end already sits on exactly,
                            // so those ends are not moved or counted. The threshold shrinks to the
                            // best match so far, which keeps the nearest candidate.
                            if (distSq < thresholdSq && distSq > 0.0) {
                                thresholdSq = distSq;
                                snapPt = other[k];
                                snapped = true;
                            }
                        }
                    }

                    // The whole target tuple is copied, so the end also takes on the target's
                    // height.
                    if (snapped) {
                        p[searchIdx] = snapPt;
                        removed++;
                    }
                }
            }

            return removed;
        }

        /// <summary>
        /// A vertex from a different feature that lies within tol of the inside of a segment is
        /// added to that segment as an exact copy of itself, so both features share the point.
        /// Vertices within one feature are never tested against its own segments.
        /// </summary>
        private static int InsertVerticesAtTouchPoints(System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>> breaklines,
            System.Collections.Generic.List<System.ValueTuple<double, double, double>> boundary,
            System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>> holes,
            double tolerance) {
            System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>> allPolylines =
                new System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>>();
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> p in breaklines) {
                allPolylines.Add(p);
            }
            if (boundary != null) {
                allPolylines.Add(boundary);
            }
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> h in holes) {
                allPolylines.Add(h);
            }

            double thresholdSq = tolerance * tolerance;

            // Each entry holds the index into allPolylines (breaklines first, then the boundary if
            // present, then holes), the segment index, the parameter t, and the point to insert.
            // Indices refer to the lists before any insertion.
            var insertions = new System.Collections.Generic.List<System.ValueTuple<int, int, double, System.ValueTuple<double, double, double>>>();

            for (int i = 0; i < allPolylines.Count; i++) {
                System.Collections.Generic.List<System.ValueTuple<double, double, double>> polyA = allPolylines[i];
                for (int seg = 0; seg < polyA.Count - 1; seg++) {
                    System.ValueTuple<double, double, double> segStart = polyA[seg];
                    System.ValueTuple<double, double, double> segEnd = polyA[seg + 1];

                    double sdx = segEnd.Item1 - segStart.Item1;
                    double sdy = segEnd.Item2 - segStart.Item2;
                    double sLenSq = sdx * sdx + sdy * sdy;
                    // Segments shorter than three times tol are skipped. On such a segment, no
                    // interior point could be more than tol from both ends.
                    if (sLenSq < thresholdSq * 9.0) {
                        continue;
                    }

                    // The box is widened by tol on each side, so vertices up to tol off the
                    // segment still pass this cheap filter.
                    double bboxMinX = System.Math.Min(segStart.Item1, segEnd.Item1) - tolerance;
                    double bboxMaxX = System.Math.Max(segStart.Item1, segEnd.Item1) + tolerance;
                    double bboxMinY = System.Math.Min(segStart.Item2, segEnd.Item2) - tolerance;
                    double bboxMaxY = System.Math.Max(segStart.Item2, segEnd.Item2) + tolerance;

                    for (int j = 0; j < allPolylines.Count; j++) {
                        if (j == i) {
                            continue;
                        }
                        System.Collections.Generic.List<System.ValueTuple<double, double, double>> polyB = allPolylines[j];
                        for (int k = 0; k < polyB.Count; k++) {
                            System.ValueTuple<double, double, double> vertex = polyB[k];

                            if (vertex.Item1 < bboxMinX || vertex.Item1 > bboxMaxX ||
                                vertex.Item2 < bboxMinY || vertex.Item2 > bboxMaxY) {
                                continue;
                            }

                            // t is the vertex's projection parameter along the segment. Only
                            // values strictly between 0 and 1 are inside it.
                            double t = ((vertex.Item1 - segStart.Item1) * sdx + (vertex.Item2 - segStart.Item2) * sdy) / sLenSq;
                            if (t <= 0.0 || t >= 1.0) {
                                continue;
                            }

                            double projX = segStart.Item1 + t * sdx;
                            double projY = segStart.Item2 + t * sdy;
                            double projErrX = vertex.Item1 - projX;
                            double projErrY = vertex.Item2 - projY;
                            double projErrSq = projErrX * projErrX + projErrY * projErrY;
                            // projErrSq is the squared perpendicular distance from the vertex to
                            // the segment, which must be within tol.
                            if (projErrSq > thresholdSq) {
                                continue;
                            }

                            double d1Sq = (vertex.Item1 - segStart.Item1) * (vertex.Item1 - segStart.Item1) + (vertex.Item2 - segStart.Item2) * (vertex.Item2 - segStart.Item2);
                            double d2Sq = (vertex.Item1 - segEnd.Item1) * (vertex.Item1 - segEnd.Item1) + (vertex.Item2 - segEnd.Item2) * (vertex.Item2 - segEnd.Item2);
                            // A vertex within tol of either segment end is left to the snapping
                            // and duplicate passes instead of being inserted.
                            if (d1Sq <= thresholdSq || d2Sq <= thresholdSq) {
                                continue;
                            }

                            insertions.Add((i, seg, t, (vertex.Item1, vertex.Item2, vertex.Item3)));
                        }
                    }
                }
            }

            if (insertions.Count == 0) {
                return 0;
            }

            // Entries are sorted by polyline ascending, then segment descending, then t
            // descending, so inserting at seg+1 never shifts a pending entry's index. For example,
            // entries at t=0.7 and t=0.3 on segment 2 insert 0.7 at index 3 first, then 0.3 at
            // index 3, which leaves them in the order 0.3, 0.7.
            insertions.Sort((x, y) => {
                int cmp = x.Item1.CompareTo(y.Item1);
                if (cmp != 0) return cmp;
                cmp = y.Item2.CompareTo(x.Item2);
                if (cmp != 0) return cmp;
                return y.Item3.CompareTo(x.Item3);
            });

            int inserted = 0;
            foreach (System.ValueTuple<int, int, double, System.ValueTuple<double, double, double>> ins in insertions) {
                allPolylines[ins.Item1].Insert(ins.Item2 + 1, ins.Item4);
                inserted++;
            }
            return inserted;
        }

        /// <summary>
        /// Segments from all features, including pairs within one feature, are intersected. A
        /// vertex is added to both segments at each crossing, and the return value is the number of
        /// crossings.
        /// </summary>
        private static int InsertVerticesAtCrossings(System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>> breaklines,
            System.Collections.Generic.List<System.ValueTuple<double, double, double>> boundary,
            System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>> holes,
            double tolerance) {
            System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>> allPolylines =
                new System.Collections.Generic.List<System.Collections.Generic.List<System.ValueTuple<double, double, double>>>();
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> p in breaklines) {
                allPolylines.Add(p);
            }
            if (boundary != null) {
                allPolylines.Add(boundary);
            }
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> h in holes) {
                allPolylines.Add(h);
            }

            // This flat list is a pool of copied vertex tuples used only for snapping. It grows as
            // crossing points are created.
            System.Collections.Generic.List<System.ValueTuple<double, double, double>> allVertices =
                new System.Collections.Generic.List<System.ValueTuple<double, double, double>>();
            foreach (System.Collections.Generic.List<System.ValueTuple<double, double, double>> p in allPolylines) {
                allVertices.AddRange(p);
            }

            double thresholdSq = tolerance * tolerance;
            var insertions = new System.Collections.Generic.List<System.ValueTuple<int, int, double, System.ValueTuple<double, double, double>>>();

            for (int i = 0; i < allPolylines.Count; i++) {
                System.Collections.Generic.List<System.ValueTuple<double, double, double>> polyA = allPolylines[i];
                for (int seg = 0; seg < polyA.Count - 1; seg++) {
                    System.ValueTuple<double, double, double> p1 = polyA[seg];
                    System.ValueTuple<double, double, double> p2 = polyA[seg + 1];
                    double bboxMinX = System.Math.Min(p1.Item1, p2.Item1);
                    double bboxMaxX = System.Math.Max(p1.Item1, p2.Item1);
                    double bboxMinY = System.Math.Min(p1.Item2, p2.Item2);
                    double bboxMaxY = System.Math.Max(p1.Item2, p2.Item2);

                    // j starts at i, so each pair of polylines is visited once, and self-crossings
                    // are found when j equals i.
                    for (int j = i; j < allPolylines.Count; j++) {
                        System.Collections.Generic.List<System.ValueTuple<double, double, double>> polyB = allPolylines[j];
                        // Within one polyline, starting at seg+2 skips the segment itself and the
                        // next one, which shares its end vertex.
                        int startK = i == j ? (seg + 2) : 0;
                        for (int k = startK; k < polyB.Count - 1; k++) {
                            // The first and last segments of one polyline are also skipped,
                            // because they meet at the start point when the polyline repeats its
                            // first vertex at the end.
                            if (i == j && seg == 0 && k == polyB.Count - 2) {
                                continue;
                            }

                            System.ValueTuple<double, double, double> q1 = polyB[k];
                            System.ValueTuple<double, double, double> q2 = polyB[k + 1];

                            double segBMinX = System.Math.Min(q1.Item1, q2.Item1);
                            double segBMaxX = System.Math.Max(q1.Item1, q2.Item1);
                            double segBMinY = System.Math.Min(q1.Item2, q2.Item2);
                            double segBMaxY = System.Math.Max(q1.Item2, q2.Item2);

                            double quickMinX = System.Math.Max(bboxMinX, segBMinX);
                            double quickMaxX = System.Math.Min(bboxMaxX, segBMaxX);
                            double quickMinY = System.Math.Max(bboxMinY, segBMinY);
                            double quickMaxY = System.Math.Min(bboxMaxY, segBMaxY);

                            // Segments whose bounding boxes do not overlap cannot cross, so the
                            // exact test is skipped for them.
                            if (quickMinX > quickMaxX || quickMinY > quickMaxY) {
                                continue;
                            }

                            double tA, tB;
                            if (!TrySegmentIntersection(p1, p2, q1, q2, out tA, out tB)) {
                                continue;
                            }

                            double xAB = p1.Item1 + tA * (p2.Item1 - p1.Item1);
                            double yAB = p1.Item2 + tA * (p2.Item2 - p1.Item2);
                            // The new height averages each segment's height interpolated at the
                            // crossing, so both features receive one shared Z.
                            double zA = p1.Item3 + tA * (p2.Item3 - p1.Item3);
                            double zB = q1.Item3 + tB * (q2.Item3 - q1.Item3);
                            double interpZ = (zA + zB) * 0.5;

                            // If an existing vertex lies within tol in XY, that vertex is reused
                            // with its own height. This can repeat a segment end, which the
                            // cleanup pass in BuildSurface then removes.
                            System.ValueTuple<double, double, double> newPt = SnapToExisting(xAB, yAB, interpZ, allVertices, thresholdSq);

                            // Adding the point to the pool makes nearby later crossings snap to it
                            // rather than create a near-duplicate.
                            allVertices.Add(newPt);
                            insertions.Add((i, seg, tA, newPt));
                            insertions.Add((j, k, tB, newPt));
                        }
                    }
                }
            }

            if (insertions.Count == 0) {
                return 0;
            }

            // This uses the same ordering as the touch stage, so the insertions on both polylines
            // land in parameter order without any index shifting.
            insertions.Sort((x, y) => {
                int primCmp = x.Item1.CompareTo(y.Item1);
                if (primCmp != 0) return primCmp;
                primCmp = y.Item2.CompareTo(x.Item2);
                if (primCmp != 0) return primCmp;
                return y.Item3.CompareTo(x.Item3);
            });

            int inserted = 0;
            foreach (System.ValueTuple<int, int, double, System.ValueTuple<double, double, double>> ins in insertions) {
                allPolylines[ins.Item1].Insert(ins.Item2 + 1, ins.Item4);
                inserted++;
            }
            // Every crossing produced exactly two entries, so halving the insertion count gives
            // the number of crossings.
            return inserted / 2;
        }

        /// <summary>
        /// The nearest existing vertex in XY is found by a linear scan. It is returned whole if
        /// strictly closer than the threshold. Otherwise a new point with the given coordinates is
        /// returned. An empty pool always yields the new point.
        /// </summary>
        private static System.ValueTuple<double, double, double> SnapToExisting(
            double x, double y, double z,
            System.Collections.Generic.List<System.ValueTuple<double, double, double>> existing,
            double thresholdSq) {
            double bestDistSq = double.MaxValue;
            int bestIdx = -1;
            for (int i = 0; i < existing.Count; i++) {
                double dx = x - existing[i].Item1;
                double dy = y - existing[i].Item2;
                double distSq = dx * dx + dy * dy;
                if (distSq < bestDistSq) {
                    bestDistSq = distSq;
                    bestIdx = i;
                }
            }
            if (bestIdx >= 0 && bestDistSq < thresholdSq) {
                return existing[bestIdx];
            }
            return (x, y, z);
        }

        /// <summary>
        /// This solves a0 + tA·dA = b0 + tB·dB for the two segment parameters.
        /// </summary>
        private static bool TrySegmentIntersection(
            System.ValueTuple<double, double, double> a0, System.ValueTuple<double, double, double> a1,
            System.ValueTuple<double, double, double> b0, System.ValueTuple<double, double, double> b1,
            out double tA, out double tB) {
            tA = tB = 0.0;

            double dAx = a1.Item1 - a0.Item1;
            double dAy = a1.Item2 - a0.Item2;
            double dBx = b1.Item1 - b0.Item1;
            double dBy = b1.Item2 - b0.Item2;

            // The denominator is the cross product of the two directions. Below 1e-15 the segments
            // count as parallel, so collinear overlaps report no crossing.
            double denom = dAx * dBy - dAy * dBx;
            if (System.Math.Abs(denom) < 1e-15) {
                return false;
            }

            double dx0 = b0.Item1 - a0.Item1;
            double dy0 = b0.Item2 - a0.Item2;

            // For example, a from (0,0) to (2,0) and b from (1,-1) to (1,1) give denom 4, tA = 0.5
            // and tB = 0.5, which is the point (1,0).
            tA = (dx0 * dBy - dy0 * dBx) / denom;
            tB = (dx0 * dAy - dy0 * dAx) / denom;

            // Both parameters must be strictly inside their segments by 1e-10, so crossings at or
            // next to an endpoint are rejected.
            return tA > 1e-10 && tA < 1.0 - 1e-10 && tB > 1e-10 && tB < 1.0 - 1e-10;
        }

        /// <summary>
        /// A null input stays null. Otherwise a new list is made, so the caller's list is never
        /// edited.
        /// </summary>
        private static System.Collections.Generic.List<System.ValueTuple<double, double, double>>
            CopyOrNull(System.Collections.Generic.List<System.ValueTuple<double, double, double>> src) {
            if (src == null) {
                return null;
            }
            return new System.Collections.Generic.List<System.ValueTuple<double, double, double>>(src);
        }
    }
}
