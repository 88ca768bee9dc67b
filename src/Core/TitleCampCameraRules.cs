/*
 * Places a camera relative to a set of corner points so that all of them project inside a screen
 * window spanning leftEdge to rightEdge across and a fixed band vertically, with the camera
 * looking along the frame's centre ray.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    public static class TitleCampCameraRules
    {
        public readonly struct Point
        {
            public readonly float X, Y, Z;
            public Point(float x, float y, float z) { X = x; Y = y; Z = z; }
        }

        // Camera offset that keeps every corner inside the framed part of the view.
        public static Point Fit(IReadOnlyList<Point> corners, float verticalFov, float aspect, float rightEdge)
        {
            return Fit(corners, verticalFov, aspect, 0.04f, rightEdge);
        }

        // leftEdge and rightEdge are the screen fractions the artwork may occupy. The shorter
        // overload keeps a 4% left edge.
        public static Point Fit(IReadOnlyList<Point> corners, float verticalFov, float aspect,
            float leftEdge, float rightEdge)
        {
            if (corners == null || corners.Count == 0 || verticalFov <= 0 || verticalFov >= 179
                || aspect <= 0 || leftEdge < 0 || rightEdge - leftEdge < 0.04f || rightEdge > 1)
                throw new ArgumentOutOfRangeException();
            const float upper = 0.79999995f, spacing = 0.10f;
            float tan = (float)Math.Tan(verticalFov * Math.PI / 360.0), tanX = tan * aspect;
            float left = (2f * leftEdge - 1f) * tanX, right = (2f * rightEdge - 1f) * tanX, bottom = -0.36f * tan, top = upper * tan;
            float centreX = (left + right) * .5f, centreY = (bottom + top) * .5f, distance = 1f;
            foreach (Point point in corners)
            {
                // Each corner sets lower bounds on distance: at least 0.5 in front of the camera,
                // and inside each of the four frame sides; the largest wins, floored at 1, then
                // 0.10 is added. Example: one corner at the origin gives side bounds of 0, so
                // distance is 1 + 0.10, and the result is (-centreX·1.1, -centreY·1.1, -1.1).
                distance = Math.Max(distance, .5f - point.Z);
                distance = Math.Max(distance, (point.X - right * point.Z) / (right - centreX));
                distance = Math.Max(distance, (left * point.Z - point.X) / (centreX - left));
                distance = Math.Max(distance, (point.Y - top * point.Z) / (top - centreY));
                distance = Math.Max(distance, (bottom * point.Z - point.Y) / (centreY - bottom));
            }
            distance += spacing;
            return new Point(-centreX * distance, -centreY * distance, -distance);
        }
    }
}
