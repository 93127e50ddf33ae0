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

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
