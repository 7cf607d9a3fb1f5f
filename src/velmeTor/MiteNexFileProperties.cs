/*
 * Keeps the add-in's connection settings as key=value lines in a file under the user's local
 * application data folder, held in a dictionary between loads and saves. Constructing the object
 * or calling reload reads the file into a fresh dictionary, and creates an empty file when none
 * exists. get and set work only on the dictionary; nothing reaches disk until Save. Pass is
 * decrypted while loading and encrypted again on each Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace velmeTor
{
    /// <summary>
    /// A key=value settings file under LocalApplicationData\miteNex-OL\mitenex.ini. The Pass
    /// value is stored encrypted with DPAPI for the current user.
    /// </summary>
    public class MiteNexFileProperties
    {
        /// <summary>
        /// Maps each setting name to its value, compared case-sensitively. It is replaced by a new
        /// dictionary on every reload.
        /// </summary>
        Dictionary<string, string> list;

        /// <summary>
        /// The path used by the parameterless Save and reload; it is set by reload and by
        /// Save(string).
        /// </summary>
        string filename;
        public MiteNexFileProperties()
        {

            //get config data
            string dirname = getUserDir()+"\\miteNex-OL";
            if (!Directory.Exists(dirname))
            {
                Directory.CreateDirectory(dirname);
            }
            // This local shadows the field; the field itself is set inside reload.
            string filename = dirname+"\\mitenex.ini";
            reload(filename);
        }

        public string getConnectHash()
        {
            string serverString = get("Server");
            string serverPort = get("Port");
            string serverSSL = get("SSL");
            string serverApiPath = get("ApiPath");
            string serverUser = get("User");
            string serverPass = get("Pass");
            // Returns null unless all six settings are present. Otherwise the six string hash
            // codes are added, wrapping on overflow in the default unchecked context, and the sum
            // is returned as decimal text.
            if (serverString == null || serverPort == null || serverSSL == null || serverApiPath == null || serverUser == null || serverPass == null)
                return null;
            return (serverString.GetHashCode() +
                serverPort.GetHashCode() +
                serverSSL.GetHashCode() +
                serverApiPath.GetHashCode() +
                serverUser.GetHashCode() +
                serverPass.GetHashCode()).ToString();
        }

        public static string getUserDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        public static bool hasConfig()
        {
            string dirname = getUserDir() + "\\miteNex-OL";
            string filename = dirname + "\\mitenex.ini";
            return File.Exists(filename);
        }

        public string get(string field, string defValue)
        {
            // Returns defValue only when the key is absent; a stored empty string comes back as
            // empty, not as defValue.
            if (get(field) != null) return get(field); else return defValue;
        }

        public string get(string field)
        {
            if (!list.ContainsKey(field)) return null; else return list[field];
        }

        /// <summary>
        /// Adds or overwrites in memory only. Because of value.ToString(), a null value throws a
        /// NullReferenceException.
        /// </summary>
        public void set(string field, object value)
        {
            if (!list.ContainsKey(field))
                list.Add(field, value.ToString());
            else
                list[field] = value.ToString();
        }

        public void Save()
        {
            Save(filename);
        }

        public void Save(string filename)
        {
            this.filename = filename;
            if (!File.Exists(filename))
                File.Create(filename).Close();
            // The StreamWriter overwrites the whole file, so any key no longer in the dictionary
            // disappears from disk.
            StreamWriter sw = new StreamWriter(filename);
            string[] keyList = list.Keys.ToArray();
            foreach (string key in keyList)
            {
                // Empty or whitespace values are not written, so after the next reload such a key
                // reads as absent (null) instead of empty.
                if (!string.IsNullOrWhiteSpace(list[key]))
                {
                    string value = list[key];
                    if (key.CompareTo("Pass") == 0)
                    {
                        // Only the written Pass is encrypted; the dictionary keeps the plain text.
                        value = value.Protect();
                    }
                    sw.WriteLine(key + "=" + value);
                }
            }
            sw.Close();

        }

        public void reload()
        {
            reload(filename);
        }

        public void reload(string filename)
        {
            this.filename = filename;
            // A fresh dictionary drops any keys that were set but not saved.
            list = new Dictionary<string, string>();
            if (File.Exists(filename))
            {
                loadFromFile(filename);
            }
            else
            {
                // Creating the empty file here is what makes hasConfig return true from then on.
                File.Create(filename).Close();
            }
        }
        private void loadFromFile(String file)
        {
            foreach (String line in File.ReadAllLines(file))
                if ((!String.IsNullOrEmpty(line)) &&
                    (!line.StartsWith(";")) &&
                    (!line.StartsWith("#")) &&
                    (!line.StartsWith("'")) &&
                    (line.Contains('=')))
                {
                    // The line is split at the first '=', so 'A=b=c' gives key 'A' and value
                    // 'b=c'; both sides are trimmed.
                    int index = line.IndexOf('=');
                    string key = line.Substring(0, index).Trim();
                    string value = line.Substring(index + 1).Trim();

                    // One pair of matching outer quotes is removed, so "x y" in double or single
                    // quotes becomes x y.
                    if ((value.StartsWith("\"") && value.EndsWith("\"")) ||
                        (value.StartsWith("'") && value.EndsWith("'")))
                        value = value.Substring(1, value.Length - 2);

                    try
                    {
                        //ignore duplicates
                        if (key.CompareTo("Pass") == 0)
                        {
                            try
                            {
                                // A Pass value that DPAPI cannot decrypt for this user, such as a
                                // hand-typed plain password, fails here and is kept as written.
                                value = value.Unprotect();
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // Add throws on a repeated key and the outer catch swallows it, so the
                        // first occurrence of a setting wins.
                        list.Add(key, value);
                    }
                    catch { }
                }
        }
    }
}
