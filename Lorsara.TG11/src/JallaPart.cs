/*
 * Draws a test texture stretched over the whole output: Draw blits it from (-1,-1) with width and
 * height 2. The constructor also fills a SimpleDraw with a two-triangle square from -0.5 to 0.5
 * with matching texture coordinates, and fetches the texture once.
 */
using Lorsara.Frontend4;
using Lorsara.Frontend4.Utils;

namespace Lorsara.TG11
{
    public class JallaPart : Part
    {
        public SimpleDraw sd = new SimpleDraw(PrimitiveType.Triangles, "data/test.hlsl", Shaders.VertexGeometryPixel);
        public JallaPart()
        {
            sd.Add(2, "POSITION", new float[]
            {
                -0.5f, -0.5f,
                 0.5f, -0.5f,
                 0.5f,  0.5f,
                -0.5f, -0.5f,
                 0.5f,  0.5f,
                -0.5f,  0.5f,
            });
            sd.Add(2, "TEXCOORD", new float[]
            {
                0.0f, 0.0f,
                1.0f, 0.0f,
                1.0f, 1.0f,
                0.0f, 0.0f,
                1.0f, 1.0f,
                0.0f, 1.0f,
            });
            var t = Resources.GetTexture2D("data/test.png");    
        }

        public override void Draw(DrawOutput output)
        {
            Draw2D.Blit(output, Resources.GetTexture2D("data/test.png"), -1.0f, -1.0f, 2.0f, 2.0f, 0f, 1f, 1f, 1f);
        }
    }
}
