/*
 * Steps through a fixed array of frames at a constant rate from Start, and reports a change only
 * when the frame index moves.
 */
using System;
using Lorsara.Frontend4.VecMath;

namespace Lorsara.Frontend4.Psg
{
	public class SampledAnimParam<T> : Param<T>
	{
		public T[] Values;
		public double Start;
		public double Fps;

		public int Index;

		public override T Value
		{
			get { return Values[Index]; }
		}

		public override bool IsAnimated
		{
			get { return true; }
		}

		public override bool Update(double time)
		{
			// The result is clamped to the first and last frame. For example, Start 1, Fps 10 and
			// time 1.25 give (int)2.5, which is index 2.
			int newIndex = Math.Max(0, Math.Min(Values.Length - 1, (int)((time - Start) * Fps)));
			if(newIndex != Index)
			{
				Index = newIndex;
				return true;
			}
			return false;
		}

		public override void Validate()
		{
			//Nop, can not be dirty
		}

		public override double StartTime
		{
			get { return Start; }
		}

		public override double EndTime
		{
			get { return Start + Values.Length / Fps; }
		}
	}
}
