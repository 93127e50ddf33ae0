/*
 * Samples points on a solid's triangles; the fixed seed gives the same points on every call.
 */
namespace Lorsara.TG11
{
	using System.Collections.Generic;
	using Frontend4.Utils;
	using Frontend4.VecMath;

	internal static class ParticleHelpers
	{
		public static List<Vector3> CreateParticles(this Solid s, float countFactor, float scaleFactor = 1)
		{
			var random = new System.Random(0);

			List<Vector3> positions = new List<Vector3>();

			for (int i = 0; i < s.TriangleCount; i++)
			{
				Triangle tri = s.GetTriangle(i);

				float area= tri.Area();

				float count = area * countFactor;
				// The count is truncated per triangle: area 10 with factor 0.5 gives 5 points, but
				// area 1.9 gives none.
				for (int j = 0; j < (int)count; j++)
				{
					float a = (float)random.NextDouble();
					float b = (float)random.NextDouble();
					// Weights a·b and a−a·b are non-negative and sum to a, which is below 1.
					positions.Add(tri.Barycentric(a*b, a-a*b) * scaleFactor);
				}
			}

			return positions;
		}
	}
}
