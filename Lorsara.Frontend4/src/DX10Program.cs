using System;
using Frontend4;

namespace Lorsara.Frontend4 {
	public partial class DX10Program : Program, IDisposable {

		unsafe DX10Program(global::Frontend4.Program* program) {
			_Program = program;
		}

		/// <summary>
		/// Loads the effect file for the given shader stages; a missing file throws.
		/// </summary>
		public static unsafe DX10Program CreateFromFile(Device device, string fileName, Shaders shaders) {
			return new DX10Program(global::Frontend4.Program.CreateFromFile(device._Device, fileName, (int)shaders));
		}

		#region IDisposable implementation

		protected virtual unsafe void Dispose(bool disposing) {
			global::Frontend4.Program.Release(_Program);
			_Program = null;
		}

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
