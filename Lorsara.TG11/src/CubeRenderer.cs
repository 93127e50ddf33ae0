/*
 * Renders a field of cubes with lighting and post-processing to the device output. Callers fill
 * the cube and light arrays, set CubeCount and LightCount, and call InvalidateCubes or
 * InvalidateLights to upload them. Each Draw first renders a skybox and an additive backdrop into
 * the main target. It then writes the cubes into a three-target G-buffer and runs a
 * one-third-resolution additive cube pass that reads that buffer's normals and depth. Next it adds
 * one sphere draw per light and an ambient blit, and finishes with depth of field, blur and a
 * post-process shader.
 */
using Lorsara.Frontend4;
using Lorsara.Frontend4.VecMath;
using Lorsara.Frontend4.Utils;

namespace Lorsara.TG11
{
	public class CubeRenderer : Part
	{
		public static Vector3[] colorsRed = new Vector3[]
		{
			HexToVector3("69090a"),
			HexToVector3("91090b"),
			HexToVector3("a01e0e"),
			HexToVector3("ec3628"),
			HexToVector3("94190a"),
			HexToVector3("610b0c"),
			HexToVector3("d22d19"),
			HexToVector3("ff7c5e"),
			HexToVector3("fe3f2d"),
			HexToVector3("991e0c"),
			HexToVector3("910707"),
			HexToVector3("ba3107"),
			HexToVector3("ba1502"),
			HexToVector3("8a1109"),
			HexToVector3("c03e40"),
			HexToVector3("980a09"),
			HexToVector3("8a0f08"),
			HexToVector3("5c0b0a"),
			HexToVector3("ab1c0e"),
			HexToVector3("a7230c"),
		};
		
		public static Vector3[] colorsOrangeBlue = new Vector3[]
		{
			HexToVector3("2a7df5"),
			HexToVector3("2065da"),
			HexToVector3("427080"),
			HexToVector3("fb9800"),
			HexToVector3("cb5a00"),
			HexToVector3("f9b603"),
			HexToVector3("2166df"),
			HexToVector3("ea7b22"),
		};
		
		public static Vector3[] colorsPurpleBlue = new Vector3[]
		{
			HexToVector3("78276c"),
			HexToVector3("91598a"),
			HexToVector3("66225f"),
			HexToVector3("802874"),
			HexToVector3("6e48ad"),
			HexToVector3("5b57e0"),
			HexToVector3("5c39a1"),
		};
		
		/// <summary>
		/// Static field initializers run in text order, so the three palettes above are built
		/// before this array refers to them; moving this declaration above them would store nulls.
		/// Palettes are reached by index 0 to 2.
		/// </summary>
		public static Vector3[][] colors = new Vector3[][]
		{
			colorsRed,
			colorsOrangeBlue,
			colorsPurpleBlue,
		};
		
		/// <summary>
		/// Sizes the cube arrays at 4 floats per cube, so each holds 400000 floats.
		/// </summary>
		public const int MaxCubeCount = 100000;
		/// <summary>
		/// Not const: the light arrays take this value when an instance is constructed, so changing
		/// it later does not resize arrays that already exist.
		/// </summary>
		public static int MaxLightCount = 20;

		SimpleDraw cubesDeferred;
		SimpleDraw cubesAOV;
		SimpleDraw lightFlares;
		
		/// <summary>
		/// Stride 3 per light (x, y, z); Draw reads light i from indices 3i to 3i+2.
		/// </summary>
		public float[] LightPositions = new float[MaxLightCount * 3];
		/// <summary>
		/// Stride 4 per light: the first three floats are the light colour and the fourth is the
		/// size passed as LightSize.
		/// </summary>
		public float[] LightColorSizes = new float[MaxLightCount * 4];


		/// <summary>
		/// Four floats per cube in each array, bound as 4-component attributes on both cube draws.
		/// </summary>
		public float[] CubePositionScale = new float[MaxCubeCount * 4];
		public float[] CubeRotations = new float[MaxCubeCount * 4];
		public int LightCount = 0;
		
		/// <summary>
		/// Static, so one mesh is shared by every CubeRenderer; Draw therefore resets all the state
		/// it relies on each frame.
		/// </summary>
		static DrawCall lightMesh = Resources.CreateDrawMesh("unitsphere.psm", "DeferredLights.hlsl");
		static Part skybox = new Skybox();
		static Part quads = new Quads();
		static Texture2D backdrop = Resources.GetTexture2D("backdrop.jpg");

		Texture2D cube = Resources.GetTexture2D("cube.png");
		
		/// <summary>
		/// Must stay at or below MaxCubeCount, since uploads read CubeCount * 4 floats from arrays
		/// sized to that maximum.
		/// </summary>
		public int CubeCount = 0;

		/// <summary>
		/// Both cube draws render the same instances, so both get the same first CubeCount * 4
		/// floats; call this after editing the arrays or CubeCount, otherwise the GPU keeps the old
		/// data.
		/// </summary>
		public void InvalidateCubes()
		{
			cubesDeferred.Update("CUBE_POSITION_SCALE", CubeCount * 4, CubePositionScale);
			cubesDeferred.Update("CUBE_ROTATION", CubeCount * 4, CubeRotations);
			cubesAOV.Update("CUBE_POSITION_SCALE", CubeCount * 4, CubePositionScale);
			cubesAOV.Update("CUBE_ROTATION", CubeCount * 4, CubeRotations);
		}

		/// <summary>
		/// Only the flare draw uses these uploads; the light loop in Draw reads the CPU arrays
		/// directly.
		/// </summary>
		public void InvalidateLights()
		{
			lightFlares.Update("POSITION", LightCount * 3, LightPositions);
			lightFlares.Update("COLOR_SIZE", LightCount * 4, LightColorSizes);
		}

		/// <summary>
		/// The shader names apply to the two cube draws, which draw points expanded by a geometry
		/// stage. InvalidateCubes must run after both cube draws exist, and lightFlares is built
		/// later, so InvalidateLights would fail if it were called before that point.
		/// </summary>
		public CubeRenderer(string deferredShader, string aovShader)
		{
			cubesDeferred = new SimpleDraw(PrimitiveType.Points, deferredShader, Shaders.Vertex | Shaders.Geometry | Shaders.Pixel);
			cubesDeferred.Add(4, "CUBE_POSITION_SCALE", CubePositionScale);
			cubesDeferred.Add(4, "CUBE_ROTATION", CubeRotations);
			cubesDeferred.DrawCall.DepthTestEnabled = true;
			cubesDeferred.DrawCall.CullFace = PolygonFace.Front;

			cubesAOV = new SimpleDraw(PrimitiveType.Points, aovShader, Shaders.Vertex | Shaders.Geometry | Shaders.Pixel);
			cubesAOV.Add(4, "CUBE_POSITION_SCALE", CubePositionScale);
			cubesAOV.Add(4, "CUBE_ROTATION", CubeRotations);
			// Captured once, so a later change to Demo.Resolution is not seen by this draw.
			cubesAOV.DrawCall.Set("Resolution", new Vector2(Demo.Resolution.Width, Demo.Resolution.Height));
			cubesAOV.DrawCall.Set("AOVMargin", 3.0f);
			// Depth is tested but not written, and colour is added (One, One) with alpha kept as
			// the maximum, so overlapping cubes accumulate.
			cubesAOV.DrawCall.DepthWriteMask = false;
			cubesAOV.DrawCall.DepthTestEnabled = true;
			cubesAOV.DrawCall.BlendEnabled[0] = true;
			cubesAOV.DrawCall.BlendFuncSrc = Blend.One;
			cubesAOV.DrawCall.BlendFuncDst = Blend.One;
			cubesAOV.DrawCall.BlendOpRGB = BlendOp.Add;
			cubesAOV.DrawCall.BlendOpAlpha = BlendOp.Max;
			cubesAOV.DrawCall.CullFace = PolygonFace.None;

			InvalidateCubes();

			lightFlares = new SimpleDraw(PrimitiveType.Points, "LightFlares.hlsl", Shaders.Vertex | Shaders.Geometry | Shaders.Pixel);
			lightFlares.Add(3, "POSITION", LightPositions);
			lightFlares.Add(4, "COLOR_SIZE", LightColorSizes);
			lightFlares.DrawCall.DepthTestEnabled = true;
			lightFlares.DrawCall.DepthWriteMask = false;
			lightFlares.DrawCall.BlendEnabled[0] = true;
			lightFlares.DrawCall.BlendFuncSrc = Blend.One;
			lightFlares.DrawCall.BlendFuncDst = Blend.One;
			lightFlares.DrawCall.BlendOp = BlendOp.Add;

			// When rendering at a size other than the window, a separate depth buffer at
			// Demo.Resolution is made with the device buffer's sample count and format; otherwise
			// the device buffer is reused.
			if(Demo.Resolution != Demo.WindowResolution)
				depthBuffer = new Framebuffer.DepthBuffer(Demo.Resolution.Width, Demo.Resolution.Height, Framebuffer.DeviceDepthBuffer.MultiSamples, Framebuffer.DeviceDepthBuffer.Format);
			else
				depthBuffer = Framebuffer.DeviceDepthBuffer;
		}

		/// <summary>
		/// The normal matrix is the inverse transpose of the view matrix. Culling is turned off
		/// here, replacing the cull mode set in the constructor.
		/// </summary>
		void drawIt(DrawCall dc, DrawOutput output, double time)
		{
			dc.Output = output;
			dc.Set("ViewProjection"	, Demo.Camera.ViewProjection);
			dc.Set("Projection"		, Demo.Camera.Projection);
			dc.Set("View"			, Demo.Camera.View);
			Matrix4 nmat = Demo.Camera.View;
			nmat.Transpose();
			nmat.Invert();
			dc.Set("NormalMatrix"	, nmat);
			dc.Set("Time"			, (float)time);
			dc.Set("CamPosition"	, Demo.Camera.Position);

			dc.CullFace = PolygonFace.None;
			dc.Draw();
    	}

		Framebuffer.DepthBuffer depthBuffer;


		public override void Draw(DrawOutput output)
		{
			// Cleared once per frame to depth 1 and stencil 0; g, deferred and lit all share this
			// buffer, so depth written by earlier passes stays in place for later ones.
			depthBuffer.DepthStencilView.Clear(1.0f, 0);

			float a = Demo.GetFloat("TwistSpeed");
			// The shader clock is scaled; for example, Time 10 and TwistSpeed 0.5 pass 5.
			double time = Time * a;

			var g = Framebuffer.Lock(depthBuffer, new Format[]{ Format.RGB_11_11_10_Float });
			skybox.Draw(g.DrawOutput);
			
			var draw = Draw2D.GetBlitter("BgBlit.hlsl");
			var dc = draw.DrawCall;
			dc.Set("Scale", Demo.GetFloat("BgScale"));
			dc.Set("Color", new Vector4(Demo.GetFloat("BgR"), Demo.GetFloat("BgG"), Demo.GetFloat("BgB"), Demo.GetFloat("BgA")));
			dc.DepthTestEnabled = false;
			dc.DepthWriteMask = false;
			dc.BlendEnabled[0] = true;
			dc.BlendFuncSrc = Blend.One;
			dc.BlendFuncDst = Blend.One;
			// The rectangle from (-1,-1) with size 2 by 2 covers all of clip space, so the
			// backdrop is added over the full target.
			Draw2D.Blit(g.DrawOutput, backdrop.DefaultShaderResourceView, draw, -1, -1, 2, 2);
			

			// Target 0 holds colour, 1 holds view normals and 2 holds depth, matching the bindings
			// made below; depth is cleared to 1 so pixels without a cube read as far.
			var deferred = Framebuffer.Lock(depthBuffer, new Format[]{ Format.RGB_11_11_10_Float, Format.RGBA_8_8_8_8_Int_Normalize, Format.R_32_Float });
			deferred.ColorBuffers[0].RenderTargetView.Clear(new Color4(0,0,0,0));
			deferred.ColorBuffers[1].RenderTargetView.Clear(new Color4(0,0,0,0));
			deferred.ColorBuffers[2].RenderTargetView.Clear(new Color4(1,0,0,0));
			cubesDeferred.DrawCall.SetShaderResource("CubeTex", cube.DefaultShaderResourceView);

			drawIt(cubesDeferred.DrawCall, deferred.DrawOutput, time);
			
			// One third of the render size with integer division, for example 1920x1080 gives
			// 640x360; Format.Unknown is passed as the depth format.
			var aov = Framebuffer.Lock(Demo.Resolution.Width / 3, Demo.Resolution.Height / 3, 1, Format.Unknown, new Format[]{ Format.RGBA_8_8_8_8_UInt_Normalize });
			aov.ColorBuffers[0].RenderTargetView.Clear(new Color4(0,0,0,0));
			
			// The bottom-left corner relative to the camera, plus the bottom and left frustum
			// edges, span the view in world space.
			cubesAOV.DrawCall.Set("ViewDirBL", Demo.Camera.BottomLeftFrustum - Demo.Camera.Position);
			cubesAOV.DrawCall.Set("ViewDirDX", Demo.Camera.BottomRightFrustum - Demo.Camera.BottomLeftFrustum);
			cubesAOV.DrawCall.Set("ViewDirDY", Demo.Camera.TopLeftFrustum - Demo.Camera.BottomLeftFrustum);
			cubesAOV.DrawCall.Set("CameraPosition", Demo.Camera.Position);
			
			// Reads the G-buffer, so it must follow the deferred draw above.
			cubesAOV.DrawCall.SetShaderResource("ViewNormalMap", deferred.ColorBuffers[1].Texture.DefaultShaderResourceView);
			cubesAOV.DrawCall.SetShaderResource("DepthMap", deferred.ColorBuffers[2].Texture.DefaultShaderResourceView);
			
			drawIt(cubesAOV.DrawCall, aov.DrawOutput, time);

			var lit = Framebuffer.Lock(depthBuffer, new Format[]{ Format.RGB_11_11_10_Float });
			lit.ColorBuffers[0].RenderTargetView.Clear(new Color4(0,0,0,0));

			// Front faces are culled and depth is not tested, so each sphere still shades when the
			// camera is inside it; lights add into lit.
			lightMesh.CullFace = PolygonFace.Front;
			lightMesh.DepthTestEnabled = false;
			lightMesh.BlendEnabled[0] = true;
			lightMesh.BlendFuncSrc = Blend.One;
			lightMesh.BlendFuncDst = Blend.One;
			lightMesh.Output = lit.DrawOutput;

			lightMesh.Set("Resolution", new Vector2(Demo.Resolution.Width, Demo.Resolution.Height));
			lightMesh.SetShaderResource("ColorMap", deferred.ColorBuffers[0].Texture.DefaultShaderResourceView);
			lightMesh.SetShaderResource("ViewNormalMap", deferred.ColorBuffers[1].Texture.DefaultShaderResourceView);
			lightMesh.SetShaderResource("DepthMap", deferred.ColorBuffers[2].Texture.DefaultShaderResourceView);
			lightMesh.Set("View", Demo.Camera.View);
			lightMesh.Set("Projection", Demo.Camera.Projection);
			// Unlike the cube pass, these corner vectors are transformed into view space.
			lightMesh.Set("ViewDirBL", Vector3.TransformCoordinate(Demo.Camera.BottomLeftFrustum, Demo.Camera.View));
			lightMesh.Set("ViewDirDX", Vector3.TransformCoordinate(Demo.Camera.BottomRightFrustum, Demo.Camera.View) - Vector3.TransformCoordinate(Demo.Camera.BottomLeftFrustum, Demo.Camera.View));
			lightMesh.Set("ViewDirDY", Vector3.TransformCoordinate(Demo.Camera.TopLeftFrustum, Demo.Camera.View) - Vector3.TransformCoordinate(Demo.Camera.BottomLeftFrustum, Demo.Camera.View));

			// One draw per light; for i = 2, the position comes from indices 6 to 8 and the colour
			// and size from indices 8 to 11 of the other array.
			for (int i = 0; i < LightCount; ++i)
			{
				var pos = new Vector3(LightPositions[i * 3 + 0], LightPositions[i * 3 + 1], LightPositions[i * 3 + 2]);
				lightMesh.Set("ViewLightPosition", Vector3.TransformCoordinate(pos, Demo.Camera.View));
				lightMesh.Set("WorldLightPosition", pos);
				lightMesh.Set("LightColor", new Vector3(LightColorSizes[i * 4 + 0], LightColorSizes[i * 4 + 1], LightColorSizes[i * 4 + 2]));
				lightMesh.Set("LightSize", LightColorSizes[i * 4 + 3]);

				lightMesh.Draw();
			}


			var blitter = Draw2D.GetBlitter("BlitAmbient.hlsl");
			blitter.DrawCall.SetShaderResource("ColorMap", deferred.ColorBuffers[0].Texture.DefaultShaderResourceView);
			blitter.DrawCall.BlendEnabled[0] = true;
			blitter.DrawCall.BlendFuncSrcRGB = Blend.One;
			blitter.DrawCall.BlendFuncDstRGB = Blend.One;
			blitter.DrawCall.BlendOpRGB = BlendOp.Add;
			blitter.DrawCall.BlendFuncSrcAlpha = Blend.One;
			// RGB is added to lit, while the destination factor Zero replaces alpha with the
			// source alpha.
			blitter.DrawCall.BlendFuncDstAlpha = Blend.Zero;
			blitter.DrawCall.BlendOpAlpha = BlendOp.Add;
			blitter.DrawCall.DepthTestEnabled = false;

			Draw2D.Blit(lit.DrawOutput, aov.ColorBuffers[0].Texture.DefaultShaderResourceView, blitter, -1, -1, 2, 2);
			// The lit result goes onto g after the skybox and backdrop, and the quads are drawn
			// over it.
			Draw2D.Blit(g.DrawOutput, lit.ColorBuffers[0].Texture, -1, -1, 2, 2);

			quads.Draw(g.DrawOutput);

			// Uses g's colour and the deferred depth target (index 2) to focus at FocusDepth; the
			// blurred copy is fixed at 320x180.
			var dof = Filters.DepthOfField(g, 0, deferred, 2, Demo.GetFloat("FocusDepth"), Demo.GetFloat("FocusFallOff"));
			var glow = Filters.GaussianBlur(dof, 0, Format.RGB_11_11_10_Float, 320, 180);
			
			var q = Draw2D.GetBlitter("postproc.hlsl");
			var q_dc = q.DrawCall;
			q_dc.SetShaderResource("Glow", glow.ColorBuffers[0].Texture.DefaultShaderResourceView);
			q_dc.SetShaderResource("Overlay", Resources.GetTexture2D("overlay.jpg").DefaultShaderResourceView);
			// When NoPostProc is above 0.5, White and Black become 0 but Contrast is still
			// applied.
			q_dc.Set("White", Demo.GetFloat("NoPostProc") > 0.5f ? 0 : Demo.GetFloat("White"));
			q_dc.Set("Black", Demo.GetFloat("NoPostProc") > 0.5f ? 0 : Demo.GetFloat("Black"));
			q_dc.Set("Contrast", Demo.GetFloat("Contrast"));
			q_dc.DepthTestEnabled = false;
			q_dc.DepthWriteMask = false;
			q_dc.BlendEnabled[0] = false;
			q_dc.CullFace = PolygonFace.None;
			q_dc.Set("Ratio", Demo.Ratio);
			
			Draw2D.Blit(Demo.Device.DefaultDrawOutput, dof.ColorBuffers[0].Texture.DefaultShaderResourceView, q, -1, -1, 2, 2);
			
			// Unlocking comes after the final blit, because the locked textures are read up to
			// that point.
			g.Unlock();
			lit.Unlock();
			aov.Unlock();
			deferred.Unlock();
			glow.Unlock();
			dof.Unlock();
    	}
	}
}
