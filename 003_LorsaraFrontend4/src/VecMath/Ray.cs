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
            var p = new[] { Position.X, Position.Y, Position.Z };
            var d = new[] { Direction.X, Direction.Y, Direction.Z };
            var min = new[] { box.Minimum.X, box.Minimum.Y, box.Minimum.Z };
            var max = new[] { box.Maximum.X, box.Maximum.Y, box.Maximum.Z };
            for (int i = 0; i < 3; i++)
            {
                if (d[i] == 0)
                {
                    if (p[i] < min[i] || p[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - p[i]) / d[i], t2 = (max[i] - p[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            return true;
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
