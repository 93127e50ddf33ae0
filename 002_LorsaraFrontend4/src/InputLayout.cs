using System;

namespace Lorsara.Frontend4 {
	public partial class InputLayout : IDisposable {
		/// <summary>
		/// Internal: code elsewhere in this assembly can read the native pointer.
		/// </summary>
		unsafe internal global::Frontend4.InputLayout* _Layout;
		
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
