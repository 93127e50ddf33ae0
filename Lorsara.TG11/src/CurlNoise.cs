/*
 * Drives a particle effect: points sampled from a mesh are pulled toward a slowly rotating target
 * copy of that mesh while a fixed 64×64×64 vector field pushes them around. The field is built
 * once per process. LoadCurl reads it from a cache file, or if that fails, builds it from seeded
 * noise through AddNoise, Blur3D and Derivate3D and writes the cache. Draw advances the simulation
 * in fixed 1/60 s Update steps, copies positions into the cube renderer's packed per-cube arrays
 * and animates the lights before the base draw. The ArrayHelpers extensions supply wrapped or
 * clamped grid lookups and bounds over particle lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Lorsara.Frontend4.VecMath;
using Lorsara.Frontend4.Utils;
using Lorsara.Frontend4;
using Lorsara.Frontend4.Psg;

namespace Lorsara.TG11 {
	static class ArrayHelpers {
		/// <summary>
		/// Maps x into 0..y-1 for positive y, and y of zero throws DivideByZeroException. A
		/// negative x maps to y - ((-x) % y) - 1, so with y = 64, -1 gives 62 and -64 gives 63.
		/// </summary>
		public static int SuperMod(this int x, int y) {
			if(x < 0) {
				int x0 = y - ((-x) % y);
				return x0 - 1;
			}
			return x % y;
		}
		
		/// <summary>
		/// Wraps each index by its own dimension length, so Blur3D, Derivate3D and Update can
		/// sample a grid with any integer coordinates.
		/// </summary>
		public static T GetWrap<T>(this T[,,] field, int x, int y, int z) {
			x = x.SuperMod(field.GetLength(0));
			y = y.SuperMod(field.GetLength(1));
			z = z.SuperMod(field.GetLength(2));
			return field[x, y, z];
		}

		/// <summary>
		/// Clamps each index to the nearest edge cell instead of wrapping it.
		/// </summary>
		public static T GetClamp<T>(this T[,,] field, int x, int y, int z) {
			if(x < 0) { x = 0; }
			if(y < 0) { y = 0; }
			if(z < 0) { z = 0; }
			if(x >= field.GetLength(0)) { x = field.GetLength(0) - 1; }
			if(y >= field.GetLength(1)) { y = field.GetLength(1) - 1; }
			if(z >= field.GetLength(2)) { z = field.GetLength(2) - 1; }
			return field[x, y, z];
		}

		/// <summary>
		/// Gives component-wise bounds of the list. An empty list throws on particles[0].
		/// </summary>
		public static void MinMax(this List<Vector3> particles, out Vector3 min, out Vector3 max) {
			min = particles[0];
			max = particles[0];
			for(int ii = 1; ii < particles.Count; ++ii) {
				min = Vector3.Min(min, particles[ii]);
				max = Vector3.Max(max, particles[ii]);
			}
		}

		/// <summary>
		/// Returns the largest vector length in the list. Like MinMax, it needs at least one
		/// element.
		/// </summary>
		public static float MaxLength(this List<Vector3> particles) {
			float max = particles[0].Length();
			for(int ii = 1; ii < particles.Count; ++ii) {
				max = Math.Max(max, particles[ii].Length());
			}
			return max;
		}
	}
	
	class CurlNoise : CubeRenderer {
		/// <summary>
		/// Built once when the class is first used. If LoadCurl throws while writing its cache, the
		/// exception surfaces as a TypeInitializationException.
		/// </summary>
		public static readonly Vector3[, ,] Curl = LoadCurl();


		public static void Fill(float[, ,] field, float value) {
			for(int zz = 0; zz < field.GetLength(2); ++zz) {
				for(int yy = 0; yy < field.GetLength(1); ++yy) {
					for(int xx = 0; xx < field.GetLength(0); ++xx) {
						field[xx, yy, zz] = value;
					}
				}
			}
		}

		public static void AddNoise(Random rand, float[, ,] field, float amp) {
			for(int zz = 0; zz < field.GetLength(2); ++zz) {
				for(int yy = 0; yy < field.GetLength(1); ++yy) {
					for(int xx = 0; xx < field.GetLength(0); ++xx) {
						field[xx, yy, zz] += (float)rand.NextDouble() * amp;
					}
				}
			}
		}

		/// <summary>
		/// Blurs over a 5×5×5 neighbourhood with wrapped edges. Each offset weighs 1/(d² + 2), so
		/// the centre counts 0.5 and a corner (d² = 12) counts 1/14, and dividing by the summed
		/// weights keeps a constant field constant. src and dst must be separate arrays of equal
		/// size, since src is read while dst is written.
		/// </summary>
		public static void Blur3D(float[, ,] src, float[, ,] dst) {
			for(int zz = 0; zz < src.GetLength(2); ++zz) {
				for(int yy = 0; yy < src.GetLength(1); ++yy) {
					for(int xx = 0; xx < src.GetLength(0); ++xx) {
						float value = 0, scale = 0;
						for(int z = -2; z < 3; ++z) {
							for(int y = -2; y < 3; ++y) {
								for(int x = -2; x < 3; ++x) {
									var s = 1.0f / (x * x + y * y + z * z + 2);
									value += src.GetWrap(xx + x, yy + y, zz + z) * s;
									scale += s;
								}
							}
						}
						dst[xx, yy, zz] = value / scale;
					}
				}
			}
		}

		/// <summary>
		/// Takes backward differences along each axis, wrapping at the low edge, then scales them
		/// by amp and clamps each component to -128..127.
		/// </summary>
		public static void Derivate3D(float[,,] src, Vector3[,,] dst, float amp) {
			for(int zz = 0; zz < src.GetLength(2); ++zz) {
				for(int yy = 0; yy < src.GetLength(1); ++yy) {
					for(int xx = 0; xx < src.GetLength(0); ++xx) {
						float x = (src[xx, yy, zz] - src.GetWrap(xx - 1, yy, zz)) * amp;
						float y = (src[xx, yy, zz] - src.GetWrap(xx, yy - 1, zz)) * amp;
						float z = (src[xx, yy, zz] - src.GetWrap(xx, yy, zz - 1)) * amp;
						x = Math.Max(-128, Math.Min(127, x));
						y = Math.Max(-128, Math.Min(127, y));
						z = Math.Max(-128, Math.Min(127, z));
						dst[xx, yy, zz] = new Vector3(x, y, z);
					}
				}
			}
		}

		/// <summary>
		/// Random is seeded with 0, so each generation repeats the same noise sequence.
		/// </summary>
		public static void GenerateCurl(Vector3[,,] curl) {
			var rand = new Random(0);
			var field = new float[curl.GetLength(0), curl.GetLength(1), curl.GetLength(2)];
			var temp = new float[curl.GetLength(0), curl.GetLength(1), curl.GetLength(2)];
			Fill(field, 0);
			Fill(temp, 0);

			// Adds eight octaves of noise with amplitude 1/(ii + 1), from 1 down to 0.125, and
			// smooths each with two blur passes. The field→temp→field ping-pong leaves the result
			// in field, so earlier octaves end up blurred more than later ones.
			for(int ii = 0; ii < 8; ++ii) {
				AddNoise(rand, field, 1 / (ii + 1.0f));
				Blur3D(field, temp);
				Blur3D(temp, field);
			}
			
			// Two more passes smooth the last octave before the gradient is taken with a scale of
			// 8000.
			Blur3D(field, temp);
			Blur3D(temp, field);

			Derivate3D(field, curl, 1.0f * 8000);
		}

		static Vector3[, ,] LoadCurl() {
			// The file has no header, so its layout depends on this 64³ size and on x varying
			// fastest.
			var curl = new Vector3[64, 64, 64];

			try {
				using(var s = new FileStream("data/curl.dat", FileMode.Open)) {
					var r = new BinaryReader(s);
					for(int zz = 0; zz < curl.GetLength(2); ++zz) {
						for(int yy = 0; yy < curl.GetLength(1); ++yy) {
							for(int xx = 0; xx < curl.GetLength(0); ++xx) {
								curl[xx, yy, zz] = BinaryReaderHelpers.ReadVector3(r);
							}
						}
					}
				}
			} catch(Exception) {
				// Any failure while opening or reading lands here, including a missing or short
				// file. GenerateCurl overwrites every cell, so partly read data is discarded, and
				// the cache is rewritten as X, Y, Z floats in the same loop order the reader uses.
				GenerateCurl(curl);

				using(var s = new FileStream("data/curl.dat", FileMode.Create)) {
					var w = new BinaryWriter(s);
					for(int zz = 0; zz < curl.GetLength(2); ++zz) {
						for(int yy = 0; yy < curl.GetLength(1); ++yy) {
							for(int xx = 0; xx < curl.GetLength(0); ++xx) {
								w.Write(curl[xx, yy, zz].X);
								w.Write(curl[xx, yy, zz].Y);
								w.Write(curl[xx, yy, zz].Z);
							}
						}
					}
				}
			}

			return curl;
		}
		
		/// <summary>
		/// Per-particle state, indexed in parallel with mesh[0], mesh[1], random and the cube
		/// arrays, which hold four floats per particle.
		/// </summary>
		List<Vector3> particles = new List<Vector3>();
		List<Vector3> velocities = new List<Vector3>();
		/// <summary>
		/// XYZ accumulate the applied force and W its magnitude, all damped each step. Update turns
		/// them into the cube's rotation axis and amount.
		/// </summary>
		List<Vector4> rotVelo = new List<Vector4>();

		
		/// <summary>
		/// Two target point sets. Update reads mesh[sel][pi] for every particle, so both must hold
		/// at least particles.Count points.
		/// </summary>
		List<Vector3>[] mesh = new List<Vector3>[2];
		Vector3 min, max;
		/// <summary>
		/// Per-particle multiplier on the size pulse, set to 1 + 0.5 × a random draw.
		/// </summary>
		List<float> random = new List<float>();

		public CurlNoise() : base("PelmelixDeferred.hlsl", "PelmelixAOV.hlsl") {
			mesh[0] = Resources.GetMesh("struct.psm").GetSolid().CreateParticles(0.05f, 0.05f);
			mesh[1] = Resources.GetMesh("struct.psm").GetSolid().CreateParticles(0.05f, 0.05f);
			
			// Removes random points until both meshes have the same count, so an index pi refers
			// to a point in each.
			int min_count = Math.Min(mesh[0].Count, mesh[1].Count);
			var rand = new Random(0);
			for(int mi = 0; mi < mesh.Length; ++mi) {
				while(mesh[mi].Count > min_count) {
					mesh[mi].RemoveAt(rand.Next(mesh[mi].Count - 1));
				}
			}
			
			
			// Particles start on mesh[0], at rest, with rotation state (1, 0, 0, 0).
			particles.AddRange(mesh[0]);
			for(int pi = 0; pi < particles.Count; ++pi) {
				velocities.Add(new Vector3(0.0f, 0.0f, 0.0f));
				rotVelo.Add(new Vector4(1.0f, 0.0f, 0.0f, 0.0f));
				random.Add(1.0f + 0.5f * (float)Rand.NextDouble());
			}
			
			particles.MinMax(out min, out max);

			// Each cube slot packs x, y, z and scale. Positions are drawn ten times larger than
			// they are simulated.
			for(int pi = 0; pi < particles.Count; ++pi) {
				CubePositionScale[pi * 4 + 0] = particles[pi].X * 10;
				CubePositionScale[pi * 4 + 1] = particles[pi].Y * 10;
				CubePositionScale[pi * 4 + 2] = particles[pi].Z * 10;
				CubePositionScale[pi * 4 + 3] = (FRand() * 2 + 4) * 0.3f;
				CubeRotations[pi * 4 + 0] = 1;
				CubeRotations[pi * 4 + 1] = 0;
				CubeRotations[pi * 4 + 2] = 0;
				CubeRotations[pi * 4 + 3] = 0;
			}

			this.CubeCount = particles.Count;
			this.InvalidateCubes();
		}

		double SimTime = 0;
		double RenderTime = 0;
		double DemoTime;

		/// <summary>
		/// One fixed simulation step, called from Draw.
		/// </summary>
		public void Update() {
			float mforce = Demo.GetFloat("MeshForce");
			float cforce = Demo.GetFloat("CurlForce");

			// Holding reset forces a pure pull back to the mesh (mesh force 100, curl 0) even
			// while paused. Otherwise a paused demo skips the step.
			if(Demo.ResetButtonDown) {
				mforce = 100;
				cforce = 0;
			} else if(!Demo.IsPlaying()) {
				return;
			}

			// Sinusoidal offsets in DemoTime slide the curl lookup through the field. Positions
			// are doubled and truncated to grid cells, so X = 3.7 with xofs = 5.2 reads cell
			// (int)12.6 = 12.
			double xofs = Math.Sin(DemoTime) * 12;
			double yofs = Math.Sin(DemoTime + 2) * 20;
			double zofs = Math.Sin(DemoTime + 3) * 20;

			// The target mesh turns about Y at 0.1 rad per demo second, and sel is clamped to a
			// valid mesh index.
			var rot = Quaternion.RotationAxis(new Vector3(0, 1, 0), (float)DemoTime * 0.1f);
			var sel = Math.Max(0, Math.Min(mesh.Length - 1, (int)Demo.GetFloat("Mesh")));
			for(int pi = 0; pi < particles.Count; ++pi) {
				Vector3 force = cforce * 0.2f * Curl.GetWrap((int)(particles[pi].X * 2 + xofs), (int)(particles[pi].Y * 2 + yofs), (int)(particles[pi].Z * 2 + zofs));
				Vector3 com = Vector3.Transform(mesh[sel][pi], rot) - particles[pi];
				// The pull toward the target point has a fixed strength of mforce at any distance.
				// The velocity then loses 0.4% per step.
				force += Vector3.Normalize(com) * mforce;
				velocities[pi] += force;
				velocities[pi] *= 0.996f;
				// Positions move by velocity × 0.00018 per step. If that move would leave the
				// particle farther from its target than it is now, the velocity is replaced by the
				// offset times mforce, aimed straight at the target.
				if(mforce > 0) {
					var rmnorm = com - velocities[pi] * 0.00018f;
					if(rmnorm.Length() > com.Length()) {
						velocities[pi] = com * mforce;
					}
				}

				// The Vector4 is a struct copy, so it must be written back to the list.
				var rvelo = rotVelo[pi];
				rvelo.X += force.X;
				rvelo.Y += force.Y;
				rvelo.Z += force.Z;
				rvelo.W += force.Length();
				rvelo *= 0.996f;
				rotVelo[pi] = rvelo;

				var rot0 = new Vector3(CubeRotations[pi * 4 + 0], CubeRotations[pi * 4 + 1], CubeRotations[pi * 4 + 2]);
				var rot1 = new Vector3(rvelo.X, rvelo.Y, rvelo.Z);
				// The cube's rotation axis eases 20% per step toward the direction of accumulated
				// force. Its angle term is the damped force magnitude divided by 250.
				var rmix = rot0 * 0.80f + Vector3.Normalize(rot1) * 0.20f;
				CubeRotations[pi * 4 + 0] = rmix.X;
				CubeRotations[pi * 4 + 1] = rmix.Y;
				CubeRotations[pi * 4 + 2] = rmix.Z;
				CubeRotations[pi * 4 + 3] = rvelo.W / 250;

				// Scale relaxes toward five times the added term. With random = 1 that term is 0.2
				// to 0.4, so the steady scale lies between 1 and 2.
				CubePositionScale[pi * 4 + 3] *= 0.8f;
				CubePositionScale[pi * 4 + 3] += 0.20f + (float)(Math.Sin(force.Length()) * 0.5f + 0.5f) * 0.2f * random[pi];

				// Integrates position last, after the velocity and overshoot handling.
				particles[pi] += velocities[pi] * 0.00018f;
			}
		}

		/// <summary>
		/// Runs Update in fixed 1/60 s steps until simulated time catches up with the accumulated
		/// render time. A 50 ms frame gives about three steps, and a 5 ms frame often none.
		/// DemoTime restarts at Time each frame and advances per step.
		/// </summary>
		public override void Draw(DrawOutput output) {
			bool needupdate = false;
			this.RenderTime += this.DeltaTime;
			DemoTime = Time;
			while(this.SimTime < this.RenderTime) {
				Update();
				needupdate = true;
				this.SimTime += 1.0 / 60.0;
				DemoTime += 1.0 / 60.0;
			}

			// The cube buffers are refreshed only when at least one step ran.
			if(needupdate) {
				for(int pi = 0; pi < particles.Count; ++pi) {
					CubePositionScale[pi * 4 + 0] = particles[pi].X * 10;
					CubePositionScale[pi * 4 + 1] = particles[pi].Y * 10;
					CubePositionScale[pi * 4 + 2] = particles[pi].Z * 10;
				}
				this.InvalidateCubes();
			}


			// -1 selects the procedural colours below, and larger values clamp to the last
			// palette.
			int colorSel = Math.Max(-1, Math.Min(colors.Length - 1, (int)Demo.GetFloat("Colors")));

			// Each light orbits inside a ±125 box with its own phase. Its size, 90 ± 35 scaled by
			// 1.25, spans 68.75 to 156.25, and palette colours repeat every palette-length lights.
			for(int li = 0; li < MaxLightCount; ++li) {
				float lof = li * 2f;
				LightPositions[li * 3 + 0] = (float)(Math.Sin(Time * 0.13 + lof * 0.545) * 125);
				LightPositions[li * 3 + 1] = (float)(Math.Cos(Time * 0.16 + lof * 0.654) * 125);
				LightPositions[li * 3 + 2] = (float)(Math.Sin(Time * 0.1 + lof * 0.86) * 125);
				LightColorSizes[li * 4 + 3] = (90 + (float)Math.Sin(Time * 0.4 + lof) * 35) * 1.25f;
				if(colorSel >= 0) {
					LightColorSizes[li * 4 + 0] = colors[colorSel][li % colors[colorSel].Length].X;
					LightColorSizes[li * 4 + 1] = colors[colorSel][li % colors[colorSel].Length].Y;
					LightColorSizes[li * 4 + 2] = colors[colorSel][li % colors[colorSel].Length].Z;
				} else {
					LightColorSizes[li * 4 + 0] = 0.6f - (float)Math.Sin(li * 0.3) * 0.41f;
					LightColorSizes[li * 4 + 1] = 0.3f - (float)Math.Sin(li * 0.31) * 0.11f;
					LightColorSizes[li * 4 + 2] = 0.5f - (float)Math.Sin(li * 5.1 + 7.4f) * 0.41f;
				}
			}
			LightCount = MaxLightCount;
			InvalidateLights();

			base.Draw(output);
		}
	}

}
