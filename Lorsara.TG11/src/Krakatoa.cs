/*
 * Seven emitters ride a looping path and spray particles into a 20,000-slot ring. After a short
 * launch phase each particle drifts through curl noise, and the whole ring is drawn as cubes. Draw
 * steps Update at a fixed 60 per second of accumulated frame time and copies every slot into the
 * cube buffers after any step. It also places one light on each emitter and circles the remaining
 * lights around the camera.
 */
using System.Linq;

namespace Lorsara.TG11
{
	using Frontend4;
	using Frontend4.Utils;
	using Frontend4.VecMath;

	internal static class RandomHelpers {
		public static float NextFloat(this System.Random r) {
			return (float)r.NextDouble();
		}
		/// <summary>
		/// Maps NextDouble's [0,1) onto [-1,1).
		/// </summary>
		public static float NextFloatSigned(this System.Random r) {
			return ((float)r.NextDouble() * 2) - 1;
		}
	}

	internal class Krakatoa : CubeRenderer {
		private double SimTime;
		private double RenderTime;
		private double DemoTime;

		public const int ParticleCount = 20000;
		public struct Particle {
			public Vector3 Position;
			public Vector3 Velocity;
			public float Age;
			public float Size;
		}
		/// <summary>
		/// index walks the slots in order, so each spawn overwrites the oldest slot. Slots never
		/// spawned keep Size 0 and draw at scale 0.
		/// </summary>
		private Particle[] particles = new Particle[ParticleCount];
		private Quaternion q = Quaternion.Identity;

		/// <summary>
		/// Fixed offsets of the seven emitters from the path point, each component within ±150.
		/// </summary>
		private Vector3[] start = new [] {
			new Vector3(Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned()) * 150,
			new Vector3(Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned()) * 150,
			new Vector3(Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned()) * 150,
			new Vector3(Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned()) * 150,
			new Vector3(Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned()) * 150,
			new Vector3(Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned()) * 150,
			new Vector3(Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned()) * 150,
		};
		private Vector3[] pos = new [] {
			new Vector3(Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned()) * 150,
			new Vector3(Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned()) * 150,
			new Vector3(Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned()) * 150,
			new Vector3(Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned()) * 150,
			new Vector3(Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned()) * 150,
			new Vector3(Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned()) * 150,
			new Vector3(Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned()) * 150,
		};

		
		private int index;

		public Krakatoa() : base("PelmelixDeferred.hlsl", "PelmelixAOV.hlsl") {}

		Vector3 lastpos;
		bool lastPosGot;
		public void Update() {

			var t =  DemoTime * 0.32 + Demo.GetFloat("SplineTimeOffset") + Demo.GetFloat("FyFaenDuErFeit");
			var p = new Vector3((float)(System.Math.Sin(t * 0.47) + System.Math.Cos(t * 0.8)) * 200, (float)System.Math.Sin(t * 0.6) * 400, (float)(System.Math.Cos(t * 0.5) - System.Math.Cos(t * 0.3)) * 200);
			
			// The first call seeds lastpos, so the first displacement is 0 and emission starts at
			// the minimum count.
			if (!lastPosGot) {
				lastpos = p;
				lastPosGot = true;
			}

			for (int i = 0; i < particles.Length; i++) {
				// Holding reset ages every particle by an extra 0.04 per step. When not playing
				// and not resetting, the loop stops at the first slot, so no particle moves,
				// though emission below still runs.
				if (Demo.ResetButtonDown) {
					particles[i].Age += 0.04f;
				} else if (!Demo.IsPlaying()) {
					break;
				}

				// Ages up to 0.22 are the launch phase. Spawn ages are below 0.21, so at 0.002 per
				// step a particle stays in this phase for roughly 6 to 110 steps.
				if (particles[i].Age > 0.22f) {
					float noiseScale = 0.11f;
					var curlForce = 0.7f * CurlNoise.Curl.GetWrap((int)(particles[i].Position.X * noiseScale), (int)(particles[i].Position.Y * noiseScale), (int)(particles[i].Position.Z * noiseScale));
					particles[i].Velocity += curlForce;
					particles[i].Velocity *= 0.986f;
					particles[i].Position += particles[i].Velocity * 0.0018f;
					particles[i].Age += 0.0033f;
				} else {
					// Launch motion applies velocity without the 0.0018 step and damps it by about
					// 0.876 per step. Total travel is therefore about 8 times the spawn velocity,
					// at most near 12.9 units.
					particles[i].Position += particles[i].Velocity; particles[i].Velocity *= 0.8756789f;
					particles[i].Age += 0.002f;
				}
			}

			var disp = (p - lastpos).Length();
			lastpos = p;

			for (int j = 0; j < pos.Length; j++) {
				pos[j] = p + start[j];
				// Spawn count per emitter is disp*10, truncated and clamped to 1..16. A disp of
				// 0.5 gives 5 each, 35 in all; a disp of 1.6 or more gives 16 each.
				for (int i = 0; i < System.Math.Max(1, System.Math.Min(16, (int)(disp * 10))); i++) {
					var dir = Vector3.Normalize(new Vector3(Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned(), Part.Rand.NextFloatSigned()));
					float speed = Part.Rand.NextFloat() * 0.8f + 0.2f;
					particles[index].Position = pos[j];
					particles[index].Velocity = dir * speed * 1.6f;
					// Spawns sit on a shell of radius 7 around the emitter, moving outward at 1.6
					// times speed.
					particles[index].Position += dir * 7f;
					particles[index].Age = Part.Rand.NextFloat() * 0.21f;
					// Speed in [0.2,1) puts Size in (0.15,0.95], so faster particles are smaller.
					particles[index].Size = 1.15f - speed;
					index = (index+1) % particles.Length;
				}
			}
		}

		
		public override void Draw(DrawOutput output) {
			bool simulated = false;

			RenderTime += Demo.DeltaTime;
			DemoTime = Time;
			while (SimTime < RenderTime) {
				Update();
				simulated = true;
				SimTime += 1.0 / 60.0;
				DemoTime += 1.0 / 60.0;
			}

			if (simulated) {
				for (int i = 0; i < particles.Length; i++) {
					CubePositionScale[i * 4 + 0] = particles[i].Position.X;
					CubePositionScale[i * 4 + 1] = particles[i].Position.Y;
					CubePositionScale[i * 4 + 2] = particles[i].Position.Z;
					// Scale shrinks linearly with age and reaches 0 at age 2; for example, Size
					// 0.5 at age 0.22 gives 1.78. In the curl phase, getting from 0.22 to 2 takes
					// about 540 steps.
					CubePositionScale[i * 4 + 3] = System.Math.Max(0, particles[i].Size * (4 - particles[i].Age * 2));
					// The rotation slots carry a direction plus the age. Adding (1,0,0) keeps a
					// resting particle's vector non-zero before normalizing.
					var dir = Vector3.Normalize(particles[i].Velocity + new Vector3(1,0,0));
					CubeRotations[i * 4 + 0] = dir.X;
					CubeRotations[i * 4 + 1] = dir.Y;
					CubeRotations[i * 4 + 2] = dir.Z;
					CubeRotations[i * 4 + 3] = particles[i].Age;
				}
				CubeCount = particles.Length;
				InvalidateCubes();
			}

			for (int i = 0; i < pos.Length; i++) {
				float sineOffset = i * 2;
				LightPositions[i * 3 + 0] = pos[i].X;
				LightPositions[i * 3 + 1] = pos[i].Y;
				LightPositions[i * 3 + 2] = pos[i].Z;
				LightColorSizes[i * 4 + 0] = 0.6f - (float)System.Math.Sin(i * 0.3) * 0.41f;
				LightColorSizes[i * 4 + 1] = 0.3f - (float)System.Math.Sin(i * 0.31) * 0.11f;
				LightColorSizes[i * 4 + 2] = 0.5f - (float)System.Math.Sin(i * 5.1 + 7.4) * 0.41f;
				LightColorSizes[i * 4 + 3] = (90 + (float)System.Math.Sin(Time * 0.4 + sineOffset) * 35) * 1.25f;
			}

			int colorSet = System.Math.Max(-1, System.Math.Min(CubeRenderer.colors.Length-1, (int)Demo.GetFloat("Colors")));
			// Lights from index 7 up circle the camera within ±125 per axis and use the selected
			// palette. The emitter lights above always use the sine palette.
			for (int i = pos.Length; i < MaxLightCount; i++) {
				float sineOffset = i * 2;

				LightPositions[i * 3 + 0] = (float)System.Math.Sin(Time * 0.13 + sineOffset * 0.545) * 125 + Demo.Camera.Position.X;
				LightPositions[i * 3 + 1] = (float)System.Math.Cos(Time * 0.16 + sineOffset * 0.654) * 125 + Demo.Camera.Position.Y;
				LightPositions[i * 3 + 2] = (float)System.Math.Sin(Time * 0.1 + sineOffset * 0.86) * 125 + Demo.Camera.Position.Z;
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
	}
}
