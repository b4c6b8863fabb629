/*
 * Describes one kind of reader: a name, a search string and three capability flags, all freely
 * settable. Clone returns a shallow member copy; as every member is a string or a bool, the copy
 * and the original can then be changed independently.
 */
using System;

namespace ReaderManagement
{
	public class ReaderType : ICloneable
	{
		/// <summary>
		/// Gives null name and search string and all three flags false.
		/// </summary>
		public ReaderType() : this(null, null, false, false, false)
		{
		}

		/// <summary>
		/// Battery-state display defaults to false in this overload.
		/// </summary>
		public ReaderType(string name, string searchString, bool allowSoundPlay, bool allowHfPowerSet) : this(name, searchString, allowSoundPlay, allowHfPowerSet, false)
		{
		}

		public ReaderType(string name, string searchString, bool allowSoundPlay, bool allowHfPowerSet, bool displayBatteryState)
		{
			Name = name;
			SearchString = searchString;
			AllowSoundPlay = allowSoundPlay;
			AllowHfPowerSet = allowHfPowerSet;
			DisplayBatteryState = displayBatteryState;
		}

		public object Clone()
		{
			return MemberwiseClone();
		}

		public string Name { get; set; }
		public string SearchString { get; set; }
		public bool AllowSoundPlay { get; set; }
		public bool AllowHfPowerSet { get; set; }
		public bool DisplayBatteryState { get; set; }
	}
}
