// REPLACEMENT for the DotRocket sync-track player, written from the demo's calls. Each track is a
// plain text file named after it under the player's folder, "<folder><track name>.track", with
// one key a line:
//
//     <row> <value> <mode>      e.g.  "80 2.5 linear"
//
// rows ascending; mode is "step" (hold the value until the next key) or "linear" (blend towards
// the next key's value). Blank lines and lines starting with '#' are skipped. Before the first key
// and after the last a track holds that key's value; a track with no file is 0.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DotRocket
{
	public abstract class Device
	{
		readonly Dictionary<string, Track> tracks = new Dictionary<string, Track>();

		/// <summary>The track of that name, read on first use and kept.</summary>
		public Track GetTrack(string name)
		{
			Track track;
			if (!tracks.TryGetValue(name, out track))
			{
				track = LoadTrack(name);
				tracks.Add(name, track);
			}
			return track;
		}

		protected abstract Track LoadTrack(string name);

		/// <summary>Moves the device to a row; a player has no editor to talk to.</summary>
		public virtual void Update(int row) { }
	}

	public class PlayerDevice : Device
	{
		readonly string folder;

		public PlayerDevice(string folder)
		{
			this.folder = folder;
		}

		protected override Track LoadTrack(string name)
		{
			var track = new Track();
			var file = folder + name + ".track";
			if (!File.Exists(file)) return track;
			foreach (var line in File.ReadAllLines(file))
			{
				var text = line.Trim();
				if (text.Length == 0 || text.StartsWith("#")) continue;
				var parts = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length != 3 || (parts[2] != "step" && parts[2] != "linear"))
					throw new FormatException(file + ": expected \"<row> <value> step|linear\": " + text);
				track.Keys.Add(new Track.Key
				{
					Row = int.Parse(parts[0], CultureInfo.InvariantCulture),
					Value = float.Parse(parts[1], CultureInfo.InvariantCulture),
					Linear = parts[2] == "linear"
				});
			}
			return track;
		}
	}

	public class Track
	{
		internal struct Key
		{
			public int Row;
			public float Value;
			public bool Linear;
		}

		internal readonly List<Key> Keys = new List<Key>();

		public float GetValue(double row)
		{
			if (Keys.Count == 0) return 0;
			if (row <= Keys[0].Row) return Keys[0].Value;
			int i = 0;
			while (i + 1 < Keys.Count && Keys[i + 1].Row <= row) i++;
			var key = Keys[i];
			if (i + 1 == Keys.Count || !key.Linear) return key.Value;
			var next = Keys[i + 1];
			return key.Value + (next.Value - key.Value) * (float)((row - key.Row) / (next.Row - key.Row));
		}
	}
}
