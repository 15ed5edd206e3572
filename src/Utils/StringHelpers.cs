/*
 * Parses comma-separated numbers and inclusive dash ranges into distinct ints.
 */
namespace Janus.Utils
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using global::Crestron.SimplSharp;

	/// <summary>
	/// Methods to convert a string to a List of integers, e.g. "1,2,3-5,9" -> [1,2,3,4,5,9]
	/// </summary>
	public class StringHelpers
	{
		public static List<Int32> RangeToList(string text)
		{
			var numbers = new List<int>();
			if (!String.IsNullOrEmpty(text))
			{
				// A lone "3-5" also takes this branch, as a single comma piece.
				if (text.Contains(",") || text.Contains("-"))
				{
					var values = text.Split(',');
					if (values != null)
					{
						foreach (var value in values)
						{
							if (!String.IsNullOrEmpty(value))
							{
								if (value.Contains("-"))
								{
									var range = value.Split('-');
									// Pieces with an empty side, such as "-4" or "3-", are
									// skipped, and so are reversed ranges like "5-3".
									if (range.Length == 2 && (!String.IsNullOrEmpty(range[0])) && (!String.IsNullOrEmpty(range[1])))
									{
										// Non-numeric text makes int.Parse throw a
										// FormatException.
										var start = int.Parse(range[0]);
										var end = int.Parse(range[1]);
										if (start <= end)
										{
											var len = end - start + 1;
											var result = Enumerable.Range(start, len);
											numbers.AddRange(result);
										}
									}
								}
								else
								{
									numbers.Add(int.Parse(value));
								}
							}
						}
					}
				}
				else if (!text.Contains("-"))
				{
					numbers.Add(int.Parse(text));
				}
			}

			// For example, "1,2-3,2" gives 1, 2, 3.
			if (numbers.Count > 1)
			{
				numbers = numbers.Distinct().ToList ();
			}

			return numbers;
		}
	}
}
