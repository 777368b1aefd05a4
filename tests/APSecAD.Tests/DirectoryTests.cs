/*
 * Tests the directory side of the module: the default LDAP root read from RootDSE, listing groups
 * by scope, and finding principals through FindPrincipal and through the Users and Groups lists.
 * Expected lists are compared in order, so they pin the sort as well as the content.
 */
using System;
using APSecNew;
using Xunit;

namespace Cobra.Security.Tests
{
    /// <summary>
    /// Jobs 2, 3, 4 and 9: the directory root, listing groups, finding principals, the lists.
    /// </summary>
    public class DirectoryTests
    {
        [Fact]
        public void DefaultRoot_ComesFromRootDSE_AndASetRootNarrowsTheGroups()
        {
            ADSecNew sec = TestHost.Start();
            Assert.Equal("LDAP://" + TestHost.Root, sec.DefaultRoot);

            // Pointing the root at the Branch OU leaves one group in GetGroups(All), so the
            // listing is bounded by DefaultRoot.
            sec.DefaultRoot = "LDAP://OU=Branch," + TestHost.Root;
            Assert.Equal(new[] { "Branch Staff" }, TestHost.ShortNames(((IGroupsConfigure)sec).GetGroups(GroupScope.All)));
        }

        [Fact]
        public void GetGroups_ListsTheAdmittedGroupsSortedBySamAccountName_ByScope()
        {
            IGroupsConfigure sec = TestHost.Configured("Managers");

            // Configured and NotConfigured split All. The one configured group plus the four
            // others make the five, which matches GroupScope.All being the sum of both flags.
            Assert.Equal(new[] { "Branch Staff", "Domain Users", "Managers", "Ops-EU", "Sales" }, TestHost.ShortNames(sec.GetGroups(GroupScope.All)));
            Assert.Equal(new[] { "Managers" }, TestHost.ShortNames(sec.GetGroups(GroupScope.Configured)));
            Assert.Equal(new[] { "Branch Staff", "Domain Users", "Ops-EU", "Sales" }, TestHost.ShortNames(sec.GetGroups(GroupScope.NotConfigured)));
        }

        [Fact]
        public void FindPrincipal_FindsByGuidLongNameAndShortName()
        {
            ADSecNew sec = TestHost.Start();
            IGroupsConfigure configure = sec;
            Guid salesGuid = TestHost.Entry("Sales").Guid;

            IPrincipal sales = configure.FindPrincipal(salesGuid, PropertyKind.Guid, PrincipalType.Group, GroupScope.All);
            Assert.Equal("Sales", sales.ShortName);
            // A Guid value and its string form under ObjectGuid, an alias of Guid, must give the
            // same instance, so repeated lookups are expected to reuse principals.
            Assert.Same(sales, configure.FindPrincipal(salesGuid.ToString(), PropertyKind.ObjectGuid, PrincipalType.Group, GroupScope.All));
            Assert.Equal("Ops-EU", TestHost.Group(sec, "Ops (EU) *").ShortName);
            Assert.Equal("Doe, Jane", TestHost.User(sec, "jdoe").LongName);
        }

        [Fact]
        public void FindPrincipal_KeepsTheSearchToTheKindAndScopeAsked()
        {
            IGroupsConfigure sec = TestHost.Configured("Sales");

            // The wrong type, an unknown name and an unparsable GUID each give null rather than an
            // exception. With only Sales configured, the Configured scope finds one user and not
            // another.
            Assert.Null(sec.FindPrincipal("jdoe", PropertyKind.ShortName, PrincipalType.Group, GroupScope.All));
            Assert.Null(sec.FindPrincipal("bwhite", PropertyKind.ShortName, PrincipalType.User, GroupScope.All));
            Assert.Null(sec.FindPrincipal("no guid", PropertyKind.Guid, PrincipalType.Group, GroupScope.All));
            Assert.Equal("mmiller", sec.FindPrincipal("mmiller", PropertyKind.ShortName, PrincipalType.User, GroupScope.Configured).ShortName);
            Assert.Null(sec.FindPrincipal("tlee", PropertyKind.ShortName, PrincipalType.User, GroupScope.Configured));
            Assert.Null(sec.FindPrincipal("jdoe", PropertyKind.ShortName, PrincipalType.User, GroupScope.NotConfigured));
        }

        [Fact]
        public void UsersAndGroups_FindOrThrowWarning()
        {
            ADSecNew sec = TestHost.Configured("Sales");

            Assert.Equal("jdoe", sec.Users.Find("Doe, Jane", PropertyKind.LongName).ShortName);
            Assert.Equal("Managers", sec.Groups.Find("Managers", PropertyKind.ShortName | PropertyKind.LongName).LongName);
            Guid id = sec.Users.Find("mmiller", PropertyKind.ShortName).ID;
            Assert.Equal("mmiller", sec.Users.Find(id.ToString(), PropertyKind.Guid).ShortName);
            // Users.Find answers an unparsable GUID with null, but an unknown name with a
            // WarningException whose message quotes the name.
            Assert.Null(sec.Users.Find("not a guid", PropertyKind.Guid));
            System.ComponentModel.WarningException ex = Assert.Throws<System.ComponentModel.WarningException>(() => sec.Users.Find("nobody", PropertyKind.ShortName));
            Assert.Equal("Principal 'nobody' not found", ex.Message);
        }
    }//DirectoryTests
}
