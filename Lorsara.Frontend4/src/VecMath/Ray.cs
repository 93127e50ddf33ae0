using System;

namespace Lorsara.Frontend4.VecMath
{
    public struct Ray
    {
        public Vector3 Position;
        public Vector3 Direction;

        public Ray(Vector3 position, Vector3 direction)
        {
            Position = position;
            Direction = direction;
        }

        /// <summary>
        /// Slab test: true when the ray, ahead of its start, passes through the box.
        /// </summary>
        public bool Intersects(ref BoundingBox box)
        {
            float near = 0, far = float.MaxValue;
            return Slab(Position.X, Direction.X, box.Minimum.X, box.Maximum.X, ref near, ref far)
                && Slab(Position.Y, Direction.Y, box.Minimum.Y, box.Maximum.Y, ref near, ref far)
                && Slab(Position.Z, Direction.Z, box.Minimum.Z, box.Maximum.Z, ref near, ref far);
        }

        /// <summary>
        /// Narrows near..far to where the ray lies between min and max on one axis; false when empty.
        /// </summary>
        static bool Slab(float p, float d, float min, float max, ref float near, ref float far)
        {
            if (d == 0) return p >= min && p <= max;
            float t1 = (min - p) / d, t2 = (max - p) / d;
            near = Math.Max(near, Math.Min(t1, t2));
            far = Math.Min(far, Math.Max(t1, t2));
            return near <= far;
        }

        /// <summary>
        /// Möller-Trumbore; distance is along the ray in units of Direction's length, 0 on a miss.
        /// </summary>
        public bool Intersects(ref Vector3 v0, ref Vector3 v1, ref Vector3 v2, out float distance)
        {
            distance = 0;
            var e1 = v1 - v0;
            var e2 = v2 - v0;
            var p = Vector3.Cross(Direction, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1.0f / det;
            var s = Position - v0;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0 || u > 1) return false;
            var q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(Direction, q) * inv;
            if (v < 0 || u + v > 1) return false;
            float t = Vector3.Dot(e2, q) * inv;
            if (t < 0) return false;
            distance = t;
            return true;
        }
    }
}
