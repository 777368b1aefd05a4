using System;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Xml.Serialization;
using Cobra.APSecAD.SettingsBridge;
using Cobra.Common;
using APSecNew;

namespace Cobra.Security
{
    #region ADSettings

    /// <summary>
    /// This class represents the initial graph of the AD-Security Component.
    /// It is possible to serialize this xml to your APlus Workspace and read it
    /// at runtime. This could save a lot of time and effort for accessing the AD
    /// instance. When reading you'll take care which naming context you chose to
    /// be the DefaultNamingContext
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    [XmlRoot(ElementName="ADSettingsDataV1")]
    [XmlType(TypeName="ADV1")]
    public class ADSettings : ISerializable
    {
        /// <summary>
        /// This class holds one group from Settings.
        /// By declaring a Name and not a guid it is possible to configure guid
        /// based settings across domains.
        /// Therefore this software reads the group with it's name from the domain
        /// configured and you are free to handle a name that is resolved depending
        /// on the configured domain. No more duplicated Settings for first,second... level
        /// </summary>
        [Serializable]
        [ComVisible(false)]
        public class GroupInfos
        {
            public GroupInfos() { }
            /// <summary>
            /// Converts a principal to a groupinfos class
            /// </summary>
            /// <param name="p">the principal to take the properties from</param>
            public GroupInfos(ADPrincipal p)
            {
                TheGuid = p.ID;
                TheLongName=p.LongName;
            }

            /// <summary>
            /// initializes a group info with two strings
            /// </summary>
            /// <param name="TheGuid"></param>
            /// <param name="TheLongName"></param>
            public GroupInfos(Guid TheGuid, string TheLongName)
            {
                this.TheGuid = TheGuid ;
                this.TheLongName = TheLongName;

            }
            /// <summary>
            /// Serialized to XML as the attributes Guid and LongName on the group element.
            /// </summary>
            [XmlAttribute(AttributeName="Guid")]
            public Guid TheGuid;

            [XmlAttribute(AttributeName="LongName")]
            public string TheLongName;

        }
        /// <summary>
        /// Written as "Version" by WriteToAPlusSettings and as "FmtVersion" by GetObjectData, and
        /// compared by ReadAPlusSettings.
        /// </summary>
        private const int CurrentVersion = 1;

        [XmlElement(ElementName="LDAPRoot")]
        public String DefaultRoot;

        /// <summary>
        /// Each base group becomes a repeated Group element directly under the root, with no
        /// wrapping array element.
        /// </summary>
        [XmlElement(ElementName="Group")]
        public GroupInfos[] ConfiguredBaseGroups;

        [XmlElement(ElementName="DefaultUser")]
        public GroupInfos DefaultUser = null;

        [XmlElement(ElementName="DefaultGroup")]
        public GroupInfos DefaultGroup = null;

        /// <summary>
        /// empty constructor for Serialization
        /// </summary>
        public ADSettings()
        {
        }

        /// <summary>
        /// Constructor for the Deserialization framework.
        /// </summary>
        /// <param name="info"> containing the SerializationInfo </param>
        /// <param name="context"> StreamingContext </param>
        protected ADSettings(SerializationInfo info, StreamingContext context)
        {
            this.DefaultRoot = info.GetString("DefaultRoot");
            this.ConfiguredBaseGroups = (GroupInfos[])(info.GetValue("ConfiguredGroups",typeof(GroupInfos[])));
            this.DefaultUser = (GroupInfos)info.GetValue("DefaultUser", typeof(GroupInfos));
            this.DefaultGroup = (GroupInfos)info.GetValue("DefaultGroup", typeof(GroupInfos));
        }

        /// <summary>
        /// Constructor for creating ADSettings from an existing ADSecNew 
        /// </summary>
        /// <param name="sec">
        /// passed AD-Security structure.
        /// </param>
        public ADSettings(ADSecNew sec)
        {
            DefaultRoot = sec.DefaultRoot;
            int l = sec._ConfiguredBaseGroups.Count;
            this.ConfiguredBaseGroups= new GroupInfos[l];
            for(int i=0;i<l;i++)
            {
                // Each stored base group is cast to ADPrincipal, so every entry in
                // _ConfiguredBaseGroups has to be one.
                this.ConfiguredBaseGroups[i] = new GroupInfos((ADPrincipal)sec._ConfiguredBaseGroups[i]);
            }

            IGroupsConfigure isec = sec;
            // DefaultUser and DefaultGroup stay null when sec has none, and WriteToAPlusSettings
            // then writes no node for them.
            if(isec.DefaultUser!=null)
            {
                DefaultUser = new GroupInfos((ADPrincipal) isec.DefaultUser);
            }

            if(isec.DefaultGroup!=null)
            {
                DefaultGroup = new GroupInfos((ADPrincipal) isec.DefaultGroup);
            }
        }

        /// <summary>
        /// This constructor is required for ADSettingsDataAType
        /// The conversion is done within the constructor
        /// </summary>
        /// <param name="baseNode">A plus settingsnode representing the basenode</param>
        public ADSettings(SettingsBridgeNode baseNode)
        {
            ReadAPlusSettings(baseNode);
        }


        /// <summary>
        /// reads a guid and longname from APlus settings
        /// </summary>
        /// <param name="subNode">APlus settingsnode representing a subnode of type Guid-name</param>
        /// <returns></returns>
        private static GroupInfos ReadPrincfromNode(SettingsBridgeNode subNode)
        {
            // Each entry under Groups, DefaultUser or DefaultGroup stores the GUID as the node
            // name and the long name as the value, which is the layout WriteToAPlusSettings
            // produces.
            string sGuid = subNode.GetNodeName();
            string sLongName = subNode.GetString(null);
            try
            {
                // An entry whose name does not parse as a Guid makes the constructor throw. The
                // caller then gets null, so that entry is dropped.
                return new GroupInfos(new Guid(sGuid),sLongName);
                
                }
            catch(Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// <para>reads a settings instance from a Plus-Settings Workspace class</para>
        /// <para>note: StorageManager.DMII.SettingsManagerModule.OpenEditor delivers a Node that could be reused during
        /// 'active alive' lifetime. So be sure to cache this structure before close 'SettingsEditfor' intermediately.
        /// This will happen if you disable District module _Using ACL_ within district cfg (that 
        /// calls AD sec, save it to Settings and then reloads the AD Structures...
        /// A way out would be to open a transaction with Settings so before the AD writes changes to Settings 
        /// the whole changes are saved to persistence store.
        /// </para>
        /// </summary>
        /// <param name="baseNode">Plus-Settings-Workspace instance of a settings base node</param>
        public void ReadAPlusSettings(SettingsBridgeNode baseNode)
        {
            // if we encounter a DefaultADAttribute with a value of 'True' we need to read "cn" instead of 
            // sAMAccountName from AD to fill up the ShortName Property. someone has been so kind to 
            // ask for this config

            // first setup the default values
            string cfgValue = Cobra.APUtil.APModules.ModuleManager.GetCfgValue("UserManagement/ADShortNameEqualsLongName");
            // When the module setting ADShortNameEqualsLongName is "true" in any letter case,
            // ShortName is filled from "cn" instead of sAMAccountName. This is a static setting
            // shared by every ADPrincipal, and nothing here sets it back when the value is missing
            // or false.
            if (!string.IsNullOrEmpty(cfgValue) && cfgValue.ToLower() == "true")
            {
                ADPrincipal._ShortNameProperyName = "cn";
            }

            // read the versions from the node
            int iFmtVer = baseNode.GetInt32("Version");
            // A version mismatch is only logged as a warning. Reading goes on with the current
            // layout.
            if (iFmtVer != CurrentVersion)
            {
                if (ADSecNew.Log.IsWarnEnabled) ADSecNew.Log.Warn("Unknown Version found expected '" + CurrentVersion + "' found " + iFmtVer);
            }
            DefaultRoot= baseNode.GetString("LDAPRoot");

            // now read the groups from the basenode.
            System.Collections.Generic.List<SettingsBridgeNode> nodes = baseNode.BrowseBridgeSubNodes("Groups");
            ArrayList Configured = new ArrayList();
            foreach(SettingsBridgeNode p in nodes)
            {
                GroupInfos groupInfo= ReadPrincfromNode(p);
                if(groupInfo!=null)
                {
                    Configured.Add(groupInfo);
                }
            }

            // Every browsed subnode is released after all of them have been read, including the
            // ones that were skipped as unparsable.
            foreach(SettingsBridgeNode p in nodes)
            {
                p.ReleaseInnerObject();
            }

            // The array length equals the number of entries that parsed, so entries with bad GUIDs
            // leave no null slots.
            this.ConfiguredBaseGroups = new GroupInfos[Configured.Count];
            Configured.CopyTo(this.ConfiguredBaseGroups );

            // now read the default user from the basenode.
            try
            {
                nodes = baseNode.BrowseBridgeSubNodes("DefaultUser");
                // Only the first subnode counts. If none exists, DefaultUser keeps its earlier
                // value, and a failure here is logged without stopping the read of DefaultGroup.
                if(nodes.Count>0)
                {
                    DefaultUser = ReadPrincfromNode(nodes[0]);
                }
                foreach(SettingsBridgeNode p in nodes)
                {
                    p.ReleaseInnerObject();
                }
            }
            catch(System.Exception e)
            {
                if(ADSecNew.Log.IsWarnEnabled) ADSecNew.Log.Warn("Reading DefaultUser",e);
            }

            // now read the default group from the basenode.
            try
            {
                nodes = baseNode.BrowseBridgeSubNodes("DefaultGroup");
                if(nodes.Count>0)
                {
                    DefaultGroup = ReadPrincfromNode(nodes[0]);
                }
                foreach(SettingsBridgeNode p in nodes)
                {
                    p.ReleaseInnerObject();
                }
            }
            catch(System.Exception e)
            {
                if(ADSecNew.Log.IsWarnEnabled) ADSecNew.Log.Warn("Reading DefaultGroup",e);
            }
        }

        /// <summary>
        /// writes the settings to an APlusNode
        /// </summary>
        /// <param name="baseNode">plus settings node</param>
        public void WriteToAPlusSettings(SettingsBridgeNode baseNode)
        {
            // write the versions to the node
            baseNode.SetInt32("Version",CurrentVersion);

            // Write LDAP Root
            baseNode.SetString("LDAPRoot",DefaultRoot);

            // Write Configured Groups 
            try
            {
                // The Groups node is deleted and then recreated, so groups that were removed since
                // the last save do not remain in the store. The exception is ignored because the
                // node may not exist yet.
                baseNode.DeleteNode("Groups");
            }
            catch(System.Exception){}

            SettingsBridgeNode subNode;

            subNode = baseNode.OpenBridgeNode("Groups",true,true );
            foreach(GroupInfos p in ConfiguredBaseGroups ?? new GroupInfos[0])
            {
                subNode.SetString(p.TheGuid.ToString(),p.TheLongName);
            }

            // write user and group defaults only if defined
            try
            {
                // DefaultUser is deleted even when no default is set, so a null DefaultUser
                // removes the stored one. DefaultGroup is handled the same way.
                baseNode.DeleteNode("DefaultUser");
            }
            catch(System.Exception){}

            if(DefaultUser!=null)
            {
                // The same subNode variable is reused for each node opened. The previous inner
                // object is released before the variable is overwritten, and the last one is
                // released at the end of the method.
                if(subNode!=null)
                {
                    subNode.ReleaseInnerObject();
                }
                subNode = baseNode.OpenBridgeNode("DefaultUser",true,true );
                subNode.SetString(DefaultUser.TheGuid.ToString(),DefaultUser.TheLongName);
            }

            try
            {
                baseNode.DeleteNode("DefaultGroup");
            }
            catch(System.Exception){}

            if(DefaultGroup!=null)
            {
                if(subNode!=null)
                {
                    subNode.ReleaseInnerObject();
                }
                subNode = baseNode.OpenBridgeNode("DefaultGroup",true,true );
                subNode.SetString(DefaultGroup.TheGuid.ToString(),DefaultGroup.TheLongName);
            }
            if(subNode!=null)
            {
                subNode.ReleaseInnerObject();
            }
        }

        public void Configure(ADSecNew sec)
        {
            // setup the ldapRoot
            sec.DefaultRoot = this.DefaultRoot;

            // now search for the configured AD groups
            IGroupsConfigure isec = sec;
            IPrincipal P;

            foreach(GroupInfos Gi in ConfiguredBaseGroups ?? new GroupInfos[0])
            {
                P= null;
                // Lookup goes by GUID first. An empty GUID skips that step and goes straight to
                // the long name, which also handles a group whose GUID differs in another domain.
                if(Guid.Empty!=Gi.TheGuid)
                {
                    P = isec.FindPrincipal(Gi.TheGuid,PropertyKind.InternalID,PrincipalType.Group,GroupScope.All);
                }
                if(P==null)
                {
                    if(Gi.TheLongName.Length>0)
                    {
                        P = isec.FindPrincipal(Gi.TheLongName,PropertyKind.LongName,PrincipalType.Group,GroupScope.All);
                    }
                }
                // group could not be found by external id
                // maybe it has been transferd
                // we try to find it by groupname
                if(P==null)
                {
                    // A group found by neither GUID nor long name is logged and skipped, so the
                    // remaining groups are still configured.
                    ADSecNew.Log.Error(new StringBuilder().AppendFormat("Gruppe {0} Guid:{1} nicht gefunden",Gi.TheLongName,Gi.TheGuid.ToString()).ToString() );
                }
                else
                {
                    isec.AddToConfiguredGroups(P);
                }
            }

            // The default user and group below are searched with GroupScope.Configured, so the
            // configured groups are committed before those searches run.
            isec.Commit();

            P=null;
            if(DefaultUser!=null)
            {
                if(Guid.Empty!=DefaultUser.TheGuid)
                {
                    P = isec.FindPrincipal(DefaultUser.TheGuid,PropertyKind.InternalID,PrincipalType.User ,GroupScope.Configured);
                }
                if(P==null)
                {
                    if(DefaultUser.TheLongName.Length>0)
                    {
                        P = isec.FindPrincipal(DefaultUser.TheLongName,PropertyKind.LongName,PrincipalType.User ,GroupScope.Configured);
                    }
                }
            }
            // If no default user was stored or it cannot be found, the first entry in sec.Users is
            // used. When Users is empty, DefaultUser on sec is left unchanged.
            if(P==null)
            {
                //	get the first from users
                IEnumerator ie = sec.Users.GetEnumerator();
                ie.Reset();
                if(ie.MoveNext())
                {
                    P=(IPrincipal)ie.Current;
                }
            }
            if(P!=null)
            {
                // setup the default user
                isec.DefaultUser=P;
            }

            P=null;
            if(DefaultGroup!=null)
            {
                if(Guid.Empty!=DefaultGroup.TheGuid)
                {
                    P = isec.FindPrincipal(DefaultGroup.TheGuid,PropertyKind.InternalID,PrincipalType.Group,GroupScope.Configured);
                }
                if(P==null)
                {
                    if(DefaultGroup.TheLongName.Length>0)
                    {
                        P = isec.FindPrincipal(DefaultGroup.TheLongName,PropertyKind.LongName,PrincipalType.Group,GroupScope.Configured);
                    }
                }
            }
            // The default group follows the same rule, falling back to the first entry of
            // sec.Groups.
            if(P==null)
            {
                //	get the first Group 
                IEnumerator ie = sec.Groups.GetEnumerator();
                ie.Reset();
                if(ie.MoveNext())
                {
                    P=(IPrincipal)ie.Current;
                }
            }
            if(P!=null)
            {
                // setup the default group
                isec.DefaultGroup=P;
            }
        }

        /// <summary>
        /// Serialization framework support.
        /// </summary>
        /// <param name="info"> this </param>
        /// <param name="context"></param>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter=true)]
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("DefaultRoot", DefaultRoot);
            info.AddValue("FmtVersion", CurrentVersion);
            info.AddValue("ConfiguredGroups", ConfiguredBaseGroups);
            info.AddValue("DefaultUser", DefaultUser);
            info.AddValue("DefaultGroup", DefaultGroup);

        }

        public override string ToString()
        {
            // With null ConfiguredBaseGroups the count shows 0. Three groups with root "X" give
            // "(Cobra.Security.ADSettings Root: 'X', 3 Groups)".
            int l = 0;
            if(ConfiguredBaseGroups!=null)
            {
                l = ConfiguredBaseGroups.Length;
            }
            return string.Format("({0} Root: '{1}', {2} Groups)", GetType(), DefaultRoot,l);
        }
    }
    #endregion ADSettings

}
