/*
 * Evaluates values that change over a double-valued time from sorted keyframes. Spline defines the
 * time domain and sampling, and KeyframedSpline stores keys in time order, with a cached segment
 * index so that lookups at nearby times step only a short distance from the previous result. Each
 * linear subclass's Sample asks FindValues for the two keys around the time and a fraction between
 * them, then blends the values. The four-value FindValues also supplies the outer neighbours for
 * curves that need them, repeating the edge keys at the ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorsara.Frontend4.VecMath;

namespace Lorsara.Frontend4.Psg
{
	public abstract class Spline<Tx, Ty>
	{
		public abstract Tx Start { get; }
		public abstract Tx End { get; }
		public abstract void Sample(Tx t, out Ty v);

		public virtual Ty First { get { return Sample(Start); } }
		public virtual Ty Last { get { return Sample(End); } }

		public Ty Sample(Tx t)
		{
			Ty v;
			Sample(t, out v);
			return v;
		}
	}

	public abstract class KeyframedSpline<TValue, TData> : Spline<double, TValue>
	{
		/// <summary>
		/// Index of the segment found by the last lookup. FindLeftIndex starts its search here and
		/// moves it.
		/// </summary>
		int cache;
	
		struct Key
		{
			public double Time;
			public TData Value;

			public Key(double t, TData value)
			{
				Time = t;
				Value = value;
			}
		};

		List<Key> keys = new List<Key>();

		public override double Start { get { return keys[0].Time; } }
		public override double End { get { return keys[keys.Count - 1].Time; } }

		/// <summary>
		/// Returns the index of the last key whose Time is at most time, or -1 if time is before
		/// the first key or there are no keys. With duplicate times the last of them wins. For
		/// example, with keys at 0, 1 and 2, cache 0 and time 1.5, the first loop moves cache to 1
		/// and returns it because 1.5 &lt; 2.
		/// </summary>
		public int FindLeftIndex(double time)
		{
			if (keys.Count > 0)
			{
				// Check if still in the same segment.
				while (time >= keys[cache].Time)
				{
					// Check if right of last segment.
					if (cache == keys.Count - 1)
						return cache;

					// Check if still in same segment
					if (time < keys[cache + 1].Time)
						return cache;

					cache++;
				}

				// Check if still in the same segment
				while (time < keys[cache].Time)
				{
					// Check if left of first segment
					if (cache == 0)
						return -1;

					cache--;
					if (time >= keys[cache].Time)
						return cache;
				}
			}

			return -1;
		}

		/// <summary>
		/// Picks the closer of the two surrounding keys, and ties go to the left key. For example,
		/// with keys at 0 and 1, time 0.5 gives 0 and time 0.6 gives 1.
		/// </summary>
		public int FindNearestIndex(double time)
		{
			var left = FindLeftIndex(time);
			var right = left + 1;

			if (left < 0)
				return right;

			if (right < keys.Count)
			{
				var leftDist = time - keys[left].Time;
				var rightDist = keys[right].Time - time;
				if (rightDist < leftDist)
					return right;
			}
			
			return left;
		}

		/// <summary>
		/// Inserts after every key with an equal or earlier time, so the list stays sorted. Returns
		/// the new key's position.
		/// </summary>
		public int AddKey(double time, TData value)
		{
			var index = FindLeftIndex(time) + 1;
			keys.Insert(index, new Key(time, value));
			return index;
		}

		public void TrimExcess()
		{
			keys.TrimExcess();
		}

		public void RemoveKey(int index)
		{
			// Steps the cache back when it points at the last key, so it stays inside the shorter
			// list.
			if (cache == keys.Count - 1 && cache > 0)
				cache--;
			keys.RemoveAt(index);
		}

		public void ClearKeys()
		{
			keys.Clear();
			cache = 0;
		}

		public int KeyCount { get { return keys.Count; } }

		public TData GetValue(int index)
		{
			return keys[index].Value;
		}

		public double GetTime(int index)
		{
			return keys[index].Time;
		}

		public void SetValue(int index, TData value)
		{
			keys[index] = new Key(keys[index].Time, value);
		}

		public int SetTime(int index, double time)
		{
			// If the new time would pass a neighbour, the key is removed and reinserted at its
			// sorted place, and the new index is returned.
			if ((index > 0 && keys[index - 1].Time > time) ||
			    (index < keys.Count - 1 && keys[index + 1].Time < time))
			{
				// Time stamp not in the same position, needs resorting.
				var val = GetValue(index);
				RemoveKey(index);
				return AddKey(time, val);
			}
			else
			{
				keys[index] = new Key(time, keys[index].Value);
				return index;
			}
		}

		public TData FindValue(double time)
		{
			// Times before the first key give the first key's value.
			return keys[Math.Max(0, FindLeftIndex(time))].Value;
		}

		/// <summary>
		/// Fraction of the way from a to b. For example, a=2, b=4 and t=3 give 0.5.
		/// </summary>
		public static float Map(ref double a, ref double b, ref double t)
		{
			return (float)(t - a) / (float)(b - a);
		}

		public void FindValues(ref double time, out TData a, out TData b, out float p)
		{
			var left = FindLeftIndex(time);
			// Clamped indices: before the first key both sides are key 0, and at or after the last
			// key both sides are the last key.
			var keyLeft = keys[Math.Max(left    , 0)];
			var keyRight = keys[Math.Min(left + 1, keys.Count - 1)];

			a = keyLeft.Value;
			b = keyRight.Value;

			// When both sides are the same key or share a time, p is 0, so Map never divides by
			// zero.
			if (keyLeft.Time == keyRight.Time) {
				p = 0;
				return;
			}

			p = Map(ref keyLeft.Time, ref keyRight.Time, ref time);
		}

		public void FindValues(ref double time, out TData a, out TData b, out TData c, out TData d, out float p)
		{
			var left    = FindLeftIndex(time);
			// A and D are the keys just outside segment B to C. Near the ends they repeat the edge
			// key.
			var keyA	= keys[Math.Max(left - 1	  , 0            )];
			var keyB	= keys[Math.Max(left    	  , 0            )];
			var keyC	= keys[Math.Min(left + 1	  , keys.Count - 1)];
			var keyD	= keys[Math.Min(left + 2	  , keys.Count - 1)];

			a = keyA.Value;
			b = keyB.Value;
			c = keyC.Value;
			d = keyD.Value;

			if (keyB.Time == keyC.Time)
			{
				p = 0;
				return;
			}

			p = Map(ref keyB.Time, ref keyC.Time, ref time);
		}
	}

	public static class MathHelpers
	{
		public static float Clamp(this float f, float min, float max)
		{
			return Math.Max(min, Math.Min(max, f));
		}

		public static float Saturate(this float f)
		{
			return Math.Max(0f, Math.Min(1f, f));
		}
	}

	public class LinearSplineFloat : KeyframedSpline<float, float>
	{
		public override void Sample(double t, out float v)
		{
			float a, b, f;
			FindValues(ref t, out a, out b, out f);
			// Saturate keeps f within 0 to 1 before blending from a toward b.
			v = a + (b - a) * (f.Saturate());
		}
	}

	public class LinearSplineVector2 : KeyframedSpline<Vector2, Vector2>
	{
		public override void Sample(double t, out Vector2 v)
		{
			Vector2 a, b; float f;
			FindValues(ref t, out a, out b, out f);
			v = a + (b - a) * (f.Saturate());
		}
	}

	public class LinearSplineVector3 : KeyframedSpline<Vector3, Vector3>
	{
		public override void Sample(double t, out Vector3 v)
		{
			Vector3 a, b; float f;
			FindValues(ref t, out a, out b, out f);
			v = a + (b - a) * (f.Saturate());
		}
	}
	
	public class LinearSplineVector4 : KeyframedSpline<Vector4, Vector4>
	{
		public override void Sample(double t, out Vector4 v)
		{
			Vector4 a, b; float f;
			FindValues(ref t, out a, out b, out f);
			v = a + (b - a) * (f.Saturate());
		}
	}
	
	public class LinearSplineMatrix4 : KeyframedSpline<Matrix4, Matrix4>
	{
		public override void Sample(double t, out Matrix4 v)
		{
			Matrix4 a, b; float f;
			FindValues(ref t, out a, out b, out f);
			v = a + (b - a) * (f.Saturate());
		}
	}
}
