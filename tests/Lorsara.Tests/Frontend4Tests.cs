/*
 * Unit tests of the Frontend4 library. PSG scenes and PSM meshes are built in memory with
 * PsgWriter and read back through Loader, then the parameters, splines, solids and helpers are
 * checked against hand-worked values. LoadSampleScene feeds the first test; the other tests build
 * their own inputs. Most checks go through the two Near overloads, which allow an absolute error
 * of 1e-4 per component because the results come from float matrix and spline arithmetic.
 */
using System;
using System.Collections.Generic;
using Lorsara.Frontend4;
using Lorsara.Frontend4.Psg;
using Lorsara.Frontend4.Utils;
using Lorsara.Frontend4.VecMath;
using Xunit;

namespace Lorsara.Tests
{
	public class Frontend4Tests
	{
		/// <summary>
		/// A unit tetrahedron made of the origin and one point on each axis. Three of its faces lie
		/// on the coordinate planes, so rays parallel to an axis give round distances.
		/// </summary>
		static readonly Vector3[] Tetra = { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) };
		/// <summary>
		/// Four triangles of three indices each; the first, 0 2 1, is the face at z = 0.
		/// TriangleCount and the GetTriangles round trip are compared with this array.
		/// </summary>
		static readonly int[] TetraIndices = { 0, 2, 1, 0, 1, 3, 0, 3, 2, 1, 2, 3 };

		static void Near(float expected, float actual) { Assert.InRange(actual, expected - 1e-4f, expected + 1e-4f); }
		static void Near(Vector3 e, Vector3 a) { Near(e.X, a.X); Near(e.Y, a.Y); Near(e.Z, a.Z); }

		/// <summary>
		/// Params: 0 float spline 0..2 s, 1 vec3 constant axis, 2 rotation, 3 sampled vec3, 4 translation,
		/// 5 parent world (constant), 6 node (local = rotation, combined = parent world), 7 string,
		/// 8 vec4 spline, 9 list of floats animated by 0.
		/// </summary>
		static Scene LoadSampleScene()
		{
			var w = new PsgWriter("PSG", 2);
			w.Item(100).Mesh(Tetra, TetraIndices, 2);
			// Param 0 has two keys: angle 0 at time 0.0 and π at time 2.0. At time 1 it is
			// therefore π/2, which the node check in the first test relies on.
			w.Item(8); w.W.Write((sbyte)1); w.W.Write((sbyte)1); w.W.Write(2); w.W.Write(0.0); w.W.Write(0f); w.W.Write(2.0); w.W.Write((float)Math.PI);
			w.Item(1); w.W.Write((sbyte)3); w.V3(new Vector3(0, 0, 1));
			w.Item(3); w.W.Write(1); w.W.Write(0);
			// Param 3 starts at 1.0 s, takes 10 samples a second and has three samples. Its span
			// of 3 / 10 = 0.3 s gives the EndTime of 1.3 that is checked later.
			w.Item(9); w.W.Write((sbyte)3); w.W.Write(1.0); w.W.Write(10.0); w.W.Write(3); w.V3(new Vector3(1, 0, 0)).V3(new Vector3(2, 0, 0)).V3(new Vector3(3, 0, 0));
			w.Item(2); w.W.Write(3);
			w.Item(1); w.W.Write((sbyte)5); w.M4(Matrix4.Translation(new Vector3(10, 0, 0)));
			// Param 6 joins params 2 and 5. The first test expects the rotation to apply first and
			// the parent translation after it.
			w.Item(6); w.W.Write(2); w.W.Write(5);
			w.Item(1); w.W.Write((sbyte)6); w.Utf16("hello");
			w.Item(8); w.W.Write((sbyte)1); w.W.Write((sbyte)4); w.W.Write(1); w.W.Write(0.5); w.W.Write(1f); w.W.Write(2f); w.W.Write(3f); w.W.Write(4f);
			w.Item(7); w.W.Write((sbyte)1); w.W.Write(2); w.W.Write(5f); w.W.Write(6f); w.W.Write(1); w.W.Write(1); w.W.Write(0);
			// Item(-1) closes the parameter list; the node tree is written after it.
			w.Item(-1);
			// root: transform 6, a drawable with "name" = 7 on mesh 0, a bezier spline, one child
			w.Ascii("root"); w.W.Write(1); w.W.Write(6);
			w.Item(1); w.W.Write(1); w.Ascii("name"); w.W.Write(7); w.W.Write(0);
			w.Item(2); w.W.Write((byte)1); w.W.Write(2); w.V3(Vector3.Zero).V3(new Vector3(1, 1, 1));
			w.Item(-1);
			// Root has one child.
			w.W.Write(1);
			w.Ascii("child"); w.W.Write(1); w.W.Write(4);
			// The child's NURBS spline has one control point at the origin, knots 0 and 1 and
			// degree 3, and the first test reads these back.
			w.Item(2); w.W.Write((byte)2); w.W.Write(1); w.V3(Vector3.Zero); w.W.Write(1); w.W.Write(1f); w.W.Write(2); w.W.Write(0f); w.W.Write(1f); w.W.Write(3);
			w.Item(-1);
			// The child has no children, which ends the tree.
			w.W.Write(0);
			return Loader.LoadPsg(w.Done());
		}

		[Fact]
		public void LoadPsgReadsMeshesParametersAndNodeTree()
		{
			var scene = LoadSampleScene();
			Assert.Single(scene.Meshes);
			Assert.Equal(4u, scene.Meshes[0].VertexCount);
			Assert.Equal("root", scene.Root.Name);
			// The drawable's "name" parameter resolves to the string constant, param 7.
			Assert.Equal("hello", scene.Root.Drawables[0].Parameters["name"].DynamicValue);
			Assert.IsType<BezierSpline>(scene.Root.Splines[0]);
			var child = scene.Root.Children[0];
			Assert.Equal("child", child.Name);
			var nurbs = Assert.IsType<NurbsSpline>(child.Splines[0]);
			Assert.Equal(3, nurbs.Degree);
			Assert.Equal(new[] { 0f, 1f }, nurbs.Knots);

			// The node's value is local (rotation about Z) then the parent world (translation by 10 in X).
			var node = scene.Root.Transforms[0];
			// The node is animated through param 0, so it takes that spline's time range of 0 to 2
			// s.
			Assert.True(node.IsAnimated);
			Assert.Equal(0.0, node.StartTime);
			Assert.Equal(2.0, node.EndTime);
			// At 1.0 the angle is π/2. (1, 0, 0) turns to (0, 1, 0) about Z, then the parent's
			// translation moves it to (10, 1, 0).
			Assert.True(node.Update(1.0));
			Near(new Vector3(10, 1, 0), Vector3.TransformCoordinate(new Vector3(1, 0, 0), node.Value));
			Assert.True(node.Update(1.0)); // dirty until validated
			node.Validate();
			// Once the node is validated, updating to the same time reports no change.
			Assert.False(node.Update(1.0));

			// Sampled animation: start 1, 10 fps, 3 values, clamped at both ends.
			var translation = child.Transforms[0];
			Assert.Equal(1.0, translation.StartTime);
			Assert.Equal(1.3, translation.EndTime, 6);
			// Time 1.15 is 1.5 sample periods in, and the expected value is the second sample, (2,
			// 0, 0).
			translation.Update(1.15);
			Near(new Vector3(2, 0, 0), Vector3.TransformCoordinate(Vector3.Zero, translation.Value));
			// Time 9 is past the end at 1.3, so the last sample holds.
			translation.Update(9);
			Near(new Vector3(3, 0, 0), Vector3.TransformCoordinate(Vector3.Zero, translation.Value));
		}

		[Fact]
		public void AnimatedParametersFollowTime()
		{
			var spline = new LinearSplineFloat();
			// The keys are (0, 0) and (2, 10), so at time 1, halfway, the value is 5.
			spline.AddKey(0, 0);
			spline.AddKey(2, 10);
			var param = new LinearSplineParamFloat(spline);
			Assert.Equal(0f, param.Value);
			Assert.False(param.Update(0)); // the start time is already sampled
			Assert.True(param.Update(1));
			Assert.Equal(5f, param.Value);
			Assert.Equal(10f, spline.Sample(5.0)); // held past the last key

			var floats = new ListParam<float>();
			floats.Values.AddRange(new[] { 1f, 2f });
			// Entry 1 of the list is driven by param, while entry 0 keeps its value of 1.
			floats.AnimatedValues.Add(1, param);
			Assert.True(floats.IsAnimated);
			// The list's time range comes from its animated entry: 0 to 2.
			Assert.Equal(0.0, floats.StartTime);
			Assert.Equal(2.0, floats.EndTime);
			// Validating param first clears the change left by Update(1). The list's Update(2) is
			// then checked on a fresh change to time 2, where entry 1 becomes 10.
			param.Validate();
			Assert.True(floats.Update(2));
			Assert.Equal(new[] { 1f, 10f }, floats.Value);

			// Each linear spline type is keyed at times 0 and 1, so sampling at 0.5 gives the
			// midpoint of the two values.
			var v2 = new LinearSplineVector2(); v2.AddKey(0, new Vector2(0, 0)); v2.AddKey(1, new Vector2(2, 4));
			Assert.Equal(new Vector2(1, 2), v2.Sample(0.5));
			var v3 = new LinearSplineVector3(); v3.AddKey(0, Vector3.Zero); v3.AddKey(1, new Vector3(2, 4, 6));
			Near(new Vector3(1, 2, 3), v3.Sample(0.5));
			var v4 = new LinearSplineVector4(); v4.AddKey(0, new Vector4(0, 0, 0, 0)); v4.AddKey(1, new Vector4(2, 4, 6, 8));
			Assert.Equal(new Vector4(1, 2, 3, 4), v4.Sample(0.5));
			// A matrix spline between translations by 0 and 4 in X gives a translation by 2 at
			// 0.5.
			var m = new LinearSplineMatrix4(); m.AddKey(0, Matrix4.Translation(Vector3.Zero)); m.AddKey(1, Matrix4.Translation(new Vector3(4, 0, 0)));
			Near(new Vector3(2, 0, 0), Vector3.TransformCoordinate(Vector3.Zero, m.Sample(0.5)));

			// The axis has length 2, yet the expected result is that of a unit Z axis. A quarter
			// turn about Z takes X to Y whatever the axis length.
			var axis = new Constant<Vector3>(new Vector3(0, 0, 2));
			var rotation = new Rotation(axis, new Constant<float>((float)Math.PI / 2));
			// The rotation is built from constants only, so it is not animated.
			Assert.False(rotation.IsAnimated);
			Near(new Vector3(0, 1, 0), Vector3.TransformCoordinate(new Vector3(1, 0, 0), rotation.Value));
			// Scaling (1, 1, 1) gives the scale factors themselves, and ScaleVector reads them
			// back.
			var scale = new Scale(new Constant<Vector3>(new Vector3(2, 3, 4)));
			Near(new Vector3(2, 3, 4), Vector3.TransformCoordinate(new Vector3(1, 1, 1), scale.Value));
			Near(new Vector3(2, 3, 4), scale.Value.ScaleVector);
		}

		[Fact]
		public void LoaderRejectsBadInput()
		{
			// A PSG header with 3 in place of 2 is rejected. A file tagged PSG is also rejected by
			// LoadPsm.
			var badMagic = new PsgWriter("PSG", 3).Done();
			Assert.Contains("Invalid PSG", Assert.Throws<Exception>(() => Loader.LoadPsg(badMagic)).Message);
			Assert.Contains("Invalid PSM", Assert.Throws<Exception>(() => Loader.LoadPsm(new PsgWriter("PSG", 1).Done())).Message);

			// Item 1 followed by the byte 7 is a constant kind the loader does not accept.
			var badConstant = new PsgWriter("PSG", 2).Item(1);
			badConstant.W.Write((sbyte)7);
			Assert.Contains("Constant: Unsupported", Assert.Throws<Exception>(() => Loader.LoadPsg(badConstant.Done())).Message);

			// Item kind 5 is not accepted as a parameter; nothing more is written after it.
			var badParam = new PsgWriter("PSG", 2).Item(5);
			Assert.Contains("Unsupported Param Type", Assert.Throws<Exception>(() => Loader.LoadPsg(badParam.Done())).Message);

			// A translation must point at a Vector3 parameter, not a float.
			var wrongType = new PsgWriter("PSG", 2).Item(1);
			// Param 0 is a float constant and param 1 is a translation that points at it. The file
			// ends there, and the expected message shows that the loader fails on that reference.
			wrongType.W.Write((sbyte)1); wrongType.W.Write(1f);
			wrongType.Item(2); wrongType.W.Write(0);
			Assert.Contains("expected type (Vector3)", Assert.Throws<Exception>(() => Loader.LoadPsg(wrongType.Done())).Message);
		}

		[Fact]
		public void KeyframedSplineKeepsKeysSorted()
		{
			var s = new LinearSplineFloat();
			// An empty spline has no key to the left of any time.
			Assert.Equal(-1, s.FindLeftIndex(0));
			s.AddKey(1, 10);
			s.AddKey(3, 30);
			// Keys at times 1 and 3 already exist, so the key at time 2 goes between them, at
			// index 1.
			Assert.Equal(1, s.AddKey(2, 20));
			// With key times 1, 2 and 3, time 0.5 lies before the first key, 2.5 after key 1 and 9
			// after the last key.
			Assert.Equal(-1, s.FindLeftIndex(0.5));
			Assert.Equal(1, s.FindLeftIndex(2.5));
			Assert.Equal(2, s.FindLeftIndex(9));
			Assert.Equal(0, s.FindNearestIndex(0));
			// Time 2.6 is 0.4 from key 2 (time 3) and 0.6 from key 1, so key 2 is the nearest.
			Assert.Equal(2, s.FindNearestIndex(2.6));
			// Before the first key, that key's value of 10 is returned.
			Assert.Equal(10f, s.FindValue(0));

			// Moving key 0 past the others reinserts it at the end.
			Assert.Equal(2, s.SetTime(0, 5));
			Assert.Equal(new[] { 2.0, 3.0, 5.0 }, new[] { s.GetTime(0), s.GetTime(1), s.GetTime(2) });
			// The moved key keeps its value of 10 at its new index.
			Assert.Equal(10f, s.GetValue(2));
			s.SetValue(0, 0);
			// Key 0 (time 2) now holds 0 and key 1 (time 3) holds 30, so halfway between them
			// gives 15.
			Assert.Equal(15f, s.Sample(2.5));
			// Removing the key at time 5 leaves times 2 and 3, so time 9 now lies after index 1.
			s.RemoveKey(2);
			Assert.Equal(2, s.KeyCount);
			Assert.Equal(1, s.FindLeftIndex(9));
			s.ClearKeys();
			Assert.Equal(0, s.KeyCount);
		}

		[Fact]
		public void SolidFromMeshIsPickedByRays()
		{
			// 16-bit indices run up to 65535.
			Assert.Equal(new[] { 40000, 1 }, SolidHelpers.ShortsToTriangles(new byte[] { 0x40, 0x9C, 1, 0 }, 2));
			// Both index sizes must give the same triangles and the same picking results.
			foreach (var indexSize in new[] { 2, 4 })
			{
				var mesh = Loader.LoadPsm(new PsgWriter("PSM", 1).Mesh(Tetra, TetraIndices, indexSize).Done());
				Assert.Equal(TetraIndices, mesh.GetTriangles());
				var solid = mesh.CreateSolid();
				Assert.Equal(Tetra, solid.ObjectPoints);
				Assert.Equal(4, solid.TriangleCount);

				float distance;
				var hit = new Ray(new Vector3(0.2f, 0.2f, -1), new Vector3(0, 0, 1));
				// The ray starts 1 unit below the z = 0 face and inside its triangle, so the hit
				// is at distance 1.
				Assert.True(solid.Intersects(ref hit, out distance));
				Near(1, distance);
				var miss = new Ray(new Vector3(2, 2, -1), new Vector3(0, 0, 1));
				Assert.False(solid.Intersects(ref miss, out distance));
				// A ray pointing away from the solid finds no hit, even though the line through it
				// crosses the tetrahedron.
				var away = new Ray(new Vector3(0.2f, 0.2f, -1), new Vector3(0, 0, -1));
				Assert.False(solid.Intersects(ref away, out distance));

				// In world space the solid is moved by 10 in X and scaled by 2.
				var world = Matrix4.Scaling(new Vector3(2, 2, 2)) * Matrix4.Translation(new Vector3(10, 0, 0));
				// In object space this ray starts at (0.2, 0.2, -2.5). In world space it is 5
				// units from the z = 0 face.
				var wsHit = new Ray(new Vector3(10.4f, 0.4f, -5), new Vector3(0, 0, 1));
				Assert.True(solid.Intersects(ref wsHit, ref world, out distance));
				Near(5, distance);
				// The object-space ray at x = 0.2 passes beside the moved solid.
				Assert.False(solid.Intersects(ref hit, ref world, out distance));
				var sphere = solid.GetWorldSphere(ref world);
				Near(Vector3.TransformCoordinate(solid.ObjectSphere.Center, world), sphere.Center);
				// Uniform scaling by 2 doubles the radius.
				Near(solid.ObjectSphere.Radius * 2, sphere.Radius);
			}
		}

		[Fact]
		public void MeshWithoutPositionsOrTrianglesIsRejected()
		{
			var mesh = Loader.LoadPsm(new PsgWriter("PSM", 1).Mesh(Tetra, TetraIndices, 2).Done());
			// Renaming the position attribute leaves no positions to read.
			mesh.Attributes[0].Semantic = "Normal";
			Assert.Throws<ArgumentException>(() => mesh.GetPoints());
			// A stride of 1 is neither of the index sizes used above.
			mesh.IndexBuffer.Stride = 1;
			Assert.Throws<ArgumentException>(() => mesh.GetTriangles());
			// A mesh of lines is expected to fail as well.
			mesh.PrimitiveType = PrimitiveType.Lines;
			Assert.Throws<ArgumentException>(() => mesh.GetTriangles());
		}

		[Fact]
		public void TimerAndFpsCounterMeasureFrames()
		{
			var timer = new Timer();
			// The bounds of 0.015 s to 5 s around a 20 ms sleep allow for timer resolution and for
			// a slow machine.
			System.Threading.Thread.Sleep(20);
			timer.Update();
			Assert.InRange(timer.Interval, 0.015, 5);
			// On the first Update, all the time so far is one interval.
			Assert.Equal(timer.Time, timer.Interval);
			timer.Reset();
			timer.Update();
			// After Reset the time restarts near 0.
			Assert.InRange(timer.Time, 0, 0.015);
			// It keeps running after a reset.
			System.Threading.Thread.Sleep(20);
			timer.Update();
			Assert.InRange(timer.Interval, 0.015, 5);

			var fps = new FpsCounter(1.0);
			// Fps is -1 until a rate has been measured.
			Assert.Equal(-1.0, fps.Fps);
			bool changed = false;
			// 60 frames of 0.017 s add up to 1.02 s, past the 1 s window. Any count of such frames
			// over their summed time gives 1 / 0.017 ≈ 58.82.
			for (int i = 0; i < 60; i++) changed |= fps.Update(0.017);
			Assert.True(changed);
			Assert.InRange(fps.Fps, 58.8, 58.9);
		}

		[Fact]
		public void FormatSizes()
		{
			// Three 32-bit floats take 12 bytes. The depth-stencil format of 32, 8 and 24 bits
			// takes 64 bits, which is 8 bytes.
			Assert.Equal(12u, Format.RGB_32_32_32_Float.SizeInBytes());
			Assert.Equal(8u, FormatTools.SizeInBytes(Format.DSX_32_8_24_Float_UInt_Typeless));
			// Block-compressed and unknown formats have no size per element, so both throw.
			Assert.Throws<Exception>(() => Format.Compressed_BC1.SizeInBytes());
			Assert.Throws<Exception>(() => Format.Unknown.SizeInBytes());
		}

		[Fact]
		public void CameraProjectsTargetToCentreAndCornersOnViewRays()
		{
			// The camera looks from (1, 2, 3) along +X at (11, 2, 3), with +Z up, a 60 degree
			// field of view and clip planes at 1 and 100.
			var camera = new Camera { Position = new Vector3(1, 2, 3), Target = new Vector3(11, 2, 3), Up = new Vector3(0, 0, 1), FOV = 60, ZNear = 1, ZFar = 100 };
			var centre = Vector3.TransformCoordinate(camera.Target, camera.ViewProjection);
			// The target lies on the view axis, so it projects to the centre of clip space.
			Near(0, centre.X);
			Near(0, centre.Y);
			// The frustum corners lie on the far plane, at depth 1, and on the corners of the [-1,
			// 1] square.
			Near(1, Vector3.TransformCoordinate(camera.BottomLeftFrustum, camera.ViewProjection).Z);
			Near(new Vector3(-1, -1, 1), Vector3.TransformCoordinate(camera.BottomLeftFrustum, camera.ViewProjection));
			Near(new Vector3(1, -1, 1), Vector3.TransformCoordinate(camera.BottomRightFrustum, camera.ViewProjection));
			Near(new Vector3(-1, 1, 1), Vector3.TransformCoordinate(camera.TopLeftFrustum, camera.ViewProjection));
			// Up is +Z: a point above the target lands in the upper half.
			Assert.True(Vector3.TransformCoordinate(new Vector3(11, 2, 4), camera.ViewProjection).Y > 0);
		}
	}
}
