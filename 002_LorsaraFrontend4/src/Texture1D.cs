using System;
using Frontend4;
using Lorsara.IO;

namespace Lorsara.Frontend4 {
	public partial class Texture1D : IDisposable {
		/// <summary>
		/// Private native pointer; only this class reaches the underlying texture.
		/// </summary>
		unsafe global::Frontend4.Texture1D* texture;
		
		ShaderResourceView defaultSrv;

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
