using System;
using System.Text.RegularExpressions;

namespace Janus.Utils
{
	class Long
	{
		// Force to be a wholenumber ("number" on its own can include a .)
		static Regex rgxWholeNumber = new Regex(@"^-?\d+$");
		public static long? ParseOrNull(string value)
		{
			if ( value != null ) 
			{
				// Only an optional minus followed by digits matches. A plus sign, spaces or a
				// decimal point give null.
				MatchCollection mc = rgxWholeNumber.Matches(value);
				if ( mc.Count == 1 ) 
				{
					// Ok - we have a whole number, lets try and pass it
					try 
					{
						// The catch turns overflow into null, e.g. a 20-digit string.
						return long.Parse(value);
					}
					catch { }
				}
			}
			
			return null;
		}
	}
	class Int
	{
		// Force to be a wholenumber ("number" on its own can include a .)
		public static int? ParseOrNull(string value)
		{
			long? retValue = Long.ParseOrNull(value);
			// The range is checked on the long before the cast, so 3000000000 gives null instead
			// of wrapping.
			if (retValue == null || retValue < int.MinValue || retValue > int.MaxValue)
			{
				return null;
			}
			
			return (Int32) retValue;
		}
	}	
	class UInt16
	{
		// Force to be a wholenumber ("number" on its own can include a .)
		public static ushort? ParseOrNull(string value)
		{
			long? retValue = Long.ParseOrNull(value);
			// Negative input such as "-1" gives null.
			if (retValue == null || retValue < ushort.MinValue || retValue > ushort.MaxValue)
			{
				return null;
			}
			
			return (ushort) retValue;
		}
	}		
	static class StringExtensions
	{
		// Extension form of Int.ParseOrNull
		public static int? ParseOrNull(this string value)
		{
			return Int.ParseOrNull(value);
		}
	}
}
