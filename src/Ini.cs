/*
 * Reads and writes INI file values through the Windows profile string API, with an in-memory cache
 * per section and key. Indexing an Ini by section name returns a lightweight Section, and indexing
 * that by key reads or writes one value, so ini["Section"]["Key"] is the usual access path. Writes
 * go to the file only when the trimmed value differs from the cached one, and while the cache
 * works, each key is read from the file at most once per Ini instance.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Plong
{
    /// Create a New INI file to store or load data
    public class Ini
    {
        private string path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal,
            int size, string filePath);

        public string Path => path;
        public Ini(string iniPath)
        {
            path = iniPath;
        }

        public Section this[string section]
        {
            // A new Section is made on each access; it holds only the name and this Ini, so all
            // state lives in the Ini's cache.
            get { return new Section(section, this); }
        }

        public class Section
        {
            private Ini _file;
            private string _name;

            public Section(string name, Ini file)
            {
                _name = name;
                _file = file;
            }

            public string this[string key]
            {
                get
                {
                    var result = _file.IniReadValue(_name, key);
                    // A missing or blank value also writes an empty entry, so the key then appears
                    // in the file.
                    if (string.IsNullOrWhiteSpace(result)) _file.IniWriteValue(_name, key, "");
                    return result;
                }
                set
                {
                    // Compares with the current value first so an unchanged value causes no write;
                    // that read may itself create an empty entry.
                    if (value != this[key]) _file.IniWriteValue(_name, key, value);
                }
            }
        }

        /// <summary>
        /// Dictionary whose indexer returns the type's default for a missing key and adds on
        /// assignment instead of throwing; this hiding applies only when the object is accessed
        /// through this type.
        /// </summary>
        private class FlexeDict<TKey, TValue> : Dictionary<TKey, TValue>
        {
            public new TValue this[TKey key]
            {
                get
                {
                    if (!ContainsKey(key)) return default(TValue);
                    return base[key];
                }
                set
                {
                    if (ContainsKey(key))
                    {
                        base[key] = value;
                    }
                    else Add(key, value);
                }
            }


        }

        /// <summary>
        /// Section name to key to value; a null value marks a key whose file value has not been
        /// read yet.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _cache = new Dictionary<string, Dictionary<string, string>>();

        protected void IniWriteValue(string section, string key, string value)
        {
            // The value must not be null; it is trimmed before being cached and written.
            value = value.Trim();
            if (!_cache.ContainsKey(section)) _cache.Add(section, new Dictionary<string, string>());
            if (!_cache[section].ContainsKey(key)) _cache[section].Add(key, null);

            if (_cache[section][key] == value) // stimmt der Wert? (im Cache)
                return;
            _cache[section][key] = value;

            WritePrivateProfileString(section, key, value, path);
        }

        protected string IniReadValue(string section, string key)
        {
            try
            {
                if (!_cache.ContainsKey(section)) _cache.Add(section, new Dictionary<string, string>());
                if (!_cache[section].ContainsKey(key)) _cache[section].Add(key, null);

                // Once a key is loaded, its cached value is returned, even an empty one, so later
                // changes to the file by other programs are not seen.
                if (_cache[section][key] != null)
                    return _cache[section][key];

                // The buffer size of 255 includes the terminating character, so longer values are
                // cut off.
                var sb = new StringBuilder(255);
                GetPrivateProfileString(section, key, "", sb, 255, path);
                _cache[section][key] = sb.ToString();
                return sb.ToString().Trim();
            }
            catch (Exception)
            {
                // If the cache step throws, the value is read straight from the file without
                // caching.
                var sb = new StringBuilder(255);
                GetPrivateProfileString(section, key, "", sb, 255, path);
                return sb.ToString().Trim();
            }
        }

        protected long IniReadInt(string section, string key)
        {
            try
            {
                // Blank or non-numeric text makes Convert.ToInt64 throw, so the result is 0.
                return Convert.ToInt64(IniReadValue(section, key));
            }
            catch (Exception)
            {
                return 0L;
            }
        }
    }
}
