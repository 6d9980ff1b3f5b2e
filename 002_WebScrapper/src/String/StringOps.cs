/*
 * Pulls text out of HTML and command strings by searching for start and end markers, and packs
 * strings with gzip and Base64. The TagMatch variants collect each stretch between marker pairs.
 * TagMatchSingle combines GetTag and SingleTagMatch to read one value from the tag around a search
 * hit. FindEndMatch supplies nested bracket matching to MethodParser. Zip/Unzip and
 * CompressString/DecompressString are separate round-trip pairs whose encoded forms differ by a
 * four-byte length prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;

namespace WebScrapper.String
{
	public static class StringOps
	{
		#region strings

		/// <summary>
		/// After trimming, one pair of surrounding apostrophes is removed: "'ab'" gives ab, and
		/// both "'" and "''" give an empty string.
		/// </summary>
		public static string Sanitize(this string str)
		{
			str = str.Trim();

			if (str.StartsWith("'") &&
				str.EndsWith("'"))
			{
				if (str.Length == 1)
					return string.Empty;
				else if (str.Length == 2)
					return string.Empty;
				else
					return str.Substring(1, str.Length - 2);
			}

			return str;
		}

		public static string UnSanitize(this string str)
		{
			str = str.Trim();

			return "'" + str + "'";
		}

		public static string StripHTML(this string htmlString)
		{
			// The lazy match runs from each '<' to the nearest '>', and (.|\n) lets a tag span
			// lines, so "a<br\n/>b" becomes ab.
			string pattern = @"<(.|\n)*?>";
			return Regex.Replace(htmlString, pattern, string.Empty);
		}

		/// <summary>
		/// Example: "&lt;b&gt;x&lt;/b&gt;&lt;b&gt;y&lt;/b&gt;" with &lt;b&gt; and &lt;/b&gt; gives
		/// x and y. Matches don't overlap, because the next search starts after the end marker. The
		/// loop stops when a start marker has no end after it or sits at the end of the content.
		/// </summary>
		public static string[] TagMatch(this string webContent, string tagStart,
			string tagEnd)
		{
			List<string> results = new List<string>();

			string finder = tagStart;

			int startMatch = webContent.IndexOf(finder);

			int endMatch = 0;

			while (startMatch != -1)
			{
				if (startMatch == -1 ||
					(startMatch + finder.Length) >= webContent.Length)
					break;

				endMatch = webContent.IndexOf(tagEnd,
					startMatch + finder.Length, StringComparison.CurrentCultureIgnoreCase);

				if (endMatch == -1)
					break;

				string match = webContent.Substring(startMatch + finder.Length, endMatch - startMatch - finder.Length);

				results.Add(match);

				startMatch = webContent.IndexOf(finder, endMatch + tagEnd.Length, StringComparison.CurrentCultureIgnoreCase);
			}

			return results.ToArray();
		}

		/// <summary>
		/// For nested markers: while skipStart occurs before the current end marker, the end moves
		/// on to the next end marker. Extra skipStart hits in one stretch are counted in found and
		/// skipped afterwards. Example: "&lt;div&gt;a&lt;div&gt;b&lt;/div&gt;c&lt;/div&gt;" with
		/// &lt;div&gt;, &lt;/div&gt; and skip &lt;div gives a&lt;div&gt;b&lt;/div&gt;c.
		/// </summary>
		public static string[] TagMatch(this string webContent, string tagStart,
			string tagEnd, string skipStart)
		{
			List<string> results = new List<string>();

			string finder = tagStart;

			int startMatch = webContent.IndexOf(finder);

			int endMatch = 0;

			int skipMatch = 0;

			while (startMatch != -1)
			{
				if (startMatch == -1 ||
					(startMatch + finder.Length) >= webContent.Length)
					break;

				endMatch = webContent.IndexOf(tagEnd,
					startMatch + finder.Length, StringComparison.CurrentCultureIgnoreCase);

				if (endMatch == -1)
					break;

				// then look for a skip

				skipMatch = webContent.IndexOf(skipStart, startMatch + finder.Length,
					StringComparison.CurrentCultureIgnoreCase);

				int len = skipMatch;

				int found = 0;

				while (skipMatch != -1)
				{
					if (skipMatch >= endMatch)
						break;

					string tag = webContent.Substring(len, endMatch - len);

					string[] split = tag.Split(new string[] { skipStart }, StringSplitOptions.None);

					if (split != null && split.Length > 1)
						found += split.Length - 2;

					len = endMatch + tagEnd.Length;

					endMatch = webContent.IndexOf(tagEnd, len,
						StringComparison.CurrentCultureIgnoreCase);

					skipMatch = webContent.IndexOf(skipStart, len,
					StringComparison.CurrentCultureIgnoreCase);
				}

				if (endMatch == -1)
					break;

				for (int x = 0; x < found; x++)
				{
					endMatch = webContent.IndexOf(tagEnd,
						endMatch + tagEnd.Length, StringComparison.CurrentCultureIgnoreCase);

					if (endMatch == -1)
						break;
				}

				if (endMatch == -1)
					break;

				string match = webContent.Substring(startMatch + finder.Length, endMatch - startMatch - finder.Length);

				results.Add(match);

				startMatch = webContent.IndexOf(finder, endMatch + tagEnd.Length, StringComparison.CurrentCultureIgnoreCase);
			}

			return results.ToArray();
		}

		/// <summary>
		/// Takes the last end marker, pairs it with the nearest start marker before it, cuts the
		/// content at that start and repeats. Inserting at index 0 keeps results in document order.
		/// Stops when no start marker is left or one sits at position 0.
		/// </summary>
		public static string[] TagMatchFromBehind(this string webContent,
			string tagStart, string tagEnd)
		{
			int indexEnd = -1;
			indexEnd = webContent.LastIndexOf(tagEnd, StringComparison.CurrentCultureIgnoreCase);

			List<string> list = new List<string>();
			string check_webContent = webContent;

			while (indexEnd >= 0)
			{
				check_webContent = check_webContent.Substring(0, indexEnd);
				int index = check_webContent.LastIndexOf(tagStart);
				if (index == -1)
					break;
				string sub = string.Empty;
				if ((index + tagStart.Length) + (indexEnd - (index + tagStart.Length)) <= check_webContent.Length)
				{
					sub = check_webContent.Substring(index + tagStart.Length, indexEnd - (index + tagStart.Length));
					list.Insert(0, sub);

					if (index <= 0)
						break;
					check_webContent = check_webContent.Substring(0, index);
				}
				indexEnd = check_webContent.LastIndexOf(tagEnd, StringComparison.CurrentCultureIgnoreCase);
			}

			return list.ToArray();
		}

		#endregion

		#region rtm

		/// <summary>
		/// Splits at the first space: "get a b" gives [get, a b], while "get" and "get " give only
		/// [get].
		/// </summary>
		public static string[] FirstWord(this string eMessage)
		{
			string first = string.Empty;
			string end = string.Empty;
			int space = eMessage.IndexOf(" ");

			if (space != -1)
				first = eMessage.Substring(0, space);
			else
				first = eMessage;

			end = string.Empty;

			if (space != -1 && space != (eMessage.Length - 1))
				end = eMessage.Substring(space + 1);

			if (string.IsNullOrEmpty(end))
				return new string[] { first };

			return new string[] { first, end };
		}

		/// <summary>
		/// Returns the index of the first endMatch that does not close a startMatch seen from
		/// startIndex on, or -1. For "f(g(x))" with startIndex 2 the result is 6.
		/// </summary>
		public static int FindEndMatch(this string syntax, int startIndex, char startMatch, char endMatch)
		{
			int count = 0;
			for (int i = startIndex; i < syntax.Length; i++)
			{
				if (syntax[i] == endMatch &&
					count == 0)
					return i;
				else if (syntax[i] == startMatch)
					count++;
				else if (syntax[i] == endMatch)
					count--;
			}

			return -1;
		}

		/// <summary>
		/// Scans back from index to the nearest '&lt;' and forward to the nearest '&gt;' and
		/// returns that span inclusive; a missing bracket leaves start or end at 0.
		/// </summary>
		public static string GetTag(string content, int index)
		{
			if (index < 0)
				return string.Empty;

			int start = 0;
			int end = 0;

			for (int i = index; i >= 0; i--)
			{
				if (content[i] == '<')
				{
					start = i;
					break;
				}
			}

			for (int i = index; i < content.Length; i++)
			{
				if (content[i] == '>')
				{
					end = i;
					break;
				}
			}

			return content.Substring(start, (end - start) + 1);
		}

		public static string SingleTagMatch(string content, string search, string endsearch)
		{
			int index = content.IndexOf(search);

			if (index == -1)
				return string.Empty;

			int end = content.IndexOf(endsearch, index + search.Length);

			if (end == -1)
				return string.Empty;

			return content.Substring(index + search.Length,
				end - index - search.Length);
		}

		/// <summary>
		/// Example: on &lt;img class="logo" src="a.png"&gt; with containing logo, attributestart
		/// src=" and attributeend " the result is a.png; empty if any search fails.
		/// </summary>
		public static string TagMatchSingle(this string content,
			string containing, string attributestart, string attributeend)
		{
			int index = content.IndexOf(containing);

			if (index == -1)
				return string.Empty;

			string tag = GetTag(content, index);

			return SingleTagMatch(tag, attributestart, attributeend);
		}

		#endregion


		/// <summary>
		/// Copies in 4096-byte chunks until Read returns 0.
		/// </summary>
		public static void CopyTo(Stream src, Stream dest)
		{
			byte[] bytes = new byte[4096];

			int cnt;

			while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
			{
				dest.Write(bytes, 0, cnt);
			}
		}

		public static string Zip(this string str)
		{
			var bytes = Encoding.UTF8.GetBytes(str);

			using (var msi = new MemoryStream(bytes))
			using (var mso = new MemoryStream())
			{
				// The GZipStream is disposed before mso.ToArray so all compressed data and the
				// gzip trailer are written to mso.
				using (var gs = new GZipStream(mso, CompressionMode.Compress))
				{
					CopyTo(msi, gs);
				}

				return Convert.ToBase64String(mso.ToArray());
			}
		}

		public static string Unzip(this string bytesstr)
		{
			var bytes = Convert.FromBase64String(bytesstr);

			using (var msi = new MemoryStream(bytes))
			using (var mso = new MemoryStream())
			{
				using (var gs = new GZipStream(msi, CompressionMode.Decompress))
				{
					CopyTo(gs, mso);
				}

				return Encoding.UTF8.GetString(mso.ToArray());
			}
		}

		public static string CompressString(this string text)
		{
			byte[] buffer = Encoding.UTF8.GetBytes(text);
			var memoryStream = new MemoryStream();
			// leaveOpen keeps memoryStream usable after disposing the gzip stream flushes it.
			using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
			{
				gZipStream.Write(buffer, 0, buffer.Length);
			}

			memoryStream.Position = 0;

			var compressedData = new byte[memoryStream.Length];
			memoryStream.Read(compressedData, 0, compressedData.Length);

			var gZipBuffer = new byte[compressedData.Length + 4];
			Buffer.BlockCopy(compressedData, 0, gZipBuffer, 4, compressedData.Length);
			// The first four bytes hold the uncompressed UTF-8 length in the machine's byte order;
			// for "hi" that is 2. DecompressString reads them back to size its buffer.
			Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, gZipBuffer, 0, 4);
			return Convert.ToBase64String(gZipBuffer);
		}

		public static string DecompressString(this string compressedText)
		{
			byte[] gZipBuffer = Convert.FromBase64String(compressedText);
			using (var memoryStream = new MemoryStream())
			{
				int dataLength = BitConverter.ToInt32(gZipBuffer, 0);
				memoryStream.Write(gZipBuffer, 4, gZipBuffer.Length - 4);

				var buffer = new byte[dataLength];

				memoryStream.Position = 0;
				using (var gZipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
				{
					int offset = 0, cnt;
					// One Read may return fewer bytes than asked, so reading repeats until the
					// buffer holds the stored length or the stream ends.
					while (offset < buffer.Length && (cnt = gZipStream.Read(buffer, offset, buffer.Length - offset)) != 0)
					{
						offset += cnt;
					}
				}

				return Encoding.UTF8.GetString(buffer);
			}
		}
	}
}
