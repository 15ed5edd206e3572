/*
 * Tests DataStore, a key-value store kept in a JSON file named from a path prefix plus
 * janus_persist.json. Values are written with one instance and read back with a fresh instance
 * built on the same prefix. The static onDataStoreChanged and onDataStoreReplaced events are
 * subscribed in the constructor and removed in Dispose, which also deletes the file. Writes happen
 * after a delay, so tests either wait for the changed event before opening a second store or
 * dispose the store to write at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Janus.Persist;
using Xunit;

namespace Janus.Tests
{
    public class DataStoreTests : IDisposable
    {
        // A name that starts with a backslash is used as it is: here, a file beside the tests.
        private readonly string _path = "\\janus-test-" + Guid.NewGuid().ToString("N") + "-";
        /// <summary>
        /// Both lists are filled by the event handlers under Wait.Sync, so Wait.Until can read them
        /// while events arrive.
        /// </summary>
        private readonly List<string> _changed = new List<string>();
        private readonly List<string> _replaced = new List<string>();

        public DataStoreTests()
        {
            // The events are static, so these handlers would stay attached past this test if
            // Dispose did not remove them.
            DataStore.onDataStoreChanged += OnChanged;
            DataStore.onDataStoreReplaced += OnReplaced;
        }

        private string File_
        {
            // This is the full file name the store writes for this prefix, and the path the events
            // report.
            get { return _path + "janus_persist.json"; }
        }

        private void OnChanged(string path) { lock (Wait.Sync) _changed.Add(path); }
        private void OnReplaced(string path) { lock (Wait.Sync) _replaced.Add(path); }

        public void Dispose()
        {
            DataStore.onDataStoreChanged -= OnChanged;
            DataStore.onDataStoreReplaced -= OnReplaced;
            // File.Delete does not throw when the file is missing, so a test that never wrote
            // still cleans up.
            File.Delete(File_);
        }

        [Fact]
        public void StoresTypedValuesAndWritesThemForTheNextStore()
        {
            var store = new DataStore(_path);
            store.SetBool("bool", true);
            store.SetDouble("double", 2.5);
            store.SetInt("int", -7);
            store.SetLong("long", 1L << 40);
            store.SetString("string", "text");
            store.SetUInt("uint", 4000000000);
            store.SetULong("ulong", ulong.MaxValue);
            Assert.False(File.Exists(File_)); // written 2 s later
            // The wait allows 4000 ms, twice the write delay, before a second store reads the
            // file.
            Assert.True(Wait.Until(() => _changed.Contains(File_), 4000));

            var again = new DataStore(_path);
            bool b; double d; int i; long l; string s; uint u; ulong ul;
            Assert.True(again.GetBool("bool", out b) && b);
            Assert.True(again.GetDouble("double", out d) && d == 2.5);
            Assert.True(again.GetInt("int", out i) && i == -7);
            Assert.True(again.GetLong("long", out l) && l == 1L << 40);
            Assert.True(again.GetString("string", out s) && s == "text");
            Assert.True(again.GetUInt("uint", out u) && u == 4000000000);
            Assert.True(again.GetULong("ulong", out ul) && ul == ulong.MaxValue);
            Assert.False(again.GetInt("string", out i)); // not a number
            Assert.False(again.GetString("missing", out s));
            // LastUpdated is a Unix time in seconds stamped at the write, so it falls within the
            // last 10 seconds.
            Assert.InRange(again.LastUpdated(), DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 10, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            // Enumerating a store yields its keys, including the LastUpdated key it adds itself;
            // ordinal order puts capital L before the lower-case keys.
            Assert.Equal(new[] { "LastUpdated", "bool", "double", "int", "long", "string", "uint", "ulong" }, again.OrderBy(k => k, StringComparer.Ordinal));
            again.Dispose();
            store.Dispose();
        }

        [Fact]
        public void EnumeratingThenSettingStillWrites()
        {
            var store = new DataStore(_path);
            store.SetInt("a", 1);
            Assert.True(Wait.Until(() => _changed.Count == 1, 4000));
            Assert.Equal(new[] { "LastUpdated", "a" }, store.OrderBy(k => k, StringComparer.Ordinal).ToList());
            // A set that comes after an enumeration must still schedule a write, as the second
            // changed event and a fresh store's read of b show.
            store.SetInt("b", 2);
            Assert.True(Wait.Until(() => _changed.Count == 2, 4000));
            int b;
            Assert.True(new DataStore(_path).GetInt("b", out b) && b == 2);
        }

        [Fact]
        public void DeletesValuesAndReplacesTheFile()
        {
            var store = new DataStore(_path);
            // GetFile gives null while nothing has been written.
            Assert.Null(store.GetFile());
            store.SetString("a", "1");
            store.SetString("b", "2");
            Assert.True(store.DeleteValue("a"));
            // DeleteValue is true only when the key was present, so a second delete of a gives
            // false.
            Assert.False(store.DeleteValue("a"));
            store.Dispose(); // writes now
            // The written JSON puts a space after each colon.
            Assert.Contains("\"b\": \"2\"", Encoding.UTF8.GetString(store.GetFile()));
            Assert.DoesNotContain("\"a\"", Encoding.UTF8.GetString(store.GetFile()));

            var other = new DataStore(_path);
            // ReplaceFile writes the given bytes as the file and raises onDataStoreReplaced with
            // its path, and a new store then reads c from it.
            Assert.True(other.ReplaceFile(Encoding.UTF8.GetBytes("{\"c\":\"3\"}")));
            Assert.Equal(new[] { File_ }, _replaced);
            string c;
            Assert.True(new DataStore(_path).GetString("c", out c) && c == "3");

            // DeleteAll is true only when something was removed, and afterwards the file holds an
            // empty JSON object.
            Assert.True(other.DeleteAll());
            Assert.False(other.DeleteAll());
            other.Dispose();
            Assert.Equal("{}", Encoding.UTF8.GetString(other.GetFile()));
        }
    }
}
