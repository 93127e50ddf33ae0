/*
 * Wraps a native input layout that collects attributes. Both add methods call the same native Add
 * with format, buffer slot and byte offset, and differ only in the step rate.
 */
using System;

namespace Lorsara.Frontend4 {
	public partial class InputLayout : IDisposable {
		/// <summary>
		/// Internal: code elsewhere in this assembly can read the native pointer.
		/// </summary>
		unsafe internal global::Frontend4.InputLayout* _Layout;
		
		/// <summary>
		/// The native layout is created at once, so its pointer is ready to hand to a drawable.
		/// </summary>
		unsafe internal InputLayout() {
			_Layout = global::Frontend4.InputLayout.Create();
		}

		public unsafe void AddVertexAttribute(string semantic, int semanticIndex, Format format, int buffer, int offset) {
			// A step rate of 0 is what separates these attributes from instance attributes.
			global::Frontend4.InputLayout.Add(_Layout, (int)format, buffer, offset, 0);
		}

		public unsafe void AddInstanceAttribute(string semantic, int semanticIndex, Format format, int buffer, int offset, int dataStepRate) {
			global::Frontend4.InputLayout.Add(_Layout, (int)format, buffer, offset, dataStepRate);
		}

		protected virtual unsafe void Dispose(bool disposing) {
			global::Frontend4.InputLayout.Release(_Layout);
			_Layout = null;
		}

		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
