/*
 * Defines camera keyframes and their spline. Each key holds a Left value, reached when the spline
 * arrives at the key, and a Right value, used when it leaves, plus the mode for the segment that
 * follows. Sample blends d1.Right toward d2.Left by the fraction u from FindValues. Load and Save
 * move keys between memory and a per-ID binary file under data/sync.
 */
using System;
using Lorsara.Frontend4;
using Lorsara.Frontend4.Psg;
using Lorsara.Frontend4.VecMath;
using Lorsara.Frontend4.Utils;
using System.Windows.Forms;
using System.IO;

namespace Lorsara.TG11 {
	struct DemoCameraData {
		public DemoCameraValue Left, Right;
		public InterpMode Mode;

		/// <summary>
		/// Starts with the same value on both sides, so the key has no jump.
		/// </summary>
		public DemoCameraData(DemoCameraValue v, InterpMode mode) {
			Left = v;
			Right = v;
			this.Mode = mode;
		}

		/// <summary>
		/// Cycles Step → Linear → CatmullRom → Step, and CycleModeRev walks the same ring
		/// backwards. Any other value, such as a cast file integer, is left unchanged.
		/// </summary>
		public void CycleMode() {
			if(Mode == InterpMode.Step) {
				Mode = InterpMode.Linear;
			} else if(Mode == InterpMode.Linear) {
				Mode = InterpMode.CatmullRom;
			} else if(Mode == InterpMode.CatmullRom) {
				Mode = InterpMode.Step;
			}
		}

		public void CycleModeRev() {
			if(Mode == InterpMode.Step) {
				Mode = InterpMode.CatmullRom;
			} else if(Mode == InterpMode.Linear) {
				Mode = InterpMode.Step;
			} else if(Mode == InterpMode.CatmullRom) {
				Mode = InterpMode.Linear;
			}
		}
	}
	
	class DemoCameraSpline : KeyframedSpline<DemoCameraValue, DemoCameraData>{
		int ID;

		public DemoCameraSpline(int id) {
			ID = id;
		}

		public override void Sample(double t, out DemoCameraValue v) {
			v = new DemoCameraValue();

			// With no keys the camera sits at the origin with identity rotation and a field of
			// view of 60.
			if(KeyCount <= 0) {
				v.Position = new Vector3(0, 0,0);
				v.Rotation = Quaternion.Identity;
				v.Fov = 60f;
				return;
			}

			DemoCameraData d0, d1, d2, d3;
			float u;
			FindValues(ref t, out d0, out d1, out d2, out d3, out u);

			// Outside the segment, u at or below 0 yields d1's Left and u at or above 1 yields
			// d2's Right.
			if(u <= 0) {
				v = d1.Left;
				return;
			}

			if(u >= 1) {
				v = d2.Right;
				return;
			}
			
			if (d1.Mode == InterpMode.Linear) {
				Vector3.Lerp(ref d1.Right.Position, ref d2.Left.Position, u, out v.Position);
				Quaternion.Slerp(ref d1.Right.Rotation, ref d2.Left.Rotation, u, out v.Rotation);
				v.Fov = d1.Right.Fov + (d2.Left.Fov - d1.Right.Fov) * u;
			}
			else if(d1.Mode == InterpMode.CatmullRom) {
				// Both checks end with the outer control points equal to the inner ones. The
				// position curve therefore uses only d1.Right and d2.Left with zero-length end
				// tangents, giving an eased start and stop. Rotation and field of view interpolate
				// as in Linear.
				if(d0.Right.Position != d1.Right.Position) {
					d0.Right.Position = d1.Right.Position;
				}
				
				if(d2.Left.Position != d3.Left.Position) {
					d3.Left.Position = d2.Left.Position;
				}
				
				Vector3.CatmullRom(ref d0.Right.Position, ref d1.Right.Position, ref d2.Left.Position, ref d3.Left.Position, u, out v.Position);
				Quaternion.Slerp(ref d1.Right.Rotation, ref d2.Left.Rotation, u, out v.Rotation);
				v.Fov = d1.Right.Fov + (d2.Left.Fov - d1.Right.Fov) * u;
			} else {
				// Step holds d1's Right value for the whole segment.
				v = d1.Right;
			}
		}

		public void Load() {
			try {
				using(var s = new FileStream("data/sync/" + ID + ".scam", FileMode.Open)) {
					var r = new BinaryReader(s);
					// The file holds an int32 key count, then per key a double time, an int32 mode
					// and, for Left then Right, a position, a rotation as a Vector4 and a float
					// field of view. Keys are cleared only after the count is read, so a failure
					// before that keeps the old keys and one midway keeps the keys read so far.
					int count = r.ReadInt32();
	
					ClearKeys();
					for(int ii = 0; ii < count; ++ii) {
						var t = r.ReadDouble();
						DemoCameraData d = new DemoCameraData();
						d.Mode = (InterpMode)r.ReadInt32();
						d.Left.Position = BinaryReaderHelpers.ReadVector3(r);
						d.Left.Rotation = new Quaternion(BinaryReaderHelpers.ReadVector4(r));
						d.Left.Fov = r.ReadSingle();
						d.Right.Position = BinaryReaderHelpers.ReadVector3(r);
						d.Right.Rotation = new Quaternion(BinaryReaderHelpers.ReadVector4(r));
						d.Right.Fov = r.ReadSingle();
						AddKey(t, d);
					}
					
				}
			} catch(Exception e) {
				if(Demo.ReleaseMode) {
					System.Windows.Forms.MessageBox.Show(e.ToString());
				} else {
					Console.WriteLine(e.ToString());
				}
			}
		}

		/// <summary>
		/// Writes the layout Load reads, with position and rotation components in X, Y, Z, W order.
		/// </summary>
		public void Save() {
			try {
				using(var s = new FileStream("data/sync/" + ID + ".scam", FileMode.Create)) {
					var w = new BinaryWriter(s);
					w.Write(KeyCount);
					for(int ii = 0; ii < KeyCount; ++ii) {
						var t = GetTime(ii);
						w.Write(t);

						var d = GetValue(ii);
						w.Write((int)d.Mode);
						w.Write(d.Left.Position.X);
						w.Write(d.Left.Position.Y);
						w.Write(d.Left.Position.Z);
						w.Write(d.Left.Rotation.X);
						w.Write(d.Left.Rotation.Y);
						w.Write(d.Left.Rotation.Z);
						w.Write(d.Left.Rotation.W);
						w.Write(d.Left.Fov);
						w.Write(d.Right.Position.X);
						w.Write(d.Right.Position.Y);
						w.Write(d.Right.Position.Z);
						w.Write(d.Right.Rotation.X);
						w.Write(d.Right.Rotation.Y);
						w.Write(d.Right.Rotation.Z);
						w.Write(d.Right.Rotation.W);
						w.Write(d.Right.Fov);
					}

				}
			} catch(Exception e) {
				System.Windows.Forms.MessageBox.Show(e.ToString());
			}
		}
	}
	
}
