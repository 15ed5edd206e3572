using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace Janus.Utils {

  /**
  *   IP is a collection of static helpers methods for validating, testing and fixing IP Addresses 
  */
  public class IP {
    /// <summary>
    /// The pattern only limits each part to one to three digits, so "010" is accepted. The 0-255
    /// range is checked separately.
    /// </summary>
    private static readonly Regex IPV4_ADDRESS_PATTERN = new Regex("^(\\d{1,3})\\.(\\d{1,3})\\.(\\d{1,3})\\.(\\d{1,3})$");
    private static readonly string HEXPAIR = "[0-9a-fA-F]{2}";
    private static readonly Regex HEXPAIR_PATTERN = new Regex(HEXPAIR);
    private static readonly Regex NOT_HEXCHAR = new Regex("[^0-9a-fA-F]");

    /**
    * Determines whether a string is a valid IPV4 address.
    *
    * It checks the format, and for each numeric portion it checks the number
    * is in range [0-255].
    *
    * @param address the string to be validated
    * @return true if the string is a valid IPV4 address, false if invalid or null
    */
    public static bool validateIPv4Address(string address) {
      bool result = (address != null);
      if (result) {
        Match m = IPV4_ADDRESS_PATTERN.Match(address);
        if (!m.Success) {
          result = false;
        } else {
          for (int i = 1; result && (i <= 4); i++) {
            int component = int.Parse(m.Groups[i].Value);
            result = component >= 0 && component <= 255;
          }
        }
      }
      return result;
    }

    /**
    * Validate a MAC address (e.g. 'xx:xx:xx:xx:xx:xx').
    * 
    * The separator can be absent or any of the allowed separators are present (but no mixed together).
    * Any of the seperators allowed for validateMacAddress(String, String) can be used.
    *
    * @param macAddress the mac address to validate
    * @return true if the address is valid
    */
    public static bool validateMacAddress(string macAddress) {
      // The empty separator is tried first. Mixed separators such as "00-01:02-03:04-05" fail all
      // three checks.
      return validateMacAddress(macAddress, "") || validateMacAddress(macAddress, "-") || validateMacAddress(macAddress, ":");
    }

    /**
    * Validate the MAC address
    *
    * sep is a regular expression; it is allowed to be absent by using an empty separator
    *
    * Examples:
    * - validateMacAddress("00:01:02:0a:0b:0c", ":")                  <-- All values in range
    * - validateMacAddress("00:01:02:0A:0B:0C", "[-:]")               <-- Exactly one separator is required. The value of separator can be only "-" or ":"
    * - validateMacAddress("0001020A0B0C", "")                        <-- There are no separators. The value should be exactly 12 digits long
    * - validateMacAddress("0:1:2:a:b:c", ":")                        <-- Shouldn't return true. The eperators between two pairs are required. If there is any operator must be at least 5 separators.
    *
    * @param macAddress - The MAC Address to validate
    * @param sep - Character to use as a sperator
    * @return return whether the supplied string is a valid MAC address or not
    */
    public static bool validateMacAddress(string macAddress, string sep) {
      // sep is placed into the pattern unescaped, so a class like "[-:]" lets each position use
      // either character. The result is five pair+separator groups plus a final pair.
      string two = HEXPAIR + sep;
      Regex regex = new Regex("^" + two + two + two + two + two + HEXPAIR + "$");
      return macAddress != null && regex.IsMatch(macAddress);
    }

    /**
    * Given a potentially invalid MAC address format, format it to be 'XX:XX:XX:XX:XX:XX'
    * where X is an upper-case hex value (i.e. 0-9 or A-F).
    * 
    * If the supplied mac address is null or does not contain precisely 12 hex characters
    * then the macAddress value is returned unchanged.
    *
    * @param  	macAddress	The MAC address to normalize
    * @return		The normalized MAC Address
    */
    public static string normaliseMacAddress(string macAddress) {
      string hexDigits = null;
      if (macAddress != null) {
        //remove all non-hex chars
        hexDigits = NOT_HEXCHAR.Replace(macAddress, "");
        // Every non-hex character is stripped before counting. For example, "00-1a-2B-3c-4D-5e"
        // becomes "001A2B3C4D5E". "$&:" then adds a colon after each pair, and TrimEnd drops the
        // last one, giving "00:1A:2B:3C:4D:5E".
        if (hexDigits.Length == 12) {
          macAddress = HEXPAIR_PATTERN.Replace(hexDigits.ToUpper(), "$&:").TrimEnd(':');
        }
      }

      return macAddress;
    }

    /**
    * Determines whether a string is a valid netmask
    *
    * It checks the format, and that the subnet part comprises the pattern '1...10...0'
    *
    * @param netMask the string to be validated
    * @return true if the string is a valid netmask, false if invalid or null
    */
    public static bool validateNetMask(string netMask) {
      bool result = (netMask != null);
      if (result) {
        Match match = IPV4_ADDRESS_PATTERN.Match(netMask);
        bool seenZero = false;
        if (!match.Success) {
          result = false;
        } else {
          for (int i = 1; result && (i <= 4); i++) {
            int component = int.Parse(match.Groups[i].Value);
            if (seenZero && (component != 0)) {
              result = false;
            } else if (component != 255) {
              seenZero = true;
              result = (component == 254) || (component == 252) || (component == 248) || (component == 240) || (component == 224) || (component == 192) || (component == 128) || (component == 0);
            }
          }
        }
      }
      return result;
    }

    /**
    * Given an IP address, give the natural subnet for it based on its class.
    * 
    * Technically this is sort-of obsolete, since IP addresses are now classless these days,
    * but this is still useful for those whose networks add little value to such approach.
    *
    * @param  	address			the IP address for which to return a default subnet (null returns null)
    * @return		the default subnet (255.0.0.0, 255.255.0.0 or 255.255.255.0)
    */
    public static string defaultSubnet(string address) {
      string result = null;
      if (address != null) {
        Match match = IPV4_ADDRESS_PATTERN.Match(address);
        if (match.Success) {
          int first = int.Parse(match.Groups[1].Captures[0].Value);
          // Any first octet of 192 or more, including 224 and above, yields 255.255.255.0. The
          // range 128-191 yields 255.255.0.0.
          if (first >= 192) {
            result = "255.255.255.0";
          } else if (first >= 128) {
            result = "255.255.0.0";
          } else {
            result = "255.0.0.0";
          }
        }
      }
      return result;
    }
  }
}
