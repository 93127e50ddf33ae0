/*
 * Wraps a native render target view. Size, sample count and format are read from the native struct
 * on each access, Clear is forwarded natively, and Dispose releases the view and nulls the
 * pointer, so members must be used before Dispose.
 */
using System;
using Frontend4;

namespace Lorsara.Frontend4 {
	public partial class RenderTargetView : IDisposable { 

		unsafe internal global::Frontend4.RenderTargetView* _RenderTargetView;
		
		/// <summary>
		/// Stores the native pointer as given; no reference is added here.
		/// </summary>
		unsafe internal RenderTargetView(global::Frontend4.RenderTargetView* rtv)
		{
			this._RenderTargetView = rtv;
		}

		/// <summary>
		/// For a view from Texture2D.CreateRenderTargetView this is the texture size shifted right
		/// by the mip slice and clamped to 1, e.g. 100x40 at slice 2 gives 25x10.
		/// </summary>
		public unsafe System.Drawing.Size Size { get { return new System.Drawing.Size(_RenderTargetView->Width, _RenderTargetView->Height); } }
		public unsafe int MultiSamples { get { return _RenderTargetView->MultiSamples; } }
		public unsafe Format Format { get { return (Format)_RenderTargetView->Format; } }

		public unsafe void Clear(VecMath.Color4 color) {
			// The color goes over as four floats in red, green, blue, alpha order.
			global::Frontend4.RenderTargetView.Clear(_RenderTargetView, color.Red, color.Green, color.Blue, color.Alpha);
		}

		protected virtual unsafe void Dispose(bool disposing) {
			global::Frontend4.RenderTargetView.Release(_RenderTargetView);
			_RenderTargetView = null;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
