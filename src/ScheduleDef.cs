using Brameren;

/// <summary>
/// A time window read from text "START-END": two Unix time stamps (seconds since 1970, UTC),
/// read against the server's clock (TimeHelper.now). Text in any other form is logged and gives a
/// schedule that is never active.
/// </summary>
public class ScheduleDef
{
	long start;
	long end;

	public static ScheduleDef CreateFromString(string text)
	{
		var schedule = new ScheduleDef();
		string[] times = text.Split('-');
		if (times.Length != 2 || !long.TryParse(times[0], out schedule.start) || !long.TryParse(times[1], out schedule.end))
		{
			Brameren.Debug.LogErrorf("Invalid schedule '{0}'", text);
			schedule.start = schedule.end = 0;
		}
		return schedule;
	}

	/// <summary>
	/// True while the server's clock is inside the window.
	/// </summary>
	public bool active
	{
		get
		{
			long now = TimeHelper.now / Constants.MillisecondsInSecond;
			return start <= now && now < end;
		}
	}
}
