/*
 * Parses the binary PSG scene format and the single-mesh PSM format from a stream with a
 * BinaryReader, so all integers and floats are little-endian. A PSG file is a signature, then a
 * stream of tagged items in which meshes go to one list and every other tag becomes a parameter
 * appended to a shared parameter list, then a recursive node tree. Later parameters, lists and
 * nodes refer to parameters by their position in that list, so a referenced parameter must appear
 * in the file before whatever refers to it. Each Loader reads one stream once; the static Load
 * methods create it and return the finished Scene or Mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Lorsara.Frontend4.VecMath;

namespace Lorsara.Frontend4.Psg
{
	public static class BinaryReaderHelpers
	{
		/// <summary>
		/// The int32 prefix counts UTF-16 code units, not bytes, so twice that many bytes are read.
		/// The result is cut at the first NUL; e.g. prefix 4 with bytes 'A',0,'B',0,0,0,0,0 gives
		/// "AB".
		/// </summary>
		public static string ReadUtf16String(this BinaryReader r)
		{
			var byteLength = r.ReadInt32();
			// If the stream ends early, ReadBytes returns fewer bytes, and the integer division
			// below drops a trailing odd byte.
			var bytes = r.ReadBytes(byteLength * 2);
			var chars = new char[bytes.Length / 2];
			// BlockCopy copies raw bytes into the chars in host byte order, so the text is read as
			// UTF-16LE on little-endian hosts.
			Buffer.BlockCopy(bytes, 0, chars, 0, chars.Length * 2);
			var length = Array.IndexOf(chars, '\0');
			return new string(chars, 0, length < 0 ? chars.Length : length);
		}

		/// <summary>
		/// The int32 prefix counts bytes; decoding stops at the first zero byte and uses
		/// Encoding.Default, whose code page depends on the runtime and platform.
		/// </summary>
		public static string ReadAsciiString(this BinaryReader r)
		{
			var byteLength = r.ReadInt32();
			var bytes = r.ReadBytes(byteLength);
			var length = Array.IndexOf(bytes, (byte)0);
			return Encoding.Default.GetString(bytes, 0, length < 0 ? bytes.Length : length);
		}

		public static Vector2 ReadVector2(this BinaryReader r)
		{
			var x = r.ReadSingle();
			var y = r.ReadSingle();
			return new Vector2(x, y);
		}

		public static Vector3 ReadVector3(this BinaryReader r)
		{
			var x = r.ReadSingle();
			var y = r.ReadSingle();
			var z = r.ReadSingle();
			return new Vector3(x, y, z);
		}

		public static Vector4 ReadVector4(this BinaryReader r)
		{
			var x = r.ReadSingle();
			var y = r.ReadSingle();
			var z = r.ReadSingle();
			var w = r.ReadSingle();
			return new Vector4(x, y, z, w);
		}

		/// <summary>
		/// Reads 16 floats in stream order and stores them through the single-index indexer,
		/// element 0 first.
		/// </summary>
		public static Matrix4 ReadMatrix4(this BinaryReader r)
		{
			var matrix = new Matrix4();
			for (int i = 0; i < 16; i++)
			{
				matrix[i] = r.ReadSingle();
			}
			return matrix;
		}
	}

	public class Loader
	{
		/// <summary>
		/// Shared by every read method; each method leaves the reader positioned at the first byte
		/// after what it consumed, so call order is the file order.
		/// </summary>
		private BinaryReader r;
		/// <summary>
		/// Filled in file order by ReadPsg; an index read from the stream is a position in this
		/// list, counting parameter items only.
		/// </summary>
		private List<Parameter> parameters = new List<Parameter>();
		private List<Mesh> meshes = new List<Mesh>();

		private Loader(Stream f)
		{
			r = new BinaryReader(f);
		}

		/// <summary>
		/// Resolves an int32 index from the stream to an already loaded parameter and checks that
		/// its runtime type is Param&lt;T&gt; for the requested element type. An index outside the
		/// list throws from the List indexer; a wrong type, or a type of List or Unknown, which
		/// have no case, throws the exception below.
		/// </summary>
		private Parameter ReadParameterIndex(ValueType type)
		{
			var index = r.ReadInt32();
			var parameter = parameters[index];
			switch (type)
			{
				case ValueType.Float: if (parameter is Param<float>) return parameter; break;
				case ValueType.Vector2: if (parameter is Param<Vector2>) return parameter; break;
				case ValueType.Vector3: if (parameter is Param<Vector3>) return parameter; break;
				case ValueType.Vector4: if (parameter is Param<Vector4>) return parameter; break;
				case ValueType.Matrix4: if (parameter is Param<Matrix4>) return parameter; break;
				case ValueType.String: if (parameter is Param<string>) return parameter; break;
			}
			throw new Exception("Parameter didn't have expected type (" + type + ")");
		}

		Param<float> ReadFloatIndex()
		{
			// The type check above guarantees the cast succeeds, so the typed helpers never return
			// null.
			return ReadParameterIndex(ValueType.Float) as Param<float>;
		}

		Param<Vector2> ReadVector2Index()
		{
			return ReadParameterIndex(ValueType.Vector2) as Param<Vector2>;
		}

		Param<Vector3> ReadVector3Index()
		{
			return ReadParameterIndex(ValueType.Vector3) as Param<Vector3>;
		}

		Param<Vector4> ReadVector4Index()
		{
			return ReadParameterIndex(ValueType.Vector4) as Param<Vector4>;
		}

		Param<Matrix4> ReadMatrix4Index()
		{
			return ReadParameterIndex(ValueType.Matrix4) as Param<Matrix4>;
		}

		Param<string> ReadStringIndex()
		{
			return ReadParameterIndex(ValueType.String) as Param<string>;			
		}

		/// <summary>
		/// Consumes the body of one parameter whose tag was already read by the caller; inline
		/// values are read directly, while transform kinds read indices of earlier parameters.
		/// </summary>
		private Parameter ReadParameter(ParamType paramType)
		{
			switch (paramType)
			{
				case ParamType.Constant:
				{
					// A constant body is a signed-byte value type followed by one value of that
					// type.
					var valueType = (ValueType)r.ReadSByte();
					switch (valueType)
					{
						case ValueType.Float: return new Constant<float>(r.ReadSingle());
						case ValueType.Vector2: return new Constant<Vector2>(r.ReadVector2());
						case ValueType.Vector3: return new Constant<Vector3>(r.ReadVector3());
						case ValueType.Vector4: return new Constant<Vector4>(r.ReadVector4());
						case ValueType.Matrix4: return new Constant<Matrix4>(r.ReadMatrix4());
						case ValueType.String: return new Constant<string>(r.ReadUtf16String());
						default: throw new Exception("Constant: Unsupported Value Type: " + valueType);
					}
				}
				case ParamType.SampledAnimation:
				{
					// Layout: value type, start and frame rate as doubles, an int32 sample count,
					// then that many samples. String is not accepted here.
					var valueType = (ValueType)r.ReadSByte();
					switch (valueType)
					{
						case ValueType.Float:
							{
								var param = new SampledAnimParam<float>();
								param.Start = r.ReadDouble();
								param.Fps = r.ReadDouble();
								param.Values = new float[r.ReadInt32()];
								for (int i = 0; i < param.Values.Length; i++)
									param.Values[i] = r.ReadSingle();
								return param;
							}
						case ValueType.Vector2:
							{
								var param = new SampledAnimParam<Vector2>();
								param.Start = r.ReadDouble();
								param.Fps = r.ReadDouble();
								param.Values = new Vector2[r.ReadInt32()];
								for (int i = 0; i < param.Values.Length; i++)
									param.Values[i] = r.ReadVector2();
								return param;
							}
						case ValueType.Vector3:
							{
								var param = new SampledAnimParam<Vector3>();
								param.Start = r.ReadDouble();
								param.Fps = r.ReadDouble();
								param.Values = new Vector3[r.ReadInt32()];
								for (int i = 0; i < param.Values.Length; i++)
									param.Values[i] = r.ReadVector3();
								return param;
							}
						case ValueType.Vector4:
							{
								var param = new SampledAnimParam<Vector4>();
								param.Start = r.ReadDouble();
								param.Fps = r.ReadDouble();
								param.Values = new Vector4[r.ReadInt32()];
								for (int i = 0; i < param.Values.Length; i++)
									param.Values[i] = r.ReadVector4();
								return param;
							}
						case ValueType.Matrix4:
							{
								var param = new SampledAnimParam<Matrix4>();
								param.Start = r.ReadDouble();
								param.Fps = r.ReadDouble();
								param.Values = new Matrix4[r.ReadInt32()];
								for (int i = 0; i < param.Values.Length; i++)
									param.Values[i] = r.ReadMatrix4();
								return param;
							}
						default: throw new Exception("Sampled Animation: Unsupported Value Type: " + valueType);
					}
				}
				case ParamType.Spline:
				{
					// Only linear splines are parsed; the tag is followed by a value type and a
					// count of keys, each a double time and a value.
					var splineType = (SplineParamType)r.ReadSByte();
					switch (splineType)
					{
						case SplineParamType.Linear:
							{
								var valueType = (ValueType)r.ReadSByte();
								switch (valueType)
								{
									case ValueType.Float:
										{
											var spline = new LinearSplineFloat();
											var numKeys = r.ReadInt32();
											for (int i = 0; i < numKeys; i++)
											{
												var time = r.ReadDouble();
												var value = r.ReadSingle();
												spline.AddKey(time, value);
											}
											return new LinearSplineParamFloat(spline);
										}
									case ValueType.Vector2:
										{
											var spline = new LinearSplineVector2();
											var numKeys = r.ReadInt32();
											for (int i = 0; i < numKeys; i++)
											{
												var time = r.ReadDouble();
												var value = r.ReadVector2();
												spline.AddKey(time, value);
											}
											return new LinearSplineParamVector2(spline);
										}
									case ValueType.Vector3:
										{
											var spline = new LinearSplineVector3();
											var numKeys = r.ReadInt32();
											for (int i = 0; i < numKeys; i++)
											{
												var time = r.ReadDouble();
												var value = r.ReadVector3();
												spline.AddKey(time, value);
											}
											return new LinearSplineParamVector3(spline);
										}
									case ValueType.Vector4:
										{
											var spline = new LinearSplineVector4();
											var numKeys = r.ReadInt32();
											for (int i = 0; i < numKeys; i++)
											{
												var time = r.ReadDouble();
												var value = r.ReadVector4();
												spline.AddKey(time, value);
											}
											return new LinearSplineParamVector4(spline);
										}
									case ValueType.Matrix4:
										{
											var spline = new LinearSplineMatrix4();
											var numKeys = r.ReadInt32();
											for (int i = 0; i < numKeys; i++)
											{
												var time = r.ReadDouble();
												var value = r.ReadMatrix4();
												spline.AddKey(time, value);
											}
											return new LinearSplineParamMatrix4(spline);
										}
									default: throw new Exception("Spline: Unsupported Value Type: " + valueType);
								}
							}
					}
					// Reached when the spline tag is anything other than Linear, since that inner
					// switch has no default.
					throw new Exception("Unsupported spline type: " + splineType);
				}
				// Translation and Scale each take one Vector3 parameter reference; Rotation takes
				// a Vector3 axis reference then a float angle reference, in that order.
				case ParamType.Translation: return new Translation(ReadVector3Index());
				case ParamType.Rotation:
				{
					var axis = ReadVector3Index();
					var angle = ReadFloatIndex();
					return new Rotation(axis, angle);
				}
				case ParamType.Scale: return new Scale(ReadVector3Index());
				case ParamType.TransformNode:
				{
					// Two Matrix4 references, local first and combined second.
					var local = ReadMatrix4Index();
					var combined = ReadMatrix4Index();
					return new TransformNode(local, combined);
				}
				case ParamType.List:
				{
					// A list body is its inline values, then a count of animated entries, each an
					// int32 element index followed by a reference to an earlier parameter of the
					// same element type.
					var valueType = (ValueType)r.ReadSByte();
					switch (valueType)
					{
						case ValueType.Float:
							{
								var param = new ListParam<float>();
								int numValues = r.ReadInt32();
								for (int i = 0; i < numValues; i++)
									param.Values.Add(r.ReadSingle());
								int numAnimated = r.ReadInt32();
								for (int i = 0; i < numAnimated; i++)
								{
									var index = r.ReadInt32();
									var value = ReadFloatIndex();
									param.AnimatedValues.Add(index, value);
								}
								return param;
							}
						case ValueType.Vector2:
							{
								var param = new ListParam<Vector2>();
								int numValues = r.ReadInt32();
								for (int i = 0; i < numValues; i++)
									param.Values.Add(r.ReadVector2());
								int numAnimated = r.ReadInt32();
								for (int i = 0; i < numAnimated; i++)
								{
									var index = r.ReadInt32();
									var value = ReadVector2Index();
									param.AnimatedValues.Add(index, value);
								}
								return param;
							}
						case ValueType.Vector3:
							{
								var param = new ListParam<Vector3>();
								int numValues = r.ReadInt32();
								for (int i = 0; i < numValues; i++)
									param.Values.Add(r.ReadVector3());
								int numAnimated = r.ReadInt32();
								for (int i = 0; i < numAnimated; i++)
								{
									var index = r.ReadInt32();
									var value = ReadVector3Index();
									param.AnimatedValues.Add(index, value);
								}
								return param;
							}
						case ValueType.Vector4:
							{
								var param = new ListParam<Vector4>();
								int numValues = r.ReadInt32();
								for (int i = 0; i < numValues; i++)
									param.Values.Add(r.ReadVector4());
								int numAnimated = r.ReadInt32();
								for (int i = 0; i < numAnimated; i++)
								{
									var index = r.ReadInt32();
									var value = ReadVector4Index();
									param.AnimatedValues.Add(index, value);
								}
								return param;
							}
						case ValueType.Matrix4:
							{
								var param = new ListParam<Matrix4>();
								int numValues = r.ReadInt32();
								for (int i = 0; i < numValues; i++)
									param.Values.Add(r.ReadMatrix4());
								int numAnimated = r.ReadInt32();
								for (int i = 0; i < numAnimated; i++)
								{
									var index = r.ReadInt32();
									var value = ReadMatrix4Index();
									param.AnimatedValues.Add(index, value);
								}
								return param;
							}
						case ValueType.String:
							{
								var param = new ListParam<string>();
								int numValues = r.ReadInt32();
								for (int i = 0; i < numValues; i++)
									param.Values.Add(r.ReadUtf16String());
								int numAnimated = r.ReadInt32();
								for (int i = 0; i < numAnimated; i++)
								{
									var index = r.ReadInt32();
									var value = ReadStringIndex();
									param.AnimatedValues.Add(index, value);
								}
								return param;
							}
						default: throw new Exception("List: Unsupported Value Type: " + valueType);
					}
				}
			}
			// Reached for tags with no case, such as Unknown (0), Skew (5) or any value beyond the
			// defined ones.
			throw new Exception("Unsupported Param Type: " + paramType);
		}

		/// <summary>
		/// The attribute is passed by ref only so its ComponentCount can be read; ReadMesh sets
		/// that count before calling here.
		/// </summary>
		private DecoderInfo ReadDecoderInfo(ref AttributeInfo a)
		{
			DecoderType type = (DecoderType)r.ReadUInt32();
			switch (type)
			{
				case DecoderType.ScaleBias:
					var info = new ScaleBiasInfo();
					// Scales and biases come as two separate runs; e.g. ComponentCount 3 reads s0
					// s1 s2 then b0 b1 b2, six floats in all.
					for (int i = 0; i < a.ComponentCount; i++)
					{
						info.Scale[i] = r.ReadSingle();
					}
					for (int i = 0; i < a.ComponentCount; i++)
					{
						info.Bias[i] = r.ReadSingle();
					}
					return info;
				case DecoderType.None:
					return new DecoderInfo();
			}
			throw new Exception("Unsupported Decoder Type: " + type);
		}

		/// <summary>
		/// Mesh layout in order: primitive type, vertex count and index count as uint32, then
		/// attributes, layout elements, vertex buffers and an optional index buffer; each array is
		/// preceded by its int32 length.
		/// </summary>
		private Mesh ReadMesh()
		{
			var mesh = new Mesh();
			mesh.PrimitiveType = (PrimitiveType)r.ReadUInt32();
			mesh.VertexCount = r.ReadUInt32();
			mesh.IndexCount = r.ReadUInt32();
			mesh.Attributes = new AttributeInfo[r.ReadInt32()];
			for (int i = 0; i < mesh.Attributes.Length; i++)
			{
				var attribute = new AttributeInfo();
				attribute.Semantic = r.ReadAsciiString();
				attribute.ComponentCount = r.ReadUInt32();
				attribute.DecoderInfo = ReadDecoderInfo(ref attribute);
				mesh.Attributes[i] = attribute;
			}
			mesh.Layout = new VertexElement[r.ReadInt32()];
			for (int i = 0; i < mesh.Layout.Length; i++)
			{
				var element = new VertexElement();
				element.Format = (Format)r.ReadUInt32();
				element.Buffer = r.ReadInt32();
				element.Offset = r.ReadInt32();
				mesh.Layout[i] = element;
			}
			mesh.VertexBuffers = new ArrayBuffer[r.ReadInt32()];
			for (int i = 0; i < mesh.VertexBuffers.Length; i++)
			{
				var buf = new ArrayBuffer();
				buf.Stride = r.ReadUInt32();
				// Each vertex buffer holds VertexCount records of its own stride, e.g. 100
				// vertices with stride 12 read 1200 bytes.
				buf.Data = r.ReadBytes((int)(mesh.VertexCount * buf.Stride));
				mesh.VertexBuffers[i] = buf;
			}
			// With an index count of 0, neither a stride nor index bytes are read, and IndexBuffer
			// keeps its default value with null Data.
			if (mesh.IndexCount > 0)
			{
				var buf = new ArrayBuffer();
				buf.Stride = r.ReadUInt32();
				buf.Data = r.ReadBytes((int)(mesh.IndexCount * buf.Stride));
				mesh.IndexBuffer = buf;
			}
			return mesh;
		}

		/// <summary>
		/// Bezier splines store only control points; NURBS splines store control points, weights
		/// and knots as three independently counted arrays followed by an int32 degree. Any other
		/// tag throws.
		/// </summary>
		GeometrySpline ReadGeometrySpline()
		{
			GeometrySplineType type = (GeometrySplineType)r.ReadByte();
			if (type == GeometrySplineType.Bezier)
			{
				BezierSpline spline = new BezierSpline();
				spline.ControlPoints = new Vector3[r.ReadInt32()];
				for (int i = 0; i < spline.ControlPoints.Length; i++)
				{
					spline.ControlPoints[i] = r.ReadVector3();
				}
				return spline;
			}
			else if (type == GeometrySplineType.NURBS)
			{
				NurbsSpline spline = new NurbsSpline();
				spline.ControlPoints = new Vector3[r.ReadInt32()];
				for (int i = 0; i < spline.ControlPoints.Length; i++)
				{
					spline.ControlPoints[i] = r.ReadVector3();
				}
				spline.Weights = new float[r.ReadInt32()];
				for (int i = 0; i < spline.Weights.Length; i++)
				{
					spline.Weights[i] = r.ReadSingle();
				}
				spline.Knots = new float[r.ReadInt32()];
				for (int i = 0; i < spline.Knots.Length; i++)
				{
					spline.Knots[i] = r.ReadSingle();
				}
				spline.Degree = r.ReadInt32();
				return spline;
			}
			else
			{
				throw new Exception("Invalid Geometry Spline Type");
			}
		}

		/// <summary>
		/// Reads a node depth-first: name, transform references, a tagged list of drawables and
		/// splines ended by -1, then a child count and each child in full before the next sibling.
		/// </summary>
		private Node ReadNode()
		{
			var node = new Node();
			node.Name = r.ReadAsciiString();
			node.Transforms = new Param<Matrix4>[r.ReadInt32()];
			for (int i = 0; i < node.Transforms.Length; i++)
			{
				node.Transforms[i] = ReadMatrix4Index();
			}
			var drawables = new List<Drawable>();
			var splines = new List<GeometrySpline>();
			while(true)
			{
				var type = (NodeItemType)r.ReadSByte();
				if (type == NodeItemType.End)
					break;

				if (type == NodeItemType.Drawable)
				{
					var drawable = new Drawable();
					drawable.Parameters = new Dictionary<string, Parameter>();
					var paramCount = r.ReadInt32();
					for (int i = 0; i < paramCount; i++)
					{
						var key = r.ReadAsciiString();
						// This lookup uses the list directly without a type check, so any
						// parameter type is accepted; an out-of-range index throws from the List
						// indexer.
						var param = parameters[r.ReadInt32()];
						// Dictionary.Add throws on a repeated key, so each drawable's parameter
						// names must be unique.
						drawable.Parameters.Add(key, param);
					}
					drawable.MeshIndex = r.ReadInt32();
					drawables.Add(drawable);
				}
				else if (type == NodeItemType.Spline)
				{
					splines.Add(ReadGeometrySpline());
				}
				else throw new Exception("Invalid Node Item Type: " + type);
			}
			node.Drawables = drawables.ToArray();
			node.Splines = splines.ToArray();
			node.Children = new Node[r.ReadInt32()];
			for (int i = 0; i < node.Children.Length; i++)
			{
				node.Children[i] = ReadNode();
			}
			return node;
		}

		/// <summary>
		/// Checks the signature, reads tagged items until the End tag, then reads the single root
		/// node. Parameters and meshes are numbered separately: items Param, Mesh, Param give
		/// parameter indices 0 and 1 and mesh index 0.
		/// </summary>
		private Scene ReadPsg()
		{
			// The fourth byte is compared like the letters, so data with any other value there is
			// rejected with the version message.
			var magic = new byte[] { (byte)'P', (byte)'S', (byte)'G', 2 };
			foreach (var b in magic)
			{
				if (b != r.ReadByte())
				{
					throw new Exception("Invalid PSG file or unsupported version");
				}
			}
			var meshList = new List<Mesh>();
			while (true)
			{
				var sceneItemType = (SceneItemType)r.ReadSByte();
				if (sceneItemType == SceneItemType.End)
					break;
				if (sceneItemType == SceneItemType.Mesh)
				{
					meshList.Add(ReadMesh());
				}
				else
				{
					// Every tag other than End and Mesh is treated as a parameter kind, so an
					// unknown tag ends loading with the exception from ReadParameter.
					parameters.Add(ReadParameter((ParamType)sceneItemType));
				}
			}
			var meshes = meshList.ToArray();
			var root = ReadNode();
			return new Scene() { Meshes = meshes, Root = root };
		}

		/// <summary>
		/// A PSM file is its own four-byte signature followed by exactly one mesh; it has no
		/// parameters or nodes.
		/// </summary>
		private Mesh ReadPsm()
		{
			var magic = new byte[] { (byte)'P', (byte)'S', (byte)'M', 1 };
			foreach (var b in magic)
			{
				if (b != r.ReadByte())
				{
					throw new Exception("Invalid PSM file or unsupported version");
				}
			}
			return ReadMesh();
		}

		/// <summary>
		/// Reads from the stream's current position; the reader is never disposed, so the stream
		/// stays open for the caller to close.
		/// </summary>
		public static Scene LoadPsg(Stream f)
		{
			return new Loader(f).ReadPsg();
		}

		public static Scene LoadPsg(string fileName)
		{
			// FileMode.Open throws if the file doesn't exist; the using block closes the file
			// after parsing, even when parsing throws.
			using (var f = new FileStream(fileName, FileMode.Open))
				return LoadPsg(f);
		}

		public static Mesh LoadPsm(Stream f)
		{
			return new Loader(f).ReadPsm();
		}

		public static Mesh LoadPsm(string fileName)
		{
			using (var f = new FileStream(fileName, FileMode.Open))
				return LoadPsm(f);
		}
	}
}
