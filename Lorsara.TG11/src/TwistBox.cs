/*
 * Renders a hollow box of cubes built once in the constructor, lit by lights that orbit through
 * it. Only the lights change per frame, at a speed set by the TwistSpeed track.
 */
using System;
using Lorsara.Frontend4;
using VM = Lorsara.Frontend4.VecMath;

namespace Lorsara.TG11
{
    public class TwistBox : CubeRenderer
    {
        public TwistBox()
            : base("TwistBoxDeferred.hlsl", "TwistBoxAOV.hlsl")
        {
            const int CUBE_COUNT = 30;
            const float CUBE_SCALE = 2f;
            const float CUBE_SPACING = 8f;

            var p = 0;
            var q = 0;

            CubeCount = 0;
            for (int x = 0; x < CUBE_COUNT; x++)
                for (int y = 0; y < CUBE_COUNT; y++)
                    for (int z = 0; z < CUBE_COUNT; z++)
                    {
                        // Keeps a cell when any coordinate lies in the outer layers: abs(x-15) >=
                        // 12 holds for x 0 to 3 and 27 to 29, so cells 4 to 26 on every axis are
                        // hollow, leaving 27000 - 23^3 = 14833 cubes.
                        if (Math.Abs(x - CUBE_COUNT / 2) >= CUBE_COUNT / 2 - 3 ||
                            Math.Abs(y - CUBE_COUNT / 2) >= CUBE_COUNT / 2 - 3 ||
                            Math.Abs(z - CUBE_COUNT / 2) >= CUBE_COUNT / 2 - 3)
                        {
                            // Cells are 8 units apart and shifted by 120, so coordinates run from
                            // -120 to 112.
                            CubePositionScale[p++] = x * CUBE_SPACING - CUBE_SPACING * CUBE_COUNT / 2f;
                            CubePositionScale[p++] = y * CUBE_SPACING - CUBE_SPACING * CUBE_COUNT / 2f;
                            CubePositionScale[p++] = z * CUBE_SPACING - CUBE_SPACING * CUBE_COUNT / 2f;
                            CubePositionScale[p++] = CUBE_SCALE;

                            // A zero-angle rotation, so every cube starts unrotated; its four
                            // components fill the rotation slots.
                            VM.Quaternion rotation = VM.Quaternion.RotationAxis(new VM.Vector3(0f, 0f, 1f), 0.0f);

                            CubeRotations[q++] = rotation.X;
                            CubeRotations[q++] = rotation.Y;
                            CubeRotations[q++] = rotation.Z;
                            CubeRotations[q++] = rotation.W;
                            CubeCount++;
                     }
                    }
            InvalidateCubes();
        }

        public override void Draw(DrawOutput output)
        {
            float offsetPulse = Demo.GetFloat("TwistSpeed");

            // Time scaled by TwistSpeed drives the orbits, so a speed of 0 freezes the lights.
            double angle = Time * offsetPulse;
            for (int i = 0; i < MaxLightCount; ++i)
            {
                float r = i * 2f;

                // Each light follows its own sine path within plus or minus 170 on every axis,
                // offset by its index.
                LightPositions[(i * 3) + 0] = (float)Math.Sin(angle * 0.13 + r * 0.545) * 170f;
                LightPositions[(i * 3) + 1] = (float)Math.Cos(angle * 0.16 + r * 0.654) * 170f;
                LightPositions[(i * 3) + 2] = (float)Math.Sin(angle * 0.1 + r * 0.86) * 170f;

                // Colors stay close to white, dropping by at most 0.41 per channel; sizes swing
                // between 55 and 125.
                LightColorSizes[(i * 4) + 0] = 1f - (float)Math.Sin(i * 0.3) * 0.41f;
                LightColorSizes[(i * 4) + 1] = 1f - (float)Math.Sin(i * 0.31) * 0.11f;
                LightColorSizes[(i * 4) + 2] = 1f - (float)Math.Sin(i * 5.1 + 7.4) * 0.41f;
                LightColorSizes[(i * 4) + 3] = 90.0f + (float)Math.Sin(angle * 0.4 + r) * 35.0f;
            }
            // Every light slot is enabled each frame.
            LightCount = MaxLightCount;
            InvalidateLights();
            base.Draw(output);
        }
    }
}
