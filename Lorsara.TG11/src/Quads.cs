/*
 * Draws one of twelve textured quads at a time, chosen and placed entirely by sync tracks. The
 * constructor supplies only texture coordinates for two triangles and sets up depth and blending;
 * Draw passes position, rotation, size, alpha and the shared camera to quads.hlsl.
 */
using Lorsara.Frontend4;
using Lorsara.Frontend4.Utils;
using VecMath = Lorsara.Frontend4.VecMath;

namespace Lorsara.TG11
{
    class Quads : Part
    {
        DrawCall dc;
        /// <summary>
        /// Textures are fetched while the part is built, so Resources must already be initialized.
        /// </summary>
        Texture2D[] tex = new Texture2D[]
        {
            Resources.GetTexture2D("q0.png"), Resources.GetTexture2D("q1.png"), Resources.GetTexture2D("q2.png"),
            Resources.GetTexture2D("q3.png"), Resources.GetTexture2D("q4.png"), Resources.GetTexture2D("q5.png"),
            Resources.GetTexture2D("q6.png"), Resources.GetTexture2D("q7.png"), Resources.GetTexture2D("q8.png"),
            Resources.GetTexture2D("q9.png"), Resources.GetTexture2D("q10.png"), Resources.GetTexture2D("q11.png"),
        };
        public Quads()
        {
            SimpleDraw sd = new SimpleDraw(PrimitiveType.Triangles, "quads.hlsl", Shaders.VertexGeometryPixel);
            // Six vertices form two triangles over the unit square; no positions are supplied, so
            // placement comes from the shader parameters.
            sd.Add(2, "TEXCOORD", new float[]
            {
                0.0f, 0.0f,
                0.0f, 1.0f,
                1.0f, 1.0f,
                0.0f, 0.0f,
                1.0f, 1.0f,
                1.0f, 0.0f,
            });

            dc = sd.DrawCall;
            // Both faces are drawn, and One/One blending adds each quad onto what is already
            // there, so black texels leave the image unchanged.
            dc.CullFace = PolygonFace.None;
            dc.DepthTestEnabled = true;
            dc.DepthWriteMask = true;
            dc.BlendFuncSrc = Blend.One;
            dc.BlendFuncSrcAlpha = Blend.One;
            dc.BlendFuncDst = Blend.One;
            dc.BlendFuncDstAlpha = Blend.One;
            dc.BlendEnabled[0] = true;
        }

        public override void Draw(DrawOutput output)
        {
            int index = (int)Demo.GetFloat("QuadIndex");
            VecMath.Vector3 pos = new VecMath.Vector3(Demo.GetFloat("QuadX"), Demo.GetFloat("QuadY"), Demo.GetFloat("QuadZ"));
            float alpha = Demo.GetFloat("QuadAlpha");
            float scale = Demo.GetFloat("QuadScale");

            float anglex = VecMath.MathExtended.DegreesToRadians(Demo.GetFloat("QuadAngleX"));
            float angley = VecMath.MathExtended.DegreesToRadians(Demo.GetFloat("QuadAngleY"));
            float anglez = VecMath.MathExtended.DegreesToRadians(Demo.GetFloat("QuadAngleZ"));

            // Rotation multiplies X, Y and Z axis rotations in that order, each from a degree
            // track.
            VecMath.Matrix4 m = VecMath.Matrix4.RotationAxis(new VecMath.Vector3(1, 0, 0), anglex) * VecMath.Matrix4.RotationAxis(new VecMath.Vector3(0, 1, 0), angley) * VecMath.Matrix4.RotationAxis(new VecMath.Vector3(0, 0, 1), anglez);

            // An index outside 0 to 11, such as -1, hides the quad.
            if (index >= 0 && index < tex.Length)
            {
                dc.Set("Pos", pos);
                dc.Set("Alpha", alpha);

                dc.Set("View", Demo.Camera.View);
                dc.Set("Proj", Demo.Camera.Projection);
                // Size is the texture's pixel size times QuadScale: a 256x128 texture at scale
                // 0.01 gives 2.56 by 1.28.
                dc.Set("Size", new VecMath.Vector2(tex[index].Size.Width * scale, tex[index].Size.Height * scale));
                dc.Set("Rotation", m);
                dc.SetShaderResource("Tex", tex[index].DefaultShaderResourceView);

                dc.Output = output;
                dc.Draw();
            }
        }
    }
}
