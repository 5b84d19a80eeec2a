using System;
using System.Text.RegularExpressions;

/// <summary>
/// Wraps the <see cref="Regex"/> class with some predefined regex expressions and statically accessible
/// methods which can be used in various places such as registration validation.
/// </summary>
public static class RegexHelper
{
	public const int MinNickLength = 3;
	public const int MaxNickLength = 13;
	
	#region Individual character ranges
	/// <summary>UTF16 surrogate pairs (not allowed).</summary>
	public const string UTF16SurrogatePairs = @"\p{Cs}";
	#endregion

	#region Individual patterns
	/// <summary>Nick name pattern - matches lower/upper letters, numbers, some symbols and single spaces.</summary>
	public const string NickName = @"^([a-zA-Z0-9<>\[\](){}!?\-+=:;.,#$*&%^\\/_]( )?)+$";
	
	/// <summary>Clan tag pattern.</summary>
	public const string ClanTag = @"^([a-zA-Z0-9<>\[\](){}!?\-+=:;.,#$*&%^\\/]{0,5})$";
	
	/// <summary>Clan description.</summary>
	public const string ClanDescription = @"^([a-zA-Z0-9,.'!?\-\s]){0,140}$";
	
	/// <summary>Clan message of the day.</summary>
	public const string ClanMOTD = @"^([a-zA-Z0-9,.'!?\-\s]){0,140}$";
	
	/// <summary>Pattern for a HTML tag.</summary>
	private const string TagPattern = @"<[^>]+>";
	#endregion

	 #region Internal regex objects
	private static readonly Regex _regexNickName = new Regex(NickName);
	private static readonly Regex _regexClanTag = new Regex(ClanTag);
	private static readonly Regex _regexClanDescription = new Regex(ClanDescription);
	private static readonly Regex _regexClanMOTD = new Regex(ClanMOTD);
	private static readonly Regex _regexTagPattern = new Regex(TagPattern);
	#endregion
	
	#region Static methods
	/// <summary>Match a nick name against <see cref="RegexHelper.NickName"/>.</summary>
	/// <param name="nick">The input string.</param>
	/// <param name="lengthCheck">Whether to apply a length check (<see cref="MinNickLength"/>-<see cref="MaxNickLength"/>)</param>
	/// <returns>True if a match is found, otherwise false.</returns>
	public static bool IsValidNickName(string nick, bool lengthCheck)
	{
		// The regex runs before the length check; with lengthCheck false any length matches, and
		// with it true a name must be 3 to 13 characters inclusive.
		return _regexNickName.IsMatch(nick) && (!lengthCheck || (nick.Length >= MinNickLength && 
			nick.Length <= MaxNickLength));
	}
	
	/// <summary>Match a clan tag against <see cref="RegexHelper.ClanTag"/>.</summary>
	/// <param name="tag">The input string.</param>
	/// <returns>True if a match is found, otherwise false.</returns>
	public static bool IsValidClanTag(string tag)
	{
		return _regexClanTag.IsMatch(tag);
	}
	
	/// <summary>Match a clan description against <see cref="RegexHelper.ClanDescription"/>.</summary>
	/// <param name="description">The input string.</param>
	/// <returns>True if a match is found, otherwise false.</returns>
	public static bool IsValidDescription(string description)
	{
		return _regexClanDescription.IsMatch(description);
	}
	
	/// <summary>Match a clan message of the day against <see cref="RegexHelper.ClanMOTD"/>.</summary>
	/// <param name="motd">The input string.</param>
	/// <returns>True if a match is found, otherwise false.</returns>
	public static bool IsValidMOTD(string motd)
	{
		return _regexClanMOTD.IsMatch(motd);
	}
	
	/// <summary>Replace any HTML tag with the <paramref name="replacement"/> string.</summary>
	/// <param name="source">The source.</param>
	/// <param name="replacement">The replacement string.</param>
	/// <returns>The source string with the tags replaced.</returns>
	public static string ReplaceTags(string source, string replacement)
	{
		return _regexTagPattern.Replace(source, replacement);
	}
	#endregion
}
