/*
 * Owns a native 2D texture, created empty or from per-mip surfaces, and makes render target, depth
 * stencil and shader resource views over it. Only the cached default view is released with the
 * texture; views from the Create methods are the caller's to dispose.
 */
using System;
using Frontend4;

namespace Lorsara.Frontend4 {
	public partial class Texture2D : IDisposable {
		unsafe global::Frontend4.Texture2D * texture;
		
		ShaderResourceView defaultSrv;

		/// <summary>
		/// An empty texture: a render target, depth buffer or the like.
		/// </summary>
		public unsafe Texture2D(Device device, BindFlag bindFlags, Format format, int width, int height, int mipLevels) {
			texture = global::Frontend4.Texture2D.Create(device._Device, (int)bindFlags, (int)format, width, height, mipLevels, null, null);
		}

		/// <summary>
		/// One surface per mip level, the largest first; the data is copied.
		/// </summary>
		public unsafe Texture2D(Device device, BindFlag bindFlags, Format format, Surface[] mipLevels) {
			// Splits the surfaces into parallel arrays of data pointers and row pitches, indexed
			// by mip level, for the native create call.
			var scan0 = new IntPtr[mipLevels.Length];
			var pitch = new int[mipLevels.Length];
			for (int i = 0; i < mipLevels.Length; i++) {
				scan0[i] = mipLevels[i].Scan0;
				pitch[i] = mipLevels[i].Pitch;
			}
			// Width and height come from the first surface only, so an empty array throws an index
			// error here.
			texture = global::Frontend4.Texture2D.Create(device._Device, (int)bindFlags, (int)format, mipLevels[0].Width, mipLevels[0].Height, mipLevels.Length, scan0, pitch);
		}

		public unsafe System.Drawing.Size Size { get { return new System.Drawing.Size(texture->Width, texture->Height); } }

		/// <summary>
		/// A view of every mip level in the texture's own format, made on first use.
		/// </summary>
		public unsafe ShaderResourceView DefaultShaderResourceView {
			get {
				// Built on first access, then reused until the texture is disposed.
				if (defaultSrv == null)
					defaultSrv = CreateShaderResourceView(0, texture->MipLevels, (Format)texture->Format);
				return defaultSrv;
			}
		}

		public unsafe RenderTargetView CreateRenderTargetView(int mipSlice, Format format) {
			// Mip dimensions halve per level but never drop below 1: for 640x480, slice 3 gives
			// 80x60 and slice 10 gives 1x1.
			return new RenderTargetView(global::Frontend4.RenderTargetView.Create(texture, Math.Max(1, texture->Width >> mipSlice), Math.Max(1, texture->Height >> mipSlice), 1, (int)format));
		}

		public unsafe DepthStencilView CreateDepthStencilView(int mipSlice, Format format) {
			return new DepthStencilView(global::Frontend4.DepthStencilView.Create(texture, Math.Max(1, texture->Width >> mipSlice), Math.Max(1, texture->Height >> mipSlice), 1, (int)format));
		}

		public unsafe ShaderResourceView CreateShaderResourceView(int mostDetailedMip, int mipLevels, Format format) {
			return new ShaderResourceView(global::Frontend4.ShaderResourceView.Create(texture, mostDetailedMip, mipLevels, (int)format));
		}

		protected virtual unsafe void Dispose(bool disposing) {
			// The cached view is released before the texture it refers to.
			if (defaultSrv != null) defaultSrv.Dispose();
			global::Frontend4.Texture2D.Release(texture);
			texture = null;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
	}
}
