/*
 * Defines the shared vocabulary of the frontend and its PSG scene model: enums for binding,
 * blending, depth and stencil tests, sampling, primitive and shader kinds, and plain structs that
 * describe pixel memory and scene nodes. Nothing here does work; the types only carry values.
 * Several enums (PrimitiveType, ValueType, ParamType, DecoderType, SceneItemType, NodeItemType,
 * GeometrySplineType, SplineParamType) are filled by casting integers read from PSG data, so their
 * numeric values are part of that format.
 */
namespace Lorsara.Frontend4
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Each member is a distinct single bit (1, 2, 4 … 64), so members can be OR-ed together; for
    /// example Vertex | Index is 3.
    /// </summary>
    public enum BindFlag : int
    {
        Vertex = 0b000001,
        Index = 0b000010,
        ConstantBuffer = 0b000100,
        ShaderResource = 0b001000,
        StreamOutput = 0b010000,
        RenderTarget = 0b100000,
        /// <summary>
        /// This literal has seven binary digits, unlike the six above it: it is bit 6, value 64.
        /// </summary>
        DepthStencil = 0b1000000,
    }

    /// <summary>
    /// Numbering is implicit from zero, so a zero-initialised Blend field means Zero.
    /// </summary>
    public enum Blend : int
    {
        Zero,
        One,
        SrcAlpha,
        OneMinusSrcAlpha,
        SrcColor,
        OneMinusSrcColor,
        DstAlpha,
        OneMinusDstAlpha,
        DstColor,
        OneMinusDstColor,
    }

    public enum BlendOp : int
    {
        /// <summary>
        /// Numbering starts at 1, so a zero-initialised BlendOp matches no member.
        /// </summary>
        Add = 1,
        Subtract = 2,
        ReverseSubtract = 3,
        Min = 4,
        Max = 5,
    }

    public enum CompareFunc : int
    {
        /// <summary>
        /// Always is 0, so a zero-initialised CompareFunc field means Always.
        /// </summary>
        Always,
        Less,
        LessOrEqual,
        Equal,
        NotEqual,
        GreaterOrEqual,
        Greater,
        Never,
    }

    public struct CubeSurface
    {
        /// <summary>
        /// The struct doesn't allocate this array; in a default CubeSurface it is null, and its
        /// length is whatever the creator supplies.
        /// </summary>
        public Surface[] Faces;
    }

    public enum FillMode : int
    {
        Solid = 1,
        Wireframe = 2,
    }

    public enum Filter : int
    {
        /// <summary>
        /// Implicit numbering from 0: the Comparision members repeat the first nine in the same
        /// order, offset by 9, e.g. MinMagMipPoint is 0 and ComparisionMinMagMipPoint is 9.
        /// </summary>
        MinMagMipPoint,
        MinMagPointMipLinear,
        MinPointMagLinearMipPoint,
        MinPointMagMipLinear,
        MinLinearMagMipPoint,
        MinLinearMagPointMipLinear,
        MinMagLinearMipPoint,
        MinMagMipLinear,
        Anisotropic,
        ComparisionMinMagMipPoint,
        ComparisionMinMagPointMipLinear,
        ComparisionMinPointMagLinearMipPoint,
        ComparisionMinPointMagMipLinear,
        ComparisionMinLinearMagMipPoint,
        ComparisionMinLinearMagPointMipLinear,
        ComparisionMinMagLinearMipPoint,
        ComparisionMinMagMipLinear,
        ComparisionAnisotropic,
        Texture1Bit,
    }

    public enum PolygonFace : int
    {
        None = 0,
        Front = 1,
        Back = 2,
        /// <summary>
        /// Both is 3, the OR of Front (1) and Back (2).
        /// </summary>
        Both = 3,
    }

    public enum PrimitiveType : int
    {
        /// <summary>
        /// Mesh loading casts a uint from the stream straight to this enum, so these values, 1
        /// through 9, are exactly what the data holds.
        /// </summary>
        Triangles = 1,
        Lines,
        Points,
        TriangleStrip,
        LineStrip,
        LinesWithAdjacency,
        LineStripWithAdjacency,
        TrianglesWithAdjacency,
        TriangleStripWithAdjacency,
    }

    public enum ResourceType : int
    {
        Blob,
        Buffer,
        InputLayout,
        OutputLayout,
        Shader,
        Program,
        Drawable,
        Texture1D,
        Texture2D,
        Texture3D,
        TextureCube,
    }

    public struct Scanline
    {
        public int Width;
        /// <summary>
        /// A raw pointer; the struct has no methods, so it neither allocates nor frees the memory.
        /// </summary>
        public IntPtr Scan;
    }

    /// <summary>
    /// Numbers stages sequentially and can't be combined; its values differ from Shaders (Geometry
    /// is 3 here and 2 there).
    /// </summary>
    public enum ShaderType : int
    {
        Vertex = 1,
        Pixel = 2,
        Geometry = 3,
    }

    /// <summary>
    /// Bit set of stages: Vertex 1, Geometry 2, Pixel 4; each combined member is their OR, e.g.
    /// VertexGeometryPixel 7 = 1 | 2 | 4.
    /// </summary>
    public enum Shaders : int
    {
        Vertex = 1,
        Geometry = 2,
        Pixel = 4,
        VertexPixel = 5,
        VertexGeometry = 3,
        VertexGeometryPixel = 7,
    }

    public enum StencilOp : int
    {
        /// <summary>
        /// Null is 0 and distinct from Keep (1).
        /// </summary>
        Null,
        Keep,
        Replace,
        Increase,
        Decrease,
        Invert,
    }

    public enum Usage : int
    {
        Default = 1,
        Immutable = 2,
        Dynamic = 3,
        Staging = 4,
    }

    public struct Surface
    {
        public int Width;
        public int Height;
        public int Pitch;
        /// <summary>
        /// The struct only records dimensions and a raw pointer and never allocates or frees it.
        /// </summary>
        public IntPtr Scan0;
    }

    public struct Rect
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Rect(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    public struct Volume
    {
        public int Width;
        public int Height;
        public int Depth;
        public int RowPitch;
        public int SlicePitch;
        /// <summary>
        /// Like Surface, but with separate row and slice pitches for three dimensions; the pointer
        /// is not owned.
        /// </summary>
        public IntPtr Scan0;
    }

    public enum WrapMode : int
    {
        Repeat = 1,
        Mirror,
        Clamp,
        Border,
        MirrorOnce,
    }
}
namespace Lorsara.Frontend4.Psg
{
    using System;

    /// <summary>
    /// The loader sizes Data as element count times Stride, e.g. 4 vertices with Stride 32 give 128
    /// bytes.
    /// </summary>
    public struct ArrayBuffer
    {
        public uint Stride;
        public byte[] Data;
    }

    public struct AttributeInfo
    {
        public string Semantic;
        /// <summary>
        /// Must be set before the decoder info is read, because a ScaleBias decoder reads this many
        /// scale floats and this many bias floats.
        /// </summary>
        public uint ComponentCount;
        public DecoderInfo DecoderInfo;
    }

    /// <summary>
    /// Read as a uint32; any other value makes attribute loading throw.
    /// </summary>
    public enum DecoderType : int
    {
        None = 0,
        ScaleBias = 1,
    }

    public struct Drawable
    {
        public System.Collections.Generic.Dictionary<string, Parameter> Parameters;
        /// <summary>
        /// Stored exactly as read; no check against the scene's mesh array is made while loading.
        /// </summary>
        public int MeshIndex;
    }

    /// <summary>
    /// Read as one unsigned byte, unlike the other tags, which are signed.
    /// </summary>
    internal enum GeometrySplineType : int
    {
        Unknown = 0,
        Bezier = 1,
        NURBS = 2,
    }

    public struct Node
    {
        public string Name;
        /// <summary>
        /// Each entry is a reference to a previously loaded Matrix4 parameter, not an inline
        /// matrix.
        /// </summary>
        public Param<Lorsara.Frontend4.VecMath.Matrix4>[] Transforms;
        public Drawable[] Drawables;
        public GeometrySpline[] Splines;
        public Node[] Children;
    }

    /// <summary>
    /// Read as a signed byte, so End (-1) is the byte 0xFF in the stream.
    /// </summary>
    internal enum NodeItemType : int
    {
        End = -1,
        Drawable = 1,
        Spline = 2,
    }

    public enum ParamType : int
    {
        Unknown = 0,
        Constant = 1,
        Translation = 2,
        Rotation = 3,
        Scale = 4,
        Skew = 5,
        TransformNode = 6,
        List = 7,
        Spline = 8,
        SampledAnimation = 9,
    }

    /// <summary>
    /// Shares one signed-byte tag with ParamType: -1 ends the item list, 100 marks a mesh, and any
    /// other value is cast to ParamType and parsed as a parameter.
    /// </summary>
    internal enum SceneItemType : int
    {
        End = -1,
        Mesh = 100,
    }

    internal enum SplineParamType : int
    {
        Unknown = 0,
        Linear = 1,
    }

    /// <summary>
    /// Read as a signed byte; List and Unknown are not accepted as the element type of a constant
    /// or a parameter reference, so they lead to an exception.
    /// </summary>
    public enum ValueType : int
    {
        Unknown = 0,
        Float = 1,
        Vector2 = 2,
        Vector3 = 3,
        Vector4 = 4,
        Matrix4 = 5,
        String = 6,
        List = 7,
    }
}
