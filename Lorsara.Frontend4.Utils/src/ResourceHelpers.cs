/*
 * Converts loaded images and meshes into GPU-ready forms. Bitmaps are resized and reordered into
 * RGBA bytes for texture upload. Meshes become Drawables with immutable vertex and index buffers,
 * cached per mesh by GetDrawable, and scenes become DrawableScenes that share those cached
 * drawables. The draw call helpers pair a drawable with a program from Resources.
 */
using Lorsara.Frontend4.Psg;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace Lorsara.Frontend4.Utils
{
    public static class ResourceHelpers
    {
        // Image helpers

        public static Bitmap Resize(this Bitmap img, int newWidth, int newHeight)
        {
            Bitmap newImage = new Bitmap(newWidth, newHeight);
            Graphics gr = Graphics.FromImage(newImage);
            gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            gr.DrawImage(img, 0, 0, newWidth, newHeight);
            gr.Dispose();
            return newImage;
        }

        /// <summary>
        /// Reorders each 32-bit pixel in place from A,R,G,B packing to R,G,B,A byte order. For
        /// example, 0x80FF4020 (a=80, r=FF, g=40, b=20) becomes 0x802040FF, which little-endian
        /// memory holds as bytes FF,40,20,80. Rows are located through Stride/4 because a row may
        /// include padding.
        /// </summary>
        public unsafe static void ArgbToRgba(this BitmapData bmpData)
        {
            uint* ptr = (uint*) bmpData.Scan0;
            for (int y=0; y<bmpData.Height; y++)
            {
                for (int x=0; x<bmpData.Width; x++)
                {
                    uint c = ptr[x + y*(bmpData.Stride/4)];
                    uint a = (c >> 24) & 0xFF;
                    uint r = (c >> 16) & 0xFF;
                    uint g = (c >> 8)  & 0xFF;
                    uint b = (c >> 0)  & 0xFF;
                    ptr[x + y*(bmpData.Stride / 4)] = r | g<<8 | b<<16 | a<<24;
                }
            }
        }
        
        // Drawcall helpers

        public static void SetTexture2D(this DrawCall dc, string parameterName, string fileName)
        {
            dc.SetShaderResource(parameterName, Resources.GetTexture2D(fileName).DefaultShaderResourceView);
        }


        // Drawable helpers

        static Dictionary<Mesh, Drawable> drawables = new Dictionary<Mesh, Drawable>();

        public static Drawable CreateDrawable(this Mesh mesh)
        {
            // Attribute i is read with layout entry i, so Mesh.Layout must follow the order of
            // Mesh.Attributes.
            Drawable drawable = new Drawable(Resources.Device, mesh.PrimitiveType);
            for (int i=0; i<mesh.Attributes.Length; i++)
            {
                drawable.Layout.AddVertexAttribute(mesh.Attributes[i].Semantic, 0, mesh.Layout[i].Format, mesh.Layout[i].Buffer, mesh.Layout[i].Offset);
            }

            for (int b = 0; b < mesh.VertexBuffers.Length; b++)
            {
                drawable.SetVertexBuffer(b,  DeviceBuffer.CreateWithData<byte>(Resources.Device, BindFlag.Vertex, Usage.Immutable, mesh.VertexBuffers[b].Data), (int) mesh.VertexBuffers[b].Stride);
            }

            drawable.VertexCount = (int) mesh.VertexCount;

            if (mesh.IndexCount > 0)
            {
                // Bytes per index are total size divided by count, so 600 bytes for 300 indices
                // gives 2. Without indices, the drawable uses only VertexCount.
                drawable.SetIndexBuffer(DeviceBuffer.CreateWithData<byte>(Resources.Device, BindFlag.Index, Usage.Immutable, mesh.IndexBuffer.Data), mesh.IndexBuffer.Data.Length / (int)mesh.IndexCount);
                drawable.IndexCount = (int)mesh.IndexCount;
            }

            return drawable;
        }

        /// <summary>
        /// Builds a Drawable once per mesh and returns the cached one afterwards, so GPU buffers
        /// are shared. CreateDrawable, by contrast, always makes new ones.
        /// </summary>
        public static Drawable GetDrawable(this Mesh mesh)
        {
            Drawable d;
            if (!drawables.TryGetValue(mesh, out d))
            {
                d = CreateDrawable(mesh);
                drawables.Add(mesh, d);
            }
            return d;
        }

        public static DrawCall CreateDrawCall(this Drawable drawable, Program prog)
        {
            return new DrawCall(Resources.Device, drawable, prog);
        }

        public static DrawCall CreateDrawCall(this Drawable drawable, string prog)
        {
            return new DrawCall(Resources.Device, drawable, Resources.GetProgram(prog, Shaders.Vertex | Shaders.Pixel));
        }

        /// <summary>
        /// Drawables keep the order of scene.Meshes, so index i in both refers to the same mesh.
        /// </summary>
        public static DrawableScene CreateDrawableScene(this Scene scene)
        {
            DrawableScene ret = new DrawableScene();

            ret.Root = scene.Root;

            ret.Drawables = new Drawable[scene.Meshes.Length];
            for (int i=0; i<scene.Meshes.Length; i++)
            {
                ret.Drawables[i] = GetDrawable(scene.Meshes[i]);
            }
            return ret;
        }
    }
}
