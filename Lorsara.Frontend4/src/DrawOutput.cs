/*
 * Bundles an optional depth-stencil view, render target views and viewports into one native draw
 * output. The public constructor unwraps each managed view to its native pointer and flattens the
 * viewports into ints before a single native Create call, and Dispose releases that object.
 */
using System;
using Frontend4;

namespace Lorsara.Frontend4 {
	public partial class DrawOutput : IDisposable {

		unsafe internal global::Frontend4.DrawOutput* _DrawOutput;
		
		/// <summary>
		/// Keeps the native pointer exactly as passed; nothing is copied.
		/// </summary>
		unsafe internal DrawOutput(global::Frontend4.DrawOutput* drawOutput)
		{
			this._DrawOutput = drawOutput;
		}
		
		/// <summary>
		/// depthStencilView may be null; the native output keeps the viewports' rectangles.
		/// </summary>
		public unsafe DrawOutput(Device device, DepthStencilView depthStencilView, RenderTargetView[] renderTargetViews, Rect[] viewports, Rect[] scissorRects) {
			// A null renderTargetViews array throws here, before any native call.
			var rtvs = new global::Frontend4.RenderTargetView*[renderTargetViews.Length];
			for (int i = 0; i < rtvs.Length; i++)
				rtvs[i] = renderTargetViews[i]._RenderTargetView;
			// Each viewport takes four consecutive ints, X, Y, Width, Height; two viewports give
			// eight ints, the second starting at index 4.
			var rects = new int[viewports.Length * 4];
			for (int i = 0; i < viewports.Length; i++) {
				rects[i * 4 + 0] = viewports[i].X;
				rects[i * 4 + 1] = viewports[i].Y;
				rects[i * 4 + 2] = viewports[i].Width;
				rects[i * 4 + 3] = viewports[i].Height;
			}
			// A null depthStencilView becomes a null native pointer, so a draw output can have
			// render targets alone.
			_DrawOutput = global::Frontend4.DrawOutput.Create(device._Device, depthStencilView == null ? null : depthStencilView._DepthStencilView, rtvs, rects);
		}

		protected virtual unsafe void Dispose(bool disposing) {
			global::Frontend4.DrawOutput.Release(_DrawOutput);
			_DrawOutput = null;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
