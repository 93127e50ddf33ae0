/*
 * Collects vertex data for each named semantic into in-memory byte streams and turns it into a
 * drawable the first time it is used. The first time a semantic is seen, each Add method picks a
 * vertex format from the value type, the component count and the normalize flag, and then appends
 * the values. Reading DrawCall builds one device vertex buffer per semantic, checks that
 * per-vertex attributes agree on their vertex count, and creates the draw call with the named
 * shader program. From then on every Add method throws. Update rewrites an existing buffer, so it
 * only works after that build.
 */
using System.Collections.Generic;
using System.IO;
using System;
using Lorsara.Frontend4.VecMath;

namespace Lorsara.Frontend4.Utils
{
    public class SimpleDraw
    {
        /// <summary>
        /// PrimitiveType, ShaderFile and Shaders are kept for the build in DrawCall; ShaderFile and
        /// Shaders pick the program through Resources.GetProgram.
        /// </summary>
        public readonly PrimitiveType PrimitiveType;
        public readonly string ShaderFile;
        /// <summary>
        /// Set on the first DrawCall read; while it is true, every Add method throws.
        /// </summary>
        private bool built = false;
        public readonly Shaders Shaders;
        /// <summary>
        /// State for one semantic: the bytes written so far, the chosen format and component count,
        /// and, after the build, its device buffer and slot.
        /// </summary>
        private class Attribute
        {
            public readonly MemoryStream Stream;
            public readonly BinaryWriter StreamWriter;
            public readonly Format Format;

            public int BufferIndex;
            public DeviceBuffer Buffer;
            /// <summary>
            /// Counts whole vertices: each append adds its value count divided by Components,
            /// rounded down.
            /// </summary>
            public int VertexCount;
            public bool InstanceAttribute;
            public int InstanceDataStepRate;
            public readonly int Components;

            public Attribute(Format format, int components)
            {
                Stream = new MemoryStream();
                StreamWriter = new BinaryWriter(Stream);
                Format = format;
                VertexCount = 0;
                Components = components;
            }
        }

        /// <summary>
        /// Keyed by semantic name, with one entry per attribute; each entry later gets its own
        /// vertex buffer slot.
        /// </summary>
        private Dictionary<string, Attribute> vertices = new Dictionary<string, Attribute>();

        /// <summary>
        /// Null until DrawCall is first read; Update also sets its vertex count.
        /// </summary>
        private DrawCall dc;

        public SimpleDraw(PrimitiveType primType, string shaderFile, Shaders shaders)
        {
            PrimitiveType = primType;
            ShaderFile = shaderFile;
            Shaders = shaders;
        }

        /// <summary>
        /// The component count is taken from the number of values, so each call adds one vertex:
        /// Add("POSITION", x, y, z) makes a three-float attribute. An empty call passes 0
        /// components and throws for a new semantic.
        /// </summary>
        public void Add(string semantic, params float[] values)
        {
            Add(values.Length, semantic, values);
        }

        public void Update(string semantic, int valueCount, params float[] values)
        {
            // Call this only after the first DrawCall read, because Buffer and dc are assigned
            // there.
            Attribute attrib;
            if (!vertices.TryGetValue(semantic, out attrib))
                throw new Exception("SimpleDraw cannot update vertex attribute: not added");
            
            // Writing restarts at offset 0 and overwrites the first valueCount floats. The stream
            // is not truncated, so bytes past them keep their old values and are uploaded too.
            attrib.Stream.Seek(0, System.IO.SeekOrigin.Begin);
            for (int i = 0; i < valueCount; i++)
                attrib.StreamWriter.Write(values[i]);
            attrib.VertexCount += valueCount / attrib.Components;

            attrib.Buffer.Update(attrib.Stream.GetBuffer());

            // The drawn count comes from this attribute alone: for example, 6 values with 2
            // components draw 3 vertices.
            dc.VertexCount = valueCount / attrib.Components;
        }
        
        /// <summary>
        /// Only the first call for a semantic uses components, to choose the format; later calls
        /// append to the same stream under that format.
        /// </summary>
        public void Add(int components, string semantic, params float[] values)
        {
            if (built)
                throw new Exception("Can not modify SimpleDraw after first Draw");

            Attribute attrib;

            if (!vertices.TryGetValue(semantic, out attrib))
            {
                // Counts 1 to 4 map to 32-bit float formats of that width. Any other count,
                // including 0 or a negative one, throws.
                switch (components)
                {
                    case 1:
                        attrib = new Attribute(Format.R_32_Float, components);
                        break;
                    case 2:
                        attrib = new Attribute(Format.RG_32_32_Float, components);
                        break;
                    case 3:
                        attrib = new Attribute(Format.RGB_32_32_32_Float, components);
                        break;
                    case 4:
                        attrib = new Attribute(Format.RGBA_32_32_32_32_Float, components);
                        break;
                    default:
                        throw new Exception("attribute too big");
                }

                vertices.Add(semantic, attrib);
            }

            // BinaryWriter stores each float as 4 little-endian bytes, packed back to back with no
            // padding between vertices.
            foreach (float f in values)
            {
                attrib.StreamWriter.Write(f);
            }

            // Values left over after the last whole vertex are still written but not counted: 7
            // floats with 3 components count as 2 vertices.
            attrib.VertexCount += values.Length / attrib.Components;
        }

        public void AddShorts(string semantic, bool normalize, params short[] values)
        {
            AddShorts(values.Length, semantic, normalize, values);
        }

        /// <summary>
        /// Works like the float Add but for signed 16-bit values, 2 bytes each; normalize selects
        /// the normalized format for each width instead of the raw integer one.
        /// </summary>
        public void AddShorts(int components, string semantic, bool normalize, params short[] values)
        {
            if (built)
                throw new Exception("Can not modify SimpleDraw after first Draw");

            Attribute attrib;

            if (!vertices.TryGetValue(semantic, out attrib))
            {
                if (normalize)
                {
                    switch (components)
                    {
                        case 1:
                            attrib = new Attribute(Format.R_16_Int_Normalize, components);
                            break;
                        case 2:
                            attrib = new Attribute(Format.RG_16_16_Int_Normalize, components);
                            break;
                        case 3:
                            attrib = new Attribute(Format.RGB_16_16_16_Int_Normalize, components);
                            break;
                        case 4:
                            attrib = new Attribute(Format.RGBA_16_16_16_16_Int_Normalize, components);
                            break;
                        default:
                            throw new Exception("attribute too big");
                    }

                }
                else
                {
                    switch (components)
                    {
                        case 1:
                            attrib = new Attribute(Format.R_16_Int, components);
                            break;
                        case 2:
                            attrib = new Attribute(Format.RG_16_16_Int, components);
                            break;
                        case 3:
                            attrib = new Attribute(Format.RGB_16_16_16_Int, components);
                            break;
                        case 4:
                            attrib = new Attribute(Format.RGBA_16_16_16_16_Int, components);
                            break;
                        default:
                            throw new Exception("attribute too big");
                    }
                }

                vertices.Add(semantic, attrib);
            }

            foreach (short f in values)
            {
                attrib.StreamWriter.Write(f);
            }

            attrib.VertexCount += values.Length / attrib.Components;
        }

        public void AddUShorts(string semantic, bool normalize, params ushort[] values)
        {
            AddUShorts(values.Length, semantic, normalize, values);
        }

        /// <summary>
        /// Unsigned 16-bit counterpart of AddShorts; each value takes 2 bytes in the stream.
        /// </summary>
        public void AddUShorts(int components, string semantic, bool normalize, params ushort[] values)
        {
            if (built)
                throw new Exception("Can not modify SimpleDraw after first Draw");

            Attribute attrib;

            if (!vertices.TryGetValue(semantic, out attrib))
            {
                if (normalize)
                {
                    switch (components)
                    {
                        case 1:
                            attrib = new Attribute(Format.R_16_UInt_Normalize, components);
                            break;
                        case 2:
                            attrib = new Attribute(Format.RG_16_16_UInt_Normalize, components);
                            break;
                        case 3:
                            attrib = new Attribute(Format.RGB_16_16_16_UInt_Normalize, components);
                            break;
                        case 4:
                            attrib = new Attribute(Format.RGBA_16_16_16_16_UInt_Normalize, components);
                            break;
                        default:
                            throw new Exception("attribute too big");
                    }

                }
                else
                {
                    switch (components)
                    {
                        case 1:
                            attrib = new Attribute(Format.R_16_UInt, components);
                            break;
                        case 2:
                            attrib = new Attribute(Format.RG_16_16_UInt, components);
                            break;
                        case 3:
                            attrib = new Attribute(Format.RGB_16_16_16_UInt, components);
                            break;
                        case 4:
                            attrib = new Attribute(Format.RGBA_16_16_16_16_UInt, components);
                            break;
                        default:
                            throw new Exception("attribute too big");
                    }
                }

                vertices.Add(semantic, attrib);
            }

            foreach (ushort f in values)
            {
                attrib.StreamWriter.Write(f);
            }

            attrib.VertexCount += values.Length / attrib.Components;
        }

        public void AddBytes(string semantic, bool normalize, params byte[] values)
        {
            AddBytes(values.Length, semantic, normalize, values);
        }

        /// <summary>
        /// Unsigned 8-bit counterpart; each value takes one byte, so four components fill 4 bytes
        /// per vertex.
        /// </summary>
        public void AddBytes(int components, string semantic, bool normalize, params byte[] values)
        {
            if (built)
                throw new Exception("Can not modify SimpleDraw after first Draw");

            Attribute attrib;

            if (!vertices.TryGetValue(semantic, out attrib))
            {
                if (normalize)
                {
                    switch (components)
                    {
                        case 1:
                            attrib = new Attribute(Format.R_8_UInt_Normalize, components);
                            break;
                        case 2:
                            attrib = new Attribute(Format.RG_8_8_UInt_Normalize, components);
                            break;
                        case 3:
                            attrib = new Attribute(Format.RGB_8_8_8_UInt_Normalize, components);
                            break;
                        case 4:
                            attrib = new Attribute(Format.RGBA_8_8_8_8_UInt_Normalize, components);
                            break;
                        default:
                            throw new Exception("attribute too big");
                    }
                }
                else
                {
                    switch (components)
                    {
                        case 1:
                            attrib = new Attribute(Format.R_8_UInt, components);
                            break;
                        case 2:
                            attrib = new Attribute(Format.RG_8_8_UInt, components);
                            break;
                        case 3:
                            attrib = new Attribute(Format.RGB_8_8_8_UInt, components);
                            break;
                        case 4:
                            attrib = new Attribute(Format.RGBA_8_8_8_8_UInt, components);
                            break;
                        default:
                            throw new Exception("attribute too big");
                    }
                }

                vertices.Add(semantic, attrib);
            }

            foreach (byte f in values)
            {
                attrib.StreamWriter.Write(f);
            }

            attrib.VertexCount += values.Length / attrib.Components;
        }

        public void AddSBytes(string semantic, bool normalize, params sbyte[] values)
        {
            AddSBytes(values.Length, semantic, normalize, values);
        }

        /// <summary>
        /// Signed 8-bit counterpart of AddBytes, with the same component and normalize rules.
        /// </summary>
        public void AddSBytes(int components, string semantic, bool normalize, params sbyte[] values)
        {
            if (built)
                throw new Exception("Can not modify SimpleDraw after first Draw");

            Attribute attrib;

            if (!vertices.TryGetValue(semantic, out attrib))
            {
                if (normalize)
                {
                    switch (components)
                    {
                        case 1:
                            attrib = new Attribute(Format.R_8_Int_Normalize, components);
                            break;
                        case 2:
                            attrib = new Attribute(Format.RG_8_8_Int_Normalize, components);
                            break;
                        case 3:
                            attrib = new Attribute(Format.RGB_8_8_8_Int_Normalize, components);
                            break;
                        case 4:
                            attrib = new Attribute(Format.RGBA_8_8_8_8_Int_Normalize, components);
                            break;
                        default:
                            throw new Exception("attribute too big");
                    }

                }
                else
                {
                    switch (components)
                    {
                        case 1:
                            attrib = new Attribute(Format.R_8_Int, components);
                            break;
                        case 2:
                            attrib = new Attribute(Format.RG_8_8_Int, components);
                            break;
                        case 3:
                            attrib = new Attribute(Format.RGB_8_8_8_Int, components);
                            break;
                        case 4:
                            attrib = new Attribute(Format.RGBA_8_8_8_8_Int, components);
                            break;
                        default:
                            throw new Exception("attribute too big");
                    }
                }

                vertices.Add(semantic, attrib);
            }

            foreach (sbyte f in values)
            {
                attrib.StreamWriter.Write(f);
            }

            attrib.VertexCount += values.Length / attrib.Components;
        }

        /// <summary>
        /// The flag and rate are only read during the build, so they have no effect once DrawCall
        /// has been read. The indexer throws KeyNotFoundException for a semantic that was never
        /// added.
        /// </summary>
        public void SetInstanceAttribute(string semantic, int dataStepRate)
        {
            vertices [semantic].InstanceAttribute = true;
            vertices [semantic].InstanceDataStepRate = dataStepRate;
        }

        /// <summary>
        /// Builds on the first read and returns the same DrawCall after that, so every attribute
        /// and instance setting must be in place before it is first accessed.
        /// </summary>
        public DrawCall DrawCall { 
            get {
                if (!built) {
                    // Slots follow the dictionary's key enumeration order, one per semantic,
                    // starting at 0.
                    int bufferIndex = 0;
                    Drawable drawable = new Drawable(Resources.Device, PrimitiveType);

                    foreach (string key in vertices.Keys) {
                        if (vertices [key].InstanceAttribute)
                            drawable.Layout.AddInstanceAttribute (key, 0, vertices [key].Format, bufferIndex, 0, vertices [key].InstanceDataStepRate);
                        else
                            drawable.Layout.AddVertexAttribute (key, 0, vertices [key].Format, bufferIndex, 0);

                        // GetBuffer hands over the stream's internal array, whose length is its
                        // capacity rather than the number of bytes written, so the buffer can be
                        // larger than the data.
                        vertices [key].Buffer = DeviceBuffer.CreateWithData (Resources.Device, BindFlag.Vertex, Usage.Default, vertices [key].Stream.GetBuffer ());
                        // The stride is the size of one element of the attribute's format, since
                        // each buffer holds a single attribute.
                        drawable.SetVertexBuffer (bufferIndex, vertices [key].Buffer, (int)vertices [key].Format.SizeInBytes ());
                        vertices [key].BufferIndex = bufferIndex;
                        bufferIndex++;

                        // The first per-vertex attribute sets the count, and every later one must
                        // match it. Instance attributes hold one entry per instance and are not
                        // counted.
                        if (vertices [key].InstanceAttribute)
                            continue;
                        if (drawable.VertexCount != 0 && drawable.VertexCount != vertices [key].VertexCount)
                            throw new Exception ("Vertex count mismatch between attributes in SimpleDraw");
                        drawable.VertexCount = vertices [key].VertexCount;
                    }

                    dc = new DrawCall (Resources.Device, drawable, Resources.GetProgram (ShaderFile, Shaders));
                    // Culling is off, so triangles are drawn whichever way they wind.
                    dc.CullFace = PolygonFace.None;
                    // Defaults to the device's draw output; callers such as Filters replace Output
                    // before calling Draw.
                    dc.Output = Resources.Device.DefaultDrawOutput;

                    // Set only after the whole build succeeds; an exception before this point
                    // leaves it false.
                    built = true;
                }
                return dc; 
            }
        }
    }
}
