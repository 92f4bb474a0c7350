/*
 * Turns a known meter entry into a selectable item with its Id and a display Name.
 */
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Utilities
{
	public class MeterSelectionItem
	{
		public string Name { get; set; }

		public int Id { get; set; }

		public MeterSelectionItem()
		{
			Id = -1;
		}

		public MeterSelectionItem(KnownMeterEntry entry)
		{
			Id = entry.Id;
			// The " - host:port" suffix is added only when ActiveHost is set.
			string text = (string.IsNullOrEmpty(entry.ActiveHost) ? "" : $" - {entry.ActiveHost}:{entry.ActivePort}");
			if (entry.FixedSite)
			{
				if (string.IsNullOrEmpty(entry.Nickname))
				{
					Name = $"{entry.ActiveHost}:{entry.ActivePort}";
				}
				else
				{
					Name = entry.Nickname + text;
				}
				return;
			}
			string meterKey = MeterKeyProvider.GetMeterKey(entry.Type, entry.SerialNumber);
			// The nickname is shown unless it is empty or equal to the meter key; otherwise the
			// key is shown, for example "X1 0 - host:port".
			if (!string.IsNullOrEmpty(entry.Nickname) && !(meterKey == entry.Nickname))
			{
				Name = entry.Nickname + text;
			}
			else
			{
				Name = meterKey + text;
			}
		}
	}
}
