/*
 * Provides blank checks and trimming for strings, and rewrites a path in lower case so that parts
 * equal to environment variable values become %name% tokens. Normalize and TrimText build on
 * IsBlank and return null for blank input. ReplaceEnvironmentVariables tries variables longest
 * value first, so a longer value is replaced before a shorter value contained in it can break it
 * up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace StringUtilities
{
    internal class TextHelper
    {
        public static bool IsBlank(string inStr)
        {
            return (inStr == null || inStr == string.Empty || inStr.Trim() == string.Empty);
        }
        public static string Normalize(string inStr, bool ignorecase)
        {
            if (IsBlank(inStr))
            {
                return null;
            }

            if (!ignorecase)
            {
                return inStr.Trim();
            }
            else
            {
                return inStr.Trim().ToLower();
            }
        }

        public static string TrimText(string inStr)
        {
            return Normalize(inStr, false);
        }

        public static string ReplaceEnvironmentVariables(string inStr)
        {
            if (string.IsNullOrWhiteSpace(inStr))
            {
                return null;
            }

            // All work is on lower-case text, and each replacement is lower-cased again, so the
            // result, tokens included, is always lower case. outStr is also the fallback returned
            // on any error.
            string outStr = inStr.ToLower();

            string tgtStr = inStr.ToLower();


            // The segments come from the original path and are not updated after replacements.
            List<string> segments = outStr.Split(@"/\".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();


            Dictionary<string, string> variables = new Dictionary<string, string>();

            try
            {
                foreach (DictionaryEntry v in System.Environment.GetEnvironmentVariables())
                {
                    // Skipped are variables with blank values, USERPROFILE, and values of three
                    // characters or fewer, such as a bare drive root C:\.
                    if (v.Key != null &&
                        v.Value != null &&
                        v.Value.ToString().Trim() != string.Empty &&
                        v.Key.ToString().ToLower() != "userprofile" &&
                        v.Value.ToString().Length > 3)//often have to replace vedio device etc
                    {
                        variables.Add((string)v.Key, (string)v.Value);
                    }
                }

                foreach (var _v in variables.OrderByDescending(xv => xv.Value.Length))
                {
                    if (tgtStr.ToLower().Contains(_v.Value.ToLower()))
                    {
                        // First case: the value is a whole path segment. Every occurrence of it is
                        // then replaced, even inside longer segments elsewhere in the path.
                        if (segments.FirstOrDefault(x => x == _v.Value.ToLower()) != null)
                        {
                            tgtStr = tgtStr.Replace(_v.Value.ToLower(), "%" + _v.Key + "%");
                            tgtStr = tgtStr.ToLower();
                            continue;
                        }
                        else if (tgtStr.ToLower().TrimStart(@"/\".ToCharArray()).IndexOf(_v.Value.ToLower()) == 0)
                        {
                            // A separator is added only where the path has none after the value.
                            tgtStr = tgtStr.Replace(_v.Value.ToLower() + @"\", "%" + _v.Key + "%" + @"\").Replace(_v.Value.ToLower(), "%" + _v.Key + "%" + @"\");
                            // Second case: the path, ignoring leading slashes, starts with the
                            // value. With SystemRoot set to c:\windows, c:\windows\system32\a.dll
                            // becomes %systemroot%\system32\a.dll after this lower-casing.
                            tgtStr = tgtStr.ToLower();
                            continue;
                        }
                        else
                        {
                            // Third case: only the first occurrence is examined, but any
                            // replacement below rewrites every occurrence.
                            int _indexleft = tgtStr.ToLower().IndexOf(_v.Value.ToLower());


                            char charleft = new char();
                            char charright = new char();

                            bool _isLeftOK = false;
                            bool _isRightOK = false;

                            if (_indexleft != -1)
                            {
                                string _substr = null;
                                try
                                {
                                    _substr = tgtStr.ToLower().Substring(_indexleft + _v.Value.ToLower().Length);

                                }
                                catch
                                {
                                }

                                // If the value ends the path, it is replaced with a trailing
                                // separator. For example, d:\app\bin with the value app\bin
                                // becomes d:\%key%\.
                                if (_substr != null && _substr == string.Empty)
                                {
                                    tgtStr = tgtStr.Replace(_v.Value.ToLower(), "%" + _v.Key + "%" + @"\");
                                    tgtStr = tgtStr.ToLower();
                                }
                                else
                                {
                                    try
                                    {
                                        charleft = tgtStr.ToLower()[_indexleft - 1];
                                        _isLeftOK = true;
                                    }
                                    catch
                                    { }

                                    try
                                    {
                                        // The character directly after the value must end it.
                                        charright = tgtStr.ToLower()[_indexleft + _v.Value.ToLower().Length];
                                        _isRightOK = true;
                                    }
                                    catch
                                    { }

                                    // Otherwise the value is replaced only when the characters on
                                    // both sides are neither letters nor digits, so a value inside
                                    // a longer name is left alone.
                                    if (_isLeftOK && !Char.IsLetterOrDigit(charleft))
                                    {
                                        if (_isRightOK && !Char.IsLetterOrDigit(charright))
                                        {
                                            tgtStr = tgtStr.Replace(_v.Value.ToLower(), "%" + _v.Key + "%");
                                            tgtStr = tgtStr.ToLower();
                                        }
                                    }
                                }




                            }


                        }
                    }
                }
            }
            catch
            {
                // Any error returns the lower-cased input without replacements.
                tgtStr = outStr;
            }

            return tgtStr;


        }

    }

}
