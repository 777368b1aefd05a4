using System;
using System.Collections;
using System.Collections.Generic; 
using System.Text; 
using System.IO; 
using System.Xml.Serialization; 
using System.Reflection;
using System.Runtime.InteropServices; 

using System.ComponentModel; 
using System.DirectoryServices;
using System.Collections.Specialized;
using log4net;

using Cobra.Security;
using APSecNew;
using APSecAD;
using APModuleManagerModuleLib;
using APSettingsManagerModuleLib;
using Cobra.APSecAD.SettingsBridge;

namespace Cobra.Security
{	
	/// <remarks>
	/// We have to Dispose all DirectoryEntries that we ever created: 
	/// Any DirectoryEntry generated during a Search i.e. via 'directoryentry = res.GetDirectoryEntry()' MUST BE RELEASED!! 
	/// If you don't release the root DirectoryEntries there is some "ref-count" problem left  - The garbage collector does not find the DirectoryEntries and frees them. 
	/// </remarks>
	/// 
	[Guid("EBE8C00C-BD88-492F-A2BD-B1BF6C6E2656"),
	ClassInterface(ClassInterfaceType.None),
	ProgId("APSecurity12.ADSecurity")]
	public class ADSecNew :     // ===> Make a new GUID too if u plan to to e.g. change ProgID!
		APSecNew.IAPSecNew,
		APSecNew.IGroupsConfigure,
		APSecNew.IExtendedProperties,
		APSecurityAdNew.IAdSecNewBridge, // We need to make the ADSecNew class visible for the old(er) APSecurityAD.dll. We do that through APSecurityAd.IAdSecNewBridge
		Cobra.UsersInfo.IUsersInfoBroker
	{
		#region SettingsStuff

		private IPrincipal _CurrentUser;
		private string _DefaultRoot = null;
		private Hashtable PrimaryGroupTokenCache= null;

		private StringCollection _DisabledUser_distinguishedNameCache = null;

        private Principalcache _Principalcache;

        private SettingsBridgeRoot _settingsBridgeRoot;


        /// <summary>
        /// User Read from Older (Previous version) ADSettings e.g. in Cobra.Security.ADSecurity or APSEcurityBase.dll.
        /// In Future we might use some more structured way to read older settings. For now we do it the old way...
        /// </summary>
        public bool GetAdDisabled()
        {
            // Settings still in the old layout are migrated once before reading. The flag is
            // cleared afterwards, so later calls read the new layout directly.
            if (_settingsBridgeRoot.UseOldSettings)
            {
                ConvertAdSettings();
                _settingsBridgeRoot.UseOldSettings = false;
            }
            SettingsBridgeNode sbn = _settingsBridgeRoot.OpenBridgeNode("Security", false, true);
            bool disableAD = sbn.GetBool("DisableAD");
            sbn.ReleaseInnerObject();
            return disableAD;
        }

        public void SetAdDisabled(bool newVal)
        {
            SettingsBridgeNode sbn = _settingsBridgeRoot.OpenBridgeNode("Security", false, true);
            sbn.SetBool("DisableAD", newVal);
            sbn.ReleaseInnerObject();
        }

        private void ConvertAdSettings()
        {
            // These defaults apply when the old node or a key is missing. If no Security node
            // exists at all, the migration writes DisableAD = true.
            bool disableAD = true;
            string adNode = "Default";
            int SettingsVersion = 1;
            string LDAPRoot = string.Empty;
            string DefaultUserKey = string.Empty;
            string DefaultUserValue = string.Empty;
            string DefaultGroupKey = string.Empty;
            string DefaultGroupValue = string.Empty;
            Dictionary<string, string> GroupBaseInfos = new Dictionary<string, string>();

            // Lesen des alten Settings.
            try
            {
                SettingsBridgeNode sbnSecurity = _settingsBridgeRoot.OpenBridgeNode("Security", false, false);
                if (sbnSecurity != null)
                {
                    disableAD = GetSettingsBool(sbnSecurity, "DisableAD", true);
                    adNode = GetSettingsString(sbnSecurity, "ADNode", "");
                    if (!string.IsNullOrEmpty(adNode))
                    {
                        SettingsBridgeNode sbnADKonfig = sbnSecurity.OpenBridgeNode("AD:" + adNode, false, false);
                        if (sbnADKonfig != null)
                        {
                            SettingsVersion = sbnADKonfig.GetInt32("Version");
                            LDAPRoot = sbnADKonfig.GetString("LDAPRoot");

                            List<SettingsBridgeNode> sbnDefaultUser = sbnADKonfig.BrowseBridgeSubNodes("DefaultUser");
                            if (sbnDefaultUser.Count > 0)
                            {
                                SettingsBridgeNode sbn = sbnDefaultUser[0];
                                DefaultUserKey = sbn.GetNodeName();
                                DefaultUserValue = sbn.GetString("");
                                foreach (SettingsBridgeNode tmp in sbnDefaultUser)
                                    tmp.ReleaseInnerObject();
                            }

                            List<SettingsBridgeNode> sbnDefaultGroup = sbnADKonfig.BrowseBridgeSubNodes("DefaultGroup");
                            if (sbnDefaultGroup.Count > 0)
                            {
                                SettingsBridgeNode sbn = sbnDefaultGroup[0];
                                DefaultGroupKey = sbn.GetNodeName();
                                DefaultGroupValue = sbn.GetString("");
                                foreach (SettingsBridgeNode tmp in sbnDefaultGroup)
                                    tmp.ReleaseInnerObject();
                            }

                            List<SettingsBridgeNode> sbnGroups = sbnADKonfig.BrowseBridgeSubNodes("Groups");
                            if (sbnGroups.Count > 0)
                            {
                                foreach (SettingsBridgeNode tmp in sbnGroups)
                                {
                                    string key = tmp.GetNodeName();
                                    string value = tmp.GetString("");
                                    // A duplicate key makes Add throw. The outer catch then ends
                                    // the migration silently before anything is written.
                                    GroupBaseInfos.Add(key, value);
                                    tmp.ReleaseInnerObject();
                                }
                            }
                            sbnADKonfig.ReleaseInnerObject();
                        }
                    }
                    sbnSecurity.ReleaseInnerObject();
                }

                // The flag is cleared before reopening, so the next OpenBridgeNode call targets
                // the new layout rather than the old one.
                _settingsBridgeRoot.UseOldSettings = false;
                sbnSecurity = _settingsBridgeRoot.OpenBridgeNode("Security", false, true);
                if (sbnSecurity != null)
                {
                    sbnSecurity.SetBool("DisableAD", disableAD);
                    if (!string.IsNullOrEmpty(adNode))
                    {
                        sbnSecurity.SetString("ADNode", adNode);
                        // The old "AD/" subtree is deleted before the "AD:<node>" entry is
                        // written.
                        sbnSecurity.DeleteNode("AD/");
                        SettingsBridgeNode sbnADKonfig = sbnSecurity.OpenBridgeNode("AD:" + adNode, false, true);
                        if (sbnADKonfig != null)
                        {
                            sbnADKonfig.SetInt32("Version", SettingsVersion);
                            sbnADKonfig.SetString("LDAPRoot", LDAPRoot);

                            SettingsBridgeNode sbnDefaultUser = sbnADKonfig.OpenBridgeNode("DefaultUser", false, true);
                            if (sbnDefaultUser != null)
                            {
                                sbnDefaultUser.SetString(DefaultUserKey, DefaultUserValue);
                                sbnDefaultUser.ReleaseInnerObject();
                            }

                            SettingsBridgeNode sbnDefaultGroup = sbnADKonfig.OpenBridgeNode("DefaultGroup", false, true);
                            if (sbnDefaultGroup != null)
                            {
                                sbnDefaultGroup.SetString(DefaultGroupKey, DefaultGroupValue);
                                sbnDefaultGroup.ReleaseInnerObject();
                            }

                            SettingsBridgeNode sbnGroups = sbnADKonfig.OpenBridgeNode("Groups", false, true);
                            if (sbnGroups != null)
                            {
                                foreach (KeyValuePair<string, string> gi in GroupBaseInfos)
                                {
                                    sbnGroups.SetString(gi.Key, gi.Value);
                                }
                                sbnGroups.ReleaseInnerObject();
                            }
                            sbnADKonfig.ReleaseInnerObject();
                        }
                    }
                    sbnSecurity.ReleaseInnerObject();
                }
                // Marked valid only when every step above succeeded. Any exception skips this line
                // and is swallowed.
                _settingsBridgeRoot.DatabaseSettings.SetBool("Valid", true);
            }
            catch (Exception)
            {
            }
        }

        private bool GetSettingsBool(SettingsBridgeNode sbn, string nodeName, bool defaultValue)
        {
            bool value = defaultValue;
            try
            {
                value = sbn.GetBool(nodeName);
            }
            catch (Exception)
            {
            }
            return value;
        }

        private string GetSettingsString(SettingsBridgeNode sbn, string nodeName, string defaultValue)
        {
            string value = defaultValue;
            try
            {
                value = sbn.GetString(nodeName);
            }
            catch (Exception)
            {
            }
            return value;
        }

        public bool GetAdConfigured()
        {
            bool isConfigured = false;
            SettingsBridgeNode sbnSecurity = _settingsBridgeRoot.OpenBridgeNode("Security", false, true);
            string adNode = sbnSecurity.GetString("ADNode");
            if (!string.IsNullOrEmpty(adNode))
            {
                SettingsBridgeNode sbnADKonfig = sbnSecurity.OpenBridgeNode("AD:" + adNode, false, false);
                isConfigured = sbnADKonfig != null;
                if (isConfigured)
                    sbnADKonfig.ReleaseInnerObject();
            }
            sbnSecurity.ReleaseInnerObject();
            return isConfigured;
        }

        #endregion // SettingsStuff


        internal static ILog Log { get { return SecurityResources.Log; } }
		
		#region Data
		
		#region internal / private data
		#region /// internal sublists of the alls 
		internal ArrayList _ConfGroups = new ArrayList();
		private ArrayList _ConfUsers = new ArrayList();
		internal ArrayList _ConfiguredBaseGroups = new ArrayList();		// enthält ADPrincipals
		private ArrayList _ConfiguredBaseGroups_Save = null;		// Saving state before changing it; null outside an edit session.
		#endregion
		private Hashtable _MembersOrGroupsCache = new Hashtable(300);
		#endregion // internal / private data
		
		#region public data
		#region Configuration data
		private IPrincipal _DefaultUser;		// später für Vorgabeeinstellungen an ADMan
		private IPrincipal _DefaultGroup;		// später für Vorgabeeinstellungen an ADMan
		#endregion // Configuration data

		private static string[] DefaultpropsToLoad = { "distinguishedName", "sAMAccountName","CN"};
				
		internal UserAndGroupHelper userAndGroupHelper = null;

		#endregion // public data
#endregion // Data

		#region ctor, dtor

		public ADSecNew()
		{
			_settingsBridgeRoot = new SettingsBridgeRoot(null);
			if (Log.IsInfoEnabled) Log.Info("ADSecNew instance Created");

            // Init principalcache
            _Principalcache = new Principalcache(this);
		}
		
		#region internal functions
		internal ADPrincipals MembersOrGroupsCache(string TheDN) {
			if(_MembersOrGroupsCache.ContainsKey(TheDN))
				return (ADPrincipals)_MembersOrGroupsCache[TheDN];
			return null;
		}

		internal void MembersOrGroupsCache(string TheDN, ADPrincipals coll) {
			_MembersOrGroupsCache.Add(TheDN,coll);
		}
		
		private SearchResultCollection GroupFinder() {
			DirectoryEntry de = new DirectoryEntry(DefaultRoot);
			string[] userGroupProps = {"distinguishedName", "sAMAccountName","CN", "objectClass"};
			// bits:     1            14
			// groupType:1.2.840.113556.1.4.803:=1 is CONFIG, hier ist !1 => DOM-LOCAL + .804:=14 GLOBAL+UNIVERSAL
			string filter = @"(&(!(groupType:1.2.840.113556.1.4.803:=1))(groupType:1.2.840.113556.1.4.804:=14))";
			// The filter excludes groups with bit 1 set and keeps those with bit 2, 4 or 8 set
			// (mask 14). The results are sorted by sAMAccountName.
			DirectorySearcher gfinder = new DirectorySearcher(de,filter,userGroupProps);
			gfinder.SearchScope = SearchScope.Subtree;
			gfinder.Sort = new SortOption("sAMAccountName", SortDirection.Ascending);
			gfinder.PageSize = 1000;

			return gfinder.FindAll();
		}

        private void FillDisabledUserCache()
        {
            DirectoryEntry de = new DirectoryEntry(DefaultRoot);
            string[] props = { };
            // Matches only normal user accounts (samAccountType 805306368) whose
            // userAccountControl has bit 2 set. Bit 2 marks the account as disabled.
            string filter = @"(&(samAccountType=805306368)(userAccountControl:1.2.840.113556.1.4.803:=2))";

            DirectorySearcher s = new DirectorySearcher(de, filter, props);
            s.SearchScope = SearchScope.Subtree;
            // The search is paged, so every match is cached, also beyond the server's page limit.
            s.PageSize = 1000;
            SearchResultCollection coll = s.FindAll();
            try
            {
                // The collection is replaced rather than cleared, so a DefaultRoot change drops
                // the entries of the previous root.
                _DisabledUser_distinguishedNameCache = new StringCollection();
                foreach (SearchResult sr in coll)
                {
                    // Stores sr.Path rather than the distinguishedName attribute, because
                    // IsUserDisabled compares against DirectoryEntry.Path. Both sides must keep
                    // using the same form.
                    _DisabledUser_distinguishedNameCache.Add(sr.Path);
                }
                if (Log.IsDebugEnabled)
                {
                    Log.Debug("_DisabledUser_distinguishedNameCache:");
                    StringEnumerator enm = _DisabledUser_distinguishedNameCache.GetEnumerator();
                    while (enm.MoveNext())
                    {
                        Log.Debug(String.Format("  {0}", enm.Current));
                    }
                }
            }
            finally
            {
                coll.Dispose(); // dispose SearchResults - the Result/Collection must be disposed!
                s.Dispose();
                de.Dispose();
            }
        }

        /// <summary>
        /// Checks, of a user is disabled 
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        internal bool IsUserDisabled(DirectoryEntry user)
        {
            // Returns true when the entry's Path is in the disabled-user cache. The match is an
            // exact string compare of full LDAP paths, so a path built with a different server
            // prefix or casing is not found. The cache is filled only by FillDisabledUserCache; if
            // DefaultRoot was never read, the cache is null and this throws.
            return _DisabledUser_distinguishedNameCache.Contains(user.Path);
        }

        /// <summary>
        /// Reads all Groups and their PrimaryGroupTokens and stores it intp a Hashtable 
        /// for sort, resolving and finding purposes
        /// </summary>
        private void FillPrimaryGroupTokenCache()
        {
			DirectoryEntry de = new DirectoryEntry(DefaultRoot);
			string[] groupProps = {"distinguishedName", "PrimaryGroupToken", "sAMAccountName","CN", "objectClass", "objectGUID"};
			// bits:                                1            14
			// groupType:1.2.840.113556.1.4.803:=1 is CONFIG, hier ist !1 => DOM-LOCAL + .804:=14 GLOBAL+UNIVERSAL
			string filter = @"(&(!(groupType:1.2.840.113556.1.4.803:=1))(groupType:1.2.840.113556.1.4.804:=14))";

			DirectorySearcher gfinder = new DirectorySearcher(de,filter,groupProps);
			gfinder.SearchScope = SearchScope.Subtree;
			gfinder.PageSize = 1000; // Mache Searching-ResTables etwas größer (von 100 auf 1000)
					
			string PrimaryGroupToken = groupProps[1];		// see above // von oben
			SearchResultCollection groups = gfinder.FindAll();
            try
            {
                int Count = groups.Count;
                Log.Debug("Count of entries=" + Count.ToString());
                if (Count <= 0)
                    Count = 100;
                else if (Count > 500)
                    Count = 500;

                Count *= 2;

                // The capacity is the result count clamped to 100..500 and then doubled. For
                // example, 0 groups gives 200, 120 gives 240 and 900 gives 1000. This only sizes
                // the table; every group is still added.
                PrimaryGroupTokenCache = new Hashtable(Count);
                if (Log.IsDebugEnabled)
                {
                    Log.Debug("new HashTable, Count:" + Count.ToString());
                }

                foreach (SearchResult searchResult in groups)
                {
                    try
                    {
                        // The key is the raw PrimaryGroupToken value as returned by the search,
                        // not a converted int. A second group with the same token makes Add throw,
                        // and that group is skipped with a warning, so the first one found wins.
                        PrimaryGroupTokenCache.Add(searchResult.Properties[PrimaryGroupToken][0], GetPrincipal(searchResult));
                    }
                    catch (Exception ex)
                    {
                        // can happen if LDAP is not configured correctly and a directory entry appears twice
                        if (Log.IsWarnEnabled)
                        {
                            Log.Warn("PrimaryGroupTokenCache doppelter Eintrag: ", ex);
                        }
                    }
                }

                if (Log.IsDebugEnabled)
                {
                    // Show PrimaryGroupTokenCache
                    Log.Debug("PrimaryGroupTokenCache:");
                    foreach (DictionaryEntry de2 in PrimaryGroupTokenCache)
                    {
                        Log.Debug(de2.Key.ToString() + " -> " + ((ADPrincipal)de2.Value).ShortName);
                    }
                    Log.Debug("(PrimaryGroupTokenCache)");
                }
            }
            finally
            {
                groups.Dispose(); // Dispose the Search-Result
                gfinder.Dispose();
                de.Dispose();
            }
			// The disabled-user cache is refilled together with the token cache, so both always
			// refer to the same DefaultRoot.
			FillDisabledUserCache();
        }


		public DirectoryEntry GetDirEntry(string DN) {
			string path = null;
			if (DN != null && DN.Length > 0)
				path = DN;
			else
				path = this.DefaultRoot;
			
			return new DirectoryEntry(path);
		}

        internal ADPrincipal GetPrincipal(SearchResult searchResult)
        {
            return _Principalcache[searchResult];
        }

        internal ADPrincipal GetPrincipal(DirectoryEntry directoryEntry)
        {
            return _Principalcache[directoryEntry];
        }

		internal int PrimaryGroupIDFromADPrincipal(ADPrincipal group) {
			if (PrimaryGroupTokenCache == null) {
				Exception ex = new NullReferenceException("PrimaryGroupTokenCache is empty");
				Log.Error("PrimaryGroupIDFromADPrincipal()",ex);
				throw ex;
			}
			foreach (DictionaryEntry de in PrimaryGroupTokenCache) 
				if (group == de.Value)	// diese beiden verweisen immer auf dasselbe!!
					return int.Parse(de.Key.ToString());

			return -1;
		}

		internal ADPrincipal PrimaryGroupIDToADPrincipal(int PrimaryGroupID) {
			if (PrimaryGroupTokenCache == null) {
				Exception ex = new NullReferenceException("PrimaryGroupTokenCache is empty");
				Log.Error("PrimaryGroupIDFromADPrincipal()",ex);
				throw ex;
			}
			// The lookup uses a boxed int key. If the search returned the token as another numeric
			// type, the boxed keys never compare equal and this yields null.
			return PrimaryGroupTokenCache[PrimaryGroupID] as ADPrincipal;
		}
		#endregion // internal functions

		#endregion // ctor, dtor

		/// <summary>
		/// Defaul domain / root e.g. LDAP://DC=myad,DC=my,DC=domain
		/// </summary>
		public string DefaultRoot {
			get {
				// if it was overridden return it
				if (_DefaultRoot != null && _DefaultRoot.Length > 0)	
					return _DefaultRoot;

				// otherwise make up a new one
				DirectoryEntry rootDSE = new DirectoryEntry("LDAP://rootDSE");
				_DefaultRoot = "LDAP://"+rootDSE.Properties["defaultNamingContext"].Value.ToString();
				if (Log.IsInfoEnabled) Log.Info("AD DefaultRoot (from rootDSE) is: "+_DefaultRoot);

				// also in the Setter			// auch im setter
				FillPrimaryGroupTokenCache();	// jetzt wird erst aufgefüllt, bei der 1. Verwendung
				return _DefaultRoot;
			}
			set {
				_DefaultRoot = value;		// use it
				if (Log.IsInfoEnabled) Log.Info("AD DefaultRoot (manually Set) is: "+_DefaultRoot);

				// also in the Getter			// auch im getter
				FillPrimaryGroupTokenCache();
            }	// if the Default Domain/root has been changed all the Hashtable must be recreated
		}


		#region IGroupsConfigure Implementierung

		#region /// <summary> Basic list Management (Add/Remove/Commit/Cancel) </summary>
		#region Add/Remove

		bool IGroupsConfigure.AddToConfiguredGroups(IPrincipal group) {

			// ContainsValue vergleicht einmal auf Intty und einmal auf (distinguished-) Name
			if (!(group is ADPrincipal)) {			// prüfen
				if (Log.IsWarnEnabled) Log.Warn("AddToConfiguredGroups() wrong Argument: no ADPrincipal");
				return false;
			}
			// Only principals handed out by this instance's principal cache can be configured. A
			// foreign ADPrincipal is rejected silently.
			if( ! _Principalcache.ContainsValue(group) ) {			// prüfen
				return false;
			}
			if (group.Typ != PrincipalType.Group) {		// prüfen
				if (Log.IsWarnEnabled) Log.Warn("AddToConfiguredGroups() wrong GroupType:"+group.Typ);
				return false;
			}			
			if (_ConfiguredBaseGroups.Contains(group)) {
				return false;
			}
			// The snapshot for CancelChanges is taken only before the first change of an edit
			// session. Commit and CancelChanges clear it again.
			if (_ConfiguredBaseGroups_Save == null) { // only the first Add()
				_ConfiguredBaseGroups_Save = (ArrayList)_ConfiguredBaseGroups.Clone();
			}
			_ConfiguredBaseGroups.Add(group);
			if (Log.IsDebugEnabled) Log.Debug("Add Group to _ConfiguredBaseGroups ("+group.ShortName+")");

			return true;
		}

		bool IGroupsConfigure.RemoveFromConfiguredGroups(IPrincipal group) {
			int i = _ConfiguredBaseGroups.IndexOf(group);
			if (-1 == i) return false;
			
			// This is the same snapshot rule as in AddToConfiguredGroups, so a session that begins
			// with a remove still cancels back to the pre-edit list.
			if (_ConfiguredBaseGroups_Save == null) { // only the first remove					// nur beim ersten Remove
				_ConfiguredBaseGroups_Save = (ArrayList)_ConfiguredBaseGroups.Clone();
			}
			if (Log.IsDebugEnabled) Log.Debug("remove from _ConfiguredBaseGroups idx="+i+" ("+(group == null ? "null" : group.ShortName)+")");
			_ConfiguredBaseGroups.RemoveAt(i);
			return true;
		}
		#endregion // Add/Remove

		#region Commit/CancelChanges
		void IGroupsConfigure.Commit() {
			// changing the group data or count? remove all caches	
			_ConfiguredBaseGroups_Save = null;
			// This clearing also drops the cached "@@USERS@@" and "@@GROUPS@@" lists. Without it,
			// Users and Groups would keep returning the lists from before the commit.
			_MembersOrGroupsCache.Clear();
			
			// Create new _GroupList with all Group Prinicipals that are configured groups
			_ConfGroups.Clear();
			// add all Groups that are configured
			_ConfGroups = (ArrayList)_ConfiguredBaseGroups.Clone();	// add all ConfiguredBaseGroups
			foreach (IPrincipal group in _ConfiguredBaseGroups) {	// für jede konfigurierte Gruppe
				foreach (ADPrincipal member in ((ADPrincipal)group).GetMembers(false)) {

					IPrincipal p = member as IPrincipal;
					if (p != null && p.Typ == PrincipalType.Group && ! _ConfGroups.Contains(member)) { // is Group and is not already there
						_ConfGroups.Add(member); 
						if (Log.IsDebugEnabled) Log.Debug("Add configured AD-Group: "+p.ShortName);
					}
				}
			}
			ADUtil.SortPrincipalList(_ConfGroups);
			if (Log.IsDebugEnabled) Log.Debug("_ConfGroups has now: "+_ConfGroups.Count+" Members");
			
			// Create new _ConfUsers with all members of the configured groups
			// (also nested group members)										// Also sammle User, und UEBER DIE GRUPPEN ihre Members
			_ConfUsers.Clear();
			foreach (ADPrincipal group in _ConfGroups) {
				// Users are gathered with GetMembers(true) over every configured group, including
				// the added member groups. Duplicates are merged away.
				ADUtil.MergeToArrListIfNotYetMember(_ConfUsers, group.GetMembers(true));
			}
			ADUtil.SortPrincipalList(_ConfUsers);
			if (Log.IsDebugEnabled) {
				Log.Debug("_ConfUsers has now: "+_ConfUsers.Count+" Members");
				foreach (ADPrincipal p in _ConfUsers) Log.Debug(p.ShortName);
			}
		}
		void IGroupsConfigure.CancelChanges() {
			// Without any prior Add or Remove there is no snapshot and the configured list stays.
			if (_ConfiguredBaseGroups_Save != null)
				_ConfiguredBaseGroups = (ArrayList)_ConfiguredBaseGroups_Save.Clone();
			_ConfiguredBaseGroups_Save = null;
		}
		#endregion // Commit/Cancel

		IPrincipals IGroupsConfigure.ConfiguredBaseGroups {
			get {
				ADPrincipals apl = new ADPrincipals();
				foreach (IPrincipal p in _ConfiguredBaseGroups) {
					if (p != null)
						apl.Add(p);
				}
				if (Log.IsDebugEnabled) Log.Debug("ConfiguredBaseGroups has now: "+apl.Count+" Members");
				return apl;
			}
		}
		#endregion /// <summary> Basic list Management (Add/Remove/Commit/Cancel) </summary>

		#region /// <summary> GetGroups() and Find() </summary>
		/// <summary>
		/// Searches in AD for groups,
		/// GroupScope[.All | .Configured | .NotConfigured]
		/// </summary>
		/// <param name="scope">[.All | .Configured | .NotConfigured]</param>
		/// <returns>List of ADPrincipal</returns>
		IPrincipals IGroupsConfigure.GetGroups(GroupScope scope)
		{
			if (Log.IsDebugEnabled) Log.Debug("enter Method " + MethodBase.GetCurrentMethod().Name);

			if (this.PrimaryGroupTokenCache == null) { // lazy init
				FillPrimaryGroupTokenCache();
			}

			ADPrincipals apl = null;

			#region if (scope == GroupScope.NotConfigured)
			// Any scope containing the NotConfigured bit, including All, takes this branch.
			// Configured-only requests fall to the next branch.
			if ((scope & GroupScope.NotConfigured) != 0) { // remoting supports only one bit (.All = .Configured | .NotConfigured)
				apl = new ADPrincipals();
                // Nicht konfigurierte Gruppen bzw User
                SearchResultCollection groups = GroupFinder();
                try
                {
                    foreach (SearchResult searchResult in groups)
                    {
                        if (Log.IsDebugEnabled)
                        {
                            string distinguishedName = searchResult.Properties["distinguishedName"][0].ToString();
                            string accountName = searchResult.Properties["sAMAccountName"][0].ToString();
                            string commonName = searchResult.Properties["CN"][0].ToString();
                            Log.Debug(new StringBuilder().AppendFormat("Group: {0} ({1}) {2}", accountName, commonName, distinguishedName).ToString());
                        }

                        ADPrincipal ap = _Principalcache[searchResult];
                        // For All, every group found is returned. For NotConfigured, groups
                        // already in _ConfGroups are left out. This relies on the principal cache
                        // giving back the same instance for the same entry.
                        if (scope == GroupScope.All || !_ConfGroups.Contains(ap)) 
                        {
                            apl.Add(ap);
                        }
                    }
                }
                finally
                {
                    // Leaving a SearchResultCollection undisposed leaks unmanaged directory
                    // handles, as the class remark describes.
                    groups.Dispose(); // besonders wichtig bei SearchResultCollections!!
                }
            }
			#endregion

			#region if (scope == GroupScope.Configured)	// liefer alle konfigurierten
			else if (scope == GroupScope.Configured) {		// liefer alle konfigurierten
				apl = new ADPrincipals(_ConfGroups);
			}
			#endregion
				
			else {
				throw new ArgumentOutOfRangeException("scope", scope, "scope darf nicht null sein");
			}
			
			return apl;
		}
		
		/// <summary>
		/// Finds a principal in the AD or in the configured lists.
		/// </summary>
		/// <param name="nameOrGuid"></param>
		/// <param name="whatattribute"></param>
		/// <param name="whatType"></param>
		/// <param name="scope"></param>
		/// <returns></returns>
		IPrincipal IGroupsConfigure.FindPrincipal(object nameOrGuid, PropertyKind whatattribute, PrincipalType whatType, GroupScope scope)
		{
			SearchResult sr = null; // fuer den 'finally' am Ende
			IPrincipal retVal = null;

			#region // GUID-Anteil bestimmen
			Guid nameOrGuidAsGuid = Guid.Empty;
			if (whatattribute == PropertyKind.ObjectGuid) {
				try {
					// Accepts either a Guid or any value whose ToString parses as a Guid. Anything
					// else makes the whole lookup return null, not throw.
					if (nameOrGuid is Guid)
						nameOrGuidAsGuid = (Guid)nameOrGuid;
					else
						nameOrGuidAsGuid = new Guid(nameOrGuid.ToString());
				}
				catch (Exception) {
					return null;
				}
			}
			#endregion

			try {

				#region find the object inside the AD (if it is selected)
				// The directory is queried for All and NotConfigured. For NotConfigured the result
				// is then discarded, because only the All branch converts it.
				if ((scope & GroupScope.NotConfigured) != 0) {	// remoting supports only one bit (.All = .Configured | .NotConfigured)

					string searchfilter = new StringBuilder()
						.AppendFormat("(&{0}{1})"
						, ADUtil.BuildFindString(nameOrGuid, whatattribute)
						, ADUtil.BuildFindString(whatType)
					).ToString();
					Log.Debug(searchfilter);

	                DirectoryEntry root = new DirectoryEntry(DefaultRoot);
	                DirectorySearcher ds = new DirectorySearcher(root,searchfilter, DefaultpropsToLoad);
	                ds.SearchScope = SearchScope.Subtree;
	                // ObjectClass prop is used for Ded/Undef Display in ADMAn
	                ds.PropertiesToLoad.Add("objectClass");
					sr = ds.FindOne();
					ds.Dispose();
					root.Dispose();
					if (sr == null && Log.IsWarnEnabled) Log.Warn("Search "+searchfilter+" has no Result"); // Ergebnis für whatname whatattribute nicht gefunden
				}
				#endregion // find the object inside the AD

				#region if (scope == GroupScope.All)
				if (scope == GroupScope.All) {
					retVal = (sr != null ? GetPrincipal(sr) : null);
				}
				#endregion
				
				#region if (scope == GroupScope.Configured)
				else if (scope == GroupScope.Configured) {
					IEnumerable list = null;
					if (whatType == PrincipalType.Group) list = _ConfGroups;
					else list = _ConfUsers;
					
					IPrincipal ip = new PrincipalSearcher(list,nameOrGuid.ToString(), whatattribute).GetRes;
						
					if (ip == null && Log.IsWarnEnabled) Log.Warn("Local Search "+nameOrGuid+" has no Result"); // Ergebnis für whatname whatattribute nicht gefunden
					retVal = ip;
				}
				#endregion

				#region if (scope == GroupScope.NotConfigured)
				else if (scope == GroupScope.NotConfigured) {
					// A NotConfigured-only search logs an error and returns null, even when the
					// directory query above found a match.
					Log.Error("only Configured and ALL Group Searching is allowed");
				}
				#endregion
			}
			finally 
			{
				#region remove searchresult not needed anymore
				// SearchResult is not IDisposable, so this cast yields null and nothing is
				// disposed here.
				IDisposable disposable = sr as IDisposable;
				if (disposable != null)
				{
					Log.Debug("Disposing SearchRes");
					disposable.Dispose();
				}
				#endregion
			}

			return retVal;
		}
		
		/// <summary>
		/// </summary>
		/// <param name="names"></param>
		/// <param name="whatattribute"></param>
		/// <param name="whatType"></param>
		/// <param name="scope"></param>
		/// <returns></returns>
		IPrincipals IGroupsConfigure.FindPrincipals(object[] names, PropertyKind whatattribute, PrincipalType whatType, GroupScope scope) {
			throw new NotImplementedException("Sorry FindPrincipals() not yet implemented");
		}
	
		#endregion  /// <summary> GetGroups() and Find() </summary>

		#region /// <summary> Settings read and write </summary>
		void IGroupsConfigure.ReadSettings(object settingsNodeOrFileName) {

			string fileName = settingsNodeOrFileName as String;

			SettingsBridgeNode snode = null;
			// An empty string is treated like no file name and must then be a settings node. Note
			// that later, fileName != null is still true for "", so that case goes to the file
			// branch.
			if(fileName == null || fileName.Length == 0) {
				snode = settingsNodeOrFileName as SettingsBridgeNode; // object TYP: "APlusSettingsNode"
				if (snode == null) {
					// Strange: Der ursprünglich als Argument angelegte APlusSettingsNode ist irgendwo verloren gegangen... 
					// Vielleicht geht er auch nur bei 'managed code' verloren? Hier entstehen jedenfalls Cast-Exceptions.
					//
					// wir generieren uns also mal einen eigenen, casten aber davor noch auf IAPSettingsNode
					// weil ich schon vermute, daß an APSettingsManager was geändert wird,
					// der Parameter auf dem Interface aber schon stimmt...
					IAPSettingsNode isn = settingsNodeOrFileName as IAPSettingsNode; 
					if (isn != null) {
						snode = new SettingsBridgeNode(isn);
					}
					else if(settingsNodeOrFileName is Int32) {
						// this is the DBID to get an settings manager root
						SettingsBridgeRoot rootAct = new SettingsBridgeRoot(null);
						SettingsBridgeNode groupsAct = rootAct.OpenBridgeNode("Security",true,true);//changed from  OpenSettingsNode since it should be a SettingsBridgeNode
                        string adNode = groupsAct.GetString("ADNode");
                        snode = groupsAct.OpenBridgeNode("AD:" + adNode, true, true);
					}
				}
				if (snode == null) 
					throw new ArgumentOutOfRangeException("settingsNodeOrFileName", settingsNodeOrFileName, "muss entweder Dateiname oder SettingsNode sein");
			}

			try {

				if(fileName != null) {

					TextReader trdr = new StreamReader(fileName);
					try {
						// ADSettings.GroupInfos is passed as an extra known type so the serializer
						// can handle the group entries stored in ADSettings.
						XmlSerializer ser = new XmlSerializer(typeof(ADSettings), new Type[]{typeof(ADSettings.GroupInfos)});
						ADSettings obj = (ADSettings) ser.Deserialize(trdr);
						trdr.Close();
						trdr = null;

						obj.Configure(this);
						if (Log.IsInfoEnabled) Log.Info("successfully Configured from File"+fileName+" Data:"+obj.ToString());
					}
					catch(Exception ex) {
						// A failed file read is logged and rethrown. The instance keeps whatever
						// configuration it had before.
						Log.Error("ReadSettings failed", ex);
						throw;
					}
					finally {
						if(trdr != null)
							trdr.Close();
					}
				}
				else {
					ADSettings obj = new ADSettings(snode);
					obj.Configure(this);
					if (Log.IsInfoEnabled) Log.Info("successfully Configured from  SettingsBridgeNode "+snode.GetNodeName()+" Data:"+obj.ToString());
				}
			}
			catch(COMException ex) {
				Log.Error("Error Reading Settings", ex);
				throw;
			}
		}

		IPrincipal IGroupsConfigure.DefaultUser {
			get {
				return _DefaultUser;
			}
			set {
				if (value != null && value.Typ != PrincipalType.User) throw new ArgumentException("Must be of Type User");
				_DefaultUser = value;
			}
		}

		IPrincipal IGroupsConfigure.DefaultGroup {
			get {
				return _DefaultGroup;
			}
			set {
				if (value != null && value.Typ != PrincipalType.Group) throw new ArgumentException("Must be of Type Group");
				_DefaultGroup = value;
			}
		}

		void IGroupsConfigure.WriteSettings(object settingsNodeOrFileName) {

			string fileName = settingsNodeOrFileName as String;

			SettingsBridgeNode snode = null;
			if(fileName == null || fileName.Length == 0) {
				snode = settingsNodeOrFileName as SettingsBridgeNode;
				if (snode == null) 
					throw new ArgumentOutOfRangeException("settingsNodeOrFileName", settingsNodeOrFileName, "muss entweder Dateiname oder SettingsNode sein");
			}

			ADSettings obj = new ADSettings(this);
			try {

				if(fileName != null) {
					TextWriter twri = new StreamWriter(fileName);
					try {
						XmlSerializer ser = new XmlSerializer(typeof(ADSettings), new Type[]{typeof(ADSettings.GroupInfos)});
						ser.Serialize(twri, obj);
					}
					catch(Exception ex) {
						Log.Error("XmlSerializer failed", ex);
						throw;
					}
					finally {
						// The writer is closed even when serialization throws, so the file is
						// released. A partial file may remain.
						twri.Close();
					}
				}
				else {
					obj.WriteToAPlusSettings(snode);
				}
			}
			catch(Exception ex) {
				Log.Error("Error Writing Settings", ex);
				throw;
			}
		}
		#endregion /// <summary> Settings read and write </summary>

		void IGroupsConfigure.EnableExtendedUserMan(APSecNew.ISecurityParameters settingsObject, bool enable) {
			if(enable) {
				userAndGroupHelper = new UserAndGroupHelper();
				userAndGroupHelper.Init(settingsObject as SecSettings);
			}
			else {
				if (userAndGroupHelper != null) {
					userAndGroupHelper.Init(null);
					userAndGroupHelper = null;
				}
			}
		}

		IUserAndGroupHelper IGroupsConfigure.UserAndGroupHelper { get { return userAndGroupHelper; } }

		#endregion /// <summary> IGroupsConfigure Implementierung </summary>

		#region IADSecurity implementierung

		#region public
		public IPrincipal CurrentUser {
			get {
				if (_CurrentUser == null) {
					try {

						// der 'domain\name'-string muss gestripped werden!
						string ident_name = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
						int pos = ident_name.IndexOf('\\');
						if (pos > 0)
							ident_name = ident_name.Substring(pos+1);
						if (Log.IsInfoEnabled) Log.Info("CurrentUserName: "+ ident_name);

						
						try {
							// Searches only the configured users, so a signed-in user outside
							// every configured group is not found here.
							_CurrentUser = this.Users.Find(ident_name, PropertyKind.ObjectName);

						}
						catch {
							Log.Error("Can't find User: " + ident_name);
						}
						if (_CurrentUser == null) {
							Log.Error("Can't find User: " + ident_name);
							if (Log.IsWarnEnabled) Log.Warn("CurrentUser not found!");

							// using the COM-Object ADSystemInfo
							Type adsysinfoObj = Type.GetTypeFromProgID ("ADSystemInfo");
	                           
							// Creates an instance of the ADSystemInfo object
							object adsysinfo = Activator.CreateInstance(adsysinfoObj);
							ident_name = (adsysinfoObj.InvokeMember("UserName",BindingFlags.DeclaredOnly 
								| BindingFlags.Instance | BindingFlags.Public 
								| BindingFlags.NonPublic | BindingFlags.GetProperty,
								null,
								adsysinfo,
								null)) as String;

							if (Log.IsInfoEnabled) Log.Info("CurrentUser: "+ ident_name);
							_CurrentUser = GetPrincipal(GetDirEntry("LDAP://"+ident_name));
						}
					}
					catch (Exception ex) {
						Log.Error("CurrentUser failed", ex);
					}
				}
				// A failed resolve leaves _CurrentUser null, so the next read tries again. A
				// successful one is kept for the life of the instance.
				return _CurrentUser;
			}
		}		


		#region Users

		/// <summary>
		/// Just returns all my configured Users
		/// It is used for ShortName Matching for finl DN and groups of the user
		/// it is NOT used for Listing the users in ADMAN instead PRINCIPAL.Users do it
		/// </summary>
		public IPrincipals Users 
		{
			get { 
				// Uses a reserved key in the member cache. Commit clears the cache, so the list is
				// rebuilt from the current _ConfUsers after each commit.
				ADPrincipals pal = MembersOrGroupsCache("@@USERS@@");
				if (pal != null)
					return pal;

				pal = new ADPrincipals(_ConfUsers);
				MembersOrGroupsCache("@@USERS@@",pal);	// caching result effectively in internal hashtable
				return pal;
			}
		}

		/// <summary>
		/// Just returns all my configured Groups
		/// It is used for ShortName Matching for finl DN and groups of the user for resolving respectively
		/// it is NOT used for Listing the groups in ADMAN instead PRINCIPAL.Gruops do it
		/// </summary>
		public IPrincipals Groups {
			get {
				ADPrincipals pal = MembersOrGroupsCache("@@GROUPS@@");
				if (pal != null)
					return pal;
				pal = (ADPrincipals)((IGroupsConfigure)this).GetGroups(GroupScope.Configured);
				MembersOrGroupsCache("@@GROUPS@@",pal); // caching result effectively in internal hashtable
				return pal;
			}
		}

		#endregion // Users

		public int ApplType {
			get {
				return 0;
			}
		}

		public int ApplCode {
			get {
				// Get System ApplCode, Implementiere es erstmal mit 0
				return 0;
			}
		}

		#region LogOn // LogOff

		public bool LogOn() 
		{
			bool ret = true;

			IPrincipal cur = this.CurrentUser;
			if (cur == null)
				ret = false;

			// A user with no groups cannot log on, even if resolved.
			if (cur != null && cur.Groups.Count <= 0)
				ret = false;

			if (ret == false) {
				Log.Error("LogOn() failed");
			}
			else {
				if (Log.IsInfoEnabled) Log.Info("LogOn() was successfull");
			}

			return ret;
		}
		public void LogOff() {
		}
        #endregion // LogOn // LogOff
		#endregion // public
		#endregion IADSecurity implementierung


		#region Extended Properties
		object IExtendedProperties.this[string Key]	{
			get {
				if (string.CompareOrdinal(Key,"ExternUserCount")==0) {
					// count how many AdUsers are configured in AssignTable
					int count = 0;
					try {
						if (userAndGroupHelper != null) {
							IPrincipals users = this.Users;
							foreach (DSGroupAssignsAD.GroupAssignsADRow dsrow in userAndGroupHelper.SelectExternUserRows()) {
								try {
                                    // Note: for clients getting only Assignments and no email or 'Global' for a user, then it will not bee counted
                                    // Note: for a user in a group that is assigned, but not assigned directly, then it will not bee counted
									if (dsrow.GroupRecId == System.Guid.Empty) { // has an UserAssign
										if (users.Find(dsrow.UserRecId.ToString(), PropertyKind.ObjectGuid) != null)
											count++;
									}
								}
								catch(WarningException ex) { // NOT FOUND
									if (SecurityResources.Log.IsInfoEnabled) SecurityResources.Log.Info("User not found", ex);
								}
							}
						}
					}
					catch(Exception ex) {
						SecurityResources.Log.Error("Error getting ExternUserCount",ex);
						throw;
					}
					return count;
				}
				else
					throw new ArgumentException();
			}
			set {
				throw new NotImplementedException();
			}
		}

		object IExtendedProperties.ADSIObject{
			get{
				throw new NotImplementedException();
			}
		}
		#endregion

        #region IUsersInfoBroker
        public Cobra.UsersInfo.IUserInfoProvider GetInfoProvider(object context, object user)
        {
            return new Cobra.UsersInfo.ADUserInfoProvider();
        }//GetInfoProvider
        #endregion
	}
}
