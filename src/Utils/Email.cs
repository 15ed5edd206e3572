/*
 * Checks an address against one case-insensitive pattern that must span the whole string.
 */
using System.Text.RegularExpressions;

namespace Janus.Utils
{
	public class Email
	{
		private static string emailRegex = @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z";
		
		public static bool validateEmail(string address)
        {
			  Regex regex = new Regex(emailRegex, RegexOptions.IgnoreCase);
			  return regex.Match(address).Success;
        }
	}
}
