using System;
using System.IO;
using System.Windows.Forms;
using Lorsara.TG11;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorsara.Tests
{
	/// <summary>
	/// One device for a window, set up as the program does it: started in Lorsara.TG11/, the
	/// demo made and loaded (Resources.Init on "data", every part built).
	/// </summary>
	static class TestDevice
	{
		public static readonly OurDemo Demo;
		public static Lorsara.Frontend4.Device Device { get { return Lorsara.TG11.Demo.Device; } }

		static TestDevice()
		{
			var dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "Lorsara.sln"))) dir = Path.GetDirectoryName(dir);
			Environment.CurrentDirectory = Path.Combine(dir, "Lorsara.TG11");
			var window = new Form { ClientSize = new System.Drawing.Size(1280, 720) };
			Lorsara.TG11.Demo.Device = new Lorsara.Frontend4.Device(window.Handle, false, 60, 1, 1);
			Demo = new OurDemo();
			Demo.Load();
		}

		/// <summary>Moves the demo clock to a sync row, one frame of 1/60 s later.</summary>
		public static void AtRow(double row)
		{
			Lorsara.TG11.Demo.Time = row / Lorsara.TG11.Demo.RowsPerSecond;
			Lorsara.TG11.Demo.DeltaTime = 1.0 / 60.0;
		}
	}
}
