/*
 * Builds a binary stream through one BinaryWriter. The constructor writes the magic and version
 * byte first. Chained calls then append fields in call order, and Done rewinds the stream so a
 * reader can consume it from the start.
 */
using System;
using System.IO;
using System.Text;
using Lorsara.Frontend4.VecMath;

namespace Lorsara.Tests
{
	/// <summary>
	/// Writes .psm/.psg bytes in the layout Loader reads, for tests to load back.
	/// </summary>
	class PsgWriter
	{
		public readonly MemoryStream Stream = new MemoryStream();
		public readonly BinaryWriter W;

		public PsgWriter(string magic, byte version)
		{
			W = new BinaryWriter(Stream);
			W.Write(Encoding.ASCII.GetBytes(magic));
			W.Write(version);
		}

		/// <summary>
		/// Rewinds to 0 so a reader begins at the magic bytes, and returns the writer's own stream
		/// rather than a copy.
		/// </summary>
		public MemoryStream Done() { Stream.Position = 0; return Stream; }

		/// <summary>
		/// The prefix is the char count as a 4-byte int; with ASCII encoding that equals the number
		/// of bytes that follow.
		/// </summary>
		public PsgWriter Ascii(string s) { W.Write(s.Length); W.Write(Encoding.ASCII.GetBytes(s)); return this; }
		/// <summary>
		/// The prefix still counts chars while the payload takes two bytes per char, so "ab" writes
		/// 2 and then 4 bytes.
		/// </summary>
		public PsgWriter Utf16(string s) { W.Write(s.Length); W.Write(Encoding.Unicode.GetBytes(s)); return this; }
		public PsgWriter V3(Vector3 v) { W.Write(v.X); W.Write(v.Y); W.Write(v.Z); return this; }
		public PsgWriter Item(sbyte type) { W.Write(type); return this; }

		public PsgWriter M4(Matrix4 m)
		{
			for (int i = 0; i < 16; i++) W.Write(m[i]);
			return this;
		}

		/// <summary>
		/// A triangle mesh of float3 positions, with 2- or 4-byte indices.
		/// </summary>
		public PsgWriter Mesh(Vector3[] points, int[] indices, int indexSize)
		{
			W.Write(1u); // triangles
			W.Write((uint)points.Length);
			W.Write((uint)indices.Length);
			W.Write(1);
			Ascii("Position");
			W.Write(3u);
			W.Write(0u); // no decoder
			W.Write(1);
			W.Write((uint)Lorsara.Frontend4.Format.RGB_32_32_32_Float);
			W.Write(0);
			W.Write(0);
			W.Write(1);
			W.Write(12u);
			// Each point takes 12 bytes as three floats, the same 12 written just above.
			foreach (var p in points) V3(p);
			W.Write((uint)indexSize);
			foreach (var i in indices)
			{
				// Any size other than 2 writes a full 4-byte int; the short cast keeps only the
				// low 16 bits.
				if (indexSize == 2) W.Write((short)i); else W.Write(i);
			}
			return this;
		}
	}
}
