/*
 * Wraps an Active Directory user or group as an IPrincipal for the security layer. The static
 * Create overloads read the objectClass values and build an ADPrincipalUser for users or a plain
 * ADPrincipal for groups, and return null for anything else. SetValues then fills the type, short
 * name, long name and GUID from either a SearchResult or a DirectoryEntry. Property getters first
 * call LoadValues, which re-reads the entry through the parent ADSecNew only while the type is
 * still neither user nor group. Membership lists come from ADSI Groups/Members calls plus a
 * primaryGroupID lookup, are cached on the parent under the stored path, and are handed out as
 * ADPrincipals lists; SecurityResources supplies lazily created string resources and the logger.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

using Cobra.Common;
using APSecNew;
using Cobra.Common.UserManagement;
using log4net;

namespace Cobra.Security
{
    /// <summary>
    /// The stored path TheDN is this principal's identity: Equals and GetHashCode use it, and the
    /// parent's membership cache is keyed by it. Equality also requires the same runtime type, so
    /// an ADPrincipalUser never equals a plain ADPrincipal.
    /// </summary>
    [Guid("2524C00C-7926-42FC-B094-A1B470679E7F")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(false)]
    public class ADPrincipal : IPrincipal
    {
        #region ADPrincipal

        /// <summary>
        /// Computes a user's long name from display settings; it is read only inside SetValues.
        /// </summary>
        private readonly IDynamicUserLongNameHelper _dynamicUserLongNameHelper = new DynamicUserLongNameHelper();
        /// <summary>
        /// Distinguished Name (DN) is a unique basic ADS-Identifier
        /// except after Move of objects
        /// </summary>
        private readonly string TheDN;
        /// <summary>
        /// For users this is cut to at most 20 characters in SetValues; for groups it is the full
        /// sAMAccountName.
        /// </summary>
        private string TheShortName;
        private string TheLongName;
        /// <summary>
        /// Supplies directory entries, principal lookup, the membership cache and the user/group
        /// helper; it is internal so the nested classes can reach it through their own principal.
        /// </summary>
        internal ADSecNew parent;
        /// <summary>
        /// Also serves as the loaded flag: once it is user or group, LoadValues(false) returns
        /// without touching the directory.
        /// </summary>
        private PrincipalType TheTyp;
        /// <summary>
        /// Both flags are out values of GetAdLongName and decide whether a later SetValues call on
        /// the same instance retries the dynamic long name.
        /// </summary>
        private bool _dynamicUserLongNameParsed;
        private bool _dynamicUserLongNameSettingsExists;
        
        const string USER_IDENTIFIER = "user";
        const string GROUP_IDENTIFIER = "group";

        /// <summary>
        /// Bit mask (bit 15) tested against the GetUserFunktion result in ExternUser.
        /// </summary>
        public const int VALUE_APPCODE_EXTERNUSER = 32768;

        /// <summary>
        /// Cleared once a primaryGroupID search finds no users, so later GetMembers calls on this
        /// instance skip that search.
        /// </summary>
        private bool NeedsPrimaryGroupCheck = true;
        /// <summary>
        /// Guid.Empty means the GUID is not yet known; the ID getter then reads it from the
        /// directory entry.
        /// </summary>
        private Guid _gd = Guid.Empty;
	
        #region Create Methods

        /// <summary>
        /// Erstellt ein Objekt aus einem AD-Result Set. 
        /// </summary>
        /// <param name="DN">Distinguished Name oder alternativ NT-Login</param>
	    public static ADPrincipal Create(ADSecNew parent, string DN) 
        {
            // Resolves the name through parent.GetDirEntry and lets the DirectoryEntry overload
            // choose the concrete type, so the result can be null.
            return ADPrincipal.Create(parent, parent.GetDirEntry(DN));
        }//Create

        /// <summary>
        /// Erstellt ein Objekt aus einem AD-Result Set. 
        /// </summary>
        /// <param name="searchResult">Principal oder Exception wenn nicht erstellbar</param>
        public static ADPrincipal Create(ADSecNew parent, SearchResult searchResult)
        {
            // Dispatch on objectClass: "user" gives an ADPrincipalUser, "group" a plain
            // ADPrincipal; any other class returns null, so callers must check.
            string objCls = GetObjectClass(searchResult.Properties["objectClass"]);
            if (objCls == USER_IDENTIFIER) 
                return new ADPrincipalUser(parent, searchResult);
          
            if (objCls == GROUP_IDENTIFIER) 
                return new ADPrincipal(parent, searchResult);
            
            //Zu erstellender Principal nicht eindeutig identifiziert
            return null;
        }//Create

        /// <summary>
        /// Erstellt ein Objekt aus einem AD-Result Set. 
        /// </summary>
        /// <param name="searchResult">Principal oder Exception wenn nicht erstellbar</param>
        public static ADPrincipal Create(ADSecNew parent, DirectoryEntry directoryEntry)
        {
            string objCls = GetObjectClass(directoryEntry.Properties["objectClass"]);
            if (objCls == USER_IDENTIFIER) 
                return new ADPrincipalUser(parent, directoryEntry);

            if (objCls == GROUP_IDENTIFIER) 
                return new ADPrincipal(parent, directoryEntry);
       
            //Zu erstellender Principal nicht eindeutig identifiziert
            return null;
        }//Create

        /// <summary>
        /// Walks the values in order, skipping null and empty ones, and returns the first value
        /// that equals "user" or "group" ignoring case; for example top, person,
        /// organizationalPerson, user yields "user". It returns "" when neither occurs.
        /// </summary>
        private static string GetObjectClass(IEnumerable propertiesCollection)
        {
            foreach (Object enumValue in propertiesCollection)
            {
                string stringValue = (enumValue != null) ? enumValue.ToString() : null;
                if (!String.IsNullOrEmpty(stringValue))
                {
                    if (String.Compare(stringValue, USER_IDENTIFIER, StringComparison.InvariantCultureIgnoreCase) ==  0)
                        return USER_IDENTIFIER;

                    if (String.Compare(stringValue, GROUP_IDENTIFIER, StringComparison.InvariantCultureIgnoreCase) == 0)
                        return GROUP_IDENTIFIER;
                }
            }
            return  "";
        }
       
        /// <summary>
        /// objectGUID arrives as a byte array; if it is missing or cannot form a GUID, Guid.Empty
        /// is kept and ID later fetches the GUID from the directory.
        /// </summary>
        protected ADPrincipal(ADSecNew parent, SearchResult searchResult) 
        {
            try
            {
                _gd = new Guid((byte[])searchResult.Properties["objectGUID"][0]);
            }
            catch (Exception)
            {
                _gd = Guid.Empty;
            }

            this.parent = parent;
            // The ADsPath of the result becomes the identity and is later handed back to
            // parent.GetDirEntry to reopen the entry.
            TheDN = searchResult.Path;
            SetValues(searchResult);
        }//ctor

        /// <summary>
        /// This overload sets no GUID itself; SetValues copies directoryEntry.Guid.
        /// </summary>
        protected ADPrincipal(ADSecNew parent, DirectoryEntry directoryEntry) 
        {
            this.parent = parent;
            TheDN = directoryEntry.Path;
            SetValues(directoryEntry);
        }//ctor
        #endregion Create Methods

        void SetValues(object entry)
        {
            var resultEntry = entry as SearchResult;
            // A SearchResult takes precedence; only when the object is not one is it treated as a
            // DirectoryEntry, and only a DirectoryEntry updates _gd here.
            var adEntry = (resultEntry == null) ? entry as DirectoryEntry : null;
            if (adEntry != null)
                _gd = adEntry.Guid;

            IEnumerable propertiesCollection = null;
            if (resultEntry != null)
                propertiesCollection = resultEntry.Properties["objectClass"];
            else if (adEntry != null)
                propertiesCollection = adEntry.Properties["objectClass"];
            string objCls = GetObjectClass(propertiesCollection);

            // A class other than user or group yields typeInvalid, which makes every later
            // LoadValues(false) reload from the directory.
            TheTyp = (objCls == USER_IDENTIFIER) ? PrincipalType.typeUser :
                     (objCls == GROUP_IDENTIFIER) ? PrincipalType.typeGroup : PrincipalType.typeInvalid;

            if (TheTyp == PrincipalType.typeUser)
            {
                // Whichever source is present supplies the first value of the short-name
                // attribute; a missing attribute throws here.
                if (adEntry != null) TheShortName = adEntry.Properties[_ShortNameProperyName][0].ToString();
                if (resultEntry != null) TheShortName = resultEntry.Properties[_ShortNameProperyName][0].ToString();
                // Example: a 24-character sAMAccountName is logged as a warning and keeps only its
                // first 20 characters.
                if (TheShortName.Length > 20)
                {
                    if (ADSecNew.Log.IsWarnEnabled) ADSecNew.Log.Warn(@"Kürzel ist länger als 20 Zeichen: " + TheShortName);
                    TheShortName = TheShortName.Substring(0, 20);
                }

                // Dynamische Longname in kombination mit Settings über ein Anzeigefeld
                if (_dynamicUserLongNameHelper != null)
                {
                    // CN feeds the helper as the common-name fallback; a missing CN throws when it
                    // is indexed.
                    var adCommonName = "";
                    if (adEntry != null) adCommonName = adEntry.Properties["CN"][0].ToString();
                    if (resultEntry != null)
                        adCommonName = resultEntry.Properties["CN"][0].ToString();

                    // On the first load the helper computes the long name; on a reload an existing
                    // name is kept unless the earlier attempt did not parse while settings exist,
                    // in which case it is computed again.
                    if (String.IsNullOrWhiteSpace(TheLongName))
                    {
                        TheLongName = _dynamicUserLongNameHelper.GetAdLongName(entry, adCommonName, out _dynamicUserLongNameParsed,
                                                                               out _dynamicUserLongNameSettingsExists);
                    }
                    else
                    {
                        // Flag DynamicUSerLongNameParsed nicht gesetzt und ein Fehler hat den Defaultnamen aus CN verwendet. Nachholen wenn möglich!
                        if (!_dynamicUserLongNameParsed && _dynamicUserLongNameSettingsExists)
                        {
                            TheLongName = _dynamicUserLongNameHelper.GetAdLongName(entry, adCommonName, out _dynamicUserLongNameParsed,
                                                                                   out _dynamicUserLongNameSettingsExists);
                        }
                    }
                }
                else
                {
                    if (adEntry != null) TheLongName = adEntry.Properties["CN"][0].ToString();
                    if (resultEntry != null)
                        TheLongName = resultEntry.Properties["CN"][0].ToString();
                }

                //Spezialfall Dynamische Longnamenbildung deaktiviert
                if (_dynamicUserLongNameHelper != null &&  _dynamicUserLongNameHelper.ReadDynamicUserLongnameSettingsDeaktivated()) 
                {
                    if (adEntry != null) TheLongName = adEntry.Properties["CN"][0].ToString();
                    if (resultEntry != null) TheLongName = resultEntry.Properties["CN"][0].ToString();
                }
            }
            else
            {
                // Groups and typeInvalid entries take sAMAccountName unshortened and CN as the
                // long name.
                if (adEntry != null)
                {
                    TheShortName = adEntry.Properties["sAMAccountName"][0].ToString();
                    TheLongName = adEntry.Properties["CN"][0].ToString();
                }
                if (resultEntry != null)
                {
                    TheShortName = resultEntry.Properties["sAMAccountName"][0].ToString();
                    TheLongName = resultEntry.Properties["CN"][0].ToString();
                }
            }
        }//SetValues

        /// <summary>
        /// With forceReload false this is a no-op once the type is known; forcing re-reads all
        /// values through a fresh ADEntry.
        /// </summary>
        internal void LoadValues(bool forceReload)
        {
            if (!forceReload)
            {
                //if this Property is loaded, all others are too
                if (TheTyp == PrincipalType.typeGroup)
                    return;
                if (TheTyp == PrincipalType.typeUser)
                    return;
            }
            // The entry is disposed after use; SetValues copies the values it needs out of it.
            using (DirectoryEntry entry = this.ADEntry)
            {
                SetValues(entry);
            }
        }//LoadValues


        /// <summary>
        /// Der Principal aus AD
        /// </summary>
        public DirectoryEntry ADEntry 
        {
            get 
            {
                // A null or empty path throws NullReferenceException; otherwise the entry comes
                // from the parent for every access.
                if (TheDN == null || TheDN.Length == 0)
                    throw new NullReferenceException("Distinguished Name not set");

                return parent.GetDirEntry(TheDN);
            }//ADEntry
        }//ADEntry

        #region Groups (LDAP method)
        /// <summary>
        /// Gibt alle Groups zurück in denen dieser Principal Mitglied ist
        /// </summary>
        private ArrayList GetGroups()
        {
            // Returns group principals the user belongs to directly, plus the primary group.
            ArrayList groups = new ArrayList();
            DirectoryEntry localEntry = ADEntry;

            // Invokes the ADSI Groups method on the native object; each returned item is wrapped
            // in a DirectoryEntry, and only objects with schema class "group" become principals
            // through parent.GetPrincipal.
            IEnumerable GroupsInterfaceArray = (IEnumerable)localEntry.Invoke("Groups");
            foreach (var dsGroup in GroupsInterfaceArray)
            {
                DirectoryEntry oGroup = new DirectoryEntry(dsGroup);
                if (oGroup.SchemaClassName == GROUP_IDENTIFIER)
                    groups.Add(parent.GetPrincipal(oGroup));
            }

            //primaryGroup  can not be included in Members-attribute 
            try
            {
                // The primary group is not returned by the Groups call, so it is resolved from the
                // numeric primaryGroupID and added only if not already listed. Any failure, such
                // as a missing attribute or an unparsable value, is logged and the list is
                // returned without it.
                int primaryGroupID = Int32.Parse(localEntry.Properties["primaryGroupID"][0].ToString());
                ADPrincipal g = parent.PrimaryGroupIDToADPrincipal(primaryGroupID);
                if (g != null)
                    ADUtil.AddToArrListIfNotYetMember(groups, g);
            }
            catch (Exception ex)
            {
                ADSecNew.Log.Error("primaryGroupID from User " + this.TheShortName + " failed", ex);
            }
            return groups;
        }//GetGroups

        /// <summary>
        ///  Performance!
        ///  Gibt alle User zurück die Mitglied in dieser Gruppe sind
        /// </summary>
        internal ArrayList GetMembers(bool bUsersOnly)
        {
            // Collects direct members, adds users whose primary group this is, and returns the
            // list sorted.
            ArrayList aResult = new ArrayList();
            DirectoryEntry localEntry = ADEntry;
            // Users are included only when parent.IsUserDisabled is false; groups are included
            // only when bUsersOnly is false; other classes are ignored, and each wrapper is
            // disposed after it has been resolved.
            IEnumerable membersInterfaceArray = (IEnumerable)localEntry.Invoke("Members");
            foreach (var dsMember in membersInterfaceArray)
            {
                DirectoryEntry oMember = new DirectoryEntry(dsMember);
                switch (oMember.SchemaClassName)
                {
                    case USER_IDENTIFIER:
                        if (!parent.IsUserDisabled(oMember))
                        {
                            ADPrincipal p = parent.GetPrincipal(oMember);
                            aResult.Add(p);
                        }
                        break;

                    case GROUP_IDENTIFIER:
                        if (!bUsersOnly)
                        {
                            ADPrincipal p = parent.GetPrincipal(oMember);
                            aResult.Add(p);
                        }
                        break;
                }
                oMember.Dispose();
            }//foreach (var dsMember in membersInterfaceArray)
            localEntry.Dispose();

            // The cast goes through the interface so the type is loaded first. The Members call
            // does not list users whose primary group this group is, so groups run a second search
            // by primaryGroupID until one comes back empty.
            if (((IPrincipal)this).Typ == PrincipalType.typeGroup &&
                        this.NeedsPrimaryGroupCheck )
            {
                //check  for Memberships by primaryGroup-Attribute 
                //see http://support.microsoft.com/default.aspx?scid=KB;en-us;Q297951
                //or RFC2307
                int primaryGroupID = parent.PrimaryGroupIDFromADPrincipal(this);
                // If primaryGroupID<0 the group has no memebers? ...member Filter does not work 
                if (primaryGroupID >= 0)
                {
                    var findbase =  parent.GetDirEntry(null);

                    // Example: for ID 1105 the filter is "(&" followed by the user filter from
                    // ADUtil.BuildFindString, then "(primaryGroupID=1105))".
                    string filter = new StringBuilder()
                            .AppendFormat("(&{0}(primaryGroupID={1}))"
                            , ADUtil.BuildFindString(PrincipalType.typeUser)
                            , primaryGroupID.ToString())
                            .ToString();
                    SearchResultCollection res = null;
                    DirectorySearcher searcher = null;
                    try
                    {
                        // Subtree search from the base returned by GetDirEntry(null), loading only
                        // the UserProps attributes.
                        searcher = new DirectorySearcher(findbase, filter, UserProps, SearchScope.Subtree);
                        if (ADSecNew.Log.IsInfoEnabled) ADSecNew.Log.Info("primaryGroupID Search (Group:" + this.ShortName + "): " + filter);
                        res = searcher.FindAll();
                        if (res != null && res.Count != 0)
                        {
                            foreach (SearchResult sr in res)
                            {
                                ADPrincipal u = parent.GetPrincipal(sr);
                                // Returns true only when the user was not yet in the list, so
                                // members already found through the Members call are not
                                // duplicated. Users found this way are not passed to
                                // IsUserDisabled.
                                if (ADUtil.AddToArrListIfNotYetMember(aResult,u))
                                {
                                    if (ADSecNew.Log.IsDebugEnabled) ADSecNew.Log.Debug(" User Added (primaryGroupID) " + u.ShortName);
                                }
                            }
                        }
                        else
                            NeedsPrimaryGroupCheck = false;
                    }
                    finally
                    {
                        if (res != null) res.Dispose();
                        if (searcher != null) searcher.Dispose();
                        findbase.Dispose();
                    }
                }
            }//primaryGroupID
           
            if (ADSecNew.Log.IsDebugEnabled)  ADSecNew.Log.Debug("GetMembers returns list with " + aResult.Count.ToString() + " Members");
            // Sorted through ADUtil; the Members getter caches this sorted list.
            ADUtil.SortPrincipalList(aResult);
            return aResult;
        }//GetMembers
        #endregion  Groups/Member (LDAP method)

        #region IPrincipal
        public string ShortName 
        {
            get
            {
                this.LoadValues(false);
                return TheShortName;
            }//Get
        }//ShortName

        public string LongName 
        {
            get
            {
                this.LoadValues(false);
                return TheLongName;
            }//Get
        }//LongName

        public Guid ID 
        {
            get 
            {
                // The GUID is fetched from the directory only while it is still unknown; later
                // calls return the stored value.
                if (_gd == Guid.Empty)
                {
                    this.LoadValues(false);
                    _gd = this.ADEntry.Guid;
                }
                return _gd;
            }//Get
        }//ID
	
        public IExtendedProperties ExtendedProperties 
        {
            get 
            {
                this.LoadValues(false);
                // Each access builds a new wrapper that holds only a reference to this principal.
                return new ExtendedPropertiesPrivate(this);
            }//Get
        }//ExtendedProperties

        /// <summary>
        /// Only users may ask and only groups may be asked. The check uses group.Members, which
        /// lists direct user members and primary-group users but no nested groups, and matches by
        /// Equals, that is by runtime type and path.
        /// </summary>
        public bool IsMemberOf(IPrincipal group) 
        {
            this.LoadValues(false);
            if (this.TheTyp != PrincipalType.typeUser)
                throw new MemberAccessException("IsMemberOf is only allowed for User-Objects");

            if (group == null || group.Typ != PrincipalType.typeGroup)
                throw new ArgumentOutOfRangeException("group", group,"must be a valid Group-Object");

	        return group.Members.Cast<IPrincipal>().Any(member => this.Equals(member));
        }//IsMemberOf

        /// <summary>
        /// A null user gives false. Otherwise membership is required, and when a helper exists bit
        /// 0 of GetUserFunktion for the user and this group decides: 5 gives 5 &amp; 1 = 1, so
        /// admin; 4 gives 0, so not. Without a helper, membership alone counts as admin. IsMemberOf
        /// throws when the user is not a user or this is not a group.
        /// </summary>
        public bool IsGroupAdmin(IPrincipal user)
        {
            if (user == null)
                return false;
            bool isMemberOf = user.IsMemberOf(this);
            if (isMemberOf && parent.userAndGroupHelper != null)
                return (parent.userAndGroupHelper.GetUserFunktion(user.ID, this.ID) & 1) == 1;
            return isMemberOf;
        }//IsGroupAdmin

        /// <summary>
        /// Skips both the membership test and the helper null check, so the caller must already
        /// know the user is a member and that the helper exists.
        /// </summary>
        protected bool IsGroupAdmin_NoCheck(Guid userGD)
        {
            return (parent.userAndGroupHelper.GetUserFunktion(userGD, this.ID) & 1) == 1;
        }//IsGroupAdmin

        /// <summary>
        /// Users only. The list is cached on the parent under TheDN; Groups and Members share that
        /// cache, which works because one path belongs either to a user or to a group.
        /// </summary>
        public IPrincipals Groups
        {
            get
            {
                this.LoadValues(false);
                if (this.TheTyp != PrincipalType.typeUser)
                    throw new MemberAccessException("Members is only allowed for Group-Object");

                ADPrincipals P = parent.MembersOrGroupsCache(this.TheDN);
                if (P != null) return P;

                // Only groups also listed in parent._ConfGroups are kept, and the kept list is
                // sorted before it is cached.
                ArrayList GroupCopy = ADUtil.CreateInterSectionList(parent._ConfGroups, this.GetGroups());
                P = new ADPrincipals(ADUtil.SortPrincipalList(GroupCopy));

                parent.MembersOrGroupsCache(this.TheDN, P);
                return P;
            }//Get
        }//Groups

        /// <summary>
        /// Groups only; returns user members, and later calls get the cached list while the parent
        /// holds it.
        /// </summary>
        IPrincipals IPrincipal.Members
        {
            get
            {
                this.LoadValues(false);
                if (this.TheTyp != PrincipalType.typeGroup)
                    throw new MemberAccessException("Members is only allowed for group Objects");

                ADPrincipals list = parent.MembersOrGroupsCache(this.TheDN);
                if (list != null)
                    return list;
                list = new ADPrincipals(GetMembers(true));
                parent.MembersOrGroupsCache(this.TheDN, list);
                return list;
            }
        }//IPrincipal.Members
        #endregion

        #region additional Stuff
        /// <summary>
        /// Explicit interface member that loads values first; the class's own code casts to
        /// IPrincipal to get that loading.
        /// </summary>
        PrincipalType IPrincipal.Typ 
        {
            get 
            {
                this.LoadValues(false);
                return TheTyp;
            }//Get
        }//Typ

        public override bool Equals(Object obj) 
        {
            if (obj == null) return false;
            if (obj.GetType() != this.GetType()) 
                return false;
            return(string.Equals (this.TheDN,  ((ADPrincipal)obj).TheDN));
        }//Equals

        public override int GetHashCode() 
        {
            return TheDN.GetHashCode();
        }//GetHashCode

        public override String ToString()
        {
            return "Principal: " + TheDN;
        }//ToString

        /// <summary>
        /// Attribute that supplies user short names; it is static and writable, so changing it
        /// affects every later SetValues call.
        /// </summary>
        internal static string _ShortNameProperyName = @"sAMAccountName";

        /// <summary>
        /// Attributes loaded by the primary-group search and refreshed into user entries created
        /// from a DirectoryEntry.
        /// </summary>
        private static string[] UserProps = new string[]{"distinguishedName",
														 "sAMAccountName",
														 "CN",
														 "userAccountControl",
														 "objectGUID",
														 "sn","givenName","mail",
														 "telephoneNumber",
														 "streetAddress",
														 "postOfficeBox",
														 "postalCode",
														 "l",
														 "co",
														 "homePhone",
														 "mobile",
														 "facsimileTelephoneNumber",
                                                          "objectClass"
                                                        };
        #endregion
        #endregion ADPrincipal

        #region User
        private class ADPrincipalUser : ADPrincipal, IPrincipalUser
        {

            #region User

            public ADPrincipalUser(ADSecNew parent,SearchResult searchResult)
                :base (parent,searchResult) { }//ctor
       

            public ADPrincipalUser(ADSecNew parent,DirectoryEntry directoryEntry)
                :base (parent,directoryEntry) 
            {
                // Runs after the base constructor has already read the names from the entry; it
                // loads the listed attributes into the entry's property cache for later reads.
                directoryEntry.RefreshCache(UserProps);
            }//ctor

            #endregion User

            #region IPrincipalUser
            public bool ExternUser
            {
                // Example: a function value of 32769 gives 32769 & 32768 = 32768, so true.
                // Guid.Empty is passed in place of a group ID, and without a helper the result is
                // false.
                get { return this.parent.userAndGroupHelper != null && 
                    (this.parent.userAndGroupHelper.GetUserFunktion(this.ID, Guid.Empty) & VALUE_APPCODE_EXTERNUSER) == VALUE_APPCODE_EXTERNUSER; }//get
            }//ExternUser

            public IPrincipals AdminGroups
            {
                get
                {
                    // Builds a new list on each access from the configured, cached Groups, keeping
                    // those where bit 0 is set for this user; membership is already known, so the
                    // unchecked test is used.
                    ADPrincipals P = new ADPrincipals();
                    ADPrincipals groups = (ADPrincipals)this.Groups;
                    for (int i = 0; i < groups.Count; i++)
                    { 
                       if (((ADPrincipal)groups[i]).IsGroupAdmin_NoCheck(this.ID))
                            P.Add(groups[i]);
                    }
                    return P;
                }//Get
            }//AdminGroups
            #endregion IPrincipalUser
        }//ADPrincipalUser
        #endregion User

        #region ExtendedProperties
        /// <summary>
        /// Minimal extended-property view of a principal: the native ADSI object and a single
        /// "LoggedIn" value.
        /// </summary>
        private class ExtendedPropertiesPrivate: IExtendedProperties
        {
            ADPrincipal Parent; 
	
            public ExtendedPropertiesPrivate(ADPrincipal Parent)
            {
                this.Parent = Parent;
            }

            public Object ADSIObject
            {
                get
                {
                    // Asks the parent for the entry by path on each access and returns its native
                    // ADSI object.
                    return this.Parent.parent.GetDirEntry(this.Parent.TheDN).NativeObject;
                }//Get
            }//ADSIObject

            public object this[string Key]
            {
                get
                {
                    // Only the exact key "LoggedIn" on a user with a helper returns the raw
                    // GetUserFunktion value; every other key gives null, and the setter discards
                    // what it is given.
                    if (Key == "LoggedIn" && ((IPrincipal)this.Parent).Typ == PrincipalType.typeUser && this.Parent.parent.userAndGroupHelper != null)
                        return  this.Parent.parent.userAndGroupHelper.GetUserFunktion(this.Parent.ID, Guid.Empty);
                    return null;
                }//Get
                set { }
            }//this[string]
        }//ExtendedPropertiesPrivate
        #endregion ExtendedProperties
    }//ADPrincipal
    
    #region ADPrincipals
    [Guid("CE1CC00C-19D8-4fdb-8706-444AF89431BC"), ProgId("APSecurity12.ADPrincipals")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(false)]
    class ADPrincipals : IPrincipals
    {
        ArrayList Arr = new ArrayList();
	

        public ADPrincipals() { }//ctor

        /// <summary>
        /// Drops null items and anything that is not an ADPrincipal; Add below does no such
        /// filtering.
        /// </summary>
        internal ADPrincipals(IEnumerable initArr)
        {
            foreach (IPrincipal n in initArr)
            {
                if (n != null && n is ADPrincipal)
                    Arr.Add(n);
            }
        }//ADPrincipals

        [ComVisible(false)]	
        internal void Add(IPrincipal newMember)
        {
            Arr.Add(newMember);
        }//Add

        public int Count{get{return Arr.Count;}}
        
        public IPrincipal this[int Index]{get{return (IPrincipal)Arr[Index];}}
        
        public Object _NewEnum{get{return this.GetEnumerator();}}

        /// <summary>
        /// For propGuid, a string that is not a GUID returns null instead of throwing. Otherwise
        /// PrincipalSearcher looks through this list, and when nothing is found a WarningException
        /// is logged at debug level and thrown.
        /// </summary>
        public IPrincipal Find(string nameOrGuid, PropertyKind whatProperty)
        {
            Guid gd = Guid.Empty;
            if (whatProperty == PropertyKind.propGuid)
            {
                try
                {
                    gd = new Guid(nameOrGuid);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            IPrincipal P = new PrincipalSearcher(this, nameOrGuid, whatProperty).GetRes;
            if (P == null)
            {
                WarningException ex = new WarningException(SecurityResources.Format("ERR_Principal_S_Not_Found", new object[] { nameOrGuid }));
                SecurityResources.Log.Debug(null, ex);
                throw ex;
            }
            return P;    // Found
        }//Find

        public System.Collections.IEnumerator GetEnumerator()
        {
            return Arr.GetEnumerator();
        }//GetEnumerator
    }//ADPrincipals
    #endregion ADPrincipals

    #region GlobalUtils
	
    class SecurityResources
    {
        static System.Resources.ResourceManager TheResMan;

        public static System.Resources.ResourceManager ResMan
        {
            get
            {
                if (TheResMan == null)
                {
                    try
                    {
                        // A failure to build the resource manager is logged as fatal and rethrown,
                        // so the next access tries again.
                        TheResMan = new System.Resources.ResourceManager("Cobra.APSecAD.Properties.Strings", Assembly.GetExecutingAssembly());
                    }
                    catch (Exception e)
                    {
                        Log.Fatal("Error Loading String Resources", e);
                        throw;
                    }
                }
                return TheResMan;
            }//Get
        }//ResMan

        static ILog MyLogger;

        internal static ILog Log
        {
            get
            {
                if (MyLogger == null)
                {
                    // The first use of the logger applies the log4net XML configuration and then
                    // fetches the named logger.
                    log4net.Config.XmlConfigurator.Configure();
                    MyLogger = LogManager.GetLogger("cobra.CJ.APSecAD");
                }
                return MyLogger;
            }//Get
        }//Log

        public static string Res(string idx)
        {
            return ResMan.GetString(idx);
        }//Res

        /// <summary>
        /// The key is looked up as a resource; if the lookup throws or returns empty, the key
        /// itself is used as the format string. Example: Format("ERR_Principal_S_Not_Found", "abc")
        /// uses the resource text with "abc" inserted, or the bare key when no resource exists.
        /// </summary>
        public static string Format(string fmt, params Object[] args)
        {
            string res = null;
            try
            {
                res = Res(fmt);
            }
            catch (Exception) { }
            if (string.IsNullOrEmpty(res))
                res = fmt;
            return new StringBuilder().AppendFormat(res, args).ToString();
        }//Format

        /// <summary>
        /// Logs at error level, then throws the same exception object it was given.
        /// </summary>
        public static void LogAndThrow(object message, Exception ex)
        {
            Log.Error(message, ex);
            throw ex;
        }

    }//SecurityResources
    #endregion GlobalUtils
}//namespace
