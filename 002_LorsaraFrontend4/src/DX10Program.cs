using System;
using Lorsara.IO;
using Frontend4;

namespace Lorsara.Frontend4 {
	public partial class DX10Program : Program, IDisposable {

		#region IDisposable implementation

		/// <summary>
		/// Release runs through Dispose(true); finalization is then suppressed for this object.
		/// </summary>
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
