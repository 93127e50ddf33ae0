/*
 * Scatters points sampled from a logo mesh with curl noise and can pull them back toward a
 * spinning copy of the logo. Particles landing in a fading 32×32×32 density grid become cubes
 * wherever a cell passes 1. The constructor sets up particles and per-cell random caps, then runs
 * 100 warm-up updates with mesh attraction off before the first grid rebuild. Draw steps Update at
 * a fixed 60 per second of accumulated frame time, and rebuilds cubes only after at least one
 * step.
 */
using System.Linq;

namespace Lorsara.TG11
{
	using System.Collections.Generic;
	using Frontend4;
	using Frontend4.Utils;
	using Frontend4.VecMath;

	internal class CurlGrid : CubeRenderer {
		/// <summary>
		/// Rest positions of the particles; each update rotates them by the current spin to get
		/// each particle's target.
		/// </summary>
		private List<Vector3> mesh = new List<Vector3>();
		private List<Vector3> particles;
		private List<Vector3> velocities = new List<Vector3>();
		private Vector3 min;
		private Vector3 max;
		/// <summary>
		/// Each update multiplies every cell by 0.85, then adds 0.45 for each particle landing in
		/// it.
		/// </summary>
		private float[,,] grid = new float[32, 32, 32];
		/// <summary>
		/// One random value in [0,1) per cell, in the same i,j,k order AlignAndInvalidate walks, so
		/// each cell keeps a fixed size cap.
		/// </summary>
		private float[] r;
		private double SimTime;
		private double RenderTime;
		private double DemoTime;

		private Vector3[,,] Curl {
			get { return CurlNoise.Curl; }
		}

		public CurlGrid() : base("PelmelixDeferred.hlsl", "PelmelixAOV.hlsl") {

			particles = Resources.GetMesh("logo.psm").GetSolid().CreateParticles(0.5f, 0.05f);
			
			mesh.AddRange(particles);
			for (int i = 0; i < particles.Count; i++) {
				velocities.Add(new Vector3(0,0,0));
			}
			ArrayHelpers.MinMax(particles, out min, out max);

			for (int i = 0; i < particles.Count; i++) {
				CubePositionScale[i * 4 + 0] = particles[i].X * 10;
				CubePositionScale[i * 4 + 1] = particles[i].Y * 10;
				CubePositionScale[i * 4 + 2] = particles[i].Z * 10;
				CubePositionScale[i * 4 + 3] = (4 + FRand()) * 0.5f;

				CubeRotations[i * 4 + 0] = 1;
				CubeRotations[i * 4 + 1] = 0;
				CubeRotations[i * 4 + 2] = 0;
				CubeRotations[i * 4 + 3] = 0;
			}
			CubeCount = particles.Count;
			InvalidateCubes();

			r = new float[grid.GetLength(0) * grid.GetLength(1) * grid.GetLength(2)];
			for (int i = 0; i < r.Length; i++) {
				r[i] = Part.Rand.NextFloat();
			}

			// With randomize true, mesh force is 0 and curl force is 100, so the points only drift
			// apart. DemoTime is still 0, so the curl sample offsets stay at 0, about 4.55 and
			// about 0.71.
			for (int i = 0; i < 100; i++) {
				Update(true);
			}
			AlignAndInvalidate();
		}
		

		public void Update(bool randomize = false) {
			double xphase = System.Math.Sin(this.DemoTime) * 6;
			double yphase = System.Math.Sin(this.DemoTime+2) * 5;
			double zphase = System.Math.Sin(this.DemoTime+3) * 5;

			var meshForce = randomize ? 0 : Demo.GetFloat("MeshForce");
			var curlForce = randomize ? 100 : Demo.GetFloat("CurlForce");

			var logoSpinSpeed = Demo.GetFloat("LogoSpin");
			var meshspin = Quaternion.RotationAxis(new Vector3(0,1,0), (float)DemoTime * 0.17f * logoSpinSpeed);
			meshspin *= Quaternion.RotationAxis(new Vector3(0,0,1), (float)DemoTime * 0.50f * logoSpinSpeed);
			meshspin *= Quaternion.RotationAxis(new Vector3(1,0,0), (float)DemoTime * 0.34f * logoSpinSpeed);

			for (int i = 0; i < particles.Count; i++) {
				var curl = curlForce * 0.2f * Curl.GetWrap(
					(int)(particles[i].X*2 + xphase),
					(int)(particles[i].Y*2 + yphase),
					(int)(particles[i].Z*2 + zphase)
				);

				var target = Vector3.Transform(mesh[i], meshspin);
				var attr = target - particles[i];
				// The pull is a unit vector toward the target times meshForce, so its strength
				// does not grow with distance.
				curl += Vector3.Normalize(attr) * meshForce;

				velocities[i] += curl;
				velocities[i] *= 0.996f;
				// next is the offset to the target after this step's move. If it is longer, the
				// particle is heading away, so its velocity is reset to aim straight at the
				// target. Example: attr (1,0,0) with velocity (-100,0,0) gives next (1.018,0,0),
				// so velocity becomes (meshForce,0,0).
				if (meshForce > 0) {
					var next = attr - (velocities[i] * 0.00018f);
					if (next.Length() > attr.Length()) {
						velocities[i] = attr * meshForce;
					}
				}
				particles[i] += velocities[i] * 0.00018f;
			}

			// Decay happens before deposit. A cell hit by one particle on consecutive steps goes
			// 0.45, 0.8325, 1.1576, so it passes the cube threshold on the third step and
			// approaches 3.
			for (int i = 0; i < grid.GetLength(0); i++) {
				for (int j = 0; j < grid.GetLength(1); j++) {
					for (int k = 0; k < grid.GetLength(2); k++) {
						grid[i, j, k] *= 0.85f;
					}
				}
			}

			for (int i = 0; i < particles.Count; i++) {
				float scale = 5;
				// Five cells per unit, centred on cell 16. X = 1.0 maps to 21, and X = -3.3 gives
				// -0.5, which truncates to 0.
				int x = (int)(particles[i].X * scale + grid.GetLength(0) / 2);
				int y = (int)(particles[i].Y * scale + grid.GetLength(1) / 2);
				int z = (int)(particles[i].Z * scale + grid.GetLength(2) / 2);

				ArrayHelpers.SuperMod(x, grid.GetLength(0));
				ArrayHelpers.SuperMod(y, grid.GetLength(1));
				ArrayHelpers.SuperMod(z, grid.GetLength(2));

				if (x >= 0 && y >= 0 && z >= 0 && x < grid.GetLength(0) && y < grid.GetLength(1) && z < grid.GetLength(2)) {
					grid[x, y, z] += 0.45f;
				}
			}

		}
		

		public override void Draw(DrawOutput output) {
			bool simulated = false;
			// RenderTime gathers frame time and Update runs until SimTime catches up; for example,
			// a 0.05 s frame runs three steps. DemoTime restarts from Time each frame and advances
			// 1/60 per step.
			RenderTime += Demo.DeltaTime;
			DemoTime = Time;
			while (SimTime < RenderTime) {
				Update();
				simulated = true;
				SimTime += 1.0 / 60.0;
				DemoTime += 1.0 / 60.0;
			}
			if (simulated) {
				AlignAndInvalidate();
			}

			// The setting is truncated toward zero and clamped to -1..colors.Length-1. Only -1
			// selects the sine palette, so -0.5 still picks set 0.
			int colorSet = System.Math.Max(-1, System.Math.Min(CubeRenderer.colors.Length-1, (int)Demo.GetFloat("Colors")));
			for (int i = 0; i < MaxLightCount; i++) {
				float sineOffset = i * 2;

				LightPositions[i * 3 + 0] = (float)System.Math.Sin(Time * 0.13 + sineOffset * 0.545) * 125;
				LightPositions[i * 3 + 1] = (float)System.Math.Cos(Time * 0.16 + sineOffset * 0.654) * 125;
				LightPositions[i * 3 + 2] = (float)System.Math.Sin(Time * 0.10 + sineOffset * 0.86) * 125;
				LightColorSizes[i * 4 + 3] = (90 + (float)System.Math.Sin(Time * 0.4 + sineOffset) * 35) * 1.25f;

				if (colorSet >= 0) {
					LightColorSizes[i * 4 + 0] = colors[colorSet][i % colors[colorSet].Length].X;
					LightColorSizes[i * 4 + 1] = colors[colorSet][i % colors[colorSet].Length].Y;
					LightColorSizes[i * 4 + 2] = colors[colorSet][i % colors[colorSet].Length].Z;
				} else {
					LightColorSizes[i * 4 + 0] = 0.6f - (float)System.Math.Sin(i * 0.3) * 0.41f;
					LightColorSizes[i * 4 + 1] = 0.3f - (float)System.Math.Sin(i * 0.31) * 0.11f;
					LightColorSizes[i * 4 + 2] = 0.5f - (float)System.Math.Sin(i * 5.1 + 7.4) * 0.41f;
				}
			}

			LightCount = MaxLightCount;
			InvalidateLights();

			base.Draw(output);
		}

		private void AlignAndInvalidate() {
			CubeCount = 0;
			int count = 0;
			for (int i = 0; i < grid.GetLength(0); i++) {
				for (int j = 0; j < grid.GetLength(1); j++) {
					for (int k = 0; k < grid.GetLength(2); k++) {
						float val = grid[i, j, k];
						if (val > 1) {
							//align
							CubeRotations[CubeCount * 4 + 0] = 1; CubeRotations[CubeCount * 4 + 1] = 0; CubeRotations[CubeCount * 4 + 2] = 0; CubeRotations[CubeCount * 4 + 3] = 0;
							// Cells are 5 units apart and centred: cell 0 lands at -80 and cell 31
							// at 75.
							CubePositionScale[CubeCount * 4 + 0] = i * 5 - grid.GetLength(0) * 5 * 0.5f;
							CubePositionScale[CubeCount * 4 + 1] = j * 5 - grid.GetLength(1) * 5 * 0.5f;
							CubePositionScale[CubeCount * 4 + 2] = k * 5 - grid.GetLength(2) * 5 * 0.5f;
							// val*0.1 grows with density but is capped at 3.5 plus the cell's
							// random value, so a cell reaches its cap only once val is between 35
							// and 45.
							CubePositionScale[CubeCount * 4 + 3] = System.Math.Min(3.5f + r[count], val * 0.1f);
							CubeCount++;
						}
						count++;
					}
				}
			}
			InvalidateCubes();
		}
		
	}
}
