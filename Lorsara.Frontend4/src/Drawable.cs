/*
 * Pairs a native drawable with managed records of what was bound to it: vertex buffers and strides
 * per slot, an index buffer with its element size, and an input layout made with it. Setters store
 * the managed values first and then forward native pointers, so the getters return what was last
 * set.
 */
using System;

namespace Lorsara.Frontend4 {
	public partial class Drawable : IDisposable {
		/// <summary>
		/// Read only in the constructor, so changing it affects only drawables created afterwards.
		/// </summary>
		public static int MaxSlots = 16;
			
		/// <summary>
		/// Index-aligned with strides; slots never set stay null and 0.
		/// </summary>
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

		public unsafe Drawable(Device device, PrimitiveType primitiveType) {
			vertexBuffers = new DeviceBuffer[MaxSlots];
			strides = new int[MaxSlots];
			// The layout must exist before the native drawable, whose Create takes its pointer;
			// attributes later added through Layout go to that same native layout.
			layout = new InputLayout();
			_Drawable = global::Frontend4.Drawable.Create(device._Device, (int)primitiveType, layout._Layout);
		}

		/// <summary>
		/// Plain managed values; setting them calls nothing native.
		/// </summary>
		public int VertexCount { get; set; }
		public int IndexCount { get; set; }

		/// <summary>
		/// A slot outside 0 to MaxSlots-1 throws before anything is stored, while a null buffer
		/// throws at buffer._DeviceBuffer after both arrays were already updated.
		/// </summary>
		public unsafe void SetVertexBuffer(int slot, DeviceBuffer buffer, int stride) {
			vertexBuffers[slot] = buffer;
			strides[slot] = stride;
			global::Frontend4.Drawable.SetVertexBuffer(_Drawable, slot, buffer._DeviceBuffer, stride);
		}

		public unsafe void SetIndexBuffer(DeviceBuffer buffer, int indexSizeInBytes) {
			indexBuffer = buffer;
			indexSize = indexSizeInBytes;
			global::Frontend4.Drawable.SetIndexBuffer(_Drawable, buffer._DeviceBuffer, indexSizeInBytes);
		}

		/// <summary>
		/// The buffers are not owned by the drawable and stay alive.
		/// </summary>
		protected virtual unsafe void Dispose(bool disposing) {
			// Dispose releases the layout this drawable created.
			layout.Dispose();
			global::Frontend4.Drawable.Release(_Drawable);
			_Drawable = null;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
