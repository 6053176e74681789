using System.Globalization;
using System.Text.RegularExpressions;

namespace Provenance.Common.Feeds;

/// <summary>Turns PlayOnline's dated times into the viewer's own.</summary>
/// <remarks>
/// PlayOnline writes its launch and maintenance times in the zone each notice was composed in,
/// in running text — "Tuesday, May 12, 2020 3:30 AM (PDT)", "...6:30~8:00 AM (PST)". A reader
/// elsewhere would see a maintenance window stated in Pacific time and have no way to tell it
/// is not theirs, so the time is parsed and re-expressed here in the viewer's zone.
/// A zone that isn't known is left exactly as written, never guessed at; each zone label is
/// read as its own fixed offset, whatever the date.
/// </remarks>
public static class ArticleTimes
{
	/// <summary>The offsets used — offsets, not TimeZoneInfo ids, which .NET on Linux does not
	/// always resolve from these three-letter forms.</summary>
	private static readonly Dictionary<string, int> ZoneMinutes = new(StringComparer.OrdinalIgnoreCase)
	{
		["PDT"] = -7 * 60, ["PST"] = -8 * 60, ["MDT"] = -6 * 60, ["MST"] = -7 * 60,
		["CDT"] = -5 * 60, ["CST"] = -6 * 60, ["EDT"] = -4 * 60, ["EST"] = -5 * 60,
		["JST"] = 9 * 60, ["GMT"] = 0, ["UTC"] = 0, ["BST"] = 60, ["CET"] = 60, ["CEST"] = 120,
	};
	private static readonly string[] Months = ["jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"];

	private const string Time = @"(\d{1,2}):(\d{2})\s*(?:([ap])\.?\s*m\.?)?";

	private static readonly Regex Pattern = new(
		@"(?:(?:Mon|Tues|Wednes|Thurs|Fri|Satur|Sun)day,\s*)?" +
		@"(?<mon>Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sept?|Oct|Nov|Dec)[a-z]*\.?\s+" +
		@"(?<day>\d{1,2}),\s*(?<year>\d{4}),?\s*(?:at\s+)?" +
		@"(?<t1>" + Time + @")(?:\s*(?:to|-|–|~)\s*(?<t2>" + Time + @"))?" +
		@"\s*\((?<tz>[A-Z]{3,4})\)",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);

	private static readonly Regex TimeOnly = new("^" + Time + "$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>Every labelled time in <paramref name="text"/>, re-read in <paramref name="local"/>.</summary>
	/// <param name="local">The zone to show, defaulting to <see cref="TimeZoneInfo.Local"/>.</param>
	/// <param name="culture">For the date and time rendering, defaulting to
	/// <see cref="CultureInfo.CurrentCulture"/>.</param>
	/// <returns><paramref name="text"/> with each recognised time replaced by its local
	/// equivalent; anything unchanged where a zone or date fails to parse.</returns>
	public static string ToLocal(string text, TimeZoneInfo? local = null, CultureInfo? culture = null)
	{
		if (string.IsNullOrEmpty(text)) return text;
		local ??= TimeZoneInfo.Local;
		culture ??= CultureInfo.CurrentCulture;
		return Pattern.Replace(text, m =>
		{
			if (!ZoneMinutes.TryGetValue(m.Groups["tz"].Value, out var offset)) return m.Value;
			// Only the first three letters count, so "Sept" and "September" both map to index 8,
			// month 9.
			var mon = Array.IndexOf(Months, m.Groups["mon"].Value[..3].ToLowerInvariant()) + 1;
			if (mon <= 0 || !int.TryParse(m.Groups["day"].Value, out var day) ||
				!int.TryParse(m.Groups["year"].Value, out var year)) return m.Value;
			var t1 = m.Groups["t1"].Value;
			var until = m.Groups["t2"].Success ? Moment(year, mon, day, m.Groups["t2"].Value, offset) : null;
			// A start with no am/pm takes the end's marker ("1:00~3:00 PM"), unless that would put it after the end.
			var mark = m.Groups["t2"].Success ? TimeOnly.Match(m.Groups["t2"].Value.Trim()).Groups[3] : null;
			if (mark is { Success: true } && !TimeOnly.Match(t1.Trim()).Groups[3].Success &&
				Moment(year, mon, day, $"{t1} {mark.Value}m", offset) <= until)
				t1 += $" {mark.Value}m";
			if (Moment(year, mon, day, t1, offset) is not { } from) return m.Value;
			var start = TimeZoneInfo.ConvertTime(from, local);
			var text2 = start.ToString("D", culture) + " " + start.ToString("t", culture);
			if (until is { } t2)
			{
				// An end earlier than its start is taken to cross midnight: "11:00 PM~1:00 AM
				// (PST)" ends at 1:00 AM the next day.
				var end = TimeZoneInfo.ConvertTime(t2 < from ? t2.AddDays(1) : t2, local);
				// A window ending on the same local date as its start shows only its end time.
				text2 += end.Date == start.Date
					? " to " + end.ToString("t", culture)
					: " to " + end.ToString("D", culture) + " " + end.ToString("t", culture);
			}
			return text2;
		});
	}

	private static DateTimeOffset? Moment(int year, int month, int day, string time, int offsetMinutes)
	{
		var t = TimeOnly.Match(time.Trim());
		if (!t.Success) return null;
		var hour = int.Parse(t.Groups[1].Value);
		var minute = int.Parse(t.Groups[2].Value);
		if (t.Groups[3].Success)
		{
			var pm = char.ToLowerInvariant(t.Groups[3].Value[0]) == 'p';
			// 12 AM becomes hour 0 and 12 PM stays 12; any other PM hour gains 12, so 3:30 PM is
			// 15:30.
			hour = hour == 12 ? (pm ? 12 : 0) : hour + (pm ? 12 : 0);
		}
		// Without am/pm the hour is read as 24-hour; "13:00 PM" becomes 25 and is refused, leaving
		// the text as written.
		if (hour > 23 || minute > 59) return null;
		try
		{
			// An impossible date such as February 30 throws here and becomes null, so that match
			// stays as written.
			return new DateTimeOffset(year, month, day, hour, minute, 0, TimeSpan.FromMinutes(offsetMinutes));
		}
		catch (ArgumentOutOfRangeException) { return null; }
	}
}
