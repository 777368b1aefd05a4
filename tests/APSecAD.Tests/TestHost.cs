/*
 * Builds the state each test starts from: LDIF text for a small domain, loaded through
 * DirectoryServer.Load, then a settings manager, an in-memory settings store and a new ADSecNew
 * registered with the module manager and the container. Because that state is static, Start
 * replaces all of it and resets the configuration switch, the cached long-name template and the
 * short-name property name, so it must run before anything else in a test. The other helpers find
 * principals by name, bind entries by cn and turn principal lists into short names.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Reflection;
using System.Text;
using APModuleManagerModuleLib;
using APSecNew;
using APSettingsManagerModuleLib;
using Cobra.APUtil;
using Cobra.Backbone.Settings;
using Cobra.Common;
using Cobra.Common.Settings;
using Cobra.Common.Settings.Interfaces;
using Xunit;

// The module and the stand-in directory keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cobra.Security.Tests
{
    /// <summary>
    /// Does the host's part for the tests: a small directory, the host's services and a freshly
    /// loaded security module.
    /// </summary>
    internal static class TestHost
    {
        public const string Root = "DC=test,DC=local";
        public const string Template = "{$LastName}, {$FirstName}";

        /// <summary>
        /// The OS user name as the module reads it, without a domain part.
        /// </summary>
        public static readonly string OsUser = Path.GetFileName(System.Security.Principal.WindowsIdentity.GetCurrent().Name.Replace('\\', '/'));

        public static APSettingsManager SettingsManager { get; private set; }
        public static MemorySettings Settings { get; private set; }

        public static string Ldif()
        {
            // The domain root, one OU, six groups with distinct primaryGroupTokens and six users;
            // every entry sits directly under Root except Branch Staff, which is placed in the OU.
            return new StringBuilder()
                .Append("dn: " + Root + "\nobjectClass: domain\n\n")
                .Append("dn: OU=Branch," + Root + "\nobjectClass: organizationalUnit\n\n")
                .Append(Group("Domain Users", "Domain Users", -2147483646, 513))
                .Append(Group("System Ops", "System Ops", -2147483643, 544, "Jane Doe"))
                .Append(Group("Sales", "Sales", -2147483646, 1105, "Jane Doe", "Bob White", "Managers", "Christopher Longname", "OS User"))
                .Append(Group("Managers", "Managers", -2147483640, 1106, "Maria Miller"))
                .Append(Group("Ops (EU) *", "Ops-EU", -2147483644, 1107))
                .Append(Group("Branch Staff,OU=Branch", "Branch Staff", -2147483646, 1108))
                .Append(User("Jane Doe", "jdoe", "sn: Doe\ngivenName: Jane\nmail: jdoe@test.local\n"))
                .Append(User("Maria Miller", "mmiller", "sn: Miller\ngivenName: Maria\n"))
                .Append(User("Bob White", "bwhite", "sn: White\n", 514))
                .Append(User("Tom Lee", "tlee", "sn: Lee\ngivenName: Tom\n", 512, 1107))
                .Append(User("Christopher Longname", "christopher.longname.x", "sn: Longname\n"))
                .Append(User("OS User", OsUser, "sn: User\ngivenName: Os\n"))
                .ToString();
        }//Ldif

        /// <summary>
        /// A cn that carries a further RDN, such as "Branch Staff,OU=Branch", places the entry
        /// below that RDN, while the cn attribute keeps only the part before the first comma;
        /// members are given by cn and resolved directly under Root. A blank line ends the entry.
        /// </summary>
        public static string Group(string cn, string sam, int groupType, int token, params string[] members)
        {
            StringBuilder sb = new StringBuilder()
                .AppendFormat("dn: CN={0},{1}\nobjectClass: top\nobjectClass: group\ncn: {2}\nsAMAccountName: {3}\ngroupType: {4}\nprimaryGroupToken: {5}\n",
                    cn, Root, cn.Split(',')[0], sam, groupType, token);
            foreach (string member in members)
                sb.AppendFormat("member: CN={0},{1}\n", member, Root);
            return sb.Append("\n").ToString();
        }//Group

        /// <summary>
        /// The attributes text goes just before the closing blank line, so it must be empty or end
        /// in a newline. The defaults 512 and 513 give an enabled user whose primary group is
        /// Domain Users, token 513.
        /// </summary>
        public static string User(string cn, string sam, string attributes, int userAccountControl = 512, int primaryGroupID = 513)
        {
            return string.Format("dn: CN={0},{1}\nobjectClass: top\nobjectClass: person\nobjectClass: organizationalPerson\nobjectClass: user\n" +
                "cn: {0}\nsAMAccountName: {2}\nsamAccountType: 805306368\nuserAccountControl: {3}\nprimaryGroupID: {4}\n{5}\n",
                cn, Root, sam, userAccountControl, primaryGroupID, attributes);
        }//User

        /// <summary>
        /// Loads the directory, sets up the host's services with the long-name template and loads
        /// a new security module, as the host does at its start.
        /// </summary>
        public static ADSecNew Start(string extraLdif = "")
        {
            DirectoryServer.Load(new StringReader(Ldif() + extraLdif));
            SettingsManager = new APSettingsManager();
            APModules.ModuleManager.SetLoadedModule(APModuleEnum.SettingsManager, SettingsManager);
            // Clearing this switch undoes a test that made short names equal the cn.
            APModules.ModuleManager.SetCfgValue("UserManagement/ADShortNameEqualsLongName", null);
            Settings = new MemorySettings();
            CobraMain.Container.RegisterInstance<ISettings>(Settings);
            SetTemplate(Template);
            // The short-name attribute lives in a static field, so it is set back to
            // sAMAccountName here rather than left from an earlier test.
            SetStatic(typeof(ADPrincipal), "_ShortNameProperyName", "sAMAccountName");
            // The module is created only after the directory, settings and template are in place,
            // and is then registered as the security module so that the long-name helper can reach
            // it.
            ADSecNew sec = new ADSecNew();
            APModules.ModuleManager.SetLoadedModule(APModuleEnum.Security, sec);
            return sec;
        }//Start

        /// <summary>
        /// Starts the module and configures the groups of those long names.
        /// </summary>
        public static ADSecNew Configured(params string[] groups)
        {
            ADSecNew sec = Start();
            IGroupsConfigure configure = sec;
            foreach (string group in groups)
                Assert.True(configure.AddToConfiguredGroups(Group(sec, group)));
            configure.Commit();
            return sec;
        }//Configured

        /// <summary>
        /// Writes the long-name template and drops the one the helper has cached.
        /// </summary>
        public static void SetTemplate(string template)
        {
            Settings.WriteValue(SettingsScope.AppForCurrentMandant, "System/Settings", SettingsKeys.USER_NAME_DISPLAY_FORMAT, template);
            // Without clearing this static, the helper would keep reading the earlier template.
            SetStatic(typeof(DynamicUserLongNameHelper), "userNameSettings", null);
        }//SetTemplate

        public static IPrincipal Group(ADSecNew sec, string longName)
        {
            // Groups are looked up by long name and users (below) by short name, both across
            // GroupScope.All.
            return ((IGroupsConfigure)sec).FindPrincipal(longName, PropertyKind.LongName, PrincipalType.Group, GroupScope.All);
        }//Group

        public static IPrincipal User(ADSecNew sec, string shortName)
        {
            return ((IGroupsConfigure)sec).FindPrincipal(shortName, PropertyKind.ShortName, PrincipalType.User, GroupScope.All);
        }//User

        public static DirectoryEntry Entry(string cn)
        {
            // Binds by cn directly under Root, so it cannot reach Branch Staff in the OU.
            return new DirectoryEntry("LDAP://CN=" + cn + "," + Root);
        }//Entry

        public static string[] ShortNames(IPrincipals principals)
        {
            // The names keep the list's index order, so assertions on them also check that order.
            string[] names = new string[principals.Count];
            for (int i = 0; i < names.Length; i++)
                names[i] = principals[i].ShortName;
            return names;
        }//ShortNames

        private static void SetStatic(Type type, string field, object value)
        {
            // GetField returns null for a missing name, so a renamed field makes this line throw
            // NullReferenceException.
            type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        }//SetStatic
    }//TestHost
}
