// Stand-in for the domain controller: an in-memory directory loaded from LDIF, searched with
// LDAP filters. DirectoryServices.cs holds the client library that talks to it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    #region DirectoryServer

    /// <summary>
    /// The process-wide directory. The first entry of the loaded LDIF is the domain root, whose DN
    /// rootDSE gives as defaultNamingContext.
    /// </summary>
    public static class DirectoryServer
    {
        private const string PathPrefix = "LDAP://";

        /// <summary>
        /// The most results the server returns in one page, and so to a search without paging.
        /// </summary>
        internal const int MaxPageSize = 1000;

        /// <summary>
        /// Attributes that the directory returns as Int32.
        /// </summary>
        private static readonly HashSet<string> IntAttributes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "primaryGroupToken", "primaryGroupID", "groupType", "userAccountControl", "samAccountType"
        };

        private static List<DirectoryObject> _entries = new List<DirectoryObject>();
        private static Dictionary<string, DirectoryObject> _byKey = new Dictionary<string, DirectoryObject>();
        private static DirectoryObject _rootDSE;

        #region Load

        /// <summary>
        /// Replaces the directory with the entries of an LDIF text. An entry without objectGUID
        /// gets a new one; memberOf is derived from the groups' member values.
        /// </summary>
        public static void Load(TextReader ldif)
        {
            List<DirectoryObject> entries = new List<DirectoryObject>();
            DirectoryObject current = null;
            foreach (string line in UnfoldLines(ldif))
            {
                if (line.Length == 0)
                {
                    current = null;
                    continue;
                }
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    throw new FormatException("LDIF line without attribute: " + line);
                string name = line.Substring(0, colon);
                // Only the ':' and '::' forms are read; a ':<' URL value is kept as text starting
                // with '<' instead of being fetched, as LDIF defines.
                bool base64 = line.Length > colon + 1 && line[colon + 1] == ':';
                string text = line.Substring(colon + (base64 ? 2 : 1)).Trim();
                byte[] raw = base64 ? Convert.FromBase64String(text) : null;
                if (base64)
                    text = Encoding.UTF8.GetString(raw);
                if (current == null)
                {
                    if (!name.Equals("dn", StringComparison.OrdinalIgnoreCase))
                        throw new FormatException("LDIF entry must start with dn: " + line);
                    current = new DirectoryObject(text);
                    entries.Add(current);
                }
                else if (base64 && name.Equals("objectGUID", StringComparison.OrdinalIgnoreCase))
                    current.Add(name, raw);
                else if (IntAttributes.Contains(name))
                    current.Add(name, int.Parse(text));
                else
                    current.Add(name, text);
            }

            Dictionary<string, DirectoryObject> byKey = new Dictionary<string, DirectoryObject>();
            foreach (DirectoryObject entry in entries)
            {
                byKey[entry.Key] = entry;
                if (!entry.Attributes.ContainsKey("objectGUID"))
                    entry.Add("objectGUID", Guid.NewGuid().ToByteArray());
            }
            foreach (DirectoryObject group in entries)
            {
                foreach (object member in group.Values("member"))
                {
                    DirectoryObject target;
                    if (byKey.TryGetValue(Key(member.ToString()), out target))
                        target.Add("memberOf", group.DN);
                }
            }

            _rootDSE = new DirectoryObject("rootDSE");
            if (entries.Count > 0)
                _rootDSE.Add("defaultNamingContext", entries[0].DN);
            _entries = entries;
            _byKey = byKey;
        }//Load

        private static IEnumerable<string> UnfoldLines(TextReader reader)
        {
            string pending = null;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.StartsWith("#"))
                    continue;
                if (line.StartsWith(" ") && pending != null)
                {
                    pending += line.Substring(1);
                    continue;
                }
                if (pending != null)
                    yield return pending;
                pending = line.Trim().Length == 0 ? "" : line;
            }
            if (pending != null)
                yield return pending;
        }//UnfoldLines

        #endregion Load

        #region Lookup and search

        internal static string PathOf(string dn)
        {
            return PathPrefix + dn;
        }//PathOf

        /// <summary>
        /// The entry an "LDAP://DN" path (or "LDAP://rootDSE") names; null when none.
        /// </summary>
        internal static DirectoryObject Find(string path)
        {
            if (path == null || !path.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase))
                return null;
            string dn = path.Substring(PathPrefix.Length);
            if (dn.Equals("rootDSE", StringComparison.OrdinalIgnoreCase))
                return _rootDSE;
            DirectoryObject entry;
            _byKey.TryGetValue(Key(dn), out entry);
            return entry;
        }//Find

        internal static IEnumerable<DirectoryObject> Search(DirectoryObject searchBase, SearchScope scope, string filter)
        {
            Func<DirectoryObject, bool> match = new FilterParser(filter).Parse();
            return _entries.Where(e => InScope(e.Key, searchBase.Key, scope) && match(e));
        }//Search

        private static bool InScope(string key, string baseKey, SearchScope scope)
        {
            if (key == baseKey)
                return scope != SearchScope.OneLevel;
            if (scope == SearchScope.Base || !key.EndsWith("," + baseKey))
                return false;
            return scope == SearchScope.Subtree || !Regex.IsMatch(key.Substring(0, key.Length - baseKey.Length - 1), @"(?<!\\),");
        }//InScope

        /// <summary>
        /// DNs compare case-insensitively and without blanks around ',' and '='.
        /// </summary>
        internal static string Key(string dn)
        {
            return Regex.Replace(dn.Trim(), @"\s*([,=])\s*", "$1").ToLowerInvariant();
        }//Key

        #endregion Lookup and search
    }//DirectoryServer

    #endregion DirectoryServer

    #region DirectoryObject

    internal class DirectoryObject
    {
        public DirectoryObject(string dn)
        {
            DN = dn;
            Key = DirectoryServer.Key(dn);
            Attributes = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
        }//ctor

        public string DN { get; private set; }

        /// <summary>
        /// The DN as entries are looked up and compared by scope.
        /// </summary>
        public string Key { get; private set; }

        public Dictionary<string, List<object>> Attributes { get; private set; }

        public string Path { get { return DirectoryServer.PathOf(DN); } }

        public void Add(string name, object value)
        {
            List<object> values;
            if (!Attributes.TryGetValue(name, out values))
                Attributes.Add(name, values = new List<object>());
            values.Add(value);
        }//Add

        public IList<object> Values(string name)
        {
            List<object> values;
            return Attributes.TryGetValue(name, out values) ? values : new List<object>();
        }//Values
    }//DirectoryObject

    #endregion DirectoryObject

    #region FilterParser

    /// <summary>
    /// Parses an LDAP filter: &amp;, |, !, equality with \XX escapes, and the matching rules
    /// 1.2.840.113556.1.4.803 (all bits set) and .804 (any bit set).
    /// </summary>
    internal class FilterParser
    {
        private const string RuleBitAnd = "1.2.840.113556.1.4.803";
        private const string RuleBitOr = "1.2.840.113556.1.4.804";

        private readonly string _filter;
        private int _pos;

        public FilterParser(string filter)
        {
            _filter = filter.Trim();
        }//ctor

        public Func<DirectoryObject, bool> Parse()
        {
            Func<DirectoryObject, bool> result = ParseFilter();
            if (_pos != _filter.Length)
                throw new ArgumentException("Invalid search filter: " + _filter);
            return result;
        }//Parse

        private Func<DirectoryObject, bool> ParseFilter()
        {
            Expect('(');
            Func<DirectoryObject, bool> result;
            char c = Peek();
            if (c == '&' || c == '|')
            {
                _pos++;
                List<Func<DirectoryObject, bool>> parts = new List<Func<DirectoryObject, bool>>();
                while (Peek() == '(')
                    parts.Add(ParseFilter());
                if (c == '&')
                    result = e => parts.All(p => p(e));
                else
                    result = e => parts.Any(p => p(e));
            }
            else if (c == '!')
            {
                _pos++;
                Func<DirectoryObject, bool> inner = ParseFilter();
                result = e => !inner(e);
            }
            else
            {
                result = ParseItem();
            }
            Expect(')');
            return result;
        }//ParseFilter

        private Func<DirectoryObject, bool> ParseItem()
        {
            // Only equality and the two bit rules are parsed. '*' is compared as a literal, so
            // (cn=*) is no presence test and (cn=Sm*) no substring match as on an LDAP server.
            // Likewise (x>=5) compares an attribute named "x>" with 5 instead of ordering.
            int end = _filter.IndexOf(')', _pos);
            int eq = _filter.IndexOf('=', _pos);
            if (end < 0 || eq < 0 || eq > end)
                throw new ArgumentException("Invalid search filter: " + _filter);
            string[] left = _filter.Substring(_pos, eq - _pos).Split(':');
            string attribute = left[0];
            string rule = left.Length > 1 ? left[1] : null;
            byte[] value = Unescape(_filter.Substring(eq + 1, end - eq - 1));
            string text = Encoding.UTF8.GetString(value);
            _pos = end;
            if (rule != null && rule != RuleBitAnd && rule != RuleBitOr)
                throw new ArgumentException("Unsupported matching rule: " + rule);
            return e => e.Values(attribute).Any(v => Matches(v, rule, value, text));
        }//ParseItem

        private static bool Matches(object attributeValue, string rule, byte[] filterValue, string text)
        {
            if (rule != null)
            {
                long bits = long.Parse(text);
                long actual = Convert.ToInt64(attributeValue);
                return rule == RuleBitAnd ? (actual & bits) == bits : (actual & bits) != 0;
            }
            byte[] bytes = attributeValue as byte[];
            if (bytes != null)
                return bytes.SequenceEqual(filterValue);
            if (attributeValue is int)
            {
                long number;
                return long.TryParse(text, out number) && number == (int)attributeValue;
            }
            return string.Equals(attributeValue.ToString(), text, StringComparison.OrdinalIgnoreCase);
        }//Matches

        /// <summary>
        /// A filter value's bytes: plain characters in UTF-8, \XX as the byte XX.
        /// </summary>
        private static byte[] Unescape(string value)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 2 < value.Length)
                {
                    bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
                }
            }
            return bytes.ToArray();
        }//Unescape

        private char Peek()
        {
            if (_pos >= _filter.Length)
                throw new ArgumentException("Invalid search filter: " + _filter);
            return _filter[_pos];
        }//Peek

        private void Expect(char c)
        {
            if (Peek() != c)
                throw new ArgumentException("Invalid search filter: " + _filter);
            _pos++;
        }//Expect
    }//FilterParser

    #endregion FilterParser
}
