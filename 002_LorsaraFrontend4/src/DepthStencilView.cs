using System;
using Frontend4;
using Lorsara.IO;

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

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
	}
}
