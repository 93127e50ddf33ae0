/*
 * Abstract base for scene parts: each subclass draws into a given output and shares one seeded
 * random source, the demo clock as float or double, and hex colour parsing.
 */
using System;
using Lorsara.Frontend4;
using Lorsara.Frontend4.VecMath;
using Lorsara.Frontend4.Utils;

namespace Lorsara.TG11
{
	public abstract class Part
	{
		/// <summary>
		/// A fixed seed of 0 repeats the same sequence every run, and all parts draw from this one
		/// static instance.
		/// </summary>
		public static Random Rand = new Random(0);
		
		public abstract void Draw(DrawOutput output);
		
		public float FRand()
		{
			return (float)Rand.NextDouble();
		}
		
		public double Time { get { return Demo.Time; } }
		public float DeltaTime { get { return (float)Demo.DeltaTime; } }
		public float DeltaTimeFloat { get { return (float)Demo.DeltaTime; } }
		
		/// <summary>
		/// Accepts only '0' to '9' and lowercase 'a' to 'f'; any other character, including
		/// uppercase, throws.
		/// </summary>
		public static int Hex(char c)
		{
			switch (c)
			{
				case '0': return 0;
				case '1': return 1;
				case '2': return 2;
				case '3': return 3;
				case '4': return 4;
				case '5': return 5;
				case '6': return 6;
				case '7': return 7;
				case '8': return 8;
				case '9': return 9;
				case 'a': return 10;
				case 'b': return 11;
				case 'c': return 12;
				case 'd': return 13;
				case 'e': return 14;
				case 'f': return 15;
				default: throw new Exception("Invalid hex");
			}
		}
		
		/// <summary>
		/// Reads the first six characters as three two-digit pairs, each high digit times 16 plus
		/// the low digit, then divides by 255; for example "80" gives 128, which becomes about
		/// 0.502. Shorter strings throw and extra characters are ignored.
		/// </summary>
		public static Vector3 HexToVector3(string s)
		{
			int r = Hex(s[0]) * 16 + Hex(s[1]);
			int g = Hex(s[2]) * 16 + Hex(s[3]);
			int b = Hex(s[4]) * 16 + Hex(s[5]);
			return new Vector3(r / 255.0f, g / 255.0f, b / 255.0f);
		}
	}
}
