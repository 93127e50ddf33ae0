/*
 * Holds the device and the data folder, and caches textures, shader programs, meshes and scenes by
 * file name. Init must run first, because the loaders use the device and prefix the data folder to
 * each file name. Each Get method loads on the first request and returns the same object
 * afterwards, and no entry is ever removed.
 */
using Lorsara.Frontend4.Psg;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using Bitmap = System.Drawing.Bitmap;

namespace Lorsara.Frontend4.Utils
{
    public static class Resources
    {
        static bool inited = false;
        static string dataFolder;

        public static string DataFolder { get { return dataFolder; } }

        public static bool IsInited { get { return inited; } }

        static Device device;
        public static Device Device { get { return device; } }

        /// <summary>
        /// Can be called only once, and a second call throws even with the same arguments. "Data"
        /// becomes "Data/" so that file names can be appended directly.
        /// </summary>
        public static void Init(Device device, string dataFolder = "Data")
        {
            if (inited) throw new Exception("Resources already initialized");
            
            Resources.device = device;

            // Normalize data folder (note: "" means no data folder)
            Resources.dataFolder = (dataFolder.Length > 0 ? dataFolder + "/" : "");

            inited = true;
        }

        static Dictionary<string, Texture2D> Texture2Ds = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Builds a full mip chain on the CPU before creating the texture. Level 0 is the loaded
        /// bitmap itself, and every other level is a bicubic resize of it.
        /// </summary>
        public static Texture2D GetTexture2D(string fileName)
        {
            Texture2D tex;

            if (!Texture2Ds.TryGetValue(fileName, out tex))
            {
                Bitmap bitMap = new Bitmap(dataFolder + fileName);

                List<Bitmap> mipMaps = new List<Bitmap>();

                int mipWidth = bitMap.Width;
                int mipHeight = bitMap.Height;

                while (true)
                {
                    Bitmap mipMap = bitMap;

                    if (mipWidth != bitMap.Width || mipHeight != bitMap.Height)
                        mipMap = bitMap.Resize(mipWidth, mipHeight);
                    mipMaps.Add(mipMap);

                    if (mipWidth <= 1 && mipHeight <= 1) break;

                    // Each size halves with a floor of 1 until both reach 1, so a 5x3 image gives
                    // levels 5x3, 2x1 and 1x1.
                    mipWidth /= 2; if (mipWidth < 1) mipWidth = 1;
                    mipHeight /= 2; if (mipHeight < 1) mipHeight = 1;
                }
                
                List<BitmapData> mipMapLocks = new List<BitmapData>();
                List<Surface> mipMapSurfaces = new List<Surface>();

                for (int i=0; i<mipMaps.Count; i++)
                {
                    // Each level is locked as 32-bit ARGB and converted to RGBA in place. The
                    // surfaces point into this locked memory, so unlocking must wait until the
                    // texture has been created.
                    BitmapData bd = mipMaps[i].LockBits(new System.Drawing.Rectangle(0, 0, mipMaps[i].Width, mipMaps[i].Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                    mipMapLocks.Add(bd);

                    // convert to rgba in memory
                    bd.ArgbToRgba();

                    Surface s;
                    s.Width = bd.Width;
                    s.Height = bd.Height;
                    s.Pitch = bd.Stride;
                    s.Scan0 = bd.Scan0;
                    mipMapSurfaces.Add(s);
                }

                tex = new Texture2D(device, BindFlag.ShaderResource, Format.RGBA_8_8_8_8_UInt_Normalize, mipMapSurfaces.ToArray());


                // Unlocking and disposing happen only after the texture exists. This also disposes
                // the loaded bitmap, since it is level 0.
                for (int i=0; i<mipMaps.Count; i++)
                {
                    mipMaps[i].UnlockBits(mipMapLocks[i]);
                    mipMaps[i].Dispose();
                }

                Texture2Ds.Add(fileName, tex);
            }

            return tex;
        }

        static Dictionary<string, Program> programs = new Dictionary<string, Program>();

        public static Program GetProgram(string fileName, Shaders shaders = Shaders.Vertex | Shaders.Pixel)
        {
            Program prog;

            // The shader stage set is part of the key, so one file loaded with different stages
            // gives separate programs.
            string key = fileName + shaders;

            if (!programs.TryGetValue(key, out prog))
            {
                prog = DX10Program.CreateFromFile(device, dataFolder + fileName, shaders);
                programs.Add(key, prog);
            }
            return prog;
        }

        static Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

        public static Mesh GetMesh(string fileName)
        {
            Mesh mesh;

            if (!meshes.TryGetValue(fileName, out mesh))
            {
                mesh = Loader.LoadPsm(dataFolder + fileName);
                meshes.Add(fileName, mesh);
            }
            return mesh;
        }

        /// <summary>
        /// Mesh and drawable are cached, but each call returns a new DrawCall over the shared
        /// drawable.
        /// </summary>
        public static DrawCall CreateDrawMesh(string fileName, Program prog)
        {
            return GetMesh(fileName).GetDrawable().CreateDrawCall(prog);
        }

        public static DrawCall CreateDrawMesh(string fileName, string prog)
        {
            return GetMesh(fileName).GetDrawable().CreateDrawCall(prog);
        }

        static Dictionary<string, Scene> scenes = new Dictionary<string, Scene>();

        public static Scene GetScene(string filename)
        {
            Scene scene;

            if (!scenes.TryGetValue(filename, out scene))
            {
                scene = Loader.LoadPsg(dataFolder + filename);
                scenes.Add(filename, scene);
            }
            return scene;
       }
    }
}
