/*
 * Grows a branching tree of small cubes and a few lights, rebuilt from scratch on every Draw and
 * then rendered by CubeRenderer. X recurses, turning and splitting the heading, while F walks
 * forward and writes one cube per step into the cube arrays. Because the random generator is
 * reseeded with 17 each frame, the tree keeps the same shape; only the sine terms of t and the
 * TreePulse, TreeHeight and Colors tracks animate it.
 */
using System;
using Lorsara.Frontend4;
using VM = Lorsara.Frontend4.VecMath;

namespace Lorsara.TG11
{
    class LSystem : CubeRenderer
    {
        readonly VM.Quaternion l = VM.Quaternion.RotationAxis(new VM.Vector3(0, 1, 0), VM.MathExtended.DegreesToRadians(25));
        readonly VM.Quaternion r = VM.Quaternion.RotationAxis(new VM.Vector3(0, 1, 0), VM.MathExtended.DegreesToRadians(-25));

        private double t;
        private float pulse;
        private float depth = 5.0f;

        /// <summary>
        /// Lays count cubes along q's heading, 7 units apart, advancing p and the running depth d
        /// by reference so the caller continues from the end. Size fades by o, which is 1 well
        /// below depth and 0 once d reaches depth: with depth 100, d 90 gives o 0.3.
        /// </summary>
        private void F(float count, VM.Quaternion q, ref VM.Vector3 p, float size, ref float d, int branch)
        {
            var dir = VM.Vector3.Transform(new VM.Vector3(0, 0, 1), q);

            VM.Vector3 axis = q.Axis;
            float angle = q.Angle;

            var steps = (int)count;
            for (int i = 0; i < steps; ++i)
            {
                p = p + dir * 7f;
                float globalscale = 0.05f;

                float o = Math.Max(0.0f, Math.Min(1.0f, (depth - d) * 0.03f));
                // pulseStrength is 1 where d equals pulse and falls to 0 at 400 cubes away; at
                // full strength the jiggle doubles and the cube scale triples.
                float pulseStrength = (float)Math.Pow(1.0f - Math.Max(0.0f, Math.Min(1.0f, Math.Abs(d - pulse) * 0.0025f)), 4.5f);

                VM.Vector3 jiggle;
                jiggle.X = ((float)Rand.NextDouble() - 0.5f) * size * size * (1.0f + pulseStrength * 1.0f);
                jiggle.Y = ((float)Rand.NextDouble() - 0.5f) * size * size * (1.0f + pulseStrength * 1.0f);
                jiggle.Z = ((float)Rand.NextDouble() - 0.5f) * size * size * (1.0f + pulseStrength * 1.0f);

                // Each cube takes four floats: the scaled position, then its scale in the fourth
                // slot.
                CubePositionScale[CubeCount * 4 + 0] = (p.X + jiggle.X) * globalscale;
                CubePositionScale[CubeCount * 4 + 1] = (p.Y + jiggle.Y) * globalscale;
                CubePositionScale[CubeCount * 4 + 2] = (p.Z + jiggle.Z) * globalscale;

                CubePositionScale[CubeCount * 4 + 3] = (2f + (float)Rand.NextDouble()) * size * globalscale * 1.2f * o * (1.0f + 2.0f * pulseStrength);

                // The rotation slots hold q's axis and negated angle, shifted by up to a further
                // full turn as o rises from 0 to 1.
                CubeRotations[CubeCount * 4 + 0] = axis.X;
                CubeRotations[CubeCount * 4 + 1] = axis.Y;
                CubeRotations[CubeCount * 4 + 2] = axis.Z;
                CubeRotations[CubeCount * 4 + 3] = -angle - (o * 2f * (float)Math.PI);
                CubeCount++;

                d = d + 1f;

                // Add lights
                if (LightCount < MaxLightCount && Rand.NextDouble() > 0.9997 && branch > 2)
                {
                    LightPositions[LightCount * 3 + 0] = (p.X + jiggle.X * 2f) * globalscale;
                    LightPositions[LightCount * 3 + 1] = (p.Y + jiggle.Y * 2f) * globalscale;
                    LightPositions[LightCount * 3 + 2] = (p.Z + jiggle.Z * 2f) * globalscale;
                    LightCount++;
                }
            }
        }

        /// <summary>
        /// Shrinks count by 1.5 and size by 1.3 per level and stops once count is below 40, so from
        /// 300 the segments hold 200, 133, 88, 59 and 39 cubes before 39.5 ends the recursion.
        /// </summary>
        private void X(float count, VM.Quaternion q, VM.Vector3 pos, float size, float d, int branch)
        {
            if (count < 40)
                return;
            count = count / 1.5f;
            size /= 1.3f;
            branch++;

            // Each tilt about X is random within plus or minus 90 degrees, plus a wobble of up to
            // 0.1 radian from the sine of t.
            var qxl0 = VM.Quaternion.RotationAxis(new VM.Vector3(1, 0, 0), ((float)Rand.NextDouble() - 0.5f) * 2.0f * (float)Math.PI / 2.0f + 0.1f * (float)Math.Sin(t * Rand.NextDouble() * 0.3 + Rand.NextDouble()));
            var qxl1 = VM.Quaternion.RotationAxis(new VM.Vector3(1, 0, 0), ((float)Rand.NextDouble() - 0.5f) * 2.0f * (float)Math.PI / 2.0f + 0.1f * (float)Math.Sin(t * Rand.NextDouble() * 0.3 + Rand.NextDouble()));
            var qxr0 = VM.Quaternion.RotationAxis(new VM.Vector3(1, 0, 0), ((float)Rand.NextDouble() - 0.5f) * 2.0f * (float)Math.PI / 2.0f + 0.1f * (float)Math.Sin(t * Rand.NextDouble() * 0.3 + Rand.NextDouble()));
            var qxr1 = VM.Quaternion.RotationAxis(new VM.Vector3(1, 0, 0), ((float)Rand.NextDouble() - 0.5f) * 2.0f * (float)Math.PI / 2.0f + 0.1f * (float)Math.Sin(t * Rand.NextDouble() * 0.3 + Rand.NextDouble()));
            var qztop = VM.Quaternion.RotationAxis(new VM.Vector3(1, 0, 0), ((float)Rand.NextDouble() - 0.5f) * 2.0f * (float)Math.PI / 2.0f + 0.1f * (float)Math.Sin(t * Rand.NextDouble() * 0.3 + Rand.NextDouble()));

            // Spins the heading about its own forward axis by a random angle plus up to plus or
            // minus pi from the sine of t.
            q = q * VM.Quaternion.RotationAxis(VM.Vector3.Transform(new VM.Vector3(0, 0, 1), q), ((float)Rand.NextDouble() - 0.5f) * 2.0f * (float)Math.PI / 2.0f + (float)Math.PI * (float)Math.Sin(t * Rand.NextDouble() * 0.3 + Rand.NextDouble())); 

            // pos and d go by reference to F but by value to X, so each child branch starts where
            // the trunk has reached without moving it, and the second F continues from the end of
            // the first.
            F(count, q, ref pos, size, ref d, branch);
            X(count, q * r * qxl0, pos, size, d, branch);
            X(count, q * l * qxl1, pos, size, d, branch);
            q = q * r * qxr0;

            F(count, q, ref pos, size, ref d, branch);
            q = q * r * qxr1;
            X(count, q * r, pos, size, d, branch);
            q = q * l * qztop;
            X(count, q, pos, size, d, branch);
        }

        public LSystem()
            : base("PelmelixDeferred.hlsl", "PelmelixAOV.hlsl")
        {
        }

        public override void Draw(DrawOutput output)
        {
            // Tracks are read before rebuilding because F uses pulse and depth for every cube.
            this.pulse = Demo.GetFloat("TreePulse");
            this.depth = Demo.GetFloat("TreeHeight");
            this.t = Time;

            Rand = new Random(17);

            // Counts restart at zero, so the arrays are overwritten from the start each frame.
            this.CubeCount = 0;
            this.LightCount = 0;
            X(300f, VM.Quaternion.Identity, VM.Vector3.Zero, 25f, 0, 0);

            InvalidateCubes();

            // Colors picks a palette and is clamped to -1 up to the last palette; any negative
            // value uses the sine-based colors below.
            int selectedColor = Math.Max(-1, Math.Min(colors.Length - 1, (int)Demo.GetFloat("Colors")));
            for (int i = 0; i < MaxLightCount; ++i)
            {
                // Each light's size swings between 68.75 and 156.25, shifted in phase by 2 radians
                // per index.
                float r = i * 2f;

                LightColorSizes[i * 4 + 3] = (90.0f + (float)Math.Sin(Time * 0.4 + r) * 35.0f) * 1.25f; // Light size

                if (selectedColor >= 0)
                {
                    // Palette entries repeat by index modulo the palette length, so with 4 colors
                    // light 5 takes color 1.
                    LightColorSizes[i * 4 + 0] = colors[selectedColor][i % colors[selectedColor].Length].X; // R
                    LightColorSizes[i * 4 + 1] = colors[selectedColor][i % colors[selectedColor].Length].Y; // G
                    LightColorSizes[i * 4 + 2] = colors[selectedColor][i % colors[selectedColor].Length].Z; // B
                }
                else
                {
                    LightColorSizes[i * 4 + 0] = 0.6f - (float)Math.Sin(i * 0.3) * .41f; // R
                    LightColorSizes[i * 4 + 1] = 0.3f - (float)Math.Sin(i * 0.31) * .11f; // G
                    LightColorSizes[i * 4 + 2] = 0.5f - (float)Math.Sin(i * 5.1 + 7.4) * .41f; // B
                }
            }

            InvalidateLights();
            
            base.Draw(output);
        }
    }
}
