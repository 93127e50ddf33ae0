using System;

namespace Lorsara.Frontend4.VecMath
{
    public struct BoundingSphere
    {
        public Vector3 Center;
        public float Radius;

        public BoundingSphere(Vector3 center, float radius)
        {
            Center = center;
            Radius = radius;
        }

        /// <summary>
        /// Centred on the points' bounding box, just large enough to hold them all.
        /// </summary>
        public static BoundingSphere FromPoints(Vector3[] points)
        {
            if (points.Length == 0) return new BoundingSphere(Vector3.Zero, 0);
            Vector3 min = points[0], max = points[0];
            foreach (var p in points)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            var center = (min + max) * 0.5f;
            float radius = 0;
            foreach (var p in points) radius = Math.Max(radius, (p - center).Length());
            return new BoundingSphere(center, radius);
        }

        /// <summary>
        /// True when the ray starts inside the sphere or passes through it ahead of its start.
        /// </summary>
        public bool Intersects(ref Ray ray)
        {
            var m = ray.Position - Center;
            float c = m.LengthSquared() - Radius * Radius;
            if (c <= 0) return true;
            float a = ray.Direction.LengthSquared();
            float b = Vector3.Dot(m, ray.Direction);
            if (b > 0) return false;
            return b * b - a * c >= 0;
        }
    }
}
