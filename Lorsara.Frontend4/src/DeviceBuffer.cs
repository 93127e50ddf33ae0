using System;
using System.Runtime.InteropServices;
using Frontend4;

namespace Lorsara.Frontend4 {
	public partial class DeviceBuffer : IDisposable {

		unsafe internal global::Frontend4.DeviceBuffer * _DeviceBuffer;

		/// <summary>
		/// Private constructor: outside code cannot construct buffers with new.
		/// </summary>
		private DeviceBuffer() {}

		/// <summary>
		/// Copies data into a new buffer of exactly its size.
		/// </summary>
		public static unsafe DeviceBuffer CreateWithData<T>(Device device, BindFlag bindFlags, Usage usage, T[] data) where T : struct {
			var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
			try {
				var buffer = new DeviceBuffer();
				buffer._DeviceBuffer = global::Frontend4.DeviceBuffer.Create(device._Device, (int)bindFlags, (int)usage, (void*)handle.AddrOfPinnedObject(), Marshal.SizeOf(typeof(T)) * data.Length);
				return buffer;
			} finally {
				handle.Free();
			}
		}

		/// <summary>
		/// Writes data from the buffer's start; an immutable buffer or one smaller than data throws.
		/// </summary>
		public unsafe void Update(byte[] data) {
			fixed (byte* p = data)
				global::Frontend4.DeviceBuffer.Update(_DeviceBuffer, p, data.Length);
		}

		protected virtual unsafe void Dispose(bool disposing) {
			global::Frontend4.DeviceBuffer.Release(_DeviceBuffer);
			_DeviceBuffer = null;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
