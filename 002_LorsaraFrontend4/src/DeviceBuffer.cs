using System;
using Frontend4;

namespace Lorsara.Frontend4 {
	public partial class DeviceBuffer : IDisposable {

		unsafe internal global::Frontend4.DeviceBuffer * _DeviceBuffer;

		/// <summary>
		/// Private constructor: outside code cannot construct buffers with new.
		/// </summary>
		private DeviceBuffer() {}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
