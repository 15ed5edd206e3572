/*
 * Keeps named string values in memory and saves them as one JSON object in a file, loading that
 * file again when an instance is built. Each Set or Delete changes the in-memory dictionary and
 * starts the write timer if it is idle, so a burst of changes produces a single file write when
 * the timer fires. Instances that use the same file path share one file lock through a static,
 * reference-counted registry, so their reads and writes of that file do not overlap. The static
 * events tell listeners, by file path, when a timed write or a whole-file replacement has
 * finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Janus.Debug;
using Janus.ThreadSafe;
using Janus.Timer;
using Janus.Utils;
using Newtonsoft.Json.Linq;

namespace Janus.Persist
{
	/// <summary>
	/// Store persistent data. This data will remain if the program
	/// is restarted or reloaded.
	/// 
	/// IMPORTANT - per SIMPL Windows, there's no way to specify relative
	/// path names and protect the "Program" directory. In fact, specifying
	/// relative paths causes all kinds of problems. The program will crash,
	/// hang, not get updates, and corrupt the program directory. Therefore, 
	/// it is REQUIRED to specify the full path.
	/// 
	/// The safest place to write files in Crestron seems to be in a directory
	/// named "user" located alongside the "Program" directory. There's a constant
	/// at the top of this class for that directory name. Any path passed to the
	/// constructor that doesn't start with a backslash is placed under it.
	/// </summary>
	public class DataStore : IEnumerable<string>, IDisposable
	{
		/// <summary>
		/// Any constructor path that does not begin with a backslash is appended directly to this
		/// prefix.
		/// </summary>
		public const string JANUS_PERSIST_PATH = "\\user\\JanusPersist\\";

		/// <summary>
		/// Holds information about the locking for each file
		/// </summary>
		private class LockData : IDisposable
		{
			/// <summary>
			/// Maps each full persist-file path to its shared lock entry, so every DataStore open
			/// on the same file uses the same FileLock; guarded by g_lockersLock.
			/// </summary>
			private static Dictionary<string, LockData> g_lockers =
				new Dictionary<string, LockData>();
			private static Locker g_lockersLock = new Locker();

			internal readonly Locker FileLock;
			private string _storeName;
			/// <summary>
			/// Counts the DataStore instances holding this entry; getLockData adds one and Dispose
			/// removes one, under g_lockersLock.
			/// </summary>
			private int _refCount;

			private LockData(string storeName)
			{
				FileLock = new Locker();
				_storeName = storeName;
			}

			/// <summary>
			/// Returns the existing entry for this path or creates and registers one, and counts
			/// the caller as a holder either way; each call should be matched by one Dispose.
			/// </summary>
			internal static LockData getLockData(string storeName)
			{
				LockData ld = null;
				using (g_lockersLock.Acquire())
				{
					if (!g_lockers.TryGetValue(storeName, out ld))
					{
						ld = new LockData(storeName);
						g_lockers.Add(storeName, ld);
					}
					ld._refCount++;
				}
				return ld;
			}

			#region IDisposable Members

			/// <summary>
			/// When the last holder releases the entry, it leaves the registry, so the next
			/// getLockData for that path starts a fresh entry with a new lock.
			/// </summary>
			public void Dispose()
			{
				using (g_lockersLock.Acquire())
				{
					if (--_refCount <= 0)
					{
						if (g_lockers.ContainsKey(_storeName))
						{
							g_lockers.Remove(_storeName);
						}
					}
				}
			}

			#endregion
		}

		/// <summary>
		/// Parser method.
		/// </summary>
		/// <typeparam name="T">Type</typeparam>
		/// <param name="s">String</param>
		/// <returns>Parsed value</returns>
		private delegate T _ParseValue<T>(string s);

		public delegate void DataStoreChangedEventHandler(string filePath);

		private static readonly Debug.Debug DBG = new Debug.Debug(typeof (DataStore).FullName);

		/// <summary>
		/// Static, so subscribers hear about every instance; the argument is the full file path
		/// that was written.
		/// </summary>
		public static event DataStoreChangedEventHandler onDataStoreChanged;
		public static event DataStoreChangedEventHandler onDataStoreReplaced;

		/// <summary>
		/// Reserved key that _setValue overwrites on every Set; it is saved and enumerated like any
		/// other key.
		/// </summary>
		public static readonly string LAST_UPDATED = "LastUpdated";

		private string _persistFile;
		/// <summary>
		/// Collects changes so that one timer run writes them all; its callback is _doWrite.
		/// </summary>
		private Timer.AsyncTimer _writeTimer = new Timer.AsyncTimer("DataStore");
		private ThreadSafe.TSDictionary<string, string> _values = new ThreadSafe.TSDictionary<string, string>();
		private LockData _lockData;

		public DataStore(string databasePath)
		{
			if (databasePath.Length == 0 || databasePath[0] != '\\') //not JPS.USER_PATH
			{
				databasePath = JANUS_PERSIST_PATH + databasePath;
			}

			_persistFile = databasePath + "janus_persist.json";
			// Registers as a holder of the shared lock for this file; Dispose gives it back.
			_lockData = LockData.getLockData(_persistFile);

			_writeTimer.Callback = _doWrite;

			if (File.Exists(_persistFile))
			{
				using (_lockData.FileLock.Acquire())
				{
					using (StreamReader file = File.OpenText(_persistFile))
					{
						try
						{
							var json = JObject.Parse(file.ReadToEnd());
							using (_values.Acquire())
							{
								foreach (var pair in json)
								{
									// Each top-level JSON property becomes one entry; a parse
									// error leaves the store without the file's values, and
									// entries already added stay if a later property fails.
									_values.Add(pair.Key, pair.Value.Value<string>());
								}
							}
						}
						catch (Exception e)
						{
							// A failed read is logged and the instance goes on with whatever
							// values were loaded.
							DBG.e("Failed to read persistent store: " + e);
						}
					} // using clean up the file
				} // using clean up the accquire lock
			}
			else
			{
				DBG.d("No persistent file to open");
			}
		}

		/// <summary>
		/// Return value of last updated
		/// </summary>
		/// <returns></returns>
		public int LastUpdated()
		{
			// Stays 0 when the key is missing or does not parse as an int.
			int result = 0;
			GetInt(LAST_UPDATED, out result);
			return result;
		}
		
		/// <summary>
		/// Overwrites the file with the given bytes under the shared file lock; the in-memory
		/// values are not reloaded from them. Returns true once the bytes are written, even if an
		/// event handler then throws, because the catch does not reset the result.
		/// </summary>
		public bool ReplaceFile(byte[] byteArray)
		{
			bool result = false;
			try
			{
				DBG.d("Persistent write locking file");
				using (_lockData.FileLock.Acquire())
				{
					DBG.d("Persistent write overwriting file");

					using (var stream = new FileStream(_persistFile, FileMode.Create, FileAccess.Write))
					{
						
						stream.Write(byteArray, 0, byteArray.Length);
						result = true;
					}
				}
				DBG.d("Persistent write complete");

				// Raised after the file lock is released, so handlers can use the file.
				if (onDataStoreReplaced != null)
				{
					onDataStoreReplaced(_persistFile);
				}
			}
			catch (Exception e)
			{
				DBG.e("Failed to write persistent data: " + e);
			}
			return result;   
		}

		/// <summary>
		/// Returns the file's bytes, or null when the file is missing or any step fails; the read
		/// is made from a temporary copy taken while holding the file lock.
		/// </summary>
		public byte[] GetFile()
		{
			byte[] result = null;
			try
			{
				DBG.d("Persistent write locking file");
				using (_lockData.FileLock.Acquire())
				{
					if (File.Exists(_persistFile))
					{
						try
						{

							string copy = _persistFile + "_copy";
							File.Copy(_persistFile, copy, true);

							FileInfo fi = new FileInfo(copy);
							// The buffer is sized from the copy's length, and the read below fills
							// it from that same copy.
							result = new byte[fi.Length];

							using (var stream = File.OpenRead(_persistFile + "_copy"))
							{
								stream.Read(result, 0, (int)stream.Length);
							}
						}
						catch (Exception e)
						{
							DBG.e("Failed to get file bytes: " + e);
						}
						finally
						{
							// The copy is removed whether or not the read succeeded.
							File.Delete(_persistFile + "_copy");
						}
					}
					else
					{
						DBG.d("No persistent file to read");
					}
				}
			}
			catch (Exception e)
			{
				DBG.e("Failed to get file bytes: " + e);
			}
			return result;
		}

		#region IDisposable Members

		/// <summary>
		/// A pending timed write is carried out right away, so changes made within the timer window
		/// reach the file before the lock entry is released.
		/// </summary>
		public void Dispose()
		{
			if (_writeTimer.Running)
			{
				_writeTimer.Stop();
				_doWrite(_writeTimer);
				_writeTimer.Dispose();
			}
			//since we dispose the file in _doWrite, and also dispose the file
			//for replace, we ONLY close the file after all writes are done
			_lockData.Dispose();
		}

		#endregion

		#region IEnumerable<string> Members

		/// <summary>
		/// Enumerates the key names only; values are read through the Get methods.
		/// </summary>
		public IEnumerator<string> GetEnumerator()
		{
			return new DSEnumerator(_values);
		}

		#endregion
		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion

		/// <summary>
		/// Enumerator for DataStore
		/// </summary>
		public struct DSEnumerator : IEnumerator<string>
		{
			private IEnumerator<string> _reader;
			private string _current;
			internal DSEnumerator(TSDictionary<string, string> conn)
			{
				using (var keys = conn.Keys) // the collection's own lock is let go; the enumerator keeps one until disposed
					_reader = keys.GetEnumerator();
				_current = null;
			}
			#region IEnumerator<string> Members

			public string Current
			{
				get { return _current; }
			}

			#endregion

			#region IEnumerator Members

			object IEnumerator.Current
			{
				get { return _current; }
			}


			#endregion

			#region IDisposable Members

			/// <summary>
			/// foreach calls this, which passes Dispose on to the key enumerator.
			/// </summary>
			public void Dispose()
			{
				_reader.Dispose();
			}

			#endregion

			#region IEnumerator Members

			/// <summary>
			/// Current is null before the first successful MoveNext and keeps the last key after
			/// MoveNext returns false.
			/// </summary>
			public bool MoveNext()
			{
				bool success = _reader.MoveNext();

				if (success)
				{
					_current = _reader.Current;
				}
				return success;
			}

			public void Reset()
			{
				// Resetting is not supported; a new enumeration has to be started through
				// GetEnumerator.
				throw new System.NotSupportedException();
			}

			#endregion
		}

		public bool DeleteAll()
		{
			// Returns true only when there was something to remove, and only then schedules a
			// write.
			bool changed = _values.Count > 0;

			using (_values.Acquire())
			{
				_values.Clear();
			}

			if (changed)
			{
				_scheduleWrite();
			}

			return changed;
		}

		/// <summary>
		/// Checking and removing happen under one lock, so the result matches what was removed; a
		/// write is scheduled only if a key was removed.
		/// </summary>
		public bool DeleteValue(string name)
		{
			bool found;
			using (_values.Acquire())
			{
				found = _values.ContainsKey(name);
				if (found)
				{
					_values.Remove(name);
				}
			}

			if (found)
			{
				_scheduleWrite();
			}

			return found;
		}

		/// <summary>
		/// Returns false and leaves value untouched when the key is missing or the parser throws,
		/// so callers see the default they set beforehand.
		/// </summary>
		private bool _getValue<T>(string name, ref T value, _ParseValue<T> parser)
		{
			using (_values.Acquire())
			{
				if (!_values.ContainsKey(name))
				{
					return false;
				}

				try
				{
					value = parser(_values[name]);
					return true;
				}
				catch (Exception)
				{
					return false;
				}
			}
		}

		/// <summary>
		/// Set stores bool.ToString text such as "True", which bool.Parse reads back.
		/// </summary>
		public bool GetBool(string name, out bool value)
		{
			value = false;
			return _getValue(name, ref value, bool.Parse);
		}

		public bool GetDouble(string name, out double value)
		{
			value = 0;
			return _getValue(name, ref value, double.Parse);
		}

		public bool GetInt(string name, out int value)
		{
			value = 0;
			return _getValue(name, ref value, int.Parse);
		}

		public bool GetLong(string name, out long value)
		{
			value = 0;
			return _getValue(name, ref value, long.Parse);
		}

		private string _nullOp(string s)
		{
			return s;
		}

		public bool GetString(string name, out string value)
		{
			value = null;
			// A key stored with a null value returns true with value null, because _nullOp passes
			// null through.
			return _getValue(name, ref value, _nullOp);
		}

		public bool GetUInt(string name, out uint value)
		{
			value = 0;
			return _getValue(name, ref value, uint.Parse);
		}

		public bool GetULong(string name, out ulong value)
		{
			value = 0;
			return _getValue(name, ref value, ulong.Parse);
		}

		/// <summary>
		/// Stores the value's ToString text, or null for a null value, then stamps LAST_UPDATED and
		/// schedules a write.
		/// </summary>
		private void _setValue<T>(string name, T value)
		{
			_values[name] = value == null ? null : value.ToString();

			// Whole seconds since 1970-01-01 UTC, cast to int and saved as text; for example, 90.7
			// seconds after that moment is stored as "90".
			_values[LAST_UPDATED] =
				((int) DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds).ToString();

			_scheduleWrite();
		}

		/// <summary>
		/// A second change while the timer runs adds no new timer start; the pending write already
		/// picks it up, because it reads the values when it fires.
		/// </summary>
		private void _scheduleWrite()
		{
			if (!_writeTimer.Running)
			{
				DBG.d("Scheduling persistent write");
				_writeTimer.Start(2000);
			}
			else
			{
				DBG.v("Persistent write already scheduled");
			}
		}

		/// <summary>
		/// Takes a snapshot of the values under the values lock, then writes it under the file
		/// lock, so the two locks are never held at the same time.
		/// </summary>
		private void _doWrite(Timer.AsyncTimer timer)
		{
			var json = new JObject();

			DBG.d("Persistent write locking data");
			using (_values.Acquire())
			{
				foreach (var pair in _values)
				{
					json[pair.Key] = pair.Value;
				}
			}

			try
			{
				DBG.d("Persistent write locking file");
				using (_lockData.FileLock.Acquire())
				{
					DBG.d("Persistent write open file");
					// FileMode.Create truncates an existing file, so the file holds exactly the
					// snapshot.
					using (FileStream fstr = File.Open(_persistFile, FileMode.Create, FileAccess.Write, FileShare.None))
					{
						using (var writer = new StreamWriter(fstr))
						{
							writer.Write(json.ToString());
							writer.Close();
						}
						fstr.Close();
					}
				}

				DBG.d("Persistent write complete");
				// Raised only after a write that succeeded; failures are logged and no event is
				// raised.
				if (onDataStoreChanged != null)
				{
					onDataStoreChanged(_persistFile);
				}
			}
			catch (Exception e)
			{
				DBG.e("Failed to write persistent data: " + e);
			}
		}

		public void SetBool(string name, bool value)
		{
			_setValue(name, value);
		}

		public void SetDouble(string name, double value)
		{
			_setValue(name, value);
		}

		public void SetInt(string name, int value)
		{
			_setValue(name, value);
		}

		public void SetLong(string name, long value)
		{
			_setValue(name, value);
		}

		public void SetString(string name, string value)
		{
			_setValue(name, value);
		}

		public void SetUInt(string name, uint value)
		{
			_setValue(name, value);
		}

		public void SetULong(string name, ulong value)
		{
			_setValue(name, value);
		}
	}
}
