/*
 * Describes one vertex attribute: its format, buffer number and offset, with fields kept in
 * declared order for interop.
 */
using System;
using System.Runtime.InteropServices;

namespace Lorsara.Frontend4.Psg {
    [StructLayout(LayoutKind.Sequential)]
    public struct VertexElement {
        public Format Format;
        public int Buffer;
        public int Offset;
    }
}
