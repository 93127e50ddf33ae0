/*
 * Draws a textured rectangle into a DrawOutput with a chosen shader. Every Blit overload narrows
 * down to the one that takes a SimpleDraw. Textures become their default shader resource view, and
 * a shader name becomes a cached blitter from GetBlitter. BlitPixels first turns pixel units into
 * device units. Each call sets the output, rectangle, texture coordinates and texture on the
 * blitter's draw call and then draws at once.
 */
using Lorsara.Frontend4.Psg;
using Lorsara.Frontend4.VecMath;
using System.Collections.Generic;

namespace Lorsara.Frontend4.Utils
{
    public static class Draw2D
    {
        /// <summary>
        /// Blitters keyed by shader file name. Each is built once and reused by every Blit with
        /// that name, so its draw call keeps the last output and parameters between calls.
        /// </summary>
        static Dictionary<string, SimpleDraw> customBlitters = new Dictionary<string, SimpleDraw>();
        
        public static void Blit(this DrawOutput output, Texture2D texture, float x = -1, float y = -1, float width = 2, float height = 2, float u = 0, float v = 1, float uw = 1, float vh = 1)
        {
            output.Blit(texture.DefaultShaderResourceView, x, y, width, height, u, v, uw, vh);
        }

        /// <summary>
        /// The defaults -1,-1,2,2 span the whole device range from -1 to 1 on both axes.
        /// </summary>
        public static void Blit(this DrawOutput output, ShaderResourceView texture, float x = -1, float y = -1, float width = 2, float height = 2, float u = 0, float v = 1, float uw = 1, float vh = 1)
        {
            output.Blit(texture, "Blit.hlsl", x, y, width, height, u, v, uw, vh);
        }

        /// <summary>
        /// Converts a pixel position to device coordinates: x=100 at a resolution of 800 gives
        /// 100/800*2-1 = -0.75. A size converts without the offset: a width of 800 gives 2.
        /// </summary>
        public static void BlitPixels(this DrawOutput output, ShaderResourceView texture, float x, float y, float width, float height, float resolutionX, float resolutionY, float u, float v, float uw, float vh)
        {
            x = x / resolutionX * 2 - 1;
            y = y / resolutionY * 2 - 1;
            width = width / resolutionX * 2;
            height = height / resolutionY * 2;

            output.Blit(texture, x, y, width, height, u, v, uw, vh);
        }
        
        public static SimpleDraw GetBlitter(string shader)
        {
            SimpleDraw blitter;
            if (!customBlitters.TryGetValue(shader, out blitter))
            {
                blitter = new SimpleDraw(PrimitiveType.Triangles, shader, Shaders.Vertex | Shaders.Pixel);
                // Six 2D positions form two triangles, (0,0),(1,0),(1,1) and (0,0),(1,1),(0,1),
                // which together cover the unit square.
                blitter.Add(2, "POSITION", 0,0, 1,0, 1,1, 0,0, 1,1, 0,1);
                blitter.DrawCall.CullFace = PolygonFace.None;

                // Depth is neither tested nor written, so a blit draws over everything and leaves
                // the depth buffer as it was.
                blitter.DrawCall.DepthTestEnabled = false;
                blitter.DrawCall.DepthWriteMask = false;

                // Alpha blending computes result = src*a + dst*(1-a), so a pixel with alpha 0.25
                // keeps 75% of what was already there.
                blitter.DrawCall.BlendEnabled[0] = true;
                blitter.DrawCall.BlendFuncSrc = Blend.SrcAlpha;
                blitter.DrawCall.BlendFuncDst = Blend.OneMinusSrcAlpha;
                blitter.DrawCall.BlendOp = BlendOp.Add;
                customBlitters.Add(shader, blitter);
            }
            return blitter;
        }

        public static void Blit(this DrawOutput output, ShaderResourceView texture, string shader, float x = -1, float y = -1, float width = 2, float height = 2, float u = 0, float v = 1, float uw = 1, float vh = 1)
        {
            output.Blit(texture, GetBlitter(shader), x, y, width, height, u, v, uw, vh);
        }

        public static void Blit(this DrawOutput output, ShaderResourceView texture, SimpleDraw blitter, float x = -1, float y = -1, float width = 2, float height = 2, float u = 0, float v = 1, float uw = 1, float vh = 1)
        {
            // Output is reassigned on every call because one cached blitter serves all outputs.
            blitter.DrawCall.Output = output;
            blitter.DrawCall.Set("PositionRect", new Vector4(x, y, width, height));
            blitter.DrawCall.Set("TexCoordRect", new Vector4(u, v, uw, vh));
            blitter.DrawCall.SetShaderResource("Tex", texture);
            blitter.DrawCall.Draw();
        }

        public static void Blit(this DrawOutput output, Texture2D texture, string shader, float x = -1, float y = -1, float width = 2, float height = 2, float u = 0, float v = 1, float uw = 1, float vh = 1)
        {
            output.Blit(texture.DefaultShaderResourceView, shader, x, y, width, height, u, v, uw, vh);
        }
    }
}
