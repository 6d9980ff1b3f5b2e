using System;
using System.Collections.Generic;
using System.Reflection;

namespace WebScrapper.Browsing
{
	public static class Extensions
	{
		/// <summary>
		/// Reads the key at slot idx of the dictionary's private entries (Mono: _entries) array by reflection. When
		/// that field is absent, it reads a keySlots array instead.
		/// </summary>
		public static TKey KeyByIndex<TKey, TValue>(
			this Dictionary<TKey, TValue> dict, int idx)
		{
			Type t = typeof(Dictionary<TKey, TValue>);
			FieldInfo fi = t.GetField("entries",
				BindingFlags.NonPublic | BindingFlags.Instance);
			fi = fi ?? t.GetField("_entries", BindingFlags.NonPublic | BindingFlags.Instance);
			if (fi != null)
			{
				var entry = ((Array)fi.GetValue(dict)).GetValue(idx);
				return (TKey)entry.GetType().GetField("key",
					BindingFlags.Public | BindingFlags.Instance).GetValue(entry);
			}
			fi = t.GetField("keySlots",
				BindingFlags.NonPublic | BindingFlags.Instance);
			return (TKey)((Array)fi.GetValue(dict)).GetValue(idx);
		}

		public static TValue ValueByIndex<TKey, TValue>(
			this Dictionary<TKey, TValue> dict, int idx)
		{
			return dict[KeyByIndex(dict, idx)];
		}
	}
}
