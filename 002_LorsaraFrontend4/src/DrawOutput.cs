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
		
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
