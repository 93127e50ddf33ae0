/*
 * Wraps a native rendering device created for a window and sized to the window's client area when
 * it is built. It also provides a default draw output that targets the device's back buffer and
 * depth buffer. The constructor creates the native device first, then wraps its two buffers as
 * views and builds the draw output from them. Dispose tears these down in the reverse order, then
 * releases the native device.
 */
using System;
using System.Windows.Forms;

namespace Lorsara.Frontend4 {
	/// <summary>
	/// The rendering device of a window, with a back buffer and depth buffer of its client area's size.
	/// </summary>
	public class Device : IDisposable {
		unsafe internal global::Frontend4.Device* _Device;

		RenderTargetView defaultRenderTargetView;
		DepthStencilView defaultDepthStencilView;
		DrawOutput defaultDrawOutput;

		public RenderTargetView DefaultRenderTargetView { get { return defaultRenderTargetView; } }
		public DepthStencilView DefaultDepthStencilView { get { return defaultDepthStencilView; } }
		public DrawOutput DefaultDrawOutput { get { return defaultDrawOutput; } }

		public unsafe Device(IntPtr windowHandle, bool fullscreen, int frequency, int multiSamples, int bufferCount) {
			var size = Control.FromHandle(windowHandle).ClientSize;
			// The client size is read once here, and the colour and depth-stencil formats are
			// passed as their enum values.
			_Device = global::Frontend4.Device.Create(windowHandle, size.Width, size.Height, fullscreen, frequency, multiSamples, bufferCount, (int)Format.RGBA_8_8_8_8_UInt_Normalize, (int)Format.DS_24_8_UInt_Normalize_UInt);
			defaultRenderTargetView = new RenderTargetView(_Device->BackBuffer);
			defaultDepthStencilView = new DepthStencilView(_Device->DepthBuffer);
			var viewports = new Rect[] { new Rect(0, 0, size.Width, size.Height) };
			// The same one-rectangle array covering the whole client area is passed for both
			// rectangle parameters.
			defaultDrawOutput = new DrawOutput(this, defaultDepthStencilView, new RenderTargetView[] { defaultRenderTargetView }, viewports, viewports);
		}

		public unsafe void Present(bool vsync) {
			global::Frontend4.Device.Present(_Device, vsync);
		}

		protected virtual unsafe void Dispose(bool disposing) {
			// The draw output was built from the views and the views wrap the device's buffers, so
			// each is disposed before what it depends on.
			defaultDrawOutput.Dispose();
			defaultRenderTargetView.Dispose();
			defaultDepthStencilView.Dispose();
			global::Frontend4.Device.Release(_Device);
			_Device = null;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
