/*
 * Post-processing passes that draw full-screen quads with blitter shaders from Draw2D.
 * DirectionalBlur is the single pass. GaussianBlur runs it twice, first vertically into one new
 * framebuffer and then horizontally into a second, and returns the second. DepthOfField makes two
 * blurs at fixed, smaller sizes and feeds them, with the original image and a depth map, to one
 * shader. Returned framebuffers are still locked, and DepthOfField unlocks the two it uses.
 */
using Lorsara.Frontend4.VecMath;

namespace Lorsara.Frontend4.Utils
{
    public static class Filters
    {
        /// <summary>
        /// Draws src onto dst in one pass and passes direction to the shader as Delta; GaussianBlur
        /// passes half-texel offsets.
        /// </summary>
        public static void DirectionalBlur(ShaderResourceView src, DrawOutput dst, Vector2 direction)
        {
            SimpleDraw sd = Draw2D.GetBlitter("Blur.hlsl");
            sd.DrawCall.SetShaderResource("Tex", src);
            sd.DrawCall.Set("Delta", direction);
            sd.DrawCall.Set("PositionRect", new Vector4(-1, -1, 2, 2));
            sd.DrawCall.Set("TexCoordRect", new Vector4(0, 0, 1, 1));
            sd.DrawCall.Output = dst;
            // Clamp stops samples near the border from wrapping to the opposite edge.
            sd.DrawCall.SetSamplerWrapMode("StdSampler", WrapMode.Clamp);
            sd.DrawCall.Draw();
        }

        public static Framebuffer GaussianBlur(Framebuffer src, int colorBufferIndex, Format targetFormat, int targetWidth, int targetHeight)
        {
            Framebuffer dst1 = new Framebuffer(targetWidth, targetHeight, 1, Format.Unknown, targetFormat);
            Framebuffer dst2 = new Framebuffer(targetWidth, targetHeight, 1, Format.Unknown, targetFormat);

            dst1.Lock();
            dst2.Lock();
            // The vertical pass runs first. For targetHeight 480 the step is 0.5/480 ≈ 0.00104,
            // which is half a texel of the target. The horizontal pass then reads dst1.
            DirectionalBlur(src.ColorBuffers[colorBufferIndex].Texture.DefaultShaderResourceView, dst1.DrawOutput, new Vector2(0, 0.5f / targetHeight));
            DirectionalBlur(dst1.ColorBuffers[0].Texture.DefaultShaderResourceView, dst2.DrawOutput, new Vector2(0.5f / targetWidth, 0));
            // dst1 is only an intermediate, so it is unlocked here; dst2 is returned locked, and
            // DepthOfField unlocks such results itself.
            dst1.Unlock();

            return dst2;
        }

        public static Framebuffer DepthOfField(Framebuffer src, int colorBufferIndex, Framebuffer depthSrc, int depthColorBufferIndex, float focusDepth, float focusFallOff)
        {
            // The blur sizes are fixed at 640x480 and 320x240 whatever the source size is, and the
            // second blur reads the first one rather than src.
            Framebuffer tmp1 = GaussianBlur(src, colorBufferIndex, Format.RGBA_8_8_8_8_UInt_Normalize, 640, 480);
            Framebuffer tmp2 = GaussianBlur(tmp1, 0, Format.RGBA_8_8_8_8_UInt_Normalize, 320, 240);
            Framebuffer dst = new Framebuffer(src.Width, src.Height, 1, Format.Unknown, Format.RGBA_8_8_8_8_UInt_Normalize);
            dst.Lock();

            SimpleDraw sd = Draw2D.GetBlitter("DOF.hlsl");
            sd.DrawCall.SetShaderResource("Original", src.ColorBuffers[colorBufferIndex].Texture.DefaultShaderResourceView);
            sd.DrawCall.SetShaderResource("Blur1", tmp1.ColorBuffers[0].Texture.DefaultShaderResourceView);
            sd.DrawCall.SetShaderResource("Blur2", tmp2.ColorBuffers[0].Texture.DefaultShaderResourceView);
            sd.DrawCall.SetShaderResource("DepthMap", depthSrc.ColorBuffers[depthColorBufferIndex].Texture.DefaultShaderResourceView);
            sd.DrawCall.Set("PositionRect", new Vector4(-1, -1, 2, 2));
            sd.DrawCall.Set("TexCoordRect", new Vector4(0, 0, 1, 1));
            sd.DrawCall.SetSamplerWrapMode("StdSampler", WrapMode.Clamp);
            sd.DrawCall.Set("FocusDepth", focusDepth);
            sd.DrawCall.Set("FocusFallOff", focusFallOff);
            sd.DrawCall.Output = dst.DrawOutput;
            sd.DrawCall.Draw();

            tmp1.Unlock();
            tmp2.Unlock();

            return dst;
        }
    }
}
