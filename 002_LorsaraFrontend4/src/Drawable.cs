using System;

namespace Lorsara.Frontend4 {
	public partial class Drawable : IDisposable {
		public static int MaxSlots = 16;
			
		DeviceBuffer[] vertexBuffers;
		int[] strides;

		/// <summary>
		/// slot must index the arrays; out-of-range values throw IndexOutOfRangeException.
		/// </summary>
		public DeviceBuffer GetVertexBuffer(int slot)
		{
			return vertexBuffers[slot];
		}

		/// <summary>
		/// Parallel to GetVertexBuffer: the same slot gives that buffer's stride.
		/// </summary>
		public int GetVertexStride(int slot)
		{
			return strides[slot];
		}

		DeviceBuffer indexBuffer;

		public DeviceBuffer IndexBuffer {
			get {
				return indexBuffer;
			}
		}

		int indexSize;

		public int IndexSizeInBytes {
			get {
				return indexSize;
			}
		}
		
		InputLayout layout;

		public InputLayout Layout {
			get {
				return layout;
			}
		}

		unsafe internal global::Frontend4.Drawable* _Drawable;

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
