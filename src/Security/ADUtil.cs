using System;
using System.Collections;
using System.DirectoryServices;
using System.Text;

using ActiveDs;
using APSecNew;

namespace Cobra.Security 
{
    #region ADUtil 

    /// <summary>
    /// Some usefull Methods for dealing with Active Directory Services
    /// </summary>
    internal sealed class ADUtil {
        private ADUtil() {}

        private static ADPrincipalComparer ThePrincipalSorter = new ADPrincipalComparer();

        #region Inner class ADPrincipalComparer

        /// <summary>
        /// Orders principals by LongName with an ordinal-free culture comparison; a null or
        /// non-ADPrincipal entry sorts before everything, but two nulls still return -1, so null
        /// entries are not guaranteed a stable place.
        /// </summary>
        private class ADPrincipalComparer : IComparer 
        {
            public int Compare(object x, object y) 
            {
                ADPrincipal p1	= x as ADPrincipal;
                ADPrincipal p2	= y as ADPrincipal;

                if (p1==null)	return -1;
                if (p2==null)	return  1;
            
                // Throws if p1.LongName is null; a null LongName on p2 compares as greater than
                // any string.
                return p1.LongName.CompareTo(p2.LongName);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// adds the given DirectoryPrincipal to the given list if it is not 
        /// yet a member of it
        /// </summary>
        /// <param name="list">reference to the list</param>
        /// <param name="userOrGroup">DirectoryPrincipal to add</param>
        /// <returns>true if it has been added, else false</returns>
        public static bool AddToArrListIfNotYetMember(ArrayList list, ADPrincipal userOrGroup) 
        {
            foreach(Object o in list) 
            {
                // Reference equality only: a second ADPrincipal object describing the same
                // directory object is treated as a different member and gets added.
                if (o==userOrGroup) return false;
            }
            // Linear scan before adding, so building a list of n principals this way costs O(n²)
            // comparisons.
            list.Add(userOrGroup);
            return true;
        }

        /// <summary>
        /// proofs if a DirectoryPrincipal is a member of the given list
        /// </summary>
        /// <param name="list">reference to the list</param>
        /// <param name="userOrGroup">principal  proof for</param>
        /// <returns></returns>
        public static bool IsMember(ArrayList list, ADPrincipal userOrGroup) 
        {
            foreach(Object o in list) 
            {
                // Same reference comparison as AddToArrListIfNotYetMember; equal-valued but
                // distinct instances are not found.
                if (o==userOrGroup) return true;
            }
            return false;
        }

        /// <summary>
        /// merges a list of DirectoryPrinciples to another
        /// @see AddIfNewToArray
        /// </summary>
        /// <param name="listBase">reference to the list to merge to</param>
        /// <param name="listToMerge">list to merger from</param>
        public static void MergeToArrListIfNotYetMember(ArrayList listBase, ArrayList listToMerge) 
        {
            // Every element of listToMerge must be an ADPrincipal or null, otherwise the cast in
            // the foreach throws InvalidCastException.
            foreach(ADPrincipal principal in listToMerge) 
            {
                AddToArrListIfNotYetMember(listBase, principal);
            }
        }

        /// <summary>
        /// sorts the given list by the DirectoryPrincipal.DisplayName
        /// </summary>
        /// <param name="list">reference to the list</param>
        /// <returns></returns>
        public static ArrayList SortPrincipalList(ArrayList list) 
        {
            // Sorts in place and returns the same instance, so callers holding the list see it
            // reordered.
            list.Sort(ThePrincipalSorter);
            return list;
        }

        /// <summary>
        /// creates an intersection list 
        /// the new list contains only members who are in both lists
        /// </summary>
        /// <param name="list1">input list 1</param>
        /// <param name="list2">input list 2</param>
        /// <returns>the new list</returns>
        public static ArrayList CreateInterSectionList(ArrayList list1, ArrayList list2) 
        {
            ArrayList intersectionList = new ArrayList();
            // Keeps the order and duplicates of list1; cost is O(len1 × len2) because each lookup
            // scans list2.
            foreach(ADPrincipal principal1 in list1) 
            {
                if (ADUtil.IsMember(list2, principal1)) 
                {
                    intersectionList.Add(principal1);
                }
            }
            return intersectionList;
        }

        /// <summary>
        /// Escapes a Guid string representation so that we can safely use
        /// it in a search filter without injection.
        /// </summary>
        /// <param name="theGuid">Guid to be escaped</param>
        /// <returns>escaped guid</returns>
        /// <example>ADUtil.ADEscape(guid) </example>
        public static string ADEscape(Guid theGuid) 
        {
            StringBuilder strAll = new StringBuilder();
            // ToByteArray yields the little-endian in-memory layout, which is the byte order
            // objectGUID is stored in, so the filter matches the binary attribute rather than the
            // textual GUID form. For example 16 bytes become 48 characters like \01\AB…
            foreach (byte b in theGuid.ToByteArray()) 
            {
                strAll.Append(@"\").Append(b.ToString("X2"));
            }
            return strAll.ToString();
        }

        /// <summary>
        /// builds the search string 
        /// </summary>
        /// <param name="nameOrGuid"></param>
        /// <param name="whatattribute"></param>
        /// <returns></returns>
        public static string BuildFindString(object nameOrGuid, PropertyKind whatattribute) 
        {
            const string ldapAccountName		="sAMAccountName";
            const string ldapObjectGuidName	="objectGUID";
            const string ldapCommonName		="CN";

            StringBuilder sb = new StringBuilder();

            switch(whatattribute) {
                case PropertyKind.Guid:
                    if (nameOrGuid is Guid)	
                        return sb.AppendFormat("({0}={1})", ldapObjectGuidName, ADEscape((Guid) nameOrGuid)).ToString();
                    // A non-Guid value is parsed from its string form; a malformed string throws
                    // FormatException and null throws NullReferenceException.
                    return sb.AppendFormat("({0}={1})"	, ldapObjectGuidName , ADEscape(new Guid(nameOrGuid.ToString()))).ToString();
                    
                case PropertyKind.LongName:
                    // Values are escaped so that characters such as ( ) * cannot alter the filter
                    // structure; null input reaches ToString and throws.
                    return sb.AppendFormat("({0}={1})"	, ldapCommonName		, EscapeFilterValue(nameOrGuid.ToString())).ToString();
                    
                case PropertyKind.ShortName:
                    return sb.AppendFormat("({0}={1})"	, ldapAccountName			, EscapeFilterValue(nameOrGuid.ToString())).ToString();

                default:
                    throw new ArgumentOutOfRangeException("whatattribute", whatattribute, "only LongName,ShortName,Guid is valid");
            }
        }

        /// <summary>
        /// build the find string for 
        /// PrincipalType.Group
        /// PrincipalType.User
        /// </summary>
        /// <param name="whatPrincipal"></param>
        /// <returns></returns>
        public static string BuildFindString(PrincipalType whatPrincipal) 
        {
            // Bitwise-AND rule (…803) excludes groups with bit 1 set, bitwise-OR rule (…804)
            // requires at least one of bits 2, 4 or 8 in groupType.
            if (whatPrincipal==PrincipalType.Group)	return "(&(!(groupType:1.2.840.113556.1.4.803:=1))(groupType:1.2.840.113556.1.4.804:=14))";
            // Matches normal user accounts by samAccountType and, via the bitwise-AND rule on
            // userAccountControl, drops accounts whose disable bit is set.
            if (whatPrincipal==PrincipalType.User)	return "(&(samAccountType=805306368)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))";

            throw new ArgumentOutOfRangeException("whatPrincipal", whatPrincipal, "only PrincipalType.Group or PrincipalType.User is valid");
        }

        /// <summary>
        /// proove if the given user is enabled(active)
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public static bool IsPrincipalEnabled(DirectoryEntry user) 
        {
            // Null counts as disabled; an entry without userAccountControl counts as enabled.
            if (user==null) return false;
            // important for later checking if the users password has expired
            // active explains it 
            if (user.Properties.Contains("userAccountControl") &&  
                ((int)user.Properties["userAccountControl"][0] & (int)ADS_USER_FLAG_ENUM.ADS_UF_ACCOUNTDISABLE) != 0 ) 
                return false;

            return true;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// escapes the special characters of a search filter value
        /// </summary>
        /// <param name="value">value to escape</param>
        /// <returns>escaped value</returns>
        private static string EscapeFilterValue(string value) 
        {
            // Null and empty are returned unchanged, so a null value yields a filter with nothing
            // after '='.
            if (string.IsNullOrEmpty(value)) return value;

            StringBuilder sb = new StringBuilder();
            foreach (char c in value) 
            {
                switch (c) 
                {
                    // The backslash must become \5c so that the escape sequences emitted for the
                    // other characters are not misread.
                    case '\\':	sb.Append(@"\5c");	break;
                    case '*':	sb.Append(@"\2a");	break;
                    case '(':	sb.Append(@"\28");	break;
                    case ')':	sb.Append(@"\29");	break;
                    case '\0':	sb.Append(@"\00");	break;
                    default:	sb.Append(c);		break;
                }
            }
            return sb.ToString();
        }

        #endregion
    }


    #endregion

    #region PrincipalSearcher

    /// <summary>
    /// provides searching of principals in an iterator
    /// </summary>
    internal sealed class PrincipalSearcher {
        private IEnumerable it;
        /// <summary>
        /// Stays null when nothing matched; GetRes exposes it.
        /// </summary>
        private IPrincipal result = null;

        /// <summary>
        /// the principal if found, else null
        /// </summary>
        public IPrincipal GetRes
        {
            get { return result; }
        }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="it">iterator to search in</param>
        /// <param name="nameOrGuid">name to search</param>
        /// <param name="whatProperty">kind of name</param>
        public PrincipalSearcher(System.Collections.IEnumerable it, string nameOrGuid, PropertyKind whatProperty) 
        {
            this.it	= it;

            Guid g=Guid.Empty;
            // A Guid string that fails to parse is swallowed and leaves g empty, which disables
            // the Guid search below.
            if (whatProperty == PropertyKind.Guid)
            {
                try
                {
                    g = new Guid(nameOrGuid);
                }
                catch(Exception )
                {
                }
            }
            // PropertyKind is tested as flags, so several kinds may be combined; lookups run in
            // the fixed order LongName, ShortName, Guid and stop at the first hit.
            if ((whatProperty & PropertyKind.LongName) != 0)
                result = FindFirstByLongName(nameOrGuid);

            if (result == null && (whatProperty&PropertyKind.ShortName)!=0)
                result = FindFirstByShortName(nameOrGuid);

            // Guid.Empty is never searched for, even if a principal has an empty ID.
            if (result == null && (whatProperty&PropertyKind.Guid)!=0 && g!= Guid.Empty)
                result = FindFirstByID(g);
        }

        #region Private Methods

        private IPrincipal FindFirstByShortName(string shortname) 
        {
            // Exact, case-sensitive match; the enumerable is walked again for each kind searched,
            // so it must be re-enumerable.
            foreach (IPrincipal p in it) 
            {
                if (p!=null && p.ShortName.Equals(shortname))	
                    return p; // found it
            }
            return null; // not found
        }

        /// <summary>
        /// finds the first principal by its longname
        /// </summary>
        /// <param name="longname">longname to find</param>
        /// <returns></returns>
        private IPrincipal FindFirstByLongName(string longname) 
        {
            foreach (IPrincipal p in it) 
            {
                // A principal whose LongName is null throws here instead of being skipped.
                if (p!=null && p.LongName.Equals(longname))		return p; // found
            }
            return null; // not found
        }

        /// <summary>
        /// finds the first Princpal by its id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private IPrincipal FindFirstByID(Guid id) 
        {
            foreach (IPrincipal p in it) 
            {
                if (p!=null && p.ID==id)	return p; // found
            }
            return null; // not found
        }
        #endregion
    }

    #endregion
}
