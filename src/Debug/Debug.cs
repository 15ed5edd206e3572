using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using Janus.Utils;

namespace Janus.Debug
{
  public class Debug
  {
    //
    // easy to use logging object
    //
    //    class C {
    //      public const string DEBUG_KEY = "foo:c";
    //      private Debug.Debug DBG = new Debug.Debug(DEBUG_KEY);
    //      void foo() {
    //        DBG.e("error message");
    //        DBG.w("warning message");
    //        DBG.i("info message");
    //        DBG.d("debug message");
    //        DBG.v("verbose message");
    //      }
    //    }
    //
    // configuration with:
    //
    //    debug subsystems foo.*
    //    debug level 3 # <= debug messages are shown
    //    debug print on
    //

    // strings for the different levels
    private readonly string[] LEVEL_STR = new string[] { "E ", "W ", "I ", "D ", "V " };

    // fields for each instance
    private string _prefix;     // could be the object's ID
    private string _subsystem;  // the object sub-system
    // public members
    public const uint LEVEL_ERROR = 0;
    public const uint LEVEL_WARNING = 1;
    public const uint LEVEL_INFO = 2;
    public const uint LEVEL_DEBUG = 3;
    public const uint LEVEL_VERBOSE = 4;
    /// <summary>
    /// LEVEL_STR is indexed by level, so its entries must stay in the order of these constants, and
    /// LEVEL_MAX must be its last index.
    /// </summary>
    public const uint LEVEL_MAX = 4;

    // global static variables for all debug
    private static uint _MAX_DEBUG_LENGTH = DEFAULT_MAX_DEBUG_LENGTH;
    private static bool _debugPrint = false;      // start false to avoid initial messages
    private static bool _anyDebugWanted = false;  // DBG won't be used unless this is true.
    private static string _debugSubSystems = "*";
    private static bool _showCat = false;
    private static uint _debugLevel = LEVEL_ERROR;
    private static List<SubsysMatch> _subsystemPatterns = new List<SubsysMatch>();
    private static Dictionary<string, int> _subsystems = new Dictionary<string, int>();  // map each subsystem to a wanted debug level
    private static uint _rollingTraceBlocks = DEFAULT_ROLLING_TRACE_BLOCKS;
    private static List<string>[] _rollingTrace = null;    // no rolling trace on default
    /// <summary>
    /// uint.MaxValue marks that no rolling trace exists.
    /// </summary>
    private static uint _rtIndex = uint.MaxValue;
    private const uint DEFAULT_MAX_DEBUG_LENGTH = 10000;
    private const uint ROLLING_TRACE_BLOCK_SIZE = 1000;  // more than this and we'll swap out blocks of messages
    private const uint DEFAULT_ROLLING_TRACE_BLOCKS = 50;  // store up to 50k lines by default
    public System.Action<string> CustomLogger
    {
      // This is backed by a static field, so setting it on any instance changes output for all.
      get { return _CustomLogger; }
      set { _CustomLogger = value; }
    }
    public CustomLoggerCheck OnCheckCustomLogger
    {
      // This is static as well: one check delegate chain serves every instance.
      get { return _onCheckCustomLogger; }
      set { _onCheckCustomLogger = value; }
    }
    private static System.Action<string> _CustomLogger;  // user-defined logging function, e.g. Logger.Error()

    private static System.Action<string> _localCustomLogger;    // effective user-defined logging function
    /// <summary>
    /// These report global settings, which are the same for every instance.
    /// </summary>
    public bool Enabled { get { return _debugPrint; } }
    public uint Level { get { return _debugLevel; } }
    public string SubSystems { get { return _debugSubSystems; } }
    private static CustomLoggerCheck _onCheckCustomLogger;
    public delegate System.Action<string> CustomLoggerCheck(Debug forDebug);

    //
    // instance creation and options
    //

    // create a debug object with empty prefix and subsystem - this is the global logger
    public Debug()
    {
      _prefix = "";
      _subsystem = "";
    }

    // create a debug object with empty prefix
    public Debug(string subsystem)
    {
      _prefix = "";
      _subsystem = subsystem;
    }

    // create a debug object with prefix (optionally showing the object ID) and subsystem (derived from the class)
    public Debug(object traceObject)
      : this(traceObject, false)
    {
    }

    // create a debug object with prefix (optionally showing the object ID) and subsystem (derived from the class)
    public Debug(object traceObject, bool showObjectId)
    {
      if (showObjectId)
      {
        _prefix = ObjectID(traceObject) + ": ";
      }
      else
      {
        _prefix = "";
      }
      // traceObject must not be null. The subsystem is the namespace-qualified type name.
      _subsystem = traceObject.GetType().FullName;
    }

    //
    // main logging 
    //

    private static void _plog(string msgText, string id)
    {
      if (id == null)
        id = ""; // avoid null
      if (_debugPrint)
      {
        ConsoleOut(id + msgText);  // only use the console if enabled - otherwise filesystem will run out!
      }
      if (_rollingTrace != null)
      {
        _rollingTrace[_rtIndex].Add(id + msgText);
        // When a block reaches ROLLING_TRACE_BLOCK_SIZE lines, the next slot is replaced by a
        // fresh list, dropping the oldest block. With 50 blocks a wrapped ring keeps between
        // 49,000 and 49,999 lines.
        if (_rollingTrace[_rtIndex].Count >= ROLLING_TRACE_BLOCK_SIZE)
        {
          _rtIndex++;  // new block
          if (_rtIndex >= _rollingTrace.Length)
          {
            _rtIndex = 0; // rollover       
          }
          _rollingTrace[_rtIndex] = new List<string>();
        }
      }
    }

    // msg to only print the the object prefix, otherwise full _log info is attached
    private void _log(string msgText, string subsystem, uint level, uint maxDebugLen)
    {
      var date = DateTime.Now.ToString() + " ";
      // Example: prefix "Foo#000000FF: ", show_cat on, subsystem "a.b" and level 3 give
      // "Foo#000000FF: a.b!D hello".
      msgText = _prefix + (_showCat ? subsystem + "!" : "") + LEVEL_STR[level] + msgText;  // add [prefix] and char to indicate debug level
      // uint.MaxValue means use the global limit, and 0 means no limit.
      if (maxDebugLen == uint.MaxValue)
      {
        maxDebugLen = _MAX_DEBUG_LENGTH;
      }
      // The limit applies after prefix, category and level are added. The "....." suffix can take
      // the result up to maxDebugLen + 5 characters. The date is prepended later and is not
      // counted.
      if (maxDebugLen > 0 && msgText.Length > maxDebugLen)  // hard limit on the length of debug msgs
      {
        msgText = msgText.Substring(0, (int)maxDebugLen) + ".....";
      }
      _plog(msgText, date);
    }

    private static void _dumpRollingTraceBlock(uint i, Regex filter)
    {
      if (_rollingTrace[i] != null)
      {
        foreach (string msg in _rollingTrace[i])
        {
          if (filter == null || filter.IsMatch(msg))
          {
            ConsoleOut(msg);
          }
        }
      }
    }

    // dump the entire rolling trace
    public static void dumpRollingTrace(Regex filter)
    {
      // _rtIndex holds uint.MaxValue only while no trace exists. Dumping starts at the block after
      // the current one, which is the oldest once the ring has wrapped. Blocks never allocated are
      // null and skipped, so before the first wrap only blocks 0.._rtIndex print.
      if (_rtIndex != uint.MaxValue)
      {
        // dump from the block after the current one (the oldest) to the last block
        for (uint i = _rtIndex + 1; i < _rollingTrace.Length; i++)
        {
          _dumpRollingTraceBlock(i, filter);
        }
        // dump the blocks up to and including the current block
        for (uint i = 0; i <= _rtIndex; i++)
        {
          _dumpRollingTraceBlock(i, filter);
        }
      }
    }

    //
    // message logging
    //

    // msg with single string
    public void binary(string header, byte[] data)
    {
      binary(header, data, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void binary(string header, byte[] data, string subsystem)
    {
      binary(header, data, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void binary(string header, byte[] data, string subsystem, uint level)
    {
      binary(header, data, subsystem, level, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void binary(string header, byte[] data, string subsystem, uint level, uint maxDebugLen)
    {
      // This is checked early so the closure is not built when nothing logs. hexify runs inside
      // the closure only when the message is wanted. The hex is cut to maxDebugLen, and the whole
      // message is cut again in _log.
      if (_anyDebugWanted)
      {
        // Null data shows as "null", since hexify returns an empty string for it.
        msg(() => (header + (data == null ? "null" : "") + hexify(data, maxDebugLen)), subsystem, level, maxDebugLen);
      }
    }

    // convert binary data to basic hex string
    public static string hexify(byte[] data)
    {
      return hexify(data, _MAX_DEBUG_LENGTH, " ");
    }

    // convert binary data to basic hex string
    public static string hexify(byte[] data, uint maxDebugLen)
    {
      return hexify(data, maxDebugLen, " ");
    }

    // convert binary data to basic hex string
    public static string hexify(byte[] data, string separator)
    {
      return hexify(data, _MAX_DEBUG_LENGTH, separator);
    }

    // convert binary data to basic hex string
    public static string hexify(byte[] data, uint maxDebugLen, string separator)
    {
      // remove separator for vanilla conversion
      if (separator == null)
      {
        separator = "";
      }
      // determine if too long for debug msg
      // (always show at least one byte)
      int len = data == null ? 0 : data.Length;
      int slen = 2 + separator.Length;  // 2 for the two chars printed by data.ToString("x2")
      // Null and empty data both give an empty string. This return also guards data[0] below.
      if (len == 0)
      {
        return "";
      }
      // Example: separator " " gives slen 3, so with maxDebugLen 10000, data over 3334 bytes is
      // cut to 3333 bytes, or 9998 characters. A maxDebugLen of 0 disables the cut.
      if (maxDebugLen > 0 && len > Math.Ceiling((double)maxDebugLen / slen))
      {
        len = (int)(maxDebugLen / slen);
      }
      // convert
      var ret = new StringBuilder(data[0].ToString("x2"), len * slen);
      for (var i = 1; i < len; i++)
      {
        ret.Append(separator);
        ret.Append(data[i].ToString("x2"));
      }
      return ret.ToString();
    }

    // make a string safe for debug params, e.g. binary is converted to hex
    public string SafeString(string str)
    {
      // Any character outside tab, CR, LF and printable ASCII turns the whole string into hex. str
      // must not be null.
      if (BAD_STR_RE.IsMatch(str))
      {
        return hexify(Janus.Comms.Comms.BYTE_ENCODING.GetBytes(str));
      }
      else
      {
        return str;
      }
    }

    // msg with single string
    public void msg(string msgText)
    {
      msg(msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void msg(string msgText, string subsystem)
    {
      msg(msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
    }

    // msg with level and a single string
    public void msg(string msgText, uint level)
    {
      msg(msgText, "", level, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void msg(string msgText, string subsystem, uint level)
    {
      msg(msgText, subsystem, level, _MAX_DEBUG_LENGTH);
    }
    
    // msg with single string
    public void msg(Func<string> msgText)
    {
      msg((object)msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void msg(Func<string> msgText, string subsystem)
    {
      msg((object)msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
    }

    // msg with level and a single string
    public void msg(Func<string> msgText, uint level)
    {
      msg((object)msgText, "", level, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void msg(Func<string> msgText, string subsystem, uint level)
    {
      msg((object)msgText, subsystem, level, _MAX_DEBUG_LENGTH);
    }

    // msg with single string
    public void msg(Func<string> msgText, string subsystem, uint level, uint maxDebugLen)
    {
      // Without the cast this call would bind back to this same overload and recurse without end;
      // the object overload is the one that defers evaluation.
      msg((object)msgText, subsystem, level, maxDebugLen);
    }

    // msg with subsystem and a single string
    public void msg(object msgText, string subsystem, uint level, uint maxDebugLen)
    {
      // set full subsystem
      if (_subsystem.Length > 0 && subsystem.Length > 0)
      {
        // Join with a dot only when both parts are non-empty, e.g. "foo:c" and "x" give "foo:c.x".
        // Either part alone is used as is. subsystem must not be null.
        subsystem = _subsystem + "." + subsystem;
      }
      else
      {
        subsystem = _subsystem + subsystem;
      }

      // print as required
      if (this._wanted(subsystem, level, maxDebugLen))
      {
        // Clamping happens after _wanted, so a subsystem set above LEVEL_MAX (e.g. foo:9) still
        // gets the message. The clamp only keeps the LEVEL_STR index in range.
        if (level > LEVEL_MAX)
        {
          level = LEVEL_MAX;  // ensure within bounds
        }
        // A Func<string> is evaluated only once the message is wanted, so costly formatting is
        // skipped otherwise. Any type other than string or Func<string> fails the cast below.
        if (msgText is Func<string>)
        {
          msgText = (msgText as Func<string>)();
        }
        _log((string)msgText, subsystem, level, maxDebugLen);
      }
    }

    // are these debug parameters wanted?
    private bool _wanted(string subsystem, uint level, uint maxDebugLen)
    {
      // determine any custom logging
      if (_onCheckCustomLogger != null)
      {
        // This runs on every message. The first check delegate that returns a logger wins.
        // _localCustomLogger is static, so the result is shared by all instances until the next
        // call.
        _localCustomLogger = null;
        foreach (CustomLoggerCheck onCheckCustomLogger in _onCheckCustomLogger.GetInvocationList())
        {
          _localCustomLogger = onCheckCustomLogger(this);  // this returns null if this instance is not being logged
          if (_localCustomLogger != null)
            break;
        }

        // manage debug global enable
        if (_localCustomLogger == null && _debugPrint)
        {
          // This also overrides a print setting made with "debug print on".
          setPrint(false);  // ensure we disable any console logging
        }
        else if (_localCustomLogger != null && !_debugPrint)
        {
          // Enabling forces the level to info and builds the patterns from the current subsystem
          // string if none exist yet, so a custom logger gets output without any prior console
          // setup.
          setLevel(LEVEL_INFO);
          if (_subsystemPatterns.Count == 0)
          {
            _processSubSystemPatterns(_debugSubSystems);
          }
          setPrint(true);  // ensure we enable logging
        }
      }

      // verify memoized subsystem debug level
      var wanted = _anyDebugWanted;
      // _subsystems memoizes each full subsystem name. -1 means follow _debugLevel, -2 means off,
      // and 0 or more is an explicit level.
      if (wanted)
      {
        // see if subsystem has already been memoized
        if (!_subsystems.ContainsKey(subsystem))
        {
          _initSubsystem(subsystem);
        }
        // check to see if we want the debug level
        var memoLevel = _subsystems[subsystem];
        if (memoLevel == -1)
        {
          memoLevel = (int)_debugLevel;  // use the default level
        }
        wanted = memoLevel >= 0 && level <= memoLevel;
      }

      return wanted;
    }

    //
    // simple debugging routines
    //

    // msg with single string
    public void e(string msgText)
    {
      msg(msgText, "", LEVEL_ERROR, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void e(string msgText, string subsystem)
    {
      msg(msgText, subsystem, LEVEL_ERROR, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void e(string msgText, string subsystem, uint maxDebugLen)
    {
      msg(msgText, subsystem, LEVEL_ERROR, maxDebugLen);
    }

    // msg with single string
    public void e(Func<string> msgText)
    {
      msg(msgText, "", LEVEL_ERROR, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void e(Func<string> msgText, string subsystem)
    {
      msg(msgText, subsystem, LEVEL_ERROR, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void e(Func<string> msgText, string subsystem, uint maxDebugLen)
    {
      msg(msgText, subsystem, LEVEL_ERROR, maxDebugLen);
    }

    // msg with single string
    public void w(string msgText)
    {
      msg(msgText, "", LEVEL_WARNING, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void w(string msgText, string subsystem)
    {
      msg(msgText, subsystem, LEVEL_WARNING, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void w(string msgText, string subsystem, uint maxDebugLen)
    {
      msg(msgText, subsystem, LEVEL_WARNING, maxDebugLen);
    }

    // msg with single string
    public void w(Func<string> msgText)
    {
      msg(msgText, "", LEVEL_WARNING, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void w(Func<string> msgText, string subsystem)
    {
      msg(msgText, subsystem, LEVEL_WARNING, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void w(Func<string> msgText, string subsystem, uint maxDebugLen)
    {
      msg(msgText, subsystem, LEVEL_WARNING, maxDebugLen);
    }

    // msg with single string
    public void i(string msgText)
    {
      msg(msgText, "", LEVEL_INFO, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void i(string msgText, string subsystem)
    {
      msg(msgText, subsystem, LEVEL_INFO, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void i(string msgText, string subsystem, uint maxDebugLen)
    {
      msg(msgText, subsystem, LEVEL_INFO, maxDebugLen);
    }

    // msg with single string
    public void i(Func<string> msgText)
    {
      msg(msgText, "", LEVEL_INFO, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void i(Func<string> msgText, string subsystem)
    {
      msg(msgText, subsystem, LEVEL_INFO, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void i(Func<string> msgText, string subsystem, uint maxDebugLen)
    {
      msg(msgText, subsystem, LEVEL_INFO, maxDebugLen);
    }

    // msg with single string
    public void d(string msgText)
    {
      msg(msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void d(string msgText, string subsystem)
    {
      msg(msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void d(string msgText, string subsystem, uint maxDebugLen)
    {
      msg(msgText, subsystem, LEVEL_DEBUG, maxDebugLen);
    }

    // msg with single string
    public void d(Func<string> msgText)
    {
      msg(msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void d(Func<string> msgText, string subsystem)
    {
      msg(msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void d(Func<string> msgText, string subsystem, uint maxDebugLen)
    {
      msg(msgText, subsystem, LEVEL_DEBUG, maxDebugLen);
    }

    // msg with single string
    public void v(string msgText)
    {
      msg(msgText, "", LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void v(string msgText, string subsystem)
    {
      msg(msgText, subsystem, LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void v(string msgText, string subsystem, uint maxDebugLen)
    {
      msg(msgText, subsystem, LEVEL_VERBOSE, maxDebugLen);
    }

    // msg with single string
    public void v(Func<string> msgText)
    {
      msg(msgText, "", LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void v(Func<string> msgText, string subsystem)
    {
      msg(msgText, subsystem, LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void v(Func<string> msgText, string subsystem, uint maxDebugLen)
    {
      msg(msgText, subsystem, LEVEL_VERBOSE, maxDebugLen);
    }

    // msg with single string
    public void ebin(string header, byte[] data)
    {
      binary(header, data, "", LEVEL_ERROR, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void ebin(string header, byte[] data, string subsystem)
    {
      binary(header, data, subsystem, LEVEL_ERROR, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void ebin(string header, byte[] data, string subsystem, uint maxDebugLen)
    {
      binary(header, data, subsystem, LEVEL_ERROR, maxDebugLen);
    }

    public void wbin(string header, byte[] data)
    {
      binary(header, data, "", LEVEL_WARNING, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void wbin(string header, byte[] data, string subsystem)
    {
      binary(header, data, subsystem, LEVEL_WARNING, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void wbin(string header, byte[] data, string subsystem, uint maxDebugLen)
    {
      binary(header, data, subsystem, LEVEL_WARNING, maxDebugLen);
    }

    // msg with single string
    public void ibin(string header, byte[] data)
    {
      binary(header, data, "", LEVEL_INFO, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void ibin(string header, byte[] data, string subsystem)
    {
      binary(header, data, subsystem, LEVEL_INFO, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void ibin(string header, byte[] data, string subsystem, uint maxDebugLen)
    {
      binary(header, data, subsystem, LEVEL_INFO, maxDebugLen);
    }

    // msg with single string
    public void dbin(string header, byte[] data)
    {
      binary(header, data, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void dbin(string header, byte[] data, string subsystem)
    {
      binary(header, data, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void dbin(string header, byte[] data, string subsystem, uint maxDebugLen)
    {
      binary(header, data, subsystem, LEVEL_DEBUG, maxDebugLen);
    }

    // msg with single string
    public void vbin(string header, byte[] data)
    {
      binary(header, data, "", LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void vbin(string header, byte[] data, string subsystem)
    {
      binary(header, data, subsystem, LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
    }

    // msg with subsystem and a single string
    public void vbin(string header, byte[] data, string subsystem, uint maxDebugLen)
    {
      binary(header, data, subsystem, LEVEL_VERBOSE, maxDebugLen);
    }

    // the regex's used to break down patterns
    private static readonly Regex BAD_STR_RE = new Regex("[^\t\r\n -~]");
    private static readonly Regex MATCH_SUBSYSTEMS = new Regex("[^,]+");
    private static readonly Regex MATCH_SUBSYSTEM = new Regex("^([^:=]*)([:=]?)(.*)");

    // as a client connects, tokenize the subsystem matches
    private static void _processSubSystemPatterns(string patterns)
    {
      // reduce patterns to a simple matcher array
      MatchCollection subsysList = MATCH_SUBSYSTEMS.Matches(patterns);
      // Globals reset to their defaults on every call, so a setting left out of the new string
      // reverts.
      _subsystemPatterns = new List<SubsysMatch>();
      _showCat = false;
      _MAX_DEBUG_LENGTH = DEFAULT_MAX_DEBUG_LENGTH;
      _rollingTraceBlocks = DEFAULT_ROLLING_TRACE_BLOCKS;
      // Entry forms are name, name:level, -name, and key=value for show_cat, max_debug and
      // rolling_trace_blocks. Example: "*,net:4,-net.raw,max_debug=500".
      foreach (var subsysStr in subsysList)
      {
        var matches = MATCH_SUBSYSTEM.Match(subsysStr.ToString());
        var ss = matches.Groups[1].Value; // subsystem name
        var sep = matches.Groups[2].Value;  // optional value separator (:)
        var val = matches.Groups[3].Value.ParseOrNull(); // optional value after the separator

        if (sep == "=")
        {
          // set global value
          if (ss == "show_cat")
          {
            _showCat = val != null && val > 0;
          }
          else if (ss == "max_debug")
          {
            _MAX_DEBUG_LENGTH = (uint)(val ?? (int)DEFAULT_MAX_DEBUG_LENGTH);
          }
          else if (ss == "rolling_trace_blocks")
          {
            // This takes effect only when setRollingTrace(true) next allocates the ring.
            _rollingTraceBlocks = (uint)(val ?? (int)DEFAULT_ROLLING_TRACE_BLOCKS);
          }
        }
        else
        {
          // add debug subsystem - strip the special subsystem flags off of the beginning of the string, and ensure default setting is enabled
          var retval = val ?? -1;

          if (ss[0] == '-')
          {
            // special - set subsystems are wanted/unwanted when subsystems are NOT set with : or =, i.e. a disabled subsystem (unless explicitly set by another entry)
            ss = ss.Substring(1);  // strip off
            // A leading minus overrides any value given after the separator.
            retval = -2;  // the debug level for things turned off
          }

          // match foo.* for precise subsystem names
          // match foo for precise name and all child subsystems
          ss = ss.Replace(".", "\\.").Replace("*", ".*");
          // "foo" yields ^foo$ and ^foo\., matching foo and foo.bar but not foobar. Only . and *
          // are translated; other regex characters pass through.
          _subsystemPatterns.Add(new SubsysMatch("^" + ss + "$", retval));
          _subsystemPatterns.Add(new SubsysMatch("^" + ss + "\\.", retval));
        }
      }

      // recompile subsystems hash against the new pattern
      var origList = _subsystems;
      // Memoized levels are recomputed for every name seen so far, so a changed pattern applies to
      // existing instances at once.
      _subsystems = new Dictionary<string, int>();
      foreach (var subsystem in origList.Keys)
      {
        _initSubsystem(subsystem);
      }
    }

    // is the subsystem to be logged?
    private static void _initSubsystem(string subsystem)
    {
      bool retry;
      do
      {
        retry = false;
        try
        {
          // Names that match no pattern are off (-2). Every pattern is tested and the last match
          // wins, so later entries override earlier ones: with "*,-foo" foo is off, and with
          // "-foo,*" it follows the default level.
          var val = -2;
          foreach (var match in _subsystemPatterns)
          {
            if (match.match.IsMatch(subsystem))
            {
              val = match.value;
            }
          }
          _subsystems[subsystem] = val;
        }
        catch (InvalidOperationException)
        {
          // _processSubSystemPatterns publishes its new list before filling it, so a lookup on
          // another thread can see the collection change mid-loop. The whole scan is then
          // repeated.
          retry = true;  // try again - someone changed the collection while we were enumerating
        }
      }
      while (retry);
    }

    //
    // debug console
    //

    // turn specific debugging on/off or set to a level
    public static void setSubsystems(string subsystems)
    {
      if (subsystems == null || subsystems.Length == 0)
      {
        subsystems = "*";  // set to a sensible default value
      }
      _debugSubSystems = subsystems;
      _processSubSystemPatterns(subsystems);
    }
    public static void setLevel(uint level)
    {
      _debugLevel = level;
    }
    public static void setPrint(bool doPrint)
    {
      _debugPrint = doPrint;
      // Logging is gated on either output being active. This flag is kept in step here and in
      // setRollingTrace.
      _anyDebugWanted = _debugPrint || _rollingTrace != null;
      if (_debugPrint)
      {
        // The version line is printed on every enable, including those made by _wanted.
        PrintSoftwareVersion();
      }
    }
    public static void setRollingTrace(bool doRollingTrace)
    {
      if (doRollingTrace)
      {
        // This allocates a fresh ring sized from rolling_trace_blocks and discards any existing
        // trace. Only block 0 exists until the ring advances.
        _rollingTrace = new List<string>[_rollingTraceBlocks];
        _rollingTrace[0] = new List<string>();
        _rtIndex = 0;
      }
      else
      {
        _rollingTrace = null;
        _rtIndex = uint.MaxValue;
      }
      _anyDebugWanted = _debugPrint || _rollingTrace != null;
    }

    /// <summary>
    /// Debug ConsoleOut printing.
    /// </summary>
    public static void ConsoleOut(string msg)
    {
      // Every line goes to both custom loggers when they are set, and always to the console as
      // well.
      if (_CustomLogger != null)
      {
        _CustomLogger(msg);
      }
      if (_localCustomLogger != null)
      {
        _localCustomLogger(msg);
      }
      CrestronConsole.PrintLine(msg);
    }

    /// <summary>
    /// Debug Print SW ID to Console.
    /// </summary>
    public static void PrintSoftwareVersion()
    {
      ConsoleOut("C# Software Version: " + Janus.ProjectInfo.ProjectInfo.ProgInfo.version);
    }

    // make an object ID - convert Type to string and append object's hash
    public static string ObjectID(object obj)
    {
      if (obj != null)
      {
        // The hash is shown as eight hex digits, e.g. type Foo with hash 255 gives "Foo#000000FF".
        return obj.GetType().Name + "#" + obj.GetHashCode().ToString("X8");
      }
      else
      {
        return "null";
      }
    }

    // process debug commands, e.g. from a debug module or Simpl
    public static void ConsoleCommand(string[] command)
    {
      if (command != null)
      {
        // command[0] is the command word itself and is not checked; arguments start at index 1.
        var cmd = "";
        foreach (var s in command)
        {
          cmd += " " + s;
        }

        DBG.d("Debug console command xxx: " + cmd);

        // Patterns are built lazily here so status and matching work before any subsystems
        // command.
        if (_subsystemPatterns.Count == 0)
        {
          _processSubSystemPatterns(_debugSubSystems);
        }

        int? level;

        if (2 == command.Length)
        {
          if (command[1] == "status")
          {
            ConsoleOut("Debug level: " + _debugLevel);
            ConsoleOut("Debug subsystem pattern: " + _debugSubSystems);
            ConsoleOut("Debug print: " + (_debugPrint ? "on" : "off"));
            ConsoleOut("Rolling log: " + ((_rollingTrace == null) ? "off" : "on"));
            ConsoleOut("Show subsystem: " + (_showCat ? "on" : "off"));
            ConsoleOut("Registered subsystems:");
            foreach (KeyValuePair<string, int> subsys in _subsystems)
            {
              // -2 and -1 are the off and default markers used in _subsystems.
              ConsoleOut("  " + subsys.Key + ": " + (subsys.Value == -2 ? "off" : subsys.Value == -1 ? "default" : subsys.Value.ToString()));
            }
          }
          else
          {
            _debugHelp();
          }
        }
        else if (3 == command.Length)
        {
          if ("level" == command[1])
          {
            level = command[2].ParseOrNull();
            // The int? is compared with the uint constants as long, so negative input is rejected
            // rather than wrapped.
            if (level == null || level < LEVEL_ERROR || level > LEVEL_MAX)
            {
              ConsoleOut("debug level <" + LEVEL_ERROR + "-" + LEVEL_MAX + ">");
            }
            else
            {
              setLevel((uint)level);
            }
          }
          else if ("rolling" == command[1])
          {
            if (command[2] == "on" || command[2] == "off")
            {
              setRollingTrace(command[2] == "on");
            }
            else if (command[2] == "print")
            {
              dumpRollingTrace(null);
            }
            else
            {
              ConsoleOut("debug rolling <on|off|print>");
            }
          }
          else if ("print" == command[1])
          {
            if (command[2] == "on" || command[2] == "off")
            {
              setPrint(command[2] == "on");
            }
            else
            {
              ConsoleOut("debug print <on|off>");
            }
          }
          else if ("showsubsystem" == command[1])
          {
            if (command[2] == "on" || command[2] == "off")
            {
              // This is set directly, so the next subsystems string resets it unless it includes
              // show_cat=1.
              _showCat = (command[2] == "on");
            }
            else
            {
              ConsoleOut("debug showsubsystem <on|off>");
            }
          }
          else if ("subsystems" == command[1])
          {
            setSubsystems(command[2]);
          }
          else
          {
            _debugHelp();
          }
        }
        else
        {
          _debugHelp();
        }
      }
    }

    // sub-system matching structure
    struct SubsysMatch
    {
      public Regex match;
      public int value;
      public SubsysMatch(string m, int v)
      {
        match = new Regex(m);
        value = v;
      }
    }

    // global debug console help
    private static void _debugHelp()
    {
      ConsoleOut("Debug commands:");
      ConsoleOut("debug level <" + LEVEL_ERROR + "-" + LEVEL_MAX + ">");
      ConsoleOut("debug rolling <on|off|print>");
      ConsoleOut("debug print <on|off>");
      ConsoleOut("debug showsubsystem <on|off>");
      ConsoleOut("debug subsystems <subsystem-list>");
      ConsoleOut("debug status");
    }
    
    // a global debug object for logging
    public static readonly Debug DBG = new Debug();
  }
}
