/*
 * Snaps stone positions to one of 16 fixed directions 22.5° apart so that field edges line up.
 * TrySnap projects a candidate onto the nearest direction ray from one stone. TrySnapCorner finds
 * a corner reachable from a selected stone along one fixed direction and from another stone along
 * another fixed direction. Its list overload tries each draft stone in turn and keeps the nearest
 * corner.
 */
using System;
using System.Collections.Generic;

namespace BaseProtection.Core
{
    public static class StoneAlignment
    {
        public const int Directions = 16;

        public static bool TrySnap(Point2 origin, Point2 candidate, out Point2 snapped)
        {
            snapped = candidate;
            double dx = candidate.X - origin.X;
            double dz = candidate.Z - origin.Z;
            // Candidates within 1e-3 of the origin have no reliable angle.
            if (dx * dx + dz * dz < 1e-6) return false;

            const double step = 2.0 * Math.PI / Directions;
            // Rounds the angle to the nearest multiple of 22.5°. For origin (0,0) and candidate
            // (10,3), the angle is about 16.7° and rounds to 22.5°, and projecting onto that ray
            // gives about (9.60, 3.98).
            double angle = Math.Round(Math.Atan2(dz, dx) / step) * step;
            double unitX = Math.Cos(angle);
            double unitZ = Math.Sin(angle);
            // This is the projection length, which is positive because the chosen ray lies within
            // 11.25° of the candidate.
            double along = dx * unitX + dz * unitZ;
            snapped = new Point2(origin.X + along * unitX, origin.Z + along * unitZ);
            return true;
        }

        // Snaps the candidate to a corner that lies along one of the fixed
        // directions from the selected stone and from which the last stone lies
        // along another fixed direction.  The nearest such corner within the
        // snap radius wins.
        public static bool TrySnapCorner(Point2 selected, Point2 last, Point2 candidate,
                                         double maxSpan, out Point2 snapped)
        {
            snapped = candidate;
            if (maxSpan <= 0.0 ||
                Math.Abs(selected.X - last.X) + Math.Abs(selected.Z - last.Z) < 1e-6)
                return false;

            const double step = 2.0 * Math.PI / Directions;
            double lastX = last.X - selected.X;
            double lastZ = last.Z - selected.Z;
            // The snap radius is a tenth of maxSpan held between 2 and 5, so maxSpan 30 gives 3.
            // The small addition to its square lets a corner exactly at the radius still be
            // accepted.
            double snapRadius = Math.Min(5.0, Math.Max(2.0, maxSpan * 0.1));
            double bestDistanceSquared = snapRadius * snapRadius + 1e-9;
            bool found = false;

            for (int lastDirection = 0; lastDirection < Directions; lastDirection++)
            {
                double lastUnitX = Math.Cos(lastDirection * step);
                double lastUnitZ = Math.Sin(lastDirection * step);
                for (int otherDirection = 0; otherDirection < Directions; otherDirection++)
                {
                    double otherUnitX = Math.Cos(otherDirection * step);
                    double otherUnitZ = Math.Sin(otherDirection * step);
                    // Solves last − selected = lastDistance·u − otherDistance·v by Cramer's rule.
                    // Parallel or opposite direction pairs have no unique solution and are
                    // skipped.
                    double determinant = lastUnitX * otherUnitZ - lastUnitZ * otherUnitX;
                    if (Math.Abs(determinant) < 1e-6) continue;
                    double lastDistance = (lastX * otherUnitZ - lastZ * otherUnitX) / determinant;
                    double otherDistance = (lastX * lastUnitZ - lastZ * lastUnitX) / determinant;
                    // Both legs must be at least 0.5 long, and only the leg from the selected
                    // stone is capped by maxSpan.
                    if (lastDistance < 0.5 || otherDistance < 0.5 || lastDistance > maxSpan + 1e-6)
                        continue;
                    var corner = new Point2(
                        selected.X + lastDistance * lastUnitX,
                        selected.Z + lastDistance * lastUnitZ);
                    double dx = corner.X - candidate.X;
                    double dz = corner.Z - candidate.Z;
                    double distanceSquared = dx * dx + dz * dz;
                    // The strict comparison keeps the first of equally near corners.
                    if (distanceSquared >= bestDistanceSquared) continue;
                    bestDistanceSquared = distanceSquared;
                    snapped = corner;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Returns false for an empty list. Each accepted corner already lies within its own snap
        /// radius, and the nearest across all draft stones wins.
        /// </summary>
        public static bool TrySnapCorner(Point2 selected, IReadOnlyList<Point2> draftStones,
                                         Point2 candidate, double maxSpan, out Point2 snapped)
        {
            snapped = candidate;
            bool found = false;
            double bestDistanceSquared = double.PositiveInfinity;
            foreach (var draft in draftStones)
            {
                Point2 corner;
                if (!TrySnapCorner(selected, draft, candidate, maxSpan, out corner)) continue;
                var dx = corner.X - candidate.X;
                var dz = corner.Z - candidate.Z;
                var distanceSquared = dx * dx + dz * dz;
                if (distanceSquared >= bestDistanceSquared) continue;
                bestDistanceSquared = distanceSquared;
                snapped = corner;
                found = true;
            }
            return found;
        }
    }
}
