/*
 * Small string formatters for capitalisation, clock-style durations and minimal HTML escaping.
 */
namespace Janus.Utils
{
    using System;
    using System.Security.Cryptography.X509Certificates;
    using System.Text.RegularExpressions;
    using Newtonsoft.Json.Linq;


    class JStrings
    {
public static string Capitalise(string value)
{
	if (value == null)
	{
		return null;
	}
	// Uppercases the first character and each one after whitespace: "hello world" becomes "Hello
	// World".
	return Regex.Replace(value, @"(^\w)|(\s\w)", delegate(Match m)
	{
		return (m.Value.ToUpper());
	}
	);
}

public static string FormatSecondsAsHMMSS (long seconds)
{
	string duration;
	TimeSpan span = TimeSpan.FromSeconds(seconds);
	// 125 gives "2:05"; 90000 gives "25:00:00".
	if(seconds < 60 * 60)
	{
		duration = String.Format("{0:D}:{1:D2}", span.Minutes, span.Seconds);
	}
	else
	{
		duration = String.Format("{0:D}:{1:D2}:{2:D2}", (int)span.TotalHours, span.Minutes, span.Seconds);
	}
	return duration;
}

public static string EscapeForHTML(string text)
{
	// "&" goes first so later entities are not escaped again.
	return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
    }
}
