using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace Cobra.Security
{
    #region Principalcache

    /// <summary>
    /// Hands out one ADPrincipal per directory path, so principals of one ADSecNew can be compared
    /// by reference.
    /// </summary>
    internal class Principalcache
    {
        private readonly ADSecNew _parent;
        private readonly Dictionary<string, ADPrincipal> _principals = new Dictionary<string, ADPrincipal>();

        public Principalcache(ADSecNew parent)
        {
            _parent = parent;
        }//ctor

        /// <summary>
        /// The principal of that result's path; null for what is neither user nor group.
        /// </summary>
        public ADPrincipal this[SearchResult searchResult]
        {
            get { return Get(searchResult.Path, () => ADPrincipal.Create(_parent, searchResult)); }
        }//this[]

        /// <summary>
        /// The principal of that entry's path; null for what is neither user nor group.
        /// </summary>
        public ADPrincipal this[DirectoryEntry directoryEntry]
        {
            get { return Get(directoryEntry.Path, () => ADPrincipal.Create(_parent, directoryEntry)); }
        }//this[]

        /// <summary>
        /// True when that instance was handed out by this cache.
        /// </summary>
        public bool ContainsValue(object principal)
        {
            foreach (ADPrincipal p in _principals.Values)
            {
                if (ReferenceEquals(p, principal))
                    return true;
            }
            return false;
        }//ContainsValue

        private ADPrincipal Get(string path, Func<ADPrincipal> create)
        {
            ADPrincipal principal;
            if (_principals.TryGetValue(path, out principal))
                return principal;
            principal = create();
            if (principal != null)
                _principals.Add(path, principal);
            return principal;
        }//Get
    }//Principalcache

    #endregion Principalcache
}
