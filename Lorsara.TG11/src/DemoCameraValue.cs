/*
 * A camera pose that can be copied onto the global Demo.Camera.
 */
using Lorsara.Frontend4;
using Lorsara.Frontend4.Psg;
using Lorsara.Frontend4.VecMath;
using Lorsara.Frontend4.Utils;
using System.Windows.Forms;

namespace Lorsara.TG11 {
	struct DemoCameraValue {
		public Vector3 Position;
		public Quaternion Rotation;
		public float Fov;

		/// <summary>
		/// Local +X is forward and +Z is up, and Target lies one unit ahead of Position.
		/// </summary>
		public Vector3 Direction { get { return Vector3.Transform(new Vector3(1, 0, 0), Rotation); } }
		public Vector3 UpVector { get { return Vector3.Transform(new Vector3(0, 0, 1), Rotation); } }
		
		public Vector3 Target {
			get {
				return Position + Direction;
			}
		}
		
		public void SetToCamera() {
			Demo.Camera.Position = Position;
			Demo.Camera.Up = UpVector;
			Demo.Camera.Target = Target;
			Demo.Camera.FOV = Fov;
		}
	}
	
	
}
