// Stand-in for the directory client library (System.DirectoryServices and ADSI's ActiveDs),
// working on the in-memory directory of DirectoryServer.cs instead of a domain controller.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;

namespace ActiveDs
{
    public interface IADs
    {
        string ADsPath { get; }
    }

    public enum ADS_USER_FLAG_ENUM
    {
        ADS_UF_ACCOUNTDISABLE = 2
    }
}

namespace System.DirectoryServices
{
    using ActiveDs;

    #region Enums and options

    public enum SearchScope
    {
        Base,
        OneLevel,
        Subtree
    }

    public enum SortDirection
    {
        Ascending,
        Descending
    }

    public class SortOption
    {
        public SortOption()
        {
        }//ctor

        public SortOption(string propertyName, SortDirection direction)
        {
            PropertyName = propertyName;
            Direction = direction;
        }//ctor

        public string PropertyName { get; set; }

        public SortDirection Direction { get; set; }
    }//SortOption

    #endregion Enums and options

    #region DirectoryEntry

    public class DirectoryEntry : IDisposable
    {
        private readonly DirectoryObject _object;
        private readonly string _path;
        private PropertyCollection _properties;
        private bool _disposed;

        public DirectoryEntry(string path)
        {
            _object = DirectoryServer.Find(path);
            _path = (_object != null) ? _object.Path : path;
        }//ctor

        /// <summary>
        /// Binds to the entry of an ADSI object as handed out by NativeObject or Invoke.
        /// </summary>
        public DirectoryEntry(object adsObject)
            : this(((IADs)adsObject).ADsPath)
        {
        }//ctor

        public string Path { get { return _path; } }

        public PropertyCollection Properties
        {
            get
            {
                if (_properties == null)
                    RefreshCache(new string[0]);
                return _properties;
            }
        }//Properties

        public Guid Guid { get { return new Guid((byte[])Entry.Values("objectGUID")[0]); } }

        /// <summary>
        /// The most derived objectClass, which the directory lists last.
        /// </summary>
        public string SchemaClassName { get { return Entry.Values("objectClass").Last().ToString(); } }

        public object NativeObject { get { return new ADsObject(Entry.Path); } }

        /// <summary>
        /// ADSI's "Groups" (the memberOf groups) and "Members" (the member entries), each as
        /// ADSI objects.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            string attribute;
            switch (methodName)
            {
                case "Groups": attribute = "memberOf"; break;
                case "Members": attribute = "member"; break;
                // Only these two names are served in this stub. Any other throws
                // NotSupportedException, whereas the real DirectoryEntry.Invoke calls whatever
                // method the ADSI object has.
                default: throw new NotSupportedException("Invoke " + methodName);
            }
            return Entry.Values(attribute).Select(dn => (object)new ADsObject(DirectoryServer.PathOf(dn.ToString()))).ToArray();
        }//Invoke

        /// <summary>
        /// Reloads the property cache from the directory.
        /// </summary>
        public void RefreshCache(string[] propertyNames)
        {
            // The names are ignored and every attribute is loaded, whereas in
            // System.DirectoryServices, RefreshCache(string[]) loads only the named properties
            // into the cache.
            _properties = new PropertyCollection(Entry, null);
        }//RefreshCache

        /// <summary>
        /// Releases the entry; only its path can be read afterwards.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            _properties = null;
        }//Dispose

        private DirectoryObject Entry
        {
            get
            {
                if (_disposed)
                    throw new ObjectDisposedException(GetType().Name);
                if (_object == null)
                    throw new COMException("There is no such object on the server: " + _path);
                return _object;
            }
        }//Entry

        private class ADsObject : IADs
        {
            public ADsObject(string path)
            {
                ADsPath = path;
            }//ctor

            public string ADsPath { get; private set; }
        }//ADsObject
    }//DirectoryEntry

    #endregion DirectoryEntry

    #region Properties

    /// <summary>
    /// The attributes of an entry or search result, by case-insensitive name.
    /// </summary>
    public class PropertyCollection
    {
        private readonly Dictionary<string, List<object>> _values = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

        internal PropertyCollection(DirectoryObject entry, ICollection<string> load)
        {
            foreach (KeyValuePair<string, List<object>> attribute in entry.Attributes)
            {
                if (load == null || load.Count == 0 || load.Contains(attribute.Key, StringComparer.OrdinalIgnoreCase))
                    _values.Add(attribute.Key, new List<object>(attribute.Value));
            }
        }//ctor

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                List<object> values;
                _values.TryGetValue(propertyName, out values);
                return new PropertyValueCollection(values ?? new List<object>());
            }
        }//this[]

        public ICollection PropertyNames { get { return _values.Keys; } }

        public bool Contains(string propertyName)
        {
            return _values.ContainsKey(propertyName);
        }//Contains
    }//PropertyCollection

    public class PropertyValueCollection : IEnumerable
    {
        private readonly List<object> _values;

        internal PropertyValueCollection(List<object> values)
        {
            _values = values;
        }//ctor

        public object this[int index] { get { return _values[index]; } }

        public int Count { get { return _values.Count; } }

        /// <summary>
        /// Null without values, the value itself with one, an array with more.
        /// </summary>
        public object Value
        {
            get
            {
                if (_values.Count == 0)
                    return null;
                return _values.Count == 1 ? _values[0] : _values.ToArray();
            }
        }//Value

        public IEnumerator GetEnumerator()
        {
            return _values.GetEnumerator();
        }//GetEnumerator
    }//PropertyValueCollection

    #endregion Properties

    #region Search

    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry _searchRoot;
        private readonly string _filter;
        private bool _disposed;

        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad)
            : this(searchRoot, filter, propertiesToLoad, SearchScope.Subtree)
        {
        }//ctor

        public DirectorySearcher(DirectoryEntry searchRoot, string filter, string[] propertiesToLoad, SearchScope scope)
        {
            _searchRoot = searchRoot;
            _filter = filter;
            PropertiesToLoad = new StringCollection();
            PropertiesToLoad.AddRange(propertiesToLoad);
            SearchScope = scope;
            Sort = new SortOption();
        }//ctor

        public SearchScope SearchScope { get; set; }

        public SortOption Sort { get; set; }

        /// <summary>
        /// The most results returned; 0 is no limit.
        /// </summary>
        public int SizeLimit { get; set; }

        /// <summary>
        /// Results per page of a paged search, which returns them all; 0 asks for one page.
        /// </summary>
        public int PageSize { get; set; }

        public StringCollection PropertiesToLoad { get; private set; }

        public SearchResultCollection FindAll()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().Name);
            DirectoryObject searchBase = DirectoryServer.Find(_searchRoot.Path);
            if (searchBase == null)
                throw new COMException("There is no such object on the server: " + _searchRoot.Path);
            IEnumerable<DirectoryObject> found = DirectoryServer.Search(searchBase, SearchScope, _filter);
            if (!string.IsNullOrEmpty(Sort.PropertyName))
            {
                Func<DirectoryObject, string> sortKey = e => e.Values(Sort.PropertyName).Select(v => v.ToString()).FirstOrDefault();
                found = Sort.Direction == SortDirection.Ascending
                    ? found.OrderBy(sortKey, StringComparer.OrdinalIgnoreCase)
                    : found.OrderByDescending(sortKey, StringComparer.OrdinalIgnoreCase);
            }
            if (PageSize == 0)
                found = found.Take(DirectoryServer.MaxPageSize);
            if (SizeLimit > 0)
                found = found.Take(SizeLimit);
            List<string> load = PropertiesToLoad.Cast<string>().ToList();
            return new SearchResultCollection(found.Select(e => new SearchResult(e.Path, new PropertyCollection(e, load))).ToList());
        }//FindAll

        /// <summary>
        /// The first result; null when nothing matches.
        /// </summary>
        public SearchResult FindOne()
        {
            using (SearchResultCollection all = FindAll())
            {
                return all.Count > 0 ? all[0] : null;
            }
        }//FindOne

        public void Dispose()
        {
            _disposed = true;
        }//Dispose
    }//DirectorySearcher

    public class SearchResult
    {
        internal SearchResult(string path, PropertyCollection properties)
        {
            Path = path;
            Properties = properties;
        }//ctor

        public string Path { get; private set; }

        public PropertyCollection Properties { get; private set; }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(Path);
        }//GetDirectoryEntry
    }//SearchResult

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private List<SearchResult> _results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            _results = results;
        }//ctor

        public int Count { get { return _results.Count; } }

        public SearchResult this[int index] { get { return _results[index]; } }

        public IEnumerator GetEnumerator()
        {
            return _results.GetEnumerator();
        }//GetEnumerator

        /// <summary>
        /// Releases the results; the collection is empty afterwards.
        /// </summary>
        public void Dispose()
        {
            _results = new List<SearchResult>();
        }//Dispose
    }//SearchResultCollection

    #endregion Search
}
