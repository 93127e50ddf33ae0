/*
 * Wraps a native depth-stencil view. Size, sample count and format are read from the native struct
 * on each access, Clear is forwarded to the native call, and Dispose releases the view and nulls
 * the pointer, so every member must be used before Dispose.
 */
using System;
using Frontend4;

namespace Lorsara.Frontend4 {
	public partial class DepthStencilView : IDisposable {

		unsafe internal global::Frontend4.DepthStencilView* _DepthStencilView;

		/// <summary>
		/// Wraps the given native pointer directly; this constructor adds no reference.
		/// </summary>
		unsafe internal DepthStencilView(global::Frontend4.DepthStencilView * dsv)
		{
			this._DepthStencilView = dsv;
		}

		/// <summary>
		/// For a view from Texture2D.CreateDepthStencilView this is the texture size shifted right
		/// by the mip slice and clamped to 1, e.g. 256x64 at slice 3 gives 32x8.
		/// </summary>
		public unsafe System.Drawing.Size Size { get { return new System.Drawing.Size(_DepthStencilView->Width, _DepthStencilView->Height); } }
		public unsafe int MultiSamples { get { return _DepthStencilView->MultiSamples; } }
		/// <summary>
		/// The native int format is cast back to the managed enum.
		/// </summary>
		public unsafe Format Format { get { return (Format)_DepthStencilView->Format; } }

		public unsafe void Clear(float depth, byte stencil) {
			global::Frontend4.DepthStencilView.Clear(_DepthStencilView, depth, stencil);
		}

		protected virtual unsafe void Dispose(bool disposing) {
			global::Frontend4.DepthStencilView.Release(_DepthStencilView);
			_DepthStencilView = null;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
	}
}
