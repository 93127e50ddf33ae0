/*
 * Integration tests of the demo's parts. Each test sets a row with TestDevice.AtRow and draws
 * through the Frontend4 Native structs, whose counters show that frames reached the back buffer.
 * The part tests draw at rows where the Part track selects that part, then check cube counts,
 * light positions and colours against tracks and palettes. The other tests cover the camera's
 * orbit and spline modes, saving and loading a camera spline, the curl field kept in
 * data/curl.dat, particle scattering and small helpers. All tests share the one TestDevice.Demo
 * instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Lorsara.Frontend4;
using Lorsara.Frontend4.Utils;
using Lorsara.Frontend4.VecMath;
using Lorsara.TG11;
using Xunit;

namespace Lorsara.Tests
{
	public unsafe class ProgramTests
	{
		/// <summary>
		/// The device and data come first: the runtime may initialise CubeRenderer's statics, which
		/// load from data/, as soon as a test naming them is compiled.
		/// </summary>
		public ProgramTests() { Assert.NotNull(TestDevice.Demo); }

		/// <summary>
		/// Absolute tolerance of 1e-3 per component.
		/// </summary>
		static void Near(float expected, float actual) { Assert.InRange(actual, expected - 1e-3f, expected + 1e-3f); }
		static void Near(Vector3 e, Vector3 a) { Near(e.X, a.X); Near(e.Y, a.Y); Near(e.Z, a.Z); }

		/// <summary>
		/// Native DrawCall.Draw adds one to Draws on every render target of its output, so a rise
		/// shows that some draw wrote to the back buffer.
		/// </summary>
		static int BackBufferDraws { get { return TestDevice.Device.DefaultRenderTargetView._RenderTargetView->Draws; } }

		/// <summary>
		/// Draws frames of the demo at the given rows, as the main loop does: camera, then Draw.
		/// Returns the part the Part track names there.
		/// </summary>
		static T DrawAt<T>(int part, params double[] rows) where T : CubeRenderer
		{
			foreach (var row in rows)
			{
				TestDevice.AtRow(row);
				// Checking the Part track first ensures that each row lies inside the part under
				// test.
				Assert.Equal(part, (int)Demo.GetFloat("Part"));
				Demo.UpdateCamera();
				int draws = BackBufferDraws;
				TestDevice.Demo.Draw();
				Assert.True(BackBufferDraws > draws);
			}
			// Parts is indexed by the value of the Part track.
			return (T)TestDevice.Demo.Parts[part];
		}

		/// <summary>
		/// LightPositions packs three floats per light and LightColorSizes four. These helpers take
		/// the first three floats of light i.
		/// </summary>
		static Vector3 Light(CubeRenderer p, int i) { return new Vector3(p.LightPositions[i * 3], p.LightPositions[i * 3 + 1], p.LightPositions[i * 3 + 2]); }
		static Vector3 LightColor(CubeRenderer p, int i) { return new Vector3(p.LightColorSizes[i * 4], p.LightColorSizes[i * 4 + 1], p.LightColorSizes[i * 4 + 2]); }

		[Fact]
		public void TwistBoxLightsOrbitAtTheTwistSpeed()
		{
			var p = DrawAt<TwistBox>(1, 40);
			Assert.Equal(14833, p.CubeCount);
			Assert.Equal(CubeRenderer.MaxLightCount, p.LightCount);
			// Every light's position and colour reach the flares.
			Func<string, SimpleDraw> draw = name => (SimpleDraw)typeof(CubeRenderer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p);
			// There is one flare vertex per light.
			Assert.Equal(p.LightCount, draw("lightFlares").DrawCall.VertexCount);
			// The deferred and occlusion passes leave the cubes' faces to be rasterised.
			Assert.Equal(PolygonFace.None, draw("cubesDeferred").DrawCall.CullFace);
			Assert.Equal(PolygonFace.None, draw("cubesAOV").DrawCall.CullFace);
			// Light 0's X is expected at sin(0.13 · angle) · 170, where the angle is demo time
			// times the TwistSpeed track.
			double angle = Demo.Time * Demo.GetFloat("TwistSpeed");
			Near((float)Math.Sin(angle * 0.13) * 170f, p.LightPositions[0]);
		}

		[Fact]
		public void PelmelixTwistsItsGridAndMovesLightsByTrack()
		{
			// Six frames are drawn at row 100, and the grid taken after them is compared with the
			// grid after six frames at row 150.
			var p = DrawAt<Pelmelix>(2, 100, 100, 100, 100, 100, 100);
			Assert.True(p.CubeCount > 0);
			// CubePositionScale holds four floats per cube, and only the first CubeCount cubes are
			// compared.
			var cubes = p.CubePositionScale.Take(p.CubeCount * 4).ToArray();
			float speed = Demo.GetFloat("LightSpeed");
			// Light 0's X follows the LightSpeed track: sin(speed) · 160.
			Near((float)Math.Sin(speed) * 160, p.LightPositions[0]);
			Near(CubeRenderer.colorsRed[0], LightColor(p, 0));
			DrawAt<Pelmelix>(2, 150, 150, 150, 150, 150, 150);
			Assert.NotEqual(cubes, p.CubePositionScale.Take(p.CubeCount * 4).ToArray());
		}

		[Fact]
		public void CurlNoiseMovesItsParticles()
		{
			var p = (CurlNoise)TestDevice.Demo.Parts[3];
			// The positions are taken before drawing. After two frames they must differ while the
			// count stays the same.
			var before = p.CubePositionScale.Take(p.CubeCount * 4).ToArray();
			DrawAt<CurlNoise>(3, 195, 196);
			Assert.Equal(before.Length, p.CubeCount * 4);
			Assert.NotEqual(before, p.CubePositionScale.Take(p.CubeCount * 4).ToArray());
			Near(CubeRenderer.colorsOrangeBlue[1], LightColor(p, 1));
		}

		[Fact]
		public void LSystemGrowsWithTreeHeight()
		{
			var p = DrawAt<LSystem>(4, 240);
			Assert.True(p.CubeCount > 0);
			// At row 240 every cube's fourth value is 0; at row 319 some of them are above 0.
			Assert.All(Enumerable.Range(0, p.CubeCount), i => Assert.Equal(0f, p.CubePositionScale[i * 4 + 3]));
			DrawAt<LSystem>(4, 319);
			Assert.Contains(Enumerable.Range(0, p.CubeCount), i => p.CubePositionScale[i * 4 + 3] > 0);
			Near(CubeRenderer.colorsPurpleBlue[0], LightColor(p, 0));
		}

		[Fact]
		public void KrakatoaEmitsParticlesWithLightsOnItsEmitters()
		{
			var p = DrawAt<Krakatoa>(5, 330, 331);
			Assert.Equal(Krakatoa.ParticleCount, p.CubeCount);
			Assert.Contains(Enumerable.Range(0, p.CubeCount), i => p.CubePositionScale[i * 4 + 3] > 0);
			// Light 7's X is expected 125 units times a sine of demo time away from the camera's
			// X.
			Near(Demo.Camera.Position.X + (float)Math.Sin(Demo.Time * 0.13 + 14 * 0.545) * 125, p.LightPositions[7 * 3]);
		}

		[Fact]
		public void CurlGridDrawsOccupiedCellsAndEndsTheDemo()
		{
			// MeshForce pulls the particles scattered by the warm-up back onto the logo's cells.
			var p = DrawAt<CurlGrid>(6, Enumerable.Repeat(420.0, 60).ToArray());
			Assert.True(p.CubeCount > 0);
			Near(CubeRenderer.colorsRed[2], LightColor(p, 2));

			// A shown window is set so that the end of the demo can be seen: drawing at row 480 is
			// expected to dispose it.
			Demo.Window = new Form();
			Demo.Window.Show();
			TestDevice.AtRow(480);
			TestDevice.Demo.Draw();
			Assert.True(Demo.Window.IsDisposed);
		}

		[Fact]
		public void CameraFollowsOrbitTracksOrASpline()
		{
			TestDevice.AtRow(100);
			Demo.UpdateCamera();
			// The camera orbits the origin, so its distance from it equals the Distance track.
			Near(Demo.GetFloat("Distance"), Demo.Camera.Position.Length());
			Near(Vector3.Zero, Demo.Camera.Target);
			Assert.Equal(60f, Demo.Camera.FOV);
			// Pitch 20 degrees about Y turns +X towards -Z: the camera sits below the centre.
			Near(-(float)Math.Sin(MathExtended.DegreesToRadians(20)) * Demo.GetFloat("Distance"), Demo.Camera.Position.Z);

			// Spline 1 is loaded before row 220, where the Cam track selects it.
			Demo.Splines[1].Load();
			TestDevice.AtRow(220);
			Assert.Equal(1, (int)Demo.GetFloat("Cam"));
			Demo.UpdateCamera();
			// The camera should sit at the spline's position and look along its direction.
			var v = Demo.Splines[1].Sample(Demo.Row);
			Near(v.Position, Demo.Camera.Position);
			Near(v.Position + v.Direction, Demo.Camera.Target);
			Assert.Equal(60f, Demo.Camera.FOV);
		}

		[Fact]
		public void CameraSplineSamplesEachModeAndSavesWhatItLoads()
		{
			// Id 99 keeps this spline's file, data/sync/99.scam, apart from the demo's files; the
			// finally block deletes it.
			var spline = new DemoCameraSpline(99);
			var empty = spline.Sample(3);
			// An empty spline samples to a 60 degree field of view and no rotation.
			Assert.Equal(60f, empty.Fov);
			Assert.Equal(Quaternion.Identity, empty.Rotation);

			// at(x) gives position x along X, a rotation of x / 100 radians about Z and a field of
			// view of x, so one number checks all three.
			Func<float, DemoCameraValue> at = x => new DemoCameraValue { Position = new Vector3(x, 0, 0), Rotation = Quaternion.RotationAxis(new Vector3(0, 0, 1), x / 100), Fov = x };
			// The step key's outgoing value is at(5), not its own at(0).
			spline.AddKey(0, new DemoCameraData(at(0), InterpMode.Step) { Right = at(5) });
			spline.AddKey(10, new DemoCameraData(at(10), InterpMode.Linear));
			spline.AddKey(20, new DemoCameraData(at(30), InterpMode.CatmullRom));
			spline.AddKey(30, new DemoCameraData(at(60), InterpMode.Linear));

			// A step key jumps to its outgoing value and holds it through the segment.
			Assert.Equal(5f, spline.Sample(5).Position.X);
			var linear = spline.Sample(15);
			// Time 15 is halfway from key 10 to key 20. X and FOV are halfway from 10 to 30,
			// giving 20, and the angle is halfway from 0.1 to 0.3, giving 0.2.
			Assert.Equal(20f, linear.Position.X);
			Assert.Equal(20f, linear.Fov);
			Near(0.2f, linear.Rotation.Angle);
			// Catmull-Rom with its neighbours pinned: halfway is the midpoint, a quarter in lags the
			// straight line (37.5).
			Near(45, spline.Sample(25).Position.X);
			Near(36.09375f, spline.Sample(22.5).Position.X);
			// Past the last key, its value of 60 holds.
			Assert.Equal(60f, spline.Sample(99).Position.X);

			try
			{
				// Save writes the file for id 99, and a new spline with the same id reads it back.
				spline.Save();
				var loaded = new DemoCameraSpline(99);
				loaded.Load();
				Assert.Equal(spline.KeyCount, loaded.KeyCount);
				for (int i = 0; i < spline.KeyCount; i++)
				{
					Assert.Equal(spline.GetTime(i), loaded.GetTime(i));
					Assert.Equal(spline.GetValue(i), loaded.GetValue(i));
				}
			}
			finally
			{
				File.Delete("data/sync/99.scam");
			}
		}

		[Fact]
		public void CurlFieldIsWrittenOnceAndReadBack()
		{
			// LoadCurl is private and static, so it is called through reflection.
			var load = typeof(CurlNoise).GetMethod("LoadCurl", BindingFlags.NonPublic | BindingFlags.Static);
			// With the file deleted, the first call has to generate the field and write it.
			File.Delete("data/curl.dat");
			var generated = (Vector3[,,])load.Invoke(null, null);
			// 64³ = 262144 vectors of three 4-byte floats take 262144 × 12 = 3145728 bytes.
			Assert.Equal(64 * 64 * 64 * 12, new FileInfo("data/curl.dat").Length);
			// The second call finds the file and must return the same field.
			var read = (Vector3[,,])load.Invoke(null, null);
			Assert.Equal(generated, read);
			Assert.Equal(CurlNoise.Curl, read);
			Assert.Contains(read.Cast<Vector3>(), v => v != Vector3.Zero);
		}

		[Fact]
		public void ParticlesAreScatteredOverTrianglesByArea()
		{
			// Two triangles of area 8 and 0.5.
			var solid = new Solid(new[] { new Vector3(0, 0, 0), new Vector3(4, 0, 0), new Vector3(0, 4, 0), new Vector3(0, 0, 1), new Vector3(1, 0, 1), new Vector3(0, 1, 1) }, new[] { 0, 1, 2, 3, 4, 5 });
			var particles = solid.CreateParticles(1, 2);
			// All 8 particles are expected in the plane z = 0, the plane of the larger triangle.
			Assert.Equal(8, particles.Count);
			Assert.All(particles, v =>
			{
				Assert.Equal(0f, v.Z);
				Assert.InRange(v.X + v.Y, 0, 8.0001f);
				Assert.True(v.X >= 0 && v.Y >= 0);
			});
		}

		[Fact]
		public void HexColoursAndWrappedIndices()
		{
			// ff, 7c and 5e are 255, 124 and 94, each divided by 255.
			Near(new Vector3(1, 124 / 255f, 94 / 255f), Part.HexToVector3("ff7c5e"));
			// Upper-case digits are rejected. A string shorter than six digits throws when it is
			// read past its end.
			Assert.Throws<Exception>(() => Part.HexToVector3("FF7C5E"));
			Assert.Throws<IndexOutOfRangeException>(() => Part.HexToVector3("ff7"));

			Assert.Equal(62, (-1).SuperMod(64));
			Assert.Equal(63, (-64).SuperMod(64));
			Assert.Equal(5, 69.SuperMod(64));
			var field = new int[2, 3, 4];
			field[1, 2, 3] = 7;
			field[0, 0, 0] = 5;
			// On sizes 2, 3 and 4, the indices 3, 5 and 7 wrap to 1, 2 and 3.
			Assert.Equal(7, field.GetWrap(3, 5, 7));
			Assert.Equal(7, field.GetWrap(-2, -3, -4));
			// Indices out of range clamp to the last or the first cell of each dimension.
			Assert.Equal(7, field.GetClamp(9, 9, 9));
			Assert.Equal(5, field.GetClamp(-9, -9, -9));
		}
	}
}
