using System;
using System.Collections.Generic;
using System.Globalization;
using Brameren;

/// <summary>
/// A weekly schedule read from text, for example "Mon,Tue 18:00-20:00; Sat 10:00-14:00". Windows
/// are separated by ';'. A window is an optional comma-separated list of days (Mon to Sun) and a
/// time range HH:mm-HH:mm; without days it applies every day. A range that ends before it starts
/// runs past midnight into the next day. Times are UTC on the server's clock (TimeHelper.nowDT).
/// Text that does not follow this form is logged and gives a schedule that is never active.
/// </summary>
public class ScheduleDef
{
	static readonly string[] DayNames = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

	struct Window
	{
		public bool[] days;		// indexed by DayOfWeek
		public TimeSpan start;
		public TimeSpan end;
	}

	readonly List<Window> windows = new List<Window>();

	public static ScheduleDef CreateFromString(string text)
	{
		var schedule = new ScheduleDef();
		foreach (string part in text.Split(';'))
		{
			Window window;
			if (!TryParseWindow(part.Trim(), out window))
			{
				Brameren.Debug.LogErrorf("Invalid schedule '{0}'", text);
				schedule.windows.Clear();
				break;
			}
			schedule.windows.Add(window);
		}
		return schedule;
	}

	static bool TryParseWindow(string text, out Window window)
	{
		window = new Window { days = new bool[7] };
		string range = text;
		int space = text.LastIndexOf(' ');
		if (space < 0)
		{
			for (int i = 0; i < 7; ++i)
			{
				window.days[i] = true;
			}
		}
		else
		{
			range = text.Substring(space + 1);
			foreach (string day in text.Substring(0, space).Split(','))
			{
				int index = Array.IndexOf(DayNames, day.Trim());
				if (index < 0)
				{
					return false;
				}
				window.days[index] = true;
			}
		}
		string[] times = range.Split('-');
		return times.Length == 2
			&& TimeSpan.TryParseExact(times[0], "hh\\:mm", CultureInfo.InvariantCulture, out window.start)
			&& TimeSpan.TryParseExact(times[1], "hh\\:mm", CultureInfo.InvariantCulture, out window.end);
	}

	/// <summary>
	/// True while the server's clock is inside one of the windows.
	/// </summary>
	public bool active
	{
		get
		{
			DateTime now = TimeHelper.nowDT;
			int today = (int)now.DayOfWeek;
			int yesterday = (today + 6) % 7;
			TimeSpan time = now.TimeOfDay;
			foreach (Window w in windows)
			{
				if (w.start <= w.end)
				{
					if (w.days[today] && w.start <= time && time < w.end)
					{
						return true;
					}
				}
				else if ((w.days[today] && w.start <= time) || (w.days[yesterday] && time < w.end))
				{
					return true;
				}
			}
			return false;
		}
	}
}
