using System.Windows.Forms;

namespace Lorsara.Frontend4.Utils
{
	public static class Mainloop
	{
		/// <summary>
		/// Pumps the window's messages and renders one frame at a time until the window is closed.
		/// </summary>
		public static void Run(Form form, RenderFrameMethod renderFrame)
		{
			bool closed = false;
			form.FormClosed += (sender, e) => closed = true;
			while (!closed && !form.IsDisposed)
			{
				Application.DoEvents();
				if (closed || form.IsDisposed)
					break;
				renderFrame();
			}
		}
	}
}
