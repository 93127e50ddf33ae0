/*
 * Exercises the resource cache, mesh-to-drawable conversion, SimpleDraw buffer building, 2D blits,
 * filters and the Framebuffer pool on the one shared device from TestDevice. Assertions read
 * native structs through wrapper pointers to check formats, counters and bound shader values.
 * Because caches and the pool are static and shared across tests, counts are checked relative to
 * values taken first (draws + 2, reads + 1), and framebuffers are unlocked after use.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using Lorsara.Frontend4;
using Lorsara.Frontend4.Psg;
using Lorsara.Frontend4.Utils;
using Lorsara.Frontend4.VecMath;
using Xunit;
using Native = global::Frontend4;

namespace Lorsara.Tests
{
	public unsafe class UtilsTests
	{
		/// <summary>
		/// Reading TestDevice.Device runs TestDevice's static constructor, so the window, device
		/// and loaded demo exist before any test body runs.
		/// </summary>
		public UtilsTests() { Assert.NotNull(TestDevice.Device); }

		/// <summary>
		/// These helpers dereference the native pointers behind the managed wrappers, so tests can
		/// read draw and read counters and bound values directly.
		/// </summary>
		static Native.DrawCall* N(DrawCall dc) { return dc._DrawCall; }
		static int Draws(RenderTargetView v) { return v._RenderTargetView->Draws; }
		static int Reads(ShaderResourceView v) { return v._ResourceView->Reads; }
		static float[] Value(DrawCall dc, string name) { return Native.DrawCall.GetValue(dc._DrawCall, name); }

		[Fact]
		public void ResourcesLoadOnceAndCache()
		{
			// The demo was already loaded during TestDevice setup, and the test expects a second
			// Init to throw.
			Assert.Throws<Exception>(() => Resources.Init(TestDevice.Device, "data"));

			// An 8x2 image whose first pixel is (r 10, g 20, b 30, a 255); written beside data/.
			Directory.CreateDirectory("obj");
			using (var bmp = new Bitmap(8, 2))
			{
				bmp.SetPixel(0, 0, Color.FromArgb(255, 10, 20, 30));
				bmp.Save("obj/test8x2.png");
			}
			// The current directory is Lorsara.TG11 and the path is taken relative to data/, so
			// "../obj" reaches the file saved just above.
			var tex = Resources.GetTexture2D("../obj/test8x2.png");
			Assert.Same(tex, Resources.GetTexture2D("../obj/test8x2.png"));
			Assert.Equal(new Size(8, 2), tex.Size);
			var native = tex.DefaultShaderResourceView._ResourceView->Texture;
			Assert.Equal(4, native->MipLevels);
			Assert.Equal((int)Format.RGBA_8_8_8_8_UInt_Normalize, native->Format);
			// levels 8x2, 4x1, 2x1, 1x1 at 4 bytes a pixel, red first in memory
			Assert.Equal((16 + 4 + 2 + 1) * 4, native->DataSize);
			// The bytes appear in the order 10, 20, 30, 255, so the bitmap's colour order is not
			// carried into memory.
			Assert.Equal(new byte[] { 10, 20, 30, 255 }, new[] { native->Data[0], native->Data[1], native->Data[2], native->Data[3] });

			var blit = Resources.GetProgram("Blit.hlsl");
			// Omitting the shader set yields the same cached program as Vertex|Pixel, while
			// another set is cached as a separate program.
			Assert.Same(blit, Resources.GetProgram("Blit.hlsl", Shaders.Vertex | Shaders.Pixel));
			Assert.NotSame(blit, Resources.GetProgram("Blit.hlsl", Shaders.VertexGeometryPixel));
			Assert.Equal((int)Shaders.VertexGeometryPixel, Resources.GetProgram("Blit.hlsl", Shaders.VertexGeometryPixel)._Program->Shaders);
			Assert.Throws<FileNotFoundException>(() => Resources.GetProgram("missing.hlsl"));

			var mesh = Resources.GetMesh("struct.psm");
			Assert.Same(mesh, Resources.GetMesh("struct.psm"));
			var a = Resources.CreateDrawMesh("struct.psm", "Blit.hlsl");
			var b = Resources.CreateDrawMesh("struct.psm", blit);
			Assert.NotSame(a, b);
			// Two draw meshes of one mesh share a native drawable but are distinct objects, and a
			// program passed by name resolves to the cached one.
			Assert.True(N(a)->Drawable == N(b)->Drawable);
			Assert.True(N(a)->Program == blit._Program);
		}

		[Fact]
		public void MeshesBecomeDrawables()
		{
			var mesh = Resources.GetMesh("spike.psm");
			var drawable = mesh.CreateDrawable();
			// CreateDrawable builds a new drawable on each call, while GetDrawable returns one
			// cached instance.
			Assert.NotSame(drawable, mesh.CreateDrawable());
			Assert.Same(mesh.GetDrawable(), mesh.GetDrawable());
			var layout = drawable.Layout._Layout;
			Assert.Equal(mesh.Attributes.Length, layout->Count);
			Assert.Equal((int)Format.RGB_32_32_32_Float, layout->Formats[0]);
			// The stride of 12 is three 4-byte floats for the single position attribute.
			Assert.Equal(12, drawable.GetVertexStride(0));
			Assert.Equal(mesh.VertexBuffers[0].Data.Length, drawable.GetVertexBuffer(0)._DeviceBuffer->Size);
			Assert.Equal(2, drawable.IndexSizeInBytes);
			Assert.Equal((int)mesh.IndexCount, drawable.IndexCount);

			var dc = drawable.CreateDrawCall("Blit.hlsl");
			Assert.True(N(dc)->Program == Resources.GetProgram("Blit.hlsl", Shaders.Vertex | Shaders.Pixel)._Program);
			dc.SetTexture2D("Tex", "cube.png");
			Assert.True(Native.DrawCall.GetShaderResource(N(dc), "Tex") == Resources.GetTexture2D("cube.png").DefaultShaderResourceView._ResourceView);
			dc.Output = TestDevice.Device.DefaultDrawOutput;
			dc.Draw();
			// LastCount equals the index count, so Draw issued the whole index buffer.
			Assert.Equal((int)mesh.IndexCount, N(dc)->LastCount);

			var scene = new Scene { Meshes = new[] { mesh, Resources.GetMesh("logo.psm") } };
			var drawableScene = scene.CreateDrawableScene();
			// The scene reuses each mesh's cached GetDrawable result instead of creating new
			// drawables.
			Assert.Same(mesh.GetDrawable(), drawableScene.Drawables[0]);
			Assert.Same(Resources.GetMesh("logo.psm").GetDrawable(), drawableScene.Drawables[1]);
		}

		[Fact]
		public void SimpleDrawBuildsOneBufferPerSemantic()
		{
			var sd = new SimpleDraw(PrimitiveType.Points, "Blit.hlsl", Shaders.Vertex | Shaders.Pixel);
			// Six floats at 3 per vertex give 2 vertices; each later per-vertex attribute also
			// holds 2 entries (4/2, 2/1, 8/4, 4/2).
			sd.Add(3, "POSITION", 1, 2, 3, 4, 5, 6);
			sd.AddShorts(2, "A", false, 1, 2, 3, 4);
			sd.AddUShorts(1, "B", true, 1, 2);
			sd.AddBytes(4, "C", true, 1, 2, 3, 4, 5, 6, 7, 8);
			sd.AddSBytes(2, "D", false, -1, 1, -2, 2);
			// Without a component count, each call appends one value, so E collects 7 and 8 in
			// turn.
			sd.AddShorts("E", true, 7);
			sd.AddShorts("E", true, 8);
			// The step rate 3 lands in StepRates[5] because E is the sixth semantic added.
			sd.SetInstanceAttribute("E", 3);
			var dc = sd.DrawCall;
			// The draw call is built on first access and then cached.
			Assert.Same(dc, sd.DrawCall);
			var layout = N(dc)->Drawable->Layout;
			Assert.Equal(new[] { Format.RGB_32_32_32_Float, Format.RG_16_16_Int, Format.R_16_UInt_Normalize, Format.RGBA_8_8_8_8_UInt_Normalize, Format.RG_8_8_Int, Format.R_16_Int_Normalize },
				new[] { (Format)layout->Formats[0], (Format)layout->Formats[1], (Format)layout->Formats[2], (Format)layout->Formats[3], (Format)layout->Formats[4], (Format)layout->Formats[5] });
			Assert.Equal(3, layout->StepRates[5]);
			Assert.Equal(12, N(dc)->Drawable->Strides[0]);
			// The vertex count comes from per-vertex data only: 6 POSITION floats / 3 = 2, and
			// instance attribute E does not count.
			Assert.Equal(2, dc.VertexCount);
			// Once the draw call exists, adding more data throws.
			Assert.Throws<Exception>(() => sd.Add("POSITION", 1, 2, 3));

			// Update rewrites the front of the buffer and sets the count drawn.
			sd.Update("POSITION", 3, 9, 8, 7);
			var buffer = (Native.DeviceBuffer*)N(dc)->Drawable->VertexBuffers[0];
			Assert.Equal(9f, ((float*)buffer->Data)[0]);
			// Update overwrote only the first three floats with 9, 8, 7, so the fourth float still
			// holds the original 4.
			Assert.Equal(4f, ((float*)buffer->Data)[3]);
			// Three floats at 3 per vertex give a drawn count of 1.
			Assert.Equal(1, dc.VertexCount);
			// Updating a semantic that was never added throws.
			Assert.Throws<Exception>(() => sd.Update("NORMAL", 3, 1, 2, 3));

			var tooWide = new SimpleDraw(PrimitiveType.Points, "Blit.hlsl", Shaders.Vertex | Shaders.Pixel);
			// Five components is rejected for both float and byte attributes.
			Assert.Throws<Exception>(() => tooWide.Add(5, "POSITION", 1, 2, 3, 4, 5));
			Assert.Throws<Exception>(() => tooWide.AddBytes(5, "C", false, 1, 2, 3, 4, 5));
			var mismatched = new SimpleDraw(PrimitiveType.Points, "Blit.hlsl", Shaders.Vertex | Shaders.Pixel);
			mismatched.Add(2, "POSITION", 1, 2, 3, 4);
			mismatched.Add(2, "TEXCOORD", 1, 2);
			// POSITION has 4/2 = 2 vertices but TEXCOORD has 2/2 = 1, and the mismatch surfaces
			// only when the draw call is built.
			Assert.Contains("mismatch", Assert.Throws<Exception>(() => mismatched.DrawCall).Message);

			// An instance attribute holds one entry per instance and leaves the vertex count alone.
			var instanced = new SimpleDraw(PrimitiveType.Triangles, "Blit.hlsl", Shaders.Vertex | Shaders.Pixel);
			instanced.Add(4, "OFFSET", 1, 2, 3, 4);
			instanced.SetInstanceAttribute("OFFSET", 1);
			instanced.Add(2, "POSITION", 0, 0, 1, 0, 1, 1);
			// OFFSET is excluded as an instance attribute, so 6 POSITION floats / 2 gives 3
			// vertices.
			Assert.Equal(3, instanced.DrawCall.VertexCount);
		}

		[Fact]
		public void Draw2DBlitsIntoTheOutput()
		{
			var blitter = Draw2D.GetBlitter("Blit.hlsl");
			// Blitters are cached per shader name; this one blends by source alpha with depth test
			// and depth writes off.
			Assert.Same(blitter, Draw2D.GetBlitter("Blit.hlsl"));
			Assert.True(blitter.DrawCall.BlendEnabled[0]);
			Assert.Equal(Blend.SrcAlpha, blitter.DrawCall.BlendFuncSrc);
			Assert.Equal(Blend.OneMinusSrcAlpha, blitter.DrawCall.BlendFuncDstAlpha);
			Assert.False(blitter.DrawCall.DepthTestEnabled || blitter.DrawCall.DepthWriteMask);

			var output = TestDevice.Device.DefaultDrawOutput;
			var tex = Resources.GetTexture2D("cube.png");
			// The count is taken first because earlier tests may already have drawn into the
			// default target.
			int draws = Draws(TestDevice.Device.DefaultRenderTargetView);
			output.Blit(tex);
			// With no rectangle given, the quad spans clip space: origin -1, -1 and size 2, 2.
			Assert.Equal(new[] { -1f, -1, 2, 2 }, Value(blitter.DrawCall, "PositionRect"));
			Assert.Equal(new[] { 0f, 1, 1, 1 }, Value(blitter.DrawCall, "TexCoordRect"));
			output.Blit(tex, "BgBlit.hlsl", 0, 0, 1, 1);
			// The four numbers passed pass through unchanged as the position rectangle.
			Assert.Equal(new[] { 0f, 0, 1, 1 }, Value(Draw2D.GetBlitter("BgBlit.hlsl").DrawCall, "PositionRect"));
			// Each Blit adds exactly one draw to the default render target.
			Assert.Equal(draws + 2, Draws(TestDevice.Device.DefaultRenderTargetView));
			// The quad's six vertices are two separate triangles.
			Assert.Equal((int)PrimitiveType.Triangles, N(blitter.DrawCall)->Drawable->PrimitiveType);
			Assert.Equal(6, N(blitter.DrawCall)->LastCount);

			// 200x100 pixels at (200, 100) of 800x400: a quarter of the screen, from its centre-left.
			output.BlitPixels(tex.DefaultShaderResourceView, 200, 100, 200, 100, 800, 400, 0, 1, 1, 1);
			// 200 of 800 pixels is 0.5 of the clip range of 2, and offset 200 maps to -1 + 0.5 =
			// -0.5; 100 of 400 vertically gives the same numbers.
			Assert.Equal(new[] { -0.5f, -0.5f, 0.5f, 0.5f }, Value(blitter.DrawCall, "PositionRect"));
			Assert.True(Native.DrawCall.GetShaderResource(N(blitter.DrawCall), "Tex") == tex.DefaultShaderResourceView._ResourceView);
		}

		[Fact]
		public void FiltersDrawIntoTheFramebufferTheyReturn()
		{
			// Format.Unknown as the depth format requests no depth buffer, as the null
			// DepthStencilBuffer further below also shows.
			var src = Framebuffer.Lock(64, 64, 1, Format.Unknown, Format.RGBA_8_8_8_8_UInt_Normalize);
			var depth = Framebuffer.Lock(64, 64, 1, Format.Unknown, Format.R_32_Float);
			var srcView = src.ColorBuffers[0].Texture.DefaultShaderResourceView;
			int reads = Reads(srcView);

			var blurred = Filters.GaussianBlur(src, 0, Format.RGBA_8_8_8_8_UInt_Normalize, 32, 16);
			// Exactly one draw lands in the returned framebuffer, and the source is read once more
			// than before.
			Assert.Equal(1, Draws(blurred.ColorBuffers[0].RenderTargetView));
			Assert.Equal(reads + 1, Reads(srcView));
			Assert.Equal(32, blurred.Width);
			// The Blur blitter is left with a horizontal Delta of 0.5 / 32 = 0.015625 and a
			// vertical one of 0.
			Assert.Equal(new[] { 0.5f / 32, 0 }, Value(Draw2D.GetBlitter("Blur.hlsl").DrawCall, "Delta"));
			// The first pass's buffer is free again; the result stays locked.
			var again = Framebuffer.Lock(32, 16, 1, Format.Unknown, Format.RGBA_8_8_8_8_UInt_Normalize);
			// A lock of the same size and format gets a different colour buffer, because the blur
			// result is still locked.
			Assert.NotSame(blurred.ColorBuffers[0], again.ColorBuffers[0]);
			again.Unlock();
			blurred.Unlock();

			var dof = Filters.DepthOfField(src, 0, depth, 0, 0.5f, 2);
			Assert.Equal(1, Draws(dof.ColorBuffers[0].RenderTargetView));
			var dc = Draw2D.GetBlitter("DOF.hlsl").DrawCall;
			// The depth framebuffer's texture is bound as DepthMap, and FocusFallOff takes the
			// last argument, 2.
			Assert.True(Native.DrawCall.GetShaderResource(N(dc), "DepthMap") == depth.ColorBuffers[0].Texture.DefaultShaderResourceView._ResourceView);
			Assert.Equal(new[] { 2f }, Value(dc, "FocusFallOff"));
			// The depth-of-field output keeps the source's 64-pixel width.
			Assert.Equal(64, dof.Width);
			dof.Unlock();
			src.Unlock();
			depth.Unlock();
		}

		[Fact]
		public void FramebufferLocksPooledBufferSets()
		{
			var a = Framebuffer.Lock(48, 24, 1, Format.DS_24_8_UInt_Normalize_UInt, Format.RGBA_8_8_8_8_UInt_Normalize, Format.R_32_Float);
			var b = Framebuffer.Lock(48, 24, 1, Format.DS_24_8_UInt_Normalize_UInt, Format.RGBA_8_8_8_8_UInt_Normalize, Format.R_32_Float);
			// Never two locks on one non-required buffer.
			Assert.NotSame(a.ColorBuffers[0], b.ColorBuffers[0]);
			// A DS_24_8 depth buffer exposes its shader view in the RX_24_8 typeless format.
			Assert.Equal((int)Format.RX_24_8_UInt_Normalize_Typeless, a.DepthStencilBuffer.ShaderResourceView._ResourceView->Format);
			// The two colour formats give two render targets.
			Assert.Equal(2, a.DrawOutput._DrawOutput->TargetCount);
			var reused = a.ColorBuffers[0];
			a.Unlock();
			Assert.Throws<Exception>(() => a.DrawOutput);
			// After Unlock, both reading DrawOutput and unlocking again throw.
			Assert.Throws<Exception>(() => a.Unlock());
			var c = Framebuffer.Lock(48, 24, 1, Format.DS_24_8_UInt_Normalize_UInt, Format.RGBA_8_8_8_8_UInt_Normalize, Format.R_32_Float);
			// The next identical lock reuses the buffer just freed.
			Assert.Same(reused, c.ColorBuffers[0]);
			// Locking a framebuffer that is already locked throws.
			Assert.Throws<Exception>(() => c.Lock());

			// Required buffers are matched by identity, and the device's own buffers can be required.
			var device = Framebuffer.DeviceColorBuffer;
			// The 1280 width matches the client size of the test window.
			Assert.Equal(1280, device.Width);
			Assert.Same(TestDevice.Device.DefaultRenderTargetView, device.RenderTargetView);
			var onDevice = Framebuffer.Lock(Framebuffer.DeviceDepthBuffer, device);
			Assert.Same(device, onDevice.ColorBuffers[0]);
			Assert.Same(Framebuffer.DeviceDepthBuffer, onDevice.DepthStencilBuffer);
			var mixed = Framebuffer.Lock(b.DepthStencilBuffer, b.ColorBuffers[0], Format.R_32_Float);
			Assert.Same(b.ColorBuffers[0], mixed.ColorBuffers[0]);
			// b's second colour buffer is still locked, so mixed gets another R_32_Float buffer.
			Assert.NotSame(b.ColorBuffers[1], mixed.ColorBuffers[1]);
			var sized = Framebuffer.Lock(Format.Unknown, Format.R_32_Float);
			// Given only formats, Lock takes the device size, so the height is 720.
			Assert.Equal(720, sized.Height);
			Assert.Null(sized.DepthStencilBuffer);
			var depthOnly = Framebuffer.Lock(b.DepthStencilBuffer, Format.R_32_Float);
			Assert.Same(b.DepthStencilBuffer, depthOnly.DepthStencilBuffer);
			// A depth buffer rejects a colour format.
			Assert.Throws<Exception>(() => new Framebuffer.DepthBuffer(8, 8, 1, Format.R_32_Float));
			foreach (var f in new[] { b, c, onDevice, mixed, sized, depthOnly }) f.Dispose();
			b.Dispose();
		}

		[Fact]
		public void FramebufferLocksEveryBufferOfItsSet()
		{
			// Required buffers are counted while their set is locked, so a pooled depth buffer that
			// another framebuffer requires is not handed out again.
			var first = Framebuffer.Lock(40, 20, 1, Format.DS_24_8_UInt_Normalize_UInt, Format.RGBA_8_8_8_8_UInt_Normalize);
			var pooledDepth = first.DepthStencilBuffer;
			first.Unlock();
			var requiring = Framebuffer.Lock(pooledDepth, Format.R_32_Float);
			// Requiring the pooled depth buffer raises its lock count, so the next identical
			// request below must get a different depth buffer.
			Assert.Equal(1, pooledDepth.LockCount);
			var other = Framebuffer.Lock(40, 20, 1, Format.DS_24_8_UInt_Normalize_UInt, Format.RGBA_8_8_8_8_UInt_Normalize);
			Assert.NotSame(pooledDepth, other.DepthStencilBuffer);
			other.Unlock();
			requiring.Unlock();
			Assert.Equal(0, pooledDepth.LockCount);
			var ownColor = new Framebuffer.ColorBuffer(40, 20, 1, Format.R_32_Float);
			Framebuffer.Lock(pooledDepth, ownColor).Unlock();
			// A buffer created outside the pool returns to a lock count of 0 after its framebuffer
			// unlocks.
			Assert.Equal(0, ownColor.LockCount);

			// A set made without depth does not serve a framebuffer that asks for one.
			Framebuffer.Lock(40, 21, 1, Format.Unknown, Format.RGBA_8_8_8_8_UInt_Normalize).Unlock();
			var withDepth = Framebuffer.Lock(40, 21, 1, Format.DS_24_8_UInt_Normalize_UInt, Format.RGBA_8_8_8_8_UInt_Normalize);
			// The 40x21 set left from the line above has no depth, so a new set with depth is
			// built.
			Assert.NotNull(withDepth.DepthStencilBuffer);
			withDepth.Unlock();

			// Many sizes over time, each unlocked, never reach the limit.
			for (int i = 0; i < 150; i++)
				Framebuffer.Lock(8 + i, 8, 1, Format.Unknown, Format.R_32_Float).Unlock();
		}

		[Fact]
		public void FramebufferGuardsAgainstForgottenUnlocks()
		{
			// Reflection reads the private static pool list so the test can count its sets.
			var field = typeof(Framebuffer).GetField("bufferSets", BindingFlags.NonPublic | BindingFlags.Static);
			var sets = (List<Framebuffer.BufferSet>)field.GetValue(null);
			var locked = new List<Framebuffer>();
			try
			{
				var error = Assert.Throws<Exception>((Action)(() =>
				{
					while (true) locked.Add(Framebuffer.Lock(4, 4, 1, Format.Unknown, Format.R_32_Float));
				}));
				Assert.Contains("forget to unlock", error.Message);
				// The count covers every set in the shared list, and the set that crossed the
				// limit sits at index 100.
				Assert.Equal(101, sets.Count);
				// The framebuffer that went past the limit is left unlocked.
				Assert.Equal(0, sets[100].ColorBuffers[0].LockCount);
			}
			finally
			{
				// The pool is static, so every framebuffer locked here is unlocked before later
				// tests use the pool.
				foreach (var f in locked) f.Unlock();
			}
		}
	}
}
