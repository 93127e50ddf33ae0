/*
 * Twists points sampled from a spike mesh, using rotations that lag more the farther a point is
 * from the origin. The twisted points are binned into a fading density grid that is drawn as
 * cubes. Draw runs Update once per frame with no fixed step, so the grid's decay and rebuild
 * follow the frame rate. The twist and the light positions are driven by demo settings rather than
 * time.
 */
using System.Linq;

namespace Lorsara.TG11
{
	using System.Collections.Generic;
	using Frontend4;
	using Frontend4.Utils;
	using Frontend4.VecMath;

	internal class Pelmelix : CubeRenderer {
		private List<Vector3> particles_src = new List<Vector3>();
		private List<Vector3> particles = new List<Vector3>();

		/// <summary>
		/// Each of the 200 rotations lags the previous one by 0.0025 in its twist parameters; each
		/// point picks one by its distance from the origin.
		/// </summary>
		private Quaternion[] rotations = new Quaternion[200];
		private Vector3 min;
		private Vector3 max;
		private float[,,] grid;
		private float maxLen;
		
		public Pelmelix() : base("PelmelixDeferredBramevanRules.hlsl", "PelmelixAOV.hlsl") {
			var s = Resources.GetMesh("spike.psm").GetSolid();
			particles = s.CreateParticles(15, 0.5f);

			ArrayHelpers.MinMax(particles, out min, out max);
			maxLen = ArrayHelpers.MaxLength(particles);
			// The grid is cubic, sized from the bounding box plus one extra cell; cells are one
			// unit wide and indexed from min.
			int gridSize = (int)((max-min).Max()) + 1;

			grid = new float[gridSize, gridSize, gridSize];
			particles_src.AddRange(particles);
		}

		double timex;
		double timey;
		double timez;
		
		public void Update() {
			for (int i = 0; i < grid.GetLength(0); i++) {
				for (int j = 0; j < grid.GetLength(1); j++) {
					for (int k = 0; k < grid.GetLength(2); k++) {
						// Decay 0.75 with a 0.085 deposit lets a steadily hit cell approach 0.34
						// per point. Passing the threshold of 2 therefore needs about six points
						// landing in the cell each step.
						grid[i, j, k] *= 0.75f;
					}
				}
			}

			timex = Demo.GetFloat("TwistSpeed");
			timey = Demo.GetFloat("TwistSpeedY");
			timez = Demo.GetFloat("TwistSpeedZ");

			for (int r = 0; r < rotations.Length; r++) {
				// These locals shadow the fields and subtract the per-rotation lag.
				var timex = this.timex - r * 0.0025;
				var timey = this.timey - r * 0.0025;
				var timez = this.timez - r * 0.0025;
				
				// Each axis angle is a sine times 2.5, so it stays within ±2.5 radians.
				rotations[r]  = Quaternion.RotationAxis(new Vector3(1, 0, 0), (float)System.Math.Sin(timex * 0.95+1.5) * 2.5f);
				rotations[r] *= Quaternion.RotationAxis(new Vector3(0, 1, 0), (float)System.Math.Sin(timey * 0.87+1.0) * 2.5f);
				rotations[r] *= Quaternion.RotationAxis(new Vector3(0, 0, 1), (float)System.Math.Sin(timez * 0.65+0.01) * 2.5f);
			}
			for (int i = 0; i < particles.Count; i++) {
				// A point at half of maxLen takes rotation 100 (lag 0.25). A point at maxLen would
				// give 200 and is clamped to 199.
				int rotationIndex = System.Math.Min(rotations.Length-1, (int)((particles_src[i].Length() / maxLen) * rotations.Length));
				particles[i] = Vector3.Transform(particles_src[i], rotations[rotationIndex]);
			}

			for (int i = 0; i < particles.Count; i++) {
				int x = (int)(particles[i].X - min.X);
				int y = (int)(particles[i].Y - min.Y);
				int z = (int)(particles[i].Z - min.Z);
				// Rotated points can leave the original bounding box; any whose cell falls outside
				// the grid is dropped.
				if (x >= 0 && y >= 0 && z >= 0 && x < grid.GetLength(0) && y < grid.GetLength(1) && z < grid.GetLength(2)) {
					grid[x, y, z] += 0.085f;
				}
			}
			
			CubeCount = 0;
			for (int i = 0; i < grid.GetLength(0); i++) {
				for (int j = 0; j < grid.GetLength(1); j++) {
					for (int k = 0; k < grid.GetLength(2); k++) {
						float val = grid[i, j, k];
						if (val > 2) {
							//align
							CubeRotations[CubeCount * 4 + 0] = 1; CubeRotations[CubeCount * 4 + 1] = 0; CubeRotations[CubeCount * 4 + 2] = 0; CubeRotations[CubeCount * 4 + 3] = 0;
							// Cubes are 5 units apart around the grid's centre. Their scale,
							// val*0.15, starts above 0.3 and caps at 5 once val reaches about
							// 33.3.
							CubePositionScale[CubeCount * 4 + 0] = i * 5 - grid.GetLength(0) * 5 * 0.5f;
							CubePositionScale[CubeCount * 4 + 1] = j * 5 - grid.GetLength(1) * 5 * 0.5f;
							CubePositionScale[CubeCount * 4 + 2] = k * 5 - grid.GetLength(2) * 5 * 0.5f;
							CubePositionScale[CubeCount * 4 + 3] = System.Math.Min(5, val * 0.15f);
							CubeCount++;
						}
					}
				}
			}
			InvalidateCubes();
		}
		
		public override void Draw(DrawOutput output) {
			Update();

			int colorSet = System.Math.Max(-1, System.Math.Min(CubeRenderer.colors.Length-1, (int)Demo.GetFloat("Colors")));
			float lightSpeed = Demo.GetFloat("LightSpeed");
			for (int i = 0; i < MaxLightCount; i++) {
				float sineOffset = i * 2;
				LightColorSizes[i * 4 + 3] = (90 + (float)System.Math.Sin(Time * 0.4 + sineOffset) * 35) * 1.25f;

				// Light positions depend only on the index and LightSpeed, within ±160 per axis.
				LightPositions[i * 3 + 0] = (float)System.Math.Sin(i * 0.3 + lightSpeed * 1.0) * 160;
				LightPositions[i * 3 + 1] = (float)System.Math.Cos(i * 0.67 - lightSpeed * 0.6) * 160;
				LightPositions[i * 3 + 2] = (float)System.Math.Sin(i * 0.5 + lightSpeed * 0.8) * 160;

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
	}
}
