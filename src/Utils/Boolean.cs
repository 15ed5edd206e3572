using System;
using System.Text.RegularExpressions;

namespace Janus.Utils
{
	class Boolean
	{
		/// <summary>
		/// Parse string value, which can be null, for a boolean value. Null or invalid input both
		/// return null. If input is in the format "true" or "false" (case-insensitive) then the matching
		/// boolean value is returned.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public static bool? ParseOrNull(string value)
		{
			if (value == null)
			{
				return null;
			}
			
			string valueLower = value.ToLower();
			// Matching the lowercased text accepts "TRUE" or "True". Padded or empty input returns
			// null here before bool.Parse sees it.
			var regex = new Regex("^(false|true)$");
			var matches = regex.Matches(valueLower);
			if (matches.Count != 1)
			{
				return null;
			}

			try
			{
				return bool.Parse(value);
			}
			catch
			{
			  return null;
			}
		}

	}
}
