using System;
using Lorsara.Frontend4.VecMath;

namespace Lorsara.Frontend4 {
	/// <summary>
	/// A drawable run through a program into an output, with its render state and shader inputs.
	/// Render state starts as Direct3D's defaults: back faces culled, depth test and writes on,
	/// blending off (One, Zero, Add) on every render target.
	/// </summary>
	public class DrawCall : IDisposable {
		unsafe internal global::Frontend4.DrawCall* _DrawCall;

		Drawable drawable;
		Program program;

		public DrawOutput Output;
		public PolygonFace CullFace = PolygonFace.Back;
		public bool DepthTestEnabled = true;
		public bool DepthWriteMask = true;
		public readonly bool[] BlendEnabled = new bool[8];

		public Blend BlendFuncSrcRGB = Blend.One;
		public Blend BlendFuncDstRGB = Blend.Zero;
		public BlendOp BlendOpRGB = BlendOp.Add;
		public Blend BlendFuncSrcAlpha = Blend.One;
		public Blend BlendFuncDstAlpha = Blend.Zero;
		public BlendOp BlendOpAlpha = BlendOp.Add;

		/// <summary>
		/// These set colour and alpha together and read back the colour's.
		/// </summary>
		public Blend BlendFuncSrc { get { return BlendFuncSrcRGB; } set { BlendFuncSrcRGB = BlendFuncSrcAlpha = value; } }
		public Blend BlendFuncDst { get { return BlendFuncDstRGB; } set { BlendFuncDstRGB = BlendFuncDstAlpha = value; } }
		public BlendOp BlendOp { get { return BlendOpRGB; } set { BlendOpRGB = BlendOpAlpha = value; } }

		/// <summary>
		/// The vertices drawn when the drawable has no indices; starts at the drawable's count.
		/// </summary>
		public int VertexCount;

		public unsafe DrawCall(Device device, Drawable drawable, Program program) {
			this.drawable = drawable;
			this.program = program;
			VertexCount = drawable.VertexCount;
			_DrawCall = global::Frontend4.DrawCall.Create(device._Device, drawable._Drawable, program._Program);
		}

		public unsafe void Set(string name, float value) { SetValue(name, value); }
		public unsafe void Set(string name, Vector2 value) { SetValue(name, value.X, value.Y); }
		public unsafe void Set(string name, Vector3 value) { SetValue(name, value.X, value.Y, value.Z); }
		public unsafe void Set(string name, Vector4 value) { SetValue(name, value.X, value.Y, value.Z, value.W); }

		public unsafe void Set(string name, Matrix4 value) {
			var values = new float[16];
			for (int i = 0; i < 16; i++) values[i] = value[i];
			SetValue(name, values);
		}

		unsafe void SetValue(string name, params float[] values) {
			global::Frontend4.DrawCall.SetValue(_DrawCall, name, values);
		}

		public unsafe void SetShaderResource(string name, ShaderResourceView view) {
			global::Frontend4.DrawCall.SetShaderResource(_DrawCall, name, view == null ? null : view._ResourceView);
		}

		public unsafe void SetSamplerWrapMode(string name, WrapMode mode) {
			global::Frontend4.DrawCall.SetSamplerWrapMode(_DrawCall, name, (int)mode);
		}

		/// <summary>
		/// Draws the drawable's indices when it has any, else VertexCount vertices, into Output.
		/// </summary>
		public unsafe void Draw() {
			global::Frontend4.DrawCall.Draw(_DrawCall, Output._DrawOutput, drawable.IndexCount > 0 ? drawable.IndexCount : VertexCount);
		}

		protected virtual unsafe void Dispose(bool disposing) {
			global::Frontend4.DrawCall.Release(_DrawCall);
			_DrawCall = null;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
