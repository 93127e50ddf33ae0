/*
 * Leases sets of render targets and depth buffers for drawing, reusing GPU buffers instead of
 * allocating them for each use. A Framebuffer records the wanted size, sample count and formats,
 * plus any buffers that must be included. Lock then either adopts a matching BufferSet from a list
 * shared by all instances, or assembles a new one from free pooled buffers and fresh allocations.
 * It counts a lock on every buffer in the set. DrawOutput is usable only between Lock and Unlock,
 * and Unlock or Dispose takes those counts back so the buffers can serve other framebuffers.
 */
using System;
using System.Collections.Generic;


namespace Lorsara.Frontend4.Utils
{
    public class Framebuffer : IDisposable
    {        
        /// <summary>
        /// One color render target. LockCount is the number of current locks on it, and zero marks
        /// it as free for reuse by pooled slots.
        /// </summary>
        public class ColorBuffer
        {
            public readonly Texture2D Texture;
            public readonly RenderTargetView RenderTargetView;
            public readonly Format Format;            
            public readonly int Width;
            public readonly int Height;
            public readonly int MultiSamples;
            public int LockCount;

            /// <summary>
            /// Allocates a texture bound both as render target and as shader resource, so it can be
            /// drawn into and sampled later, plus a render target view in the same format.
            /// </summary>
            public ColorBuffer(int width, int height, int multiSamples, Format format)
            {                
                Texture = new Texture2D(Resources.Device, BindFlag.RenderTarget | BindFlag.ShaderResource, format, width, height, 1);
                RenderTargetView = Texture.CreateRenderTargetView(0, format);
                Width = width;
                Height = height;
                MultiSamples = multiSamples;
                Format = format;
            }

            /// <summary>
            /// Wraps an existing render target view, such as the device's default one. Texture
            /// stays null here.
            /// </summary>
            public ColorBuffer(int width, int height, int multiSamples, Format format, RenderTargetView renderTargetView)
            {
                Width = width;
                Height = height;
                MultiSamples = multiSamples;
                Format = format;
                RenderTargetView = renderTargetView;                
            }
        }

        /// <summary>
        /// A depth/stencil target. When it owns its texture, it can also be sampled through
        /// ShaderResourceView.
        /// </summary>
        public class DepthBuffer
        {
            public readonly Texture2D Texture;
            public readonly DepthStencilView DepthStencilView;
            public readonly ShaderResourceView ShaderResourceView;
            public readonly Format Format;
            public readonly int Width;
            public readonly int Height;
            public readonly int MultiSamples;

            public int LockCount;

            /// <summary>
            /// Wraps an existing depth-stencil view. Texture and ShaderResourceView stay null.
            /// </summary>
            public DepthBuffer(int width, int height, int multiSamples, Format format, DepthStencilView depthStencilView)
            {
                Width = width;
                Height = height;
                MultiSamples = multiSamples;
                Format = format;                
                DepthStencilView = depthStencilView;
            }

            public DepthBuffer(int width, int height, int multiSamples, Format format)
            {
                Width = width;
                Height = height;
                MultiSamples = multiSamples;
                Format = format;

                Format internalTexFormat, srvResFormat, dsvResFormat;

                // The texture is created typeless so the same memory can be viewed as
                // depth-stencil for writing and as a readable format for sampling. For example,
                // DS_24_8_UInt_Normalize_UInt gives an RG_24_8_Typeless texture with an RX_24_8
                // shader view. Any other format throws.
                switch (format)
                {
                    case Format.DS_24_8_UInt_Normalize_UInt:
                        internalTexFormat = Format.RG_24_8_Typeless;
                        dsvResFormat = Format.DS_24_8_UInt_Normalize_UInt;
                        srvResFormat = Format.RX_24_8_UInt_Normalize_Typeless;
                        break;
                    case Format.DSX_32_8_24_Float_UInt_Typeless:
                        internalTexFormat = Format.RGX_32_8_24_Typeless;
                        dsvResFormat = Format.DSX_32_8_24_Float_UInt_Typeless;
                        srvResFormat = Format.RXX_32_8_24_Float_Typeless;
                        break;
                    default:
                        throw new Exception("Framebuffer error: unsupported depthStencilFormat");
                }

                Texture = new Texture2D(Resources.Device, BindFlag.ShaderResource | BindFlag.DepthStencil, internalTexFormat, width, height, 1);                                             
                DepthStencilView = Texture.CreateDepthStencilView(0, dsvResFormat);
                ShaderResourceView = Texture.CreateShaderResourceView(0, 1, srvResFormat);
            }
        }

        /// <summary>
        /// A concrete group of color buffers and an optional depth buffer, together with the
        /// DrawOutput that targets them and one viewport covering the full size.
        /// </summary>
        public class BufferSet
        {
            public readonly ColorBuffer[] ColorBuffers;
            public readonly DepthBuffer DepthBuffer;
            public readonly DrawOutput DrawOutput;
            public readonly Rect[] Viewports;
            public readonly Rect[] ScissorRects;

            /// <summary>
            /// Size and sample count come from the depth buffer when there is one, and otherwise
            /// from color buffer 0.
            /// </summary>
            public int Width { get { if (DepthBuffer!=null) return DepthBuffer.Width; else return ColorBuffers[0].Width; } }
            public int Height { get { if (DepthBuffer!=null) return DepthBuffer.Height; else return ColorBuffers[0].Height; } }
            public int MultiSamples { get { if (DepthBuffer!=null) return DepthBuffer.MultiSamples; else return ColorBuffers[0].MultiSamples; } }

            /// <summary>
            /// Counts one more user on each buffer of the set. ReleaseLock undoes exactly this, so
            /// the two calls must be paired.
            /// </summary>
            public void AddLock()
            {
                for (int i=0; i<ColorBuffers.Length; i++)
                {
                    ColorBuffers[i].LockCount++;
                }
                if (DepthBuffer != null)
                {
                    DepthBuffer.LockCount++;
                }
            }

            public void ReleaseLock()
            {
                for (int i = 0; i < ColorBuffers.Length; i++)
                {
                    ColorBuffers[i].LockCount--;
                }
                if (DepthBuffer != null)
                {
                    DepthBuffer.LockCount--;
                }
            }

            public BufferSet(int width, int height, DepthBuffer depthBuffer, ColorBuffer[] colorBuffers)
            {
                DepthBuffer = depthBuffer;
                ColorBuffers = colorBuffers;

                // A single viewport from (0,0) of width by height. The scissor list is the same
                // array object, so the two always match.
                Viewports = new Rect[1] {new Rect(0,0,width,height)};
                ScissorRects = Viewports;

                // Render target views are kept in color buffer order, so output slot i draws into
                // ColorBuffers[i].
                var rtvs = new RenderTargetView[ColorBuffers.Length];
                for (int i = 0; i < ColorBuffers.Length; i++)
                {
                    rtvs[i] = ColorBuffers[i].RenderTargetView;
                }

                if (DepthBuffer!=null)
                    DrawOutput = new DrawOutput(Resources.Device, DepthBuffer.DepthStencilView, rtvs, Viewports, ScissorRects);
                else
                    DrawOutput = new DrawOutput(Resources.Device, null, rtvs, Viewports, ScissorRects);
            }
        }
                 
        /// <summary>
        /// Lazily created wrappers around the device's default depth and color views. They are
        /// built once, from the sizes and formats read on first access.
        /// </summary>
        static DepthBuffer deviceDepthBuffer = null;
        static ColorBuffer deviceColorBuffer = null;

        public static DepthBuffer DeviceDepthBuffer 
        {
            get
            {
                if (deviceDepthBuffer == null)
                {
                    var dsv = Resources.Device.DefaultDepthStencilView;                    
                    deviceDepthBuffer = new DepthBuffer(dsv.Size.Width, dsv.Size.Height, dsv.MultiSamples, dsv.Format, dsv);                    
                }
                return deviceDepthBuffer;
            }
        }

        public static ColorBuffer DeviceColorBuffer
        {
            get
            {
                if (deviceColorBuffer == null)
                {
                    var rtv = Resources.Device.DefaultRenderTargetView;                        
                    deviceColorBuffer = new ColorBuffer(rtv.Size.Width, rtv.Size.Height, rtv.MultiSamples, rtv.Format, rtv);     
                }
                return deviceColorBuffer;
            }
        }

        /// <summary>
        /// The set held while locked, and null when unlocked. DrawOutput, Lock and Unlock all check
        /// this.
        /// </summary>
        BufferSet bufferSet;
        /// <summary>
        /// The wanted format for each color slot. RequiredColorBuffers has the same length and
        /// holds null in slots that may be filled from the pool.
        /// </summary>
        public readonly Format[] ColorBufferFormats;
        public readonly ColorBuffer[] RequiredColorBuffers;

        /// <summary>
        /// Format.Unknown with no required depth buffer means the set gets no depth buffer.
        /// </summary>
        public readonly Format DepthStencilFormat;
        public readonly DepthBuffer RequiredDepthBuffer;        

        public readonly int MultiSamples;
        public readonly int Width;
        public readonly int Height;


        public DrawOutput DrawOutput { get { if (this.bufferSet == null) throw new Exception("Can not get DrawOutput: Framebuffer not locked!"); return bufferSet.DrawOutput; } }
        public ColorBuffer[] ColorBuffers { get { return bufferSet.ColorBuffers; } }
        public DepthBuffer DepthStencilBuffer { get { return bufferSet.DepthBuffer; } }
        
        /// <summary>
        /// Pools of the buffers this instance has allocated. They start empty for each new
        /// Framebuffer, so reuse across instances happens through the shared set list rather than
        /// through these lists.
        /// </summary>
        public List<ColorBuffer> allColorBuffers = new List<ColorBuffer>();
        public List<DepthBuffer> allDepthBuffers = new List<DepthBuffer>();

        /// <summary>
        /// Sets are added and reused, and dropped only when free once there are more than 100.
        /// </summary>
        static List<BufferSet> bufferSets = new List<BufferSet>();
        /// <summary>
        /// Returns a snapshot copy of the shared list, so iterating it is unaffected by later
        /// locks.
        /// </summary>
        public BufferSet[] BufferSets { get { return bufferSets.ToArray(); } }
        
        /// <summary>
        /// Adopts an existing set directly, with no search and no lock counted. Size, formats and
        /// required buffers keep their default values.
        /// </summary>
        public Framebuffer(BufferSet bufferSet)
        {
            this.bufferSet = bufferSet;
        }

        /// <summary>
        /// Only records what is wanted, and no buffer is touched until Lock. The formats array is
        /// copied, so later changes to the caller's array have no effect.
        /// </summary>
        public Framebuffer(int width, int height, int multiSamples, Format depthStencilFormat, params Format[] colorFormats)
        {
            ColorBufferFormats = (Format[]) colorFormats.Clone();
            RequiredColorBuffers = new ColorBuffer[colorFormats.Length];

            DepthStencilFormat = depthStencilFormat;

            MultiSamples = multiSamples;
            Width = width;
            Height = height;

            bufferSet = null;
        }

        /// <summary>
        /// Takes size and sample count from the device's default render target, so Resources.Init
        /// must already have run.
        /// </summary>
        public Framebuffer(Format depthStencilFormat, params Format[] colorFormats)
        {
            ColorBufferFormats = (Format[])colorFormats.Clone();
            RequiredColorBuffers = new ColorBuffer[colorFormats.Length];

            DepthStencilFormat = depthStencilFormat;

            var backBuffer = Resources.Device.DefaultRenderTargetView;
            var backBufferRes = backBuffer.Size;

            MultiSamples = backBuffer.MultiSamples;
            Width = backBufferRes.Width;
            Height = backBufferRes.Height;

            bufferSet = null;
        }

        /// <summary>
        /// Size, sample count and depth format come from the given depth buffer, which must not be
        /// null because its fields are read.
        /// </summary>
        public Framebuffer(DepthBuffer depthBuffer, params Format[] colorFormats)
        {
            ColorBufferFormats = (Format[])colorFormats.Clone();
            RequiredColorBuffers = new ColorBuffer[colorFormats.Length];

            RequiredDepthBuffer = depthBuffer;
            DepthStencilFormat = depthBuffer.Format; 

            MultiSamples = depthBuffer.MultiSamples;
            Width = depthBuffer.Width;
            Height = depthBuffer.Height;

            bufferSet = null;
        }

        /// <summary>
        /// Every color buffer is required, so a shared set matches only if it holds these exact
        /// objects in this order.
        /// </summary>
        public Framebuffer(DepthBuffer depthBuffer, params ColorBuffer[] colorBuffers)
        {
            ColorBufferFormats = new Format[colorBuffers.Length];
            for (int i=0; i< colorBuffers.Length; i++)
            {
                ColorBufferFormats[i] = colorBuffers[i].Format;
            }

            RequiredColorBuffers = colorBuffers;

            RequiredDepthBuffer = depthBuffer;
            DepthStencilFormat = depthBuffer.Format;

            MultiSamples = depthBuffer.MultiSamples;
            Width = depthBuffer.Width;
            Height = depthBuffer.Height;

            bufferSet = null;
        }

        /// <summary>
        /// Slot 0 is the given buffer and the formats fill slots 1 onward. One buffer plus two
        /// formats gives three slots: slot 0 is required, and slots 1 and 2 are pooled.
        /// </summary>
        public Framebuffer(DepthBuffer depthBuffer, ColorBuffer colorBuffer0, params Format[] colorFormats)
        {
            ColorBufferFormats = new Format[colorFormats.Length + 1];
            ColorBufferFormats[0] = colorBuffer0.Format;
            for (int i = 1; i < colorFormats.Length + 1; i++)
            {
                ColorBufferFormats[i] = colorFormats[i-1];
            }

            RequiredColorBuffers = new ColorBuffer[colorFormats.Length + 1];
            RequiredColorBuffers[0] = colorBuffer0;

            RequiredDepthBuffer = depthBuffer;
            DepthStencilFormat = depthBuffer.Format;

            MultiSamples = depthBuffer.MultiSamples;
            Width = depthBuffer.Width;
            Height = depthBuffer.Height;

            bufferSet = null;
        }

        /// <summary>
        /// Locking twice throws. It first tries to reuse an existing set that matches in size,
        /// buffer count, formats, sample count and required buffers, and whose non-required
        /// buffers are free. Otherwise it builds a new set.
        /// </summary>
        public void Lock()
        {
            if (bufferSet != null) throw new Exception("Can not lock Framebuffer: already locked!");

            // Only shared sets are searched here; the size, slot count and format checks happen
            // before any per-slot test.
            foreach (var set in bufferSets)
            {
                if (set.Width == Width && set.Height == Height && ColorBufferFormats.Length == set.ColorBuffers.Length)
                {

                    // A set with no depth buffer counts as Format.Unknown. So a request for no
                    // depth matches only depth-less sets, and a request with a depth format
                    // matches only sets with that format.
                    if ((set.DepthBuffer == null ? Format.Unknown : set.DepthBuffer.Format) == DepthStencilFormat)
                    {
                        if (MultiSamples == set.MultiSamples)
                        {
                            // A depth buffer that is not required must be free, as non-required color buffers are.
                            if (RequiredDepthBuffer == set.DepthBuffer || (RequiredDepthBuffer == null && set.DepthBuffer.LockCount == 0))
                            {
                                var fit = true;
                                // Each slot must hold the required buffer itself or, where none is
                                // required, a free buffer of the wanted format. A single failing
                                // slot rejects the set.
                                for (int i = 0; i < RequiredColorBuffers.Length; i++)
                                {
                                    if (RequiredColorBuffers[i] != null)
                                    {
                                        fit &= RequiredColorBuffers[i] == set.ColorBuffers[i];
                                    }
                                    else
                                    {
                                        fit &= ColorBufferFormats[i] == set.ColorBuffers[i].Format;
                                        fit &= set.ColorBuffers[i].LockCount == 0;
                                    }
                                }

                                if (fit)
                                {
                                    bufferSet = set;
                                    // Reuse counts a lock on every buffer of the set, including
                                    // the required ones.
                                    bufferSet.AddLock();
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            var colorBuffers = new ColorBuffer[RequiredColorBuffers.Length];

            {                
                for (int i = 0; i < RequiredColorBuffers.Length; i++)
                {
                    if (RequiredColorBuffers[i] != null)
                    {
                        // A required buffer is taken even when it is already locked elsewhere, so
                        // several framebuffers can share it.
                        colorBuffers[i] = RequiredColorBuffers[i];
                        colorBuffers[i].LockCount++;
                    }
                    else
                    {
                        // find from all color buffers
                        for (int j = 0; j < allColorBuffers.Count; j++)
                        {
                            // A pooled buffer must match format, size and sample count and also be
                            // free. The first such buffer is taken.
                            if (allColorBuffers[j].Format == ColorBufferFormats[i] && allColorBuffers[j].Width == Width && allColorBuffers[j].Height == Height && allColorBuffers[j].MultiSamples == MultiSamples && allColorBuffers[j].LockCount == 0)
                            {
                                colorBuffers[i] = allColorBuffers[j];
                                break;
                            }
                        }

                        // if not found, allocate
                        if (colorBuffers[i] == null)
                        {
                            // New buffers join this instance's pool, so later locks of the same
                            // object can reuse them once they are freed.
                            colorBuffers[i] = new ColorBuffer(Width, Height, MultiSamples, ColorBufferFormats[i]);
                            allColorBuffers.Add(colorBuffers[i]);
                        }
                        colorBuffers[i].LockCount++;
                    }
                }

                var depthBuffer = RequiredDepthBuffer;

                if (depthBuffer == null && DepthStencilFormat != Format.Unknown)
                {
                    // find from all depth/stencil buffers
                    for (int i = 0; i < allDepthBuffers.Count; i++)
                    {
                        if (allDepthBuffers[i].Format == DepthStencilFormat && allDepthBuffers[i].Width == Width && allDepthBuffers[i].Height == Height && allDepthBuffers[i].MultiSamples == MultiSamples && allDepthBuffers[i].LockCount == 0)
                        {
                            depthBuffer = allDepthBuffers[i];
                            break;
                        }
                    }

                    // if not found, allocate
                    if (depthBuffer == null)
                    {
                        depthBuffer = new DepthBuffer(Width, Height, MultiSamples, DepthStencilFormat);
                        allDepthBuffers.Add(depthBuffer);
                    }
                    depthBuffer.LockCount++;
                }
                else if (depthBuffer != null)
                {
                    // Required buffers gain their lock too, as ReleaseLock takes one from every buffer of the set.
                    depthBuffer.LockCount++;
                }

                // The new set joins the shared list. Other Framebuffers with the same requirements
                // can adopt it in Lock once its non-required buffers are free.
                bufferSet = new BufferSet(Width, Height, depthBuffer, colorBuffers);
                bufferSets.Add(bufferSet);

                // The limit of 100 sets catches locks that are never released: past it, sets whose
                // buffers are all free are dropped, and if it still holds, this one is unlocked
                // (it stays stored) before the throw.
                if (bufferSets.Count > 100) bufferSets.RemoveAll(s => Array.TrueForAll(s.ColorBuffers, c => c.LockCount == 0) && (s.DepthBuffer == null || s.DepthBuffer.LockCount == 0));
                if (bufferSets.Count > 100)
                {
                    Unlock();
                    throw new Exception("Too many Framebuffer buffer sets (did you forget to unlock something?)");
                }
            }
        }

        /// <summary>
        /// Construct-and-lock shortcuts. The caller owns the returned framebuffer and must call
        /// Unlock or Dispose on it to release its buffers.
        /// </summary>
        public static Framebuffer Lock(int width, int height, int multiSamples, Format depthStencilFormat, params Format[] colorFormats)
        {
            var rt = new Framebuffer(width, height, multiSamples, depthStencilFormat, colorFormats);
            rt.Lock();
            return rt;
        }

        public static Framebuffer Lock(Format depthStencilFormat, params Format[] colorFormats)
        {
            var rt = new Framebuffer(depthStencilFormat, colorFormats);
            rt.Lock();
            return rt;
        }

        public static Framebuffer Lock(DepthBuffer depthBuffer, params Format[] colorFormats)
        {
            var rt = new Framebuffer(depthBuffer, colorFormats);
            rt.Lock();
            return rt;
        }

        public static Framebuffer Lock(DepthBuffer depthBuffer, params ColorBuffer[] colorBuffers)
        {
            var rt = new Framebuffer(depthBuffer, colorBuffers);
            rt.Lock();
            return rt;
        }

        public static Framebuffer Lock(DepthBuffer depthBuffer, ColorBuffer colorBuffer0, params Format[] colorFormats)
        {
            var rt = new Framebuffer(depthBuffer, colorBuffer0, colorFormats);
            rt.Lock();
            return rt;
        }

        /// <summary>
        /// Releases one lock on each buffer of the held set, and the set stays in the shared list
        /// for reuse. Unlocking an unlocked framebuffer throws.
        /// </summary>
        public void Unlock()
        {
            if (bufferSet == null) throw new Exception("Can not Unlock Framebuffer: not locked!");
            
            bufferSet.ReleaseLock();
            bufferSet = null;
        }

        /// <summary>
        /// Unlocks only when locked, so Dispose may run after an explicit Unlock or more than once.
        /// </summary>
        public void Dispose()
        {            
            if (bufferSet!=null)
                Unlock();
        }
    }
}
