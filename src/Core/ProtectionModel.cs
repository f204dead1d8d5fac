/*
 * Models a protected field on the X–Z plane and the rules for what may spawn in it.
 * FieldGeometry.TryCreate validates stone positions and builds either a circle, when exactly two
 * stones mark the ends of a diameter, or a simple polygon of three to eight stones in the given
 * order. Containment, distance, overlap and steering queries all branch on that circle-or-polygon
 * split, share one 1e-8 tolerance and use a precomputed bounding box. PolygonOrdering produces
 * stone orders that avoid self-crossing, scoring them with FieldGeometry.CountCrossings.
 * SpawnPolicy decides, per spawn source and prefab, whether a spawn is blocked.
 */
using System;
using System.Collections.Generic;

namespace BaseProtection.Core
{
    /// <summary>
    /// Immutable point whose second planar axis is named Z.
    /// </summary>
    public readonly struct Point2
    {
        public Point2(double x, double z) { X = x; Z = z; }
        public double X { get; }
        public double Z { get; }
    }

    /// <summary>
    /// Instances exist only through TryCreate, so every stored stone array has passed its
    /// validation.
    /// </summary>
    public sealed class FieldGeometry
    {
        /// <summary>
        /// Shared tolerance for squared distances and cross products. As a squared length it
        /// corresponds to 1e-4 units, which is why Contains pads the box by its square root.
        /// </summary>
        private const double Epsilon = 1e-8;
        /// <summary>
        /// Two entries mean a circle whose diameter runs between them. More entries are polygon
        /// vertices in boundary order.
        /// </summary>
        private readonly Point2[] _stones;
        // Axis-aligned bounding box used as a quick pre-check.
        private readonly double _minX;
        private readonly double _maxX;
        private readonly double _minZ;
        private readonly double _maxZ;

        /// <summary>
        /// Only computes the bounding box, relying on TryCreate having already guaranteed at least
        /// two stones.
        /// </summary>
        private FieldGeometry(Point2[] stones)
        {
            _stones = stones;
            // For a circle the box is the square around the centre with half-side equal to the
            // radius, e.g. stones (0,0) and (10,0) give centre (5,0), radius 5, and a box spanning
            // X 0..10 and Z −5..5.
            if (stones.Length == 2)
            {
                var center = Midpoint(stones[0], stones[1]);
                double r = Math.Sqrt(DistanceSquared(stones[0], stones[1])) / 2.0;
                _minX = center.X - r;
                _maxX = center.X + r;
                _minZ = center.Z - r;
                _maxZ = center.Z + r;
            }
            else
            {
                // For a polygon the box is the min and max of the vertex coordinates, seeded with
                // the first stone.
                _minX = _maxX = stones[0].X;
                _minZ = _maxZ = stones[0].Z;
                for (int i = 1; i < stones.Length; i++)
                {
                    if (stones[i].X < _minX) _minX = stones[i].X;
                    if (stones[i].X > _maxX) _maxX = stones[i].X;
                    if (stones[i].Z < _minZ) _minZ = stones[i].Z;
                    if (stones[i].Z > _maxZ) _maxZ = stones[i].Z;
                }
            }
        }

        public IReadOnlyList<Point2> Stones => _stones;
        /// <summary>
        /// The single switch every query uses to choose circle or polygon maths.
        /// </summary>
        public bool IsCircle => _stones.Length == 2;
        public double MinX => _minX;
        public double MaxX => _maxX;
        public double MinZ => _minZ;
        public double MaxZ => _maxZ;

        /// <summary>
        /// Checks run in a fixed order, and the first failure sets error and returns false with
        /// field null: stone count 2..8, positive limits, finite coordinates, distinct stones, edge
        /// length, then self-crossing and zero area for polygons, and finally area.
        /// </summary>
        public static bool TryCreate(IReadOnlyList<Point2> stones, double maxSpan, double maxArea,
                                     out FieldGeometry field, out string error)
        {
            field = null;
            error = string.Empty;
            if (stones == null || stones.Count < 2 || stones.Count > 8)
            {
                error = "A field requires two to eight stones.";
                return false;
            }
            if (maxSpan <= 0 || maxArea <= 0)
            {
                error = "Field limits must be positive.";
                return false;
            }

            // Stones are copied into a new array, so later changes to the caller's list do not
            // alter the field.
            var vertices = new Point2[stones.Count];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = stones[i];
                if (!IsFinite(vertices[i].X) || !IsFinite(vertices[i].Z))
                {
                    error = "Stone positions must be finite.";
                    return false;
                }
                // Each stone is compared with all earlier ones. A squared distance of at most 1e-8
                // means the stones are closer than 1e-4, which would give a zero-length edge or
                // diameter.
                for (int j = 0; j < i; j++)
                {
                    if (DistanceSquared(vertices[i], vertices[j]) <= Epsilon)
                    {
                        error = "Stones cannot occupy the same position.";
                        return false;
                    }
                }
            }

            for (int i = 0; i < vertices.Length; i++)
            {
                // With two stones both iterations use next 1, so the diameter is checked once and
                // the second pass compares a stone with itself at length zero. With more stones,
                // the modulo adds the closing edge from the last stone back to the first.
                int next = vertices.Length == 2 ? 1 : (i + 1) % vertices.Length;
                // The comparison is done on squares to avoid a square root, e.g. maxSpan 20
                // rejects any edge whose squared length exceeds 400.
                if (DistanceSquared(vertices[i], vertices[next]) > maxSpan * maxSpan)
                {
                    error = vertices.Length == 2
                        ? "The two stones exceed the maximum diameter."
                        : "A polygon edge exceeds the maximum length.";
                    return false;
                }
            }

            if (vertices.Length > 2)
            {
                // Any intersection between non-adjacent edges rejects the polygon.
                // PolygonOrdering.Untangle searches for an order with fewer crossings.
                if (CountCrossings(vertices) != 0)
                {
                    error = "The polygon crosses itself.";
                    return false;
                }
                // Catches degenerate shapes, e.g. three stones on a line pass the crossing test,
                // because a triangle has no non-adjacent edges, yet enclose nothing.
                if (Math.Abs(SignedArea(vertices)) <= Epsilon)
                {
                    error = "The polygon has no area.";
                    return false;
                }
            }

            // The instance is built before the area check because Area is an instance property.
            var candidate = new FieldGeometry(vertices);
            if (candidate.Area > maxArea)
            {
                error = "The field exceeds the maximum area.";
                return false;
            }
            field = candidate;
            return true;
        }

        /// <summary>
        /// Circle area is π·d²/4 from the diameter's squared length, so stones 10 apart give 25π ≈
        /// 78.5. Polygon area is the absolute shoelace sum, so winding does not matter; the square
        /// (0,0),(4,0),(4,4),(0,4) gives 16.
        /// </summary>
        public double Area => IsCircle
            ? Math.PI * DistanceSquared(_stones[0], _stones[1]) / 4.0
            : Math.Abs(SignedArea(_stones));

        /// <summary>
        /// Boundary points count as inside for both shapes, within the shared tolerance.
        /// </summary>
        public bool Contains(Point2 point)
        {
            // The box test is a cheap reject. Padding it by 1e-4 keeps points on or just beyond
            // the boundary from being dropped before the tolerant exact tests below.
            double bboxPad = Math.Sqrt(Epsilon);
            if (point.X < _minX - bboxPad || point.X > _maxX + bboxPad ||
                point.Z < _minZ - bboxPad || point.Z > _maxZ + bboxPad)
                return false;

            if (IsCircle)
            {
                var center = Midpoint(_stones[0], _stones[1]);
                // Compares the squared distance from the centre with r² = d²/4 plus the tolerance,
                // so no square root is needed.
                return DistanceSquared(center, point) <=
                    DistanceSquared(_stones[0], _stones[1]) / 4.0 + Epsilon;
            }

            // Uses even–odd ray casting towards +X: each edge that straddles the point's Z and
            // crosses to the point's right flips the result.
            bool inside = false;
            for (int i = 0, j = _stones.Length - 1; i < _stones.Length; j = i++)
            {
                var a = _stones[j];
                var b = _stones[i];
                // Points on an edge return true before ray casting, because the ray-casting result
                // for boundary points depends on rounding.
                if (PointOnSegment(point, a, b)) return true;
                // The strict > treats a vertex level with the point as lying below it, so a ray
                // through a vertex is counted consistently. b.Z − a.Z is non-zero whenever the
                // division runs, because the first test must already hold.
                if ((a.Z > point.Z) != (b.Z > point.Z) &&
                    point.X < (b.X - a.X) * (point.Z - a.Z) / (b.Z - a.Z) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// For a position outside the field and within detection range that is
        /// heading towards the nearest boundary, replaces the heading with a
        /// sideways slide along that boundary, pushed outward more strongly the
        /// closer the boundary is.
        /// </summary>
        public bool TrySteerOutside(Point2 position, Point2 requestedDirection,
                                    double detectionRange, int preferredSide,
                                    out Point2 direction, out double boundaryDistance)
        {
            // On any false return, direction is the unchanged request. boundaryDistance is
            // whatever TryGetOutwardNormal left, which is a real distance when only the later
            // heading checks fail.
            direction = requestedDirection;
            boundaryDistance = double.PositiveInfinity;
            Point2 outward;
            if (!TryGetOutwardNormal(position, detectionRange, out outward, out boundaryDistance))
                return false;

            double length = Math.Sqrt(
                requestedDirection.X * requestedDirection.X +
                requestedDirection.Z * requestedDirection.Z);
            // A near-zero heading has no direction to compare, so nothing is steered.
            if (length <= Epsilon) return false;
            double unitX = requestedDirection.X / length;
            double unitZ = requestedDirection.Z / length;
            // Already heading away from the closest boundary.
            if (unitX * outward.X + unitZ * outward.Z >= 0.0) return false;

            // This is the outward normal rotated by 90°, a unit tangent to the boundary.
            // preferredSide picks which way along it, with zero and positive values both meaning
            // +1.
            double sideX = -outward.Z;
            double sideZ = outward.X;
            int side = preferredSide < 0 ? -1 : 1;
            // Pressure is zero at three quarters of the detection range, grows as the boundary
            // gets closer, and is clamped to ±0.4. With range 8, effectRange is 6: distance 4
            // gives 0.33, distance 1 gives 0.83 clamped to 0.4, and distance 8 gives −0.33,
            // tilting the slide slightly inward.
            double effectRange = detectionRange * 0.75;
            double sidePressure = Math.Max(
                -0.4,
                Math.Min(0.4, (effectRange - boundaryDistance) / effectRange));
            double sidewaysX = outward.X * sidePressure + sideX * side;
            double sidewaysZ = outward.Z * sidePressure + sideZ * side;
            // Outward and side are orthogonal unit vectors, so the sum has length √(1 + p²), and
            // dividing by that yields a unit direction.
            double normaliser = Math.Sqrt(1.0 + sidePressure * sidePressure);
            direction = new Point2(
                sidewaysX / normaliser,
                sidewaysZ / normaliser);
            return true;
        }

        /// <summary>
        /// Finds the unit vector from the nearest boundary point towards the position, plus the
        /// distance between them. It succeeds only for positions strictly outside the field and no
        /// farther than detectionRange from it.
        /// </summary>
        private bool TryGetOutwardNormal(Point2 position, double detectionRange,
                                         out Point2 outward, out double distance)
        {
            outward = new Point2(0, 0);
            distance = double.PositiveInfinity;
            if (!IsFinite(position.X) || !IsFinite(position.Z) ||
                !IsFinite(detectionRange) || detectionRange <= 0.0)
                return false;
            // The box expanded by the range is a cheap reject for far positions.
            if (position.X < _minX - detectionRange || position.X > _maxX + detectionRange ||
                position.Z < _minZ - detectionRange || position.Z > _maxZ + detectionRange)
                return false;

            if (IsCircle)
            {
                var center = Midpoint(_stones[0], _stones[1]);
                double deltaX = position.X - center.X;
                double deltaZ = position.Z - center.Z;
                double centerDistance = Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
                double radius = Math.Sqrt(DistanceSquared(_stones[0], _stones[1])) / 2.0;
                // This value is negative inside the circle, so the check below also rejects
                // interior positions. When it passes, centerDistance exceeds the radius, so the
                // division is never by zero.
                distance = centerDistance - radius;
                // Only a position strictly outside and within range is steered.
                if (distance <= Epsilon || distance > detectionRange) return false;
                outward = new Point2(deltaX / centerDistance, deltaZ / centerDistance);
                return true;
            }

            // Positions inside the polygon are not steered; otherwise the
            // outward direction points away from the nearest edge point.
            if (Contains(position)) return false;
            // Starting the running minimum at range² means only edges within range can become the
            // nearest, and <= lets a later edge win ties.
            double nearest = detectionRange * detectionRange;
            bool foundBoundaryPoint = false;
            double nearestX = 0.0;
            double nearestZ = 0.0;
            for (int i = 0; i < _stones.Length; i++)
            {
                var closest = ClosestPointOnSegment(position, _stones[i],
                    _stones[(i + 1) % _stones.Length]);
                double deltaX = position.X - closest.X;
                double deltaZ = position.Z - closest.Z;
                double squaredDistance = deltaX * deltaX + deltaZ * deltaZ;
                if (squaredDistance <= nearest)
                {
                    nearest = squaredDistance;
                    nearestX = deltaX;
                    nearestZ = deltaZ;
                    foundBoundaryPoint = true;
                }
            }
            // No edge lies within range.
            if (!foundBoundaryPoint) return false;
            distance = Math.Sqrt(nearest);
            // A position within tolerance of an edge gives no usable normal.
            if (distance <= Epsilon) return false;
            outward = new Point2(nearestX / distance, nearestZ / distance);
            return true;
        }

        /// <summary>
        /// Returns zero for points inside or on the boundary, and otherwise the gap to the outline.
        /// </summary>
        public double DistanceTo(Point2 point)
        {
            if (Contains(point)) return 0.0;
            if (IsCircle)
            {
                var center = Midpoint(_stones[0], _stones[1]);
                double radius = Math.Sqrt(DistanceSquared(_stones[0], _stones[1])) / 2.0;
                // For an outside point this is centre distance minus radius, with Max absorbing a
                // tiny negative from rounding near the edge.
                return Math.Max(0.0, Math.Sqrt(DistanceSquared(center, point)) - radius);
            }
            var best = double.PositiveInfinity;
            // Takes the minimum squared distance over all edges, including the closing one, and
            // takes the root once at the end.
            for (int i = 0; i < _stones.Length; i++)
                best = Math.Min(best, DistanceToSegmentSquared(point, _stones[i],
                    _stones[(i + 1) % _stones.Length]));
            return Math.Sqrt(best);
        }

        /// <summary>
        /// Returns zero when the fields overlap or touch, and otherwise the smallest gap between
        /// the outlines.
        /// </summary>
        public double DistanceTo(FieldGeometry other)
        {
            if (Overlaps(other)) return 0.0;
            if (IsCircle && other.IsCircle)
            {
                var firstCenter = Midpoint(_stones[0], _stones[1]);
                var otherCenter = Midpoint(other._stones[0], other._stones[1]);
                var firstRadius = Math.Sqrt(DistanceSquared(_stones[0], _stones[1])) / 2.0;
                var secondRadius = Math.Sqrt(DistanceSquared(other._stones[0], other._stones[1])) / 2.0;
                // The gap between two discs is the centre distance minus both radii.
                return Math.Max(0.0, Math.Sqrt(DistanceSquared(firstCenter, otherCenter)) -
                    firstRadius - secondRadius);
            }
            // Mixed pairs always pass the circle first, so one helper covers both argument orders.
            if (IsCircle) return CirclePolygonDistance(this, other);
            if (other.IsCircle) return CirclePolygonDistance(other, this);
            // Disjoint polygons have no intersecting edges, and the closest points of two
            // non-crossing segments always include an endpoint. Testing every vertex against the
            // other shape therefore gives the exact gap.
            var best = double.PositiveInfinity;
            foreach (var vertex in _stones) best = Math.Min(best, other.DistanceTo(vertex));
            foreach (var vertex in other._stones) best = Math.Min(best, DistanceTo(vertex));
            return best;
        }

        /// <summary>
        /// Computes the centre's distance to the nearest polygon edge minus the radius, floored at
        /// zero. DistanceTo calls it only after Overlaps returned false, so the centre is outside
        /// the polygon.
        /// </summary>
        private static double CirclePolygonDistance(FieldGeometry circle, FieldGeometry polygon)
        {
            var center = Midpoint(circle._stones[0], circle._stones[1]);
            var radius = Math.Sqrt(DistanceSquared(circle._stones[0], circle._stones[1])) / 2.0;
            var best = double.PositiveInfinity;
            for (int i = 0; i < polygon._stones.Length; i++)
                best = Math.Min(best, DistanceToSegmentSquared(center, polygon._stones[i],
                    polygon._stones[(i + 1) % polygon._stones.Length]));
            return Math.Max(0.0, Math.Sqrt(best) - radius);
        }

        /// <summary>
        /// True when the shapes share any point, including boundaries that touch within tolerance.
        /// </summary>
        public bool Overlaps(FieldGeometry other)
        {
            if (IsCircle && other.IsCircle)
            {
                var thisRadius = Math.Sqrt(DistanceSquared(_stones[0], _stones[1])) / 2.0;
                var otherRadius = Math.Sqrt(DistanceSquared(other._stones[0], other._stones[1])) / 2.0;
                var limit = thisRadius + otherRadius;
                // Discs overlap when the centre distance is at most the sum of the radii, compared
                // as squares.
                return DistanceSquared(Midpoint(_stones[0], _stones[1]),
                    Midpoint(other._stones[0], other._stones[1])) <= limit * limit + Epsilon;
            }
            if (IsCircle) return CircleOverlapsPolygon(this, other);
            if (other.IsCircle) return CircleOverlapsPolygon(other, this);

            // A vertex inside the other polygon catches nesting, where no edges cross. The
            // edge-pair test then catches overlaps in which every vertex lies outside.
            foreach (var point in _stones)
                if (other.Contains(point)) return true;
            foreach (var point in other._stones)
                if (Contains(point)) return true;
            for (int i = 0; i < _stones.Length; i++)
                for (int j = 0; j < other._stones.Length; j++)
                    if (SegmentsIntersect(_stones[i], _stones[(i + 1) % _stones.Length],
                            other._stones[j], other._stones[(j + 1) % other._stones.Length]))
                        return true;
            return false;
        }

        /// <summary>
        /// The disc meets the polygon if its centre is inside, a polygon vertex is inside the disc,
        /// or any edge comes within the radius of the centre.
        /// </summary>
        private static bool CircleOverlapsPolygon(FieldGeometry circle, FieldGeometry polygon)
        {
            var center = Midpoint(circle._stones[0], circle._stones[1]);
            var radiusSquared = DistanceSquared(circle._stones[0], circle._stones[1]) / 4.0;
            if (polygon.Contains(center)) return true;
            foreach (var vertex in polygon._stones)
                if (circle.Contains(vertex)) return true;
            for (int i = 0; i < polygon._stones.Length; i++)
            {
                var closest = ClosestPointOnSegment(center, polygon._stones[i],
                    polygon._stones[(i + 1) % polygon._stones.Length]);
                if (DistanceSquared(center, closest) <= radiusSquared + Epsilon) return true;
            }
            return false;
        }

        /// <summary>
        /// Applies the shoelace formula. The sign depends on vertex winding, so callers take
        /// Math.Abs.
        /// </summary>
        private static double SignedArea(IReadOnlyList<Point2> points)
        {
            double area = 0;
            for (int i = 0; i < points.Count; i++)
            {
                var next = points[(i + 1) % points.Count];
                area += points[i].X * next.Z - next.X * points[i].Z;
            }
            return area / 2.0;
        }

        /// <summary>
        /// Counts intersecting pairs of non-adjacent edges, since adjacent edges share a vertex and
        /// would always intersect. Pair (0, n−1) is skipped because the closing edge touches edge
        /// 0, so a triangle always yields zero.
        /// </summary>
        internal static int CountCrossings(IReadOnlyList<Point2> points)
        {
            int crossings = 0;
            for (int i = 0; i < points.Count; i++)
                for (int j = i + 2; j < points.Count; j++)
                    if (!(i == 0 && j == points.Count - 1) &&
                        SegmentsIntersect(points[i], points[(i + 1) % points.Count],
                            points[j], points[(j + 1) % points.Count]))
                        crossings++;
            return crossings;
        }

        private static Point2 Midpoint(Point2 a, Point2 b) => new Point2((a.X + b.X) / 2.0, (a.Z + b.Z) / 2.0);
        private static double DistanceSquared(Point2 a, Point2 b) =>
            (a.X - b.X) * (a.X - b.X) + (a.Z - b.Z) * (a.Z - b.Z);
        private static bool IsFinite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);
        /// <summary>
        /// Z component of (b−a)×(c−a): positive when c lies left of a→b and zero when collinear. It
        /// is not normalised, so the tolerance in PointOnSegment tightens as segments get longer.
        /// </summary>
        private static double Cross(Point2 a, Point2 b, Point2 c) =>
            (b.X - a.X) * (c.Z - a.Z) - (b.Z - a.Z) * (c.X - a.X);
        /// <summary>
        /// A point is on the segment when it is collinear within tolerance and inside the segment's
        /// padded bounding box.
        /// </summary>
        private static bool PointOnSegment(Point2 p, Point2 a, Point2 b)
        {
            return Math.Abs(Cross(a, b, p)) <= Epsilon &&
                p.X >= Math.Min(a.X, b.X) - Epsilon && p.X <= Math.Max(a.X, b.X) + Epsilon &&
                p.Z >= Math.Min(a.Z, b.Z) - Epsilon && p.Z <= Math.Max(a.Z, b.Z) + Epsilon;
        }
        private static bool SegmentsIntersect(Point2 a, Point2 b, Point2 c, Point2 d)
        {
            double sideC = Cross(a, b, c);
            double sideD = Cross(a, b, d);
            double sideA = Cross(c, d, a);
            double sideB = Cross(c, d, b);
            // A proper crossing needs each segment's endpoints strictly on opposite sides of the
            // other. Otherwise, touching or collinear overlap counts only if an endpoint lies on
            // the other segment.
            if (sideC * sideD < -Epsilon && sideA * sideB < -Epsilon) return true;
            return PointOnSegment(c, a, b) || PointOnSegment(d, a, b) ||
                PointOnSegment(a, c, d) || PointOnSegment(b, c, d);
        }
        private static double DistanceToSegmentSquared(Point2 p, Point2 a, Point2 b)
        {
            return DistanceSquared(p, ClosestPointOnSegment(p, a, b));
        }
        /// <summary>
        /// Projects p onto the line through a and b and clamps the parameter to [0, 1]. For
        /// example, p (5,3) on a (0,0)–b (10,0) gives t 0.5 and point (5,0), while p (−2,1) clamps
        /// to a.
        /// </summary>
        private static Point2 ClosestPointOnSegment(Point2 p, Point2 a, Point2 b)
        {
            double dx = b.X - a.X;
            double dz = b.Z - a.Z;
            double length2 = dx * dx + dz * dz;
            // A degenerate segment has no direction, so its start point is returned.
            if (length2 <= Epsilon) return a;
            double t = Math.Max(0.0, Math.Min(1.0,
                ((p.X - a.X) * dx + (p.Z - a.Z) * dz) / length2));
            return new Point2(a.X + t * dx, a.Z + t * dz);
        }
    }

    /// <summary>
    /// Helpers that choose the order in which stones are joined into a polygon, returning index
    /// arrays into the caller's stone list.
    /// </summary>
    public static class PolygonOrdering
    {
        /// <summary>
        /// Returns a permutation of stone indices that reduces self-crossings through repeated
        /// segment reversals. The result may still cross if no single reversal helps. Position 0 is
        /// never reversed, so order[0] stays 0.
        /// </summary>
        public static int[] Untangle(IReadOnlyList<Point2> stones)
        {
            if (stones == null) throw new ArgumentNullException(nameof(stones));
            var order = new int[stones.Count];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            // Fewer than four stones cannot cross, since a triangle has no non-adjacent edges.
            if (order.Length < 4) return order;

            // Runs at most n² passes, e.g. 64 for eight stones. Each pass either strictly lowers
            // the crossing count or stops, so the loop also ends within the starting number of
            // crossings.
            for (int pass = 0; pass < order.Length * order.Length; pass++)
            {
                int crossings = FieldGeometry.CountCrossings(Points(stones, order));
                if (crossings == 0) break;
                // Reverse a crossing-segment range, accepting only a strict improvement.
                // This is a simple repair over the small capped number of stones,
                // not a claim of a universal minimum-length path algorithm.
                int[] best = null;
                int bestCrossings = crossings;
                for (int i = 0; i < order.Length; i++)
                    for (int j = i + 2; j < order.Length; j++)
                    {
                        // Reversing positions 1..n−1 only mirrors the whole cycle and cannot
                        // change the crossing count.
                        if (i == 0 && j == order.Length - 1) continue;
                        var candidate = (int[])order.Clone();
                        // Reversing positions i+1 through j replaces edges (i, i+1) and (j, j+1)
                        // with (i, j) and (i+1, j+1). For example, order 0,1,2,3 with i 0 and j 2
                        // becomes 0,2,1,3.
                        Array.Reverse(candidate, i + 1, j - i);
                        int count = FieldGeometry.CountCrossings(Points(stones, candidate));
                        // Keeps the best candidate across all pairs in this pass, and a tie with
                        // the current best keeps the earlier one.
                        if (count < bestCrossings)
                        {
                            best = candidate;
                            bestCrossings = count;
                        }
                    }
                if (best == null) break;
                order = best;
            }
            return order;
        }

        private static Point2[] Points(IReadOnlyList<Point2> stones, int[] order)
        {
            var points = new Point2[order.Length];
            for (int i = 0; i < order.Length; i++) points[i] = stones[order[i]];
            return points;
        }

        /// <summary>
        /// Enumerates the insertion orders of a fourth stone into an existing
        /// triangle, sorted by the path length each insertion adds.
        /// </summary>
        public static IReadOnlyList<int[]> FourthStoneInsertions(IReadOnlyList<Point2> stones)
        {
            // Stones 0–2 are the triangle in boundary order and stone 3 is the new one. Each order
            // places index 3 at position oldEdge with the others kept in sequence, e.g. oldEdge 1
            // gives 0,3,1,2.
            if (stones == null || stones.Count != 4)
                throw new ArgumentException("Exactly four stone positions are required.",
                    nameof(stones));

            var candidates = new List<(int[] order, double length)>();
            for (int oldEdge = 0; oldEdge < 4; oldEdge++)
            {
                var order = new int[4];
                int source = 0;
                for (int destination = 0; destination < 4; destination++)
                    order[destination] = destination == oldEdge ? 3 : source++;

                // These are the neighbours of the new stone in that order, e.g. oldEdge 1 puts it
                // between stones 0 and 1.
                var previous = stones[(oldEdge + 2) % 3];
                var next = stones[oldEdge % 3];
                // Added length is the two new edges minus the edge they replace. For triangle
                // (0,0),(4,0),(0,3) with new stone (2,−1), inserting between stones 0 and 1 adds
                // about 0.47, but between stones 1 and 2 about 1.71.
                double length = Distance(previous, stones[3]) +
                    Distance(stones[3], next) - Distance(previous, next);
                candidates.Add((order, length));
            }
            // Sorts ascending by added length. List.Sort is not stable, so equal lengths can come
            // out in either order.
            candidates.Sort((left, right) => left.length.CompareTo(right.length));
            var insertions = new int[candidates.Count][];
            for (int i = 0; i < insertions.Length; i++) insertions[i] = candidates[i].order;
            return insertions;
        }

        private static double Distance(Point2 a, Point2 b)
        {
            double dx = a.X - b.X;
            double dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }
    }

    /// <summary>
    /// Decides per spawn whether it is blocked, combining fixed rules per source with a per-prefab
    /// table for biome spawns.
    /// </summary>
    public sealed class SpawnPolicy
    {
        public LocationPointRule LocationPoints { get; set; }
        public PhysicalSpawnerRule PhysicalSpawners { get; set; }
        /// <summary>
        /// Keys use ordinal comparison, so prefab names match case-sensitively, and true means
        /// blocked.
        /// </summary>
        private readonly Dictionary<string, bool> _biomeCreatureBlocked =
            new Dictionary<string, bool>(StringComparer.Ordinal);

        public void SetBiomeCreatureBlocked(string prefabName, bool blocked)
        {
            if (string.IsNullOrWhiteSpace(prefabName))
                throw new ArgumentException("A prefab name is required.", nameof(prefabName));
            // A later call for the same prefab replaces the earlier value.
            _biomeCreatureBlocked[prefabName] = blocked;
        }

        public bool ShouldBlock(SpawnSource source, string prefabName = null,
                                bool locationAllowsPlayerBase = false)
        {
            // Raids are always blocked and boss summons never. Location points block under Block,
            // and under MatchWorkbench unless the location allows a player base; any other
            // rule lets them through. Physical spawners block only under Block.
            switch (source)
            {
                case SpawnSource.Biome:
                    // Unknown prefabs are blocked; explicitly allowed prefabs are not.
                    bool blocked;
                    // A null name short-circuits to blocked before the lookup, and a listed prefab
                    // returns its stored flag.
                    return prefabName == null || !_biomeCreatureBlocked.TryGetValue(prefabName, out blocked) || blocked;
                case SpawnSource.Raid:
                    return true;
                case SpawnSource.LocationPoint:
                    return LocationPoints == LocationPointRule.Block ||
                        (LocationPoints == LocationPointRule.MatchWorkbench &&
                            !locationAllowsPlayerBase);
                case SpawnSource.PhysicalSpawner:
                    return PhysicalSpawners == PhysicalSpawnerRule.Block;
                case SpawnSource.BossSummon:
                    return false;
                default:
                    // Values outside the known sources throw rather than silently allowing or
                    // blocking.
                    throw new ArgumentOutOfRangeException(nameof(source));
            }
        }
    }
}
