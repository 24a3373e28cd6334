/*
 * Keeps a JSON object file in memory as a string-keyed dictionary so that settings can be read and
 * written by key. The constructor loads the file from the given folder, or writes an empty object
 * when it is missing. SetField changes only the in-memory dictionary, and nothing reaches disk
 * until Save rewrites the whole file as indented JSON. GetField returns a stored value when it
 * already has the requested type, converts between int, long, float, double and decimal when the
 * types differ, and otherwise returns the caller's fallback.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace AutoUpdater
{
    public class JsonFile
    {
        /// <summary>
        /// Holds values as Json.NET produces them from the file, so JSON integers arrive as long
        /// and reals as double, plus anything stored through SetField unchanged until Save.
        /// </summary>
        private Dictionary<string, object> jsonData;

        // Properties
        public string fileName { get; private set; } = string.Empty;
        public string directory { get; private set; } = string.Empty;

        // Constructors
        public JsonFile(string directory, string fileName)
        {
            // Loading happens inside the constructor, so a missing folder, an I/O error or
            // malformed JSON makes construction itself throw.
            LoadFile(directory, fileName);
        }

        // Load, create, save, and get JSON data
        private void LoadFile(string directory, string fileName)
        {
            // Path parts are stored before any reading so that Save later writes back to the same
            // file.
            this.directory = directory;
            this.fileName = fileName;
            string filePath = Path.Combine(directory, fileName);
            if (File.Exists(filePath))
            {
                string json = File.ReadAllText(filePath);
                // Json.NET maps JSON integers to long and decimals to double here, which is why
                // GetField needs the numeric conversions below.
                jsonData = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            }
            else
            {
                // The empty dictionary must be assigned before CreateFile, because CreateFile
                // serializes it and so writes "{}".
                jsonData = new Dictionary<string, object>();
                // File.WriteAllText does not create folders, so a missing directory throws here.
                CreateFile(directory, fileName);
            }
        }

        private void CreateFile(string directory, string fileName)
        {
            // Create an empty JSON file
            File.WriteAllText(
              Path.Combine(directory, fileName),
              JsonConvert.SerializeObject(jsonData, Formatting.Indented)
            );
        }

        /// <summary>
        /// Overwrites the whole file with the current dictionary, so keys loaded and never touched
        /// are written back as they were.
        /// </summary>
        public void Save()
        {
            File.WriteAllText(
              Path.Combine(directory, fileName),
              JsonConvert.SerializeObject(jsonData, Formatting.Indented)
            );
        }

        /// <summary>
        /// Replaces any existing value for the key; the change reaches disk only with a later Save.
        /// </summary>
        public void SetField<T>(string key, T value)
        {
            jsonData[key] = value;
        }

        /// <summary>
        /// A missing key, a stored null, or a value of a type with no branch below all fall through
        /// to fallback.
        /// </summary>
        public T GetField<T>(string key, T fallback = default)
        {
            if (jsonData.TryGetValue(key, out object value))
            {
                // If the value is already of type T, return it directly
                if (value is T tValue)
                {
                    // Values set through SetField in this session usually keep their own type and
                    // return here without conversion.
                    return tValue;
                }
                else if (typeof(T) == typeof(int))
                {
                    // A JSON integer loaded from disk is a long, so GetField<int>("retries") on a
                    // stored 3 returns int 3 through this branch; the casts are unchecked, so a
                    // long outside int range wraps instead of failing.
                    if (value is long lValue)
                    {
                        return (T)(object)(int)lValue;
                    }
                    else if (value is double dValue)
                    {
                        // Casting a double drops the fraction toward zero, so 2.9 becomes 2.
                        return (T)(object)(int)dValue;
                    }
                    else if (value is float fValue)
                    {
                        return (T)(object)(int)fValue;
                    }
                    else if (value is decimal decValue)
                    {
                        // Unlike the other casts, converting a decimal outside the int range
                        // throws OverflowException.
                        return (T)(object)(int)decValue;
                    }
                }
                else if (typeof(T) == typeof(long))
                {
                    if (value is int iValue)
                    {
                        return (T)(object)(long)iValue;
                    }
                    else if (value is double dValue)
                    {
                        return (T)(object)(long)dValue;
                    }
                    else if (value is float fValue)
                    {
                        return (T)(object)(long)fValue;
                    }
                    else if (value is decimal decValue)
                    {
                        return (T)(object)(long)decValue;
                    }
                }
                else if (typeof(T) == typeof(float))
                {
                    if (value is int iValue)
                    {
                        // float keeps about seven significant digits, so large int or long values
                        // are rounded here.
                        return (T)(object)(float)iValue;
                    }
                    else if (value is long lValue)
                    {
                        return (T)(object)(float)lValue;
                    }
                    else if (value is double dValue)
                    {
                        return (T)(object)(float)dValue;
                    }
                    else if (value is decimal decValue)
                    {
                        return (T)(object)(float)decValue;
                    }
                }
                else if (typeof(T) == typeof(double))
                {
                    if (value is int iValue)
                    {
                        return (T)(object)(double)iValue;
                    }
                    else if (value is long lValue)
                    {
                        return (T)(object)(double)lValue;
                    }
                    else if (value is float fValue)
                    {
                        return (T)(object)(double)fValue;
                    }
                    else if (value is decimal decValue)
                    {
                        return (T)(object)(double)decValue;
                    }
                }
                else if (typeof(T) == typeof(decimal))
                {
                    // Converting a float or double that is NaN, infinite or beyond the decimal
                    // range throws OverflowException.
                    if (value is int iValue)
                    {
                        return (T)(object)(decimal)iValue;
                    }
                    else if (value is long lValue)
                    {
                        return (T)(object)(decimal)lValue;
                    }
                    else if (value is float fValue)
                    {
                        return (T)(object)(decimal)fValue;
                    }
                    else if (value is double dValue)
                    {
                        return (T)(object)(decimal)dValue;
                    }
                }
            }

            // If the key is not found or value cannot be converted, return fallback
            return fallback;
        }
    }
}
