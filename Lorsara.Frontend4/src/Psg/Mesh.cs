namespace Lorsara.Frontend4.Psg
{
	/// <summary>
	/// A class, not a struct: meshes are cache keys by identity.
	/// </summary>
	public class Mesh
	{
		public PrimitiveType PrimitiveType;
		public uint VertexCount;
		public uint IndexCount;
		public AttributeInfo[] Attributes;
		public VertexElement[] Layout;
		public ArrayBuffer[] VertexBuffers;
		public ArrayBuffer IndexBuffer;
	}

	public class DecoderInfo
	{
	}

	/// <summary>
	/// value = stored * Scale + Bias, one entry per component.
	/// </summary>
	public class ScaleBiasInfo : DecoderInfo
	{
		public float[] Scale = new float[4];
		public float[] Bias = new float[4];
	}
}
