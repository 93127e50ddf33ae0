/*
 * Builds ray-testable solids from triangle meshes and provides small geometry helpers. GetPoints
 * pulls positions out of a mesh's vertex buffer and GetTriangles decodes its 16- or 32-bit index
 * buffer; CreateSolid pairs them, and GetSolid caches the result per mesh. A Solid tests a ray
 * against its bounding sphere, then triangle by triangle, and a world-space ray is first moved
 * into object space through the inverted transform.
 */
namespace Lorsara.Frontend4.Utils
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	
	using Lorsara.Frontend4.VecMath;
	using Lorsara.Frontend4.Psg;

	public static class SolidHelpers
	{
		public static Vector3 Abs (this Vector3 v)
		{
			return new Vector3 (Math.Abs (v.X), Math.Abs (v.Y), Math.Abs (v.Z));
		}
		
		public static float Max (this Vector3 v)
		{
			return Math.Max (v.X, Math.Max (v.Y, v.Z));
		}
		
		public static float Avg(this Vector3 v)
		{
			// Multiplies by a constant slightly above one third instead of dividing by three, so
			// the result is approximately the mean of the components.
			return (v.X + v.Y + v.Z) * 0.333334f;
		}
		
		public static unsafe Vector3[] GetPoints (this Mesh mesh)
		{
			// Attributes and Layout are indexed in parallel: Layout entry i describes where
			// attribute i lives in the vertex buffers.
			for (int i = 0; i < mesh.Attributes.Length; i++)
			{
				if (mesh.Attributes[i].Semantic == "Position") {
					if (mesh.Layout[i].Format != Format.RGB_32_32_32_Float)
						throw new ArgumentException ("Positions must be RGB_32_32_32_Float", "mesh");

					Vector3[] points = new Vector3[mesh.VertexCount];
			
					fixed(byte *bytes = mesh.VertexBuffers[mesh.Layout[i].Buffer].Data) {
						// Vertex k is read at the attribute offset plus k times the buffer stride;
						// with offset 12 and stride 32, vertex 2 starts at byte 76, and its three
						// floats are read from there.
						uint offset = (uint)mesh.Layout[i].Offset;
						for (int k = 0; k < points.Length; k++) {
							float *vb = (float*)(bytes + offset);
							points[k] = new Vector3 (vb[0],vb[1],vb[2]);
							offset += mesh.VertexBuffers[mesh.Layout[i].Buffer].Stride;
						}
					}
				
					return points;
				}
			}
			throw new ArgumentException("Position semantic not found", "mesh");
		}
		
		/// <summary>
		/// Indices are read as unsigned shorts, from 0 to 65535.
		/// </summary>
		public unsafe static int[] ShortsToTriangles (byte[] data, uint count)
		{
			int[] triangles = new int[count];
			fixed(byte *bytes = data) {
				ushort *ib = (ushort*)bytes;
				
				// count is the number of indices, not triangles, so count 6 reads the first 12
				// bytes as two triangles.
				for (int idx = 0; idx < count; idx++)
					triangles[idx] = ib[idx];
			}
			return triangles;
		}

		public unsafe static int[] IntsToTriangles (byte[] data, uint count)
		{
			int[] triangles = new int[count];
			fixed(byte *bytes = data) {
				int *ib = (int*)bytes;
				
				for (int idx = 0; idx < count; idx++)
					triangles[idx] = ib[idx];
			}
			return triangles;
		}
		
		public static int[] GetTriangles (this Mesh mesh)
		{
			if (mesh.PrimitiveType != PrimitiveType.Triangles)
				throw new ArgumentException ("Must be a triangle mesh", "mesh");
			
			// Stride is the index size in bytes and selects the decoder; any other size is
			// rejected.
			if (mesh.IndexBuffer.Stride == 2)
				return ShortsToTriangles (mesh.IndexBuffer.Data, mesh.IndexCount);

			if (mesh.IndexBuffer.Stride == 4)
				return IntsToTriangles (mesh.IndexBuffer.Data, mesh.IndexCount);

			throw new ArgumentException ("Indices must be Shorts or Ints", "mesh");
		}

		public static Solid CreateSolid (this Mesh mesh)
		{
			return new Solid (mesh.GetPoints (), mesh.GetTriangles ());
		}
		
		static Dictionary<Mesh,Solid> solids =  new Dictionary<Mesh,Solid>();
		
		public static Solid GetSolid (this Mesh mesh)
		{
			Solid solid;
			
			// The first call for a mesh builds and stores its solid; later calls return the stored
			// one without rereading buffers.
			if (!solids.TryGetValue (mesh, out solid)) {
				solid = CreateSolid (mesh);
				solids.Add (mesh, solid);
			}
			return solid;
		}
	}
	
	public struct LineSegment
	{
		public Vector3 A,B;
		
		public LineSegment (Vector3 a, Vector3 b)
		{
			A = a;
			B = b;
		}
		
		public float LengthSquared
		{
			get { return (B-A).LengthSquared (); }
		}
		
		public float Length
		{
			get { return (B-A).Length (); }
		}
		
		public Vector3 Direction
		{
			get { return Vector3.Normalize (B - A); }
		}
		
		public Vector3 Position
		{
			get { return A; }
		}
		
		public static explicit operator Ray (LineSegment l)
		{
			return new Ray (l.Position, l.Direction);
		}
	}
	
	public struct Triangle
	{
		public Vector3 A,B,C;

		public Triangle (Vector3 a, Vector3 b, Vector3 c)
		{
			A = a;
			B = b;
			C = c;
		}
		
		public float Area ()
		{
		    float w, p, q, s;
		    w = (C - B).Length ();
		    p = (C - A).Length ();
		    q = (B - A).Length ();
		    s = (w + p + q)*0.5f;
		    // Heron's formula: s is half the perimeter, so a 3-4-5 triangle gives s = 6 and area
		    // sqrt(6*3*2*1) = 6.
		    return (float)Math.Sqrt (s * (s - w) * (s - p) * (s - q));
		}
		
		public Vector3 Barycentric (float u, float v)
		{
			return Vector3.Barycentric (A, B, C, u, v);
		}
	}
	
	public struct Solid
	{
		public readonly BoundingSphere ObjectSphere;
		public readonly Vector3[] ObjectPoints;
		public readonly int[] Triangles;

		public int TriangleCount
		{
			// Triangles holds three indices per triangle, so nine indices give three triangles.
			get { return Triangles.Length/3; }
		}
		
		public Triangle GetTriangle (int i)
		{
			return new Triangle (ObjectPoints[Triangles[i*3+0]],
			                     ObjectPoints[Triangles[i*3+1]],
			                     ObjectPoints[Triangles[i*3+2]]);
		}
		
		public Solid (Vector3[] points, int[] tris)
		{
			Triangles = tris;
			ObjectPoints = points;
			ObjectSphere = BoundingSphere.FromPoints (points);
		}
		
		public bool Intersects (ref Ray ray, out float distance)
		{
			// The sphere test skips all triangle work for a missed solid; each triangle's
			// axis-aligned box is checked before the exact test, and the first triangle hit ends
			// the search.
			if (ObjectSphere.Intersects(ref ray)) {
				for (int i = 0; i < Triangles.Length; i+=3) {
					Vector3 v0 = ObjectPoints[Triangles[i]];
					Vector3 v1 = ObjectPoints[Triangles[i+1]];
					Vector3 v2 = ObjectPoints[Triangles[i+2]];
					
					BoundingBox bb = new BoundingBox (Vector3.Min(v0,Vector3.Min(v1,v2)),Vector3.Max(v0,Vector3.Max(v1,v2)));
					if (ray.Intersects (ref bb) && ray.Intersects (ref v0, ref v1, ref v2, out distance))
						return true;
				}
			}
			distance = 0;
			return false;
		}
		
		public BoundingSphere GetWorldSphere(ref Matrix4 transform)
		{
			// The largest scale component is used so the sphere still encloses the points under
			// non-uniform scaling; scale (2,1,3) turns radius 4 into 12.
			float scale = transform.ScaleVector.Max ();
			Vector3 center = ObjectSphere.Center;
			Vector3.TransformCoordinate (ref center, ref transform, out center);
			return new BoundingSphere (center, ObjectSphere.Radius * scale);
		}
		
		public bool Intersects (ref Ray wsRay, ref Matrix4 transform, out float distance)
		{
			Matrix4 inv;
			Matrix4.Invert (ref transform, out inv);
			Ray msRay = wsRay;
			
			// The position is transformed as a point, including translation, while the direction
			// is transformed as a normal without translation, so the ray is expressed in the
			// solid's object space.
			Vector3.TransformCoordinate (ref msRay.Position, ref inv, out msRay.Position);
			Vector3.TransformNormal (ref msRay.Direction, ref inv, out msRay.Direction);
			return Intersects (ref msRay, out distance);
		}
	}
}
