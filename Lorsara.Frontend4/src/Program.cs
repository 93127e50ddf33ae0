using System;

namespace Lorsara.Frontend4 {
	/// <summary>
	/// The shader stages a DrawCall runs; DX10Program loads them from an effect file.
	/// </summary>
	public abstract class Program {
		unsafe internal global::Frontend4.Program* _Program;
	}
}
