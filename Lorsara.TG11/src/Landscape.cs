/*
 * Draws the landscape mesh into the given output with depth testing and no face culling, setting
 * camera position and view-projection before each draw.
 */
using Lorsara.Frontend4;
using Lorsara.Frontend4.VecMath;
using Lorsara.Frontend4.Utils;

namespace Lorsara.TG11
{
	class Landscape : Part
	{
		DrawCall dc = ResourceHelpers.CreateDrawCall(ResourceHelpers.GetDrawable(Resources.GetMesh("landscape.psm")), "landscape.hlsl");

		public Landscape()
		{
			dc.CullFace = PolygonFace.None;
			dc.DepthTestEnabled = true;
		}

		public override void Draw(DrawOutput output)
		{
			dc.Set("CameraPosition", Demo.Camera.Position);
			dc.Set("ViewProj", Demo.Camera.ViewProjection);

			dc.Output = output;
			dc.Draw();
    	}
	}
}
