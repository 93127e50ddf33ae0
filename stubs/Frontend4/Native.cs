// STAND-IN for the native DX10 engine that the managed wrappers of Lorsara.Frontend4 point at.
// The real engine can't be had here and a renderer is not rebuilt: these unmanaged structs carry
// the names the wrappers use and only the operations they need. Nothing is rasterised and no shader
// is compiled; a draw records what it was given (on the draw call, its output's views and the
// shader resources bound to it), a clear records its value, present counts frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Frontend4
{
	static unsafe class Heap
	{
		public static T* New<T>() where T : unmanaged
		{
			var p = (T*)Marshal.AllocHGlobal(sizeof(T));
			*p = default(T);
			return p;
		}

		public static void Free(void* p)
		{
			if (p != null) Marshal.FreeHGlobal((IntPtr)p);
		}
	}

	public unsafe struct Device
	{
		public IntPtr Window;
		public int Fullscreen, Frequency, MultiSamples, BufferCount, Presents, LastVSync;
		public RenderTargetView* BackBuffer;
		public DepthStencilView* DepthBuffer;

		/// <summary>Backbuffer format and depth format are the wrapper's enum values.</summary>
		public static Device* Create(IntPtr window, int width, int height, bool fullscreen, int frequency, int multiSamples, int bufferCount, int colorFormat, int depthFormat)
		{
			var d = Heap.New<Device>();
			d->Window = window;
			d->Fullscreen = fullscreen ? 1 : 0;
			d->Frequency = frequency;
			d->MultiSamples = multiSamples;
			d->BufferCount = bufferCount;
			d->BackBuffer = RenderTargetView.Create(null, width, height, multiSamples, colorFormat);
			d->DepthBuffer = DepthStencilView.Create(null, width, height, multiSamples, depthFormat);
			return d;
		}

		/// <summary>
		/// This only counts frames and records the flag. Nothing is shown, and vsync causes no
		/// wait, unlike a Direct3D swap chain present, which blocks for the vertical blank.
		/// </summary>
		public static void Present(Device* d, bool vsync)
		{
			d->Presents++;
			d->LastVSync = vsync ? 1 : 0;
		}

		/// <summary>The back buffer's views are released on their own.</summary>
		public static void Release(Device* d) { Heap.Free(d); }
	}

	public unsafe struct Texture1D
	{
		public int Width, Format;

		public static void Release(Texture1D* t) { Heap.Free(t); }
	}

	public unsafe struct Texture2D
	{
		public int BindFlags, Format, Width, Height, MipLevels, DataSize;
		public byte* Data;

		/// <summary>Copies each level's Pitch * Height bytes from its scan0, level after level.</summary>
		public static Texture2D* Create(Device* device, int bindFlags, int format, int width, int height, int mipLevels, IntPtr[] scan0, int[] pitch)
		{
			var t = Heap.New<Texture2D>();
			t->BindFlags = bindFlags;
			t->Format = format;
			t->Width = width;
			t->Height = height;
			t->MipLevels = mipLevels;
			if (scan0 != null)
			{
				int size = 0, h = height;
				for (int i = 0; i < scan0.Length; i++, h = Math.Max(1, h / 2))
					size += pitch[i] * h;
				t->Data = (byte*)Marshal.AllocHGlobal(size);
				t->DataSize = size;
				h = height;
				for (int i = 0, at = 0; i < scan0.Length; at += pitch[i] * h, i++, h = Math.Max(1, h / 2))
					Buffer.MemoryCopy((void*)scan0[i], t->Data + at, size - at, pitch[i] * h);
			}
			return t;
		}

		public static void Release(Texture2D* t)
		{
			if (t == null) return;
			Heap.Free(t->Data);
			Heap.Free(t);
		}
	}

	public unsafe struct RenderTargetView
	{
		public Texture2D* Texture;
		public int Width, Height, MultiSamples, Format, Clears, Draws;
		public float R, G, B, A;

		public static RenderTargetView* Create(Texture2D* texture, int width, int height, int multiSamples, int format)
		{
			var v = Heap.New<RenderTargetView>();
			v->Texture = texture;
			v->Width = width;
			v->Height = height;
			v->MultiSamples = multiSamples;
			v->Format = format;
			return v;
		}

		public static void Clear(RenderTargetView* v, float r, float g, float b, float a)
		{
			v->R = r; v->G = g; v->B = b; v->A = a;
			v->Clears++;
		}

		public static void Release(RenderTargetView* v) { Heap.Free(v); }
	}

	public unsafe struct DepthStencilView
	{
		public Texture2D* Texture;
		public int Width, Height, MultiSamples, Format, Clears, Draws, Stencil;
		public float Depth;

		public static DepthStencilView* Create(Texture2D* texture, int width, int height, int multiSamples, int format)
		{
			var v = Heap.New<DepthStencilView>();
			v->Texture = texture;
			v->Width = width;
			v->Height = height;
			v->MultiSamples = multiSamples;
			v->Format = format;
			return v;
		}

		public static void Clear(DepthStencilView* v, float depth, byte stencil)
		{
			v->Depth = depth;
			v->Stencil = stencil;
			v->Clears++;
		}

		public static void Release(DepthStencilView* v) { Heap.Free(v); }
	}

	public unsafe struct ShaderResourceView
	{
		public Texture2D* Texture;
		public int Format, MostDetailedMip, MipLevels, Reads;

		public static ShaderResourceView* Create(Texture2D* texture, int mostDetailedMip, int mipLevels, int format)
		{
			var v = Heap.New<ShaderResourceView>();
			v->Texture = texture;
			v->MostDetailedMip = mostDetailedMip;
			v->MipLevels = mipLevels;
			v->Format = format;
			return v;
		}

		public static void Release(ShaderResourceView* v) { Heap.Free(v); }
	}

	public unsafe struct DeviceBuffer
	{
		public const int UsageImmutable = 2;
		public int BindFlags, Usage, Size, Updates;
		public byte* Data;

		public static DeviceBuffer* Create(Device* device, int bindFlags, int usage, void* data, int size)
		{
			var b = Heap.New<DeviceBuffer>();
			b->BindFlags = bindFlags;
			b->Usage = usage;
			b->Size = size;
			b->Data = (byte*)Marshal.AllocHGlobal(Math.Max(1, size));
			Buffer.MemoryCopy(data, b->Data, size, size);
			return b;
		}

		/// <summary>An immutable buffer can't be written, and no write may run past its size.</summary>
		public static void Update(DeviceBuffer* b, void* data, int size)
		{
			if (b->Usage == UsageImmutable) throw new InvalidOperationException("Immutable buffer can not be updated");
			if (size > b->Size) throw new ArgumentException("Update larger than the buffer");
			Buffer.MemoryCopy(data, b->Data, b->Size, size);
			b->Updates++;
		}

		public static void Release(DeviceBuffer* b)
		{
			if (b == null) return;
			Heap.Free(b->Data);
			Heap.Free(b);
		}
	}

	public unsafe struct InputLayout
	{
		public const int MaxElements = 16;
		public int Count;
		public fixed int Formats[MaxElements];
		public fixed int Buffers[MaxElements];
		public fixed int Offsets[MaxElements];
		/// <summary>0 for a per-vertex element, else the instance data step rate.</summary>
		public fixed int StepRates[MaxElements];

		public static InputLayout* Create() { return Heap.New<InputLayout>(); }

		public static void Add(InputLayout* l, int format, int buffer, int offset, int stepRate)
		{
			if (l->Count >= MaxElements) throw new ArgumentException("Too many input elements");
			l->Formats[l->Count] = format;
			l->Buffers[l->Count] = buffer;
			l->Offsets[l->Count] = offset;
			l->StepRates[l->Count] = stepRate;
			l->Count++;
		}

		public static void Release(InputLayout* l) { Heap.Free(l); }
	}

	public unsafe struct Drawable
	{
		public const int MaxSlots = 16;
		public int PrimitiveType, IndexSize;
		public InputLayout* Layout;
		public DeviceBuffer* IndexBuffer;
		public fixed long VertexBuffers[MaxSlots];
		public fixed int Strides[MaxSlots];

		public static Drawable* Create(Device* device, int primitiveType, InputLayout* layout)
		{
			var d = Heap.New<Drawable>();
			d->PrimitiveType = primitiveType;
			d->Layout = layout;
			return d;
		}

		public static void SetVertexBuffer(Drawable* d, int slot, DeviceBuffer* buffer, int stride)
		{
			d->VertexBuffers[slot] = (long)buffer;
			d->Strides[slot] = stride;
		}

		public static void SetIndexBuffer(Drawable* d, DeviceBuffer* buffer, int indexSize)
		{
			d->IndexBuffer = buffer;
			d->IndexSize = indexSize;
		}

		public static void Release(Drawable* d) { Heap.Free(d); }
	}

	public unsafe struct DrawOutput
	{
		public const int MaxTargets = 8;
		public DepthStencilView* DepthStencil;
		public int TargetCount, ViewportCount;
		public fixed long Targets[MaxTargets];
		/// <summary>x, y, width, height of each viewport.</summary>
		public fixed int Viewports[MaxTargets * 4];

		public static DrawOutput* Create(Device* device, DepthStencilView* dsv, RenderTargetView*[] rtvs, int[] viewports)
		{
			if (rtvs.Length > MaxTargets || viewports.Length > MaxTargets * 4) throw new ArgumentException("Too many render targets or viewports");
			var o = Heap.New<DrawOutput>();
			o->DepthStencil = dsv;
			o->TargetCount = rtvs.Length;
			for (int i = 0; i < rtvs.Length; i++) o->Targets[i] = (long)rtvs[i];
			o->ViewportCount = viewports.Length / 4;
			for (int i = 0; i < viewports.Length; i++) o->Viewports[i] = viewports[i];
			return o;
		}

		public static void Release(DrawOutput* o) { Heap.Free(o); }
	}

	public unsafe struct Program
	{
		public int Shaders, SourceLength;
		public char* Source;

		/// <summary>Reads the effect file's text; a missing file fails as on the real engine.</summary>
		public static Program* CreateFromFile(Device* device, string fileName, int shaders)
		{
			string text = File.ReadAllText(fileName);
			var p = Heap.New<Program>();
			p->Shaders = shaders;
			p->SourceLength = text.Length;
			p->Source = (char*)Marshal.StringToHGlobalUni(text);
			return p;
		}

		public static void Release(Program* p)
		{
			if (p == null) return;
			Heap.Free(p->Source);
			Heap.Free(p);
		}
	}

	public unsafe struct DrawCall
	{
		public Drawable* Drawable;
		public Program* Program;
		public DrawOutput* LastOutput;
		public int Id, Draws, LastCount;

		class Bindings
		{
			public Dictionary<string, float[]> Values = new Dictionary<string, float[]>();
			public Dictionary<string, IntPtr> Resources = new Dictionary<string, IntPtr>();
			public Dictionary<string, int> WrapModes = new Dictionary<string, int>();
		}

		static Dictionary<int, Bindings> bindings = new Dictionary<int, Bindings>();
		static int nextId;

		public static DrawCall* Create(Device* device, Drawable* drawable, Program* program)
		{
			var dc = Heap.New<DrawCall>();
			dc->Drawable = drawable;
			dc->Program = program;
			dc->Id = ++nextId;
			bindings[dc->Id] = new Bindings();
			return dc;
		}

		public static void SetValue(DrawCall* dc, string name, float[] values) { bindings[dc->Id].Values[name] = values; }
		public static void SetShaderResource(DrawCall* dc, string name, ShaderResourceView* srv) { bindings[dc->Id].Resources[name] = (IntPtr)srv; }
		public static void SetSamplerWrapMode(DrawCall* dc, string name, int mode) { bindings[dc->Id].WrapModes[name] = mode; }

		/// <summary>What was last set under a name, or null.</summary>
		public static float[] GetValue(DrawCall* dc, string name)
		{
			float[] v;
			return bindings[dc->Id].Values.TryGetValue(name, out v) ? v : null;
		}

		public static ShaderResourceView* GetShaderResource(DrawCall* dc, string name)
		{
			IntPtr v;
			return bindings[dc->Id].Resources.TryGetValue(name, out v) ? (ShaderResourceView*)v : null;
		}

		/// <summary>count is the number of indices for an indexed drawable, else of vertices.</summary>
		public static void Draw(DrawCall* dc, DrawOutput* output, int count)
		{
			dc->Draws++;
			dc->LastOutput = output;
			dc->LastCount = count;
			for (int i = 0; i < output->TargetCount; i++)
				((RenderTargetView*)output->Targets[i])->Draws++;
			if (output->DepthStencil != null)
				output->DepthStencil->Draws++;
			foreach (var srv in bindings[dc->Id].Resources.Values)
				if (srv != IntPtr.Zero) ((ShaderResourceView*)srv)->Reads++;
		}

		public static void Release(DrawCall* dc)
		{
			if (dc == null) return;
			bindings.Remove(dc->Id);
			Heap.Free(dc);
		}
	}
}
