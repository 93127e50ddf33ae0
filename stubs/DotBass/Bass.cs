// STAND-IN for the audio library behind Lorsara.DotBass: it plays no sound. A stream is a clock
// of the music's position that runs while playing, stops on Pause, restarts from 0 on Play(true)
// and jumps on SetTime. LoadStream fails for a missing file, as the real library would.
using System;
using System.Diagnostics;
using System.IO;

namespace Lorsara.DotBass
{
	public static class Bass
	{
		static bool initialized;

		public static bool Init(int device, int frequency, uint flags, IntPtr windowHandle, IntPtr clsid)
		{
			initialized = true;
			return true;
		}

		public static Stream LoadStream(string file, long offset, long length, uint flags)
		{
			if (!initialized) throw new InvalidOperationException("Bass is not initialized");
			if (!File.Exists(file)) throw new FileNotFoundException("Can not open stream", file);
			return new Stream();
		}
	}

	public class Stream
	{
		readonly Stopwatch clock = new Stopwatch();
		double start;

		internal Stream() { }

		public void Play(bool restart)
		{
			if (restart) SetTime(0);
			clock.Start();
		}

		public void Pause() { clock.Stop(); }

		/// <summary>Seconds from the start of the music.</summary>
		public double GetTime() { return start + clock.Elapsed.TotalSeconds; }

		public void SetTime(double seconds)
		{
			start = seconds;
			if (clock.IsRunning) clock.Restart(); else clock.Reset();
		}
	}
}
