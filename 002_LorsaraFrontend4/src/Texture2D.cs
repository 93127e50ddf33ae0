using System;
using Frontend4;
using Lorsara.IO;

namespace Lorsara.Frontend4 {
	public partial class Texture2D : IDisposable {
		/// <summary>
		/// Private, unlike the view wrappers whose native pointers are internal.
		/// </summary>
		unsafe global::Frontend4.Texture2D * texture;
		
		ShaderResourceView defaultSrv;

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
	}
}
