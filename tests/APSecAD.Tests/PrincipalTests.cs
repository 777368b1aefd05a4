/*
 * Checks the security module's principals against TestHost's directory: which OS user becomes the
 * current user, how short and long names are built, which members and groups the configured groups
 * bring in, and how group-admin rights and extended properties follow group assignments. Each test
 * begins with TestHost.Start or TestHost.Configured, which reload the directory and the module's
 * static state, and then looks principals up by name.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Text;
using ActiveDs;
using APSecAD;
using APSecNew;
using Cobra.APSecAD.SettingsBridge;
using Cobra.APUtil;
using Cobra.Backbone.Settings;
using Cobra.Common.Settings;
using APSettingsManagerModuleLib;
using Xunit;

namespace Cobra.Security.Tests
{
    /// <summary>
    /// Jobs 8, 10, 11 and 12: the current user, principal names, memberships and the extended
    /// user management.
    /// </summary>
    public class PrincipalTests
    {
        [Fact]
        public void CurrentUser_IsTheConfiguredUserOfTheOsName_AndLogsOn()
        {
            // The OS user's entry is a listed member of Sales, so configuring Sales alone gives a
            // current user whose short name is the OS name.
            ADSecNew sec = TestHost.Configured("Sales");

            Assert.Equal(TestHost.OsUser, sec.CurrentUser.ShortName);
            Assert.True(sec.LogOn());
            sec.LogOff();
        }

        [Fact]
        public void LogOn_FailsForAnOsUserOutsideTheConfiguredGroups()
        {
            // Managers lists only Maria Miller, so the OS user is in no configured group and logon
            // is expected to fail.
            ADSecNew sec = TestHost.Configured("Managers");

            Assert.Null(sec.CurrentUser);
            Assert.False(sec.LogOn());
        }

        [Fact]
        public void Names_ShortNameIsCutTo20_LongNameFollowsTheTemplate()
        {
            ADSecNew sec = TestHost.Start();
            IPrincipal jdoe = TestHost.User(sec, "jdoe");
            IPrincipal ops = TestHost.Group(sec, "Ops (EU) *");

            // The template "{$LastName}, {$FirstName}" with sn Doe and givenName Jane gives "Doe,
            // Jane".
            Assert.Equal("Doe, Jane", jdoe.LongName);
            Assert.Equal(TestHost.Entry("Jane Doe").Guid, jdoe.ID);
            // The sAMAccountName "christopher.longname.x" has 22 characters and is cut to its
            // first 20, even though the lookup matched the full name.
            Assert.Equal("christopher.longname", TestHost.User(sec, "christopher.longname.x").ShortName);
            Assert.Equal("Ops-EU", ops.ShortName);
            Assert.Equal("Ops (EU) *", ops.LongName);
        }

        [Fact]
        public void Names_LongNameIsTheCnWhenTheTemplateIsDeactivated()
        {
            TestHost.Start();
            TestHost.Settings.WriteValue(SettingsScope.AllApps, "System/Settings", SettingsKeys.DYNAMIC_USER_LONG_NAME_SETTINGS_DEACTIVATED, true);

            Assert.Equal("Jane Doe", TestHost.User(new ADSecNew(), "jdoe").LongName);
        }

        [Fact]
        public void Names_ShortNameIsTheCnWhenConfiguredSo()
        {
            IGroupsConfigure sec = TestHost.Configured("Managers");
            SettingsBridgeNode node = new SettingsBridgeNode(new APSettingsNode("AD:Main"));
            sec.WriteSettings(node);
            // The switch is set after the settings are written and before a new module reads them;
            // Maria Miller, the only member of Managers, is expected to carry her cn as her short
            // name.
            APModules.ModuleManager.SetCfgValue("UserManagement/ADShortNameEqualsLongName", "True");

            ADSecNew loaded = new ADSecNew();
            ((IGroupsConfigure)loaded).ReadSettings(node);

            Assert.Equal("Maria Miller", loaded.Users[0].ShortName);
        }

        [Fact]
        public void Memberships_ConfiguredGroupsWithThePrimaryGroup_EnabledMembers()
        {
            ADSecNew sec = TestHost.Configured("Sales", "Ops (EU) *");
            IPrincipal jdoe = TestHost.User(sec, "jdoe");
            IPrincipal sales = TestHost.Group(sec, "Sales");

            // Jane is also listed in System Ops and has Domain Users as her primary group, but
            // neither is configured, so only Sales counts.
            Assert.Equal(new[] { "Sales" }, TestHost.ShortNames(jdoe.Groups));
            Assert.Equal(new[] { "Ops-EU" }, TestHost.ShortNames(TestHost.User(sec, "tlee").Groups));
            Assert.Equal(new[] { "tlee" }, TestHost.ShortNames(TestHost.Group(sec, "Ops (EU) *").Members));
            // Sales also lists the disabled Bob White (userAccountControl 514) and the group
            // Managers; neither appears, and the order follows the member lines.
            Assert.Equal(new[] { "jdoe", "christopher.longname", TestHost.OsUser }, TestHost.ShortNames(sales.Members));
            Assert.True(jdoe.IsMemberOf(sales));
            Assert.True(ADPrincipal.Create(sec, TestHost.Entry("Jane Doe").Path).IsMemberOf(sales));
            Assert.False(jdoe.IsMemberOf(TestHost.Group(sec, "Managers")));
        }

        [Fact]
        public void Memberships_PrimaryGroupSearchLeavesOutDisabledUsers_AndIsNotRepeatedWhenEmpty()
        {
            ADSecNew sec = TestHost.Configured("Domain Users", "Sales");
            // Domain Users has token 513, the default primaryGroupID, so its members are the
            // enabled users left at that default; Tom Lee has 1107 and Bob White is disabled.
            Assert.Equal(new[] { "jdoe", "christopher.longname", "mmiller", TestHost.OsUser }, TestHost.ShortNames(TestHost.Group(sec, "Domain Users").Members));

            // nhire is enabled and has Sales' token 1105 as primaryGroupID, yet after Commit the
            // empty primary-group result found earlier for Sales is expected to stand.
            DirectoryServer.Load(new StringReader(TestHost.Ldif() + TestHost.User("New Hire", "nhire", "sn: Hire\n", 512, 1105)));
            ((IGroupsConfigure)sec).Commit();
            Assert.DoesNotContain("nhire", TestHost.ShortNames(sec.Users));
        }

        [Fact]
        public void Memberships_HoldPastTheServersPageLimit()
        {
            StringBuilder ldif = new StringBuilder();
            for (int i = 0; i < 1000; i++)
                ldif.Append(TestHost.Group("Team " + i, "Team" + i, -2147483646, 2000 + i)).Append(TestHost.User("Left " + i, "left" + i, "", 514));
            // Crowd lists only the disabled Left 999, and Last Hire joins through primaryGroupID
            // 3000, so lhire alone is expected.
            ldif.Append(TestHost.Group("Crowd", "Crowd", -2147483646, 3000, "Left 999")).Append(TestHost.User("Last Hire", "lhire", "", 512, 3000));
            ADSecNew sec = TestHost.Start(ldif.ToString());

            Assert.Equal(1006, ((IGroupsConfigure)sec).GetGroups(GroupScope.All).Count);
            Assert.Equal(new[] { "lhire" }, TestHost.ShortNames(TestHost.Group(sec, "Crowd").Members));
        }

        [Fact]
        public void Memberships_AreAskedOfTheRightKind()
        {
            ADSecNew sec = TestHost.Configured("Sales");
            IPrincipal jdoe = TestHost.User(sec, "jdoe");
            IPrincipal sales = TestHost.Group(sec, "Sales");

            // Questions are checked by kind: a group asked as a user throws MemberAccessException,
            // and a user or null passed as the group throws ArgumentOutOfRangeException.
            Assert.Throws<MemberAccessException>(() => sales.IsMemberOf(sales));
            Assert.Throws<ArgumentOutOfRangeException>(() => jdoe.IsMemberOf(jdoe));
            Assert.Throws<ArgumentOutOfRangeException>(() => jdoe.IsMemberOf(null));
            Assert.Throws<MemberAccessException>(() => sales.Groups);
            Assert.Throws<MemberAccessException>(() => jdoe.Members);
            Assert.False(sales.IsGroupAdmin(null));
        }

        [Fact]
        public void ExtendedUserMan_FollowsTheAssignments_AndWithoutThemTheMemberships()
        {
            ADSecNew sec = TestHost.Configured("Sales");
            IGroupsConfigure configure = sec;
            IPrincipalUser jdoe = (IPrincipalUser)TestHost.User(sec, "jdoe");
            IPrincipal mmiller = TestHost.User(sec, "mmiller");
            IPrincipal sales = TestHost.Group(sec, "Sales");
            IPrincipal managers = TestHost.Group(sec, "Managers");
            SecSettings assignments = new SecSettings();
            // Each row holds a user ID, a group ID or Guid.Empty, and a value; the value of Jane's
            // Guid.Empty row comes back as her LoggedIn property.
            assignments.GroupAssigns.AddGroupAssignsADRow(jdoe.ID, Guid.Empty, 0x8004);
            assignments.GroupAssigns.AddGroupAssignsADRow(jdoe.ID, sales.ID, 1);
            assignments.GroupAssigns.AddGroupAssignsADRow(mmiller.ID, managers.ID, 2);
            assignments.GroupAssigns.AddGroupAssignsADRow(Guid.NewGuid(), Guid.Empty, 0x8000);

            configure.EnableExtendedUserMan(assignments, true);
            // With assignments active, admin rights follow the rows: Jane's Sales row with value 1
            // counts, and Maria's Managers row with value 2 does not.
            Assert.True(sales.IsGroupAdmin(jdoe));
            Assert.False(managers.IsGroupAdmin(mmiller));
            Assert.Equal(new[] { "Sales" }, TestHost.ShortNames(jdoe.AdminGroups));
            Assert.True(jdoe.ExternUser);
            Assert.Equal(0x8004, jdoe.ExtendedProperties["LoggedIn"]);
            Assert.Equal(1, ((IExtendedProperties)sec)["ExternUserCount"]);
            Assert.Equal(TestHost.Entry("Jane Doe").Path, ((IADs)jdoe.ExtendedProperties.ADSIObject).ADsPath);

            configure.EnableExtendedUserMan(null, false);
            Assert.Null(configure.UserAndGroupHelper);
            // Without the helper, admin rights follow membership, so Maria, a member of Managers,
            // becomes its admin.
            Assert.True(managers.IsGroupAdmin(mmiller));
            Assert.False(jdoe.ExternUser);
            Assert.Null(jdoe.ExtendedProperties["LoggedIn"]);
            Assert.Equal(0, ((IExtendedProperties)sec)["ExternUserCount"]);
            Assert.Throws<ArgumentException>(() => ((IExtendedProperties)sec)["Other"]);
            Assert.Throws<NotImplementedException>(() => ((IExtendedProperties)sec).ADSIObject);
        }
    }//PrincipalTests
}
