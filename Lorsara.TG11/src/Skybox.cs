/*
 * Draws a sphere mesh with a skybox shader each frame, passing the camera, elapsed time, grid
 * tuning values and three grey colours.
 */
using Lorsara.Frontend4.VecMath;
using Lorsara.Frontend4.Utils;
using Lorsara.Frontend4;

namespace Lorsara.TG11 {
	class Skybox : Part {
		DrawCall dc = ResourceHelpers.CreateDrawCall(ResourceHelpers.GetDrawable(Resources.GetMesh("sphere.psm")), "skybox.hlsl");

		float t = 0;

		Vector3[] colors = { HexToVector3("333333"), HexToVector3("151515"), HexToVector3("060606") };


		public Skybox() {
			// Culling front faces and skipping the depth test keep the sphere's inside visible
			// from the camera whatever its depth.
			dc.CullFace = PolygonFace.Front;
			dc.DepthTestEnabled = false;
		}

		public override void Draw(DrawOutput output) {
			t += DeltaTimeFloat;

			dc.Set("CameraPosition", Demo.Camera.Position);
			dc.Set("ViewProj", Demo.Camera.ViewProjection);
			dc.Set("Time", t);
			dc.Set("Scale", new Vector2(Demo.GetFloat("GridSX"), Demo.GetFloat("GridSY")));
			dc.Set("Bias", new Vector2(Demo.GetFloat("GridBX"), Demo.GetFloat("GridBY")));
			dc.Set("GridAl", Demo.GetFloat("GridAl"));
			dc.Set("GridPow", Demo.GetFloat("GridPow"));
			dc.Set("CA", colors[0]);
			dc.Set("CB", colors[1]);
			dc.Set("CC", colors[2]);
			dc.Output = output;
			dc.Draw();
		}
	}

}
