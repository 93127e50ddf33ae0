/*
 * Owns a native 1D texture and an optional cached shader resource view; disposal releases that
 * view first, then the texture itself.
 */
using System;
using Frontend4;

namespace Lorsara.Frontend4 {
	public partial class Texture1D : IDisposable {
		unsafe global::Frontend4.Texture1D* texture;
		
		ShaderResourceView defaultSrv;

		protected virtual unsafe void Dispose(bool disposing) {
			if (defaultSrv != null) defaultSrv.Dispose();
			global::Frontend4.Texture1D.Release(texture);
			texture = null;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
