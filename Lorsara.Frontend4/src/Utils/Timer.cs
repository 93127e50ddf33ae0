/*
 * Timer samples a running stopwatch on each Update, giving the time of that sample and the seconds
 * since the previous one; FpsCounter takes those intervals and reports frames per second once per
 * window.
 */
namespace Lorsara.Frontend4.Utils
{
	using System.Diagnostics;
	
	public class Timer
	{
		Stopwatch watch;
		double lt;
		double dt;
		
		public Timer ()
		{
			watch = new Stopwatch ();
			watch.Start ();
		}
		
		public void Reset()
		{
			watch.Restart ();
			lt = 0.0;
		}
		
		public void Update ()
		{
			double elapsed = watch.Elapsed.TotalSeconds;
			dt = elapsed - lt;
			lt = elapsed;
		}
		
		public double Time
		{
			get { return lt; }
		}
		
		public double Interval
		{
			get { return dt; }
		}
	}
	
	public class FpsCounter
	{
		int frames;
		double time;
		
		double freq;
		double fps = -1.0;

		public FpsCounter(double freq = 1.0)
		{
			this.freq = freq;
		}
		
		public bool Update(double interval)
		{
			frames++;
			time += interval;
			
			// Fps stays -1 until the first window ends; 61 frames over 1.01 s gives about 60.4.
			if (time > freq) {
				fps = frames / time;
				frames = 0;
				time = 0.0f;
				return true;
			}
			return false;
		}
		
		public double Fps
		{
			get { return fps; }
		}
	}
}
