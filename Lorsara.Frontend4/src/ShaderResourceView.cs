/*
 * Wraps a native shader resource view pointer taken by the constructor, releasing it on disposal
 * and then clearing the field.
 */
using System;

namespace Lorsara.Frontend4 {
	public partial class ShaderResourceView : IDisposable {

		unsafe internal global::Frontend4.ShaderResourceView* _ResourceView;

		unsafe internal ShaderResourceView(global::Frontend4.ShaderResourceView * srv)
		{
			this._ResourceView = srv;
		}

		protected virtual unsafe void Dispose(bool disposing) {
			global::Frontend4.ShaderResourceView.Release(_ResourceView);
			// Cleared so the wrapper no longer refers to the released view.
			_ResourceView = null;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
