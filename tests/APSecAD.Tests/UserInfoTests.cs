/*
 * Checks the user information the security module gives as an IUsersInfoBroker, and the long names
 * DynamicUserLongNameHelper builds from the template in settings. Each test calls TestHost.Start
 * first, which registers the module and the template "{$LastName}, {$FirstName}"; the template
 * tests swap it through TestHost.SetTemplate.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using APModuleManagerModuleLib;
using Cobra.APUtil;
using Cobra.UsersInfo;
using Xunit;

namespace Cobra.Security.Tests
{
    /// <summary>
    /// Jobs 13 and 14: user information through the module's broker, and long names from the
    /// template.
    /// </summary>
    public class UserInfoTests
    {
        [Fact]
        public void UserInfo_GivesTheUsersAttributes()
        {
            IUsersInfoBroker broker = TestHost.Start();
            DirectoryEntry entry = TestHost.Entry("Jane Doe");
            IUserInfoProvider provider = broker.GetInfoProvider(null, entry);
            IUserInfo info = provider[entry];

            Assert.Equal("Doe", info["sn"]);
            // Twelve attributes are known in all, but Jane has values only for sn, givenName and
            // mail, which NonNullAttributes lists in that order; CommonAttribute keys pick from
            // that list and give null for an attribute she lacks.
            Assert.Equal(12, info.AllAttributes.Count);
            Assert.Equal(new[] { "sn", "givenName", "mail" }, info.NonNullAttributes.Cast<IUserInfoAttrib>().Select(a => a.Name));
            Assert.Equal("jdoe@test.local", info[info.NonNullAttributes[CommonAttribute.EMail]]);
            Assert.Null(info.NonNullAttributes[CommonAttribute.Fax]);
            Assert.Null(info["unknown"]);
            Assert.Equal("Doe", provider[entry.NativeObject]["sn"]);
            // The OU entry is not a user, so the provider is expected to give null for it.
            Assert.Null(provider[new DirectoryEntry("LDAP://OU=Branch," + TestHost.Root)]);
        }

        [Fact]
        public void LongName_IsBuiltFromTheTemplateThroughTheBroker()
        {
            TestHost.Start();
            DynamicUserLongNameHelper helper = new DynamicUserLongNameHelper();
            bool parsed, exists;

            Assert.True(helper.IsActive());
            Assert.Equal("Doe, Jane", helper.GetLongName(TestHost.Entry("Jane Doe"), "Jane Doe", out parsed, out exists));
            Assert.True(parsed && exists);
            Assert.Equal("Doe, Jane", helper.GetAdLongName(TestHost.Entry("Jane Doe"), "", out parsed, out exists));
        }

        [Fact]
        public void LongName_TemplateKeepsTextAndUnknownWords_SkipsMissingAttributes()
        {
            TestHost.Start();
            TestHost.SetTemplate("Name: {$FirstName} {$Nickname} ({$Fax})");
            DynamicUserLongNameHelper helper = new DynamicUserLongNameHelper();
            bool parsed, exists;

            // An unknown word such as Nickname stays as plain text, and the missing fax yields
            // nothing, so the brackets stay empty.
            Assert.Equal("Name: Jane Nickname ()", helper.GetAdLongName(TestHost.Entry("Jane Doe"), "", out parsed, out exists));
            Assert.Equal("Name: Jane Nickname ()", helper.GetLongName(TestHost.Entry("Jane Doe"), "Jane Doe", out parsed, out exists));

            TestHost.SetTemplate("{$Fax}");
            // When every placeholder is empty, GetAdLongName falls back to the cn and GetLongName
            // keeps the current name, though parsed is still true.
            Assert.Equal("Jane Doe", helper.GetAdLongName(TestHost.Entry("Jane Doe"), "", out parsed, out exists));
            Assert.Equal("current", helper.GetLongName(TestHost.Entry("Jane Doe"), "current", out parsed, out exists));
            Assert.True(parsed);
        }

        [Fact]
        public void LongName_StaysWithoutTemplateOrSecurityModule()
        {
            TestHost.Start();
            DynamicUserLongNameHelper helper = new DynamicUserLongNameHelper();
            bool parsed, exists;

            // With no security module registered, the helper does not parse and returns the
            // current name with parsed false.
            APModules.ModuleManager.SetLoadedModule(APModuleEnum.Security, null);
            Assert.Equal("current", helper.GetLongName(TestHost.Entry("Jane Doe"), "current", out parsed, out exists));
            Assert.False(parsed);
            Assert.True(exists);

            // An empty template turns the helper off; GetAdLongName then gives the cn and reports
            // exists as false.
            TestHost.SetTemplate("");
            Assert.False(helper.IsActive());
            Assert.Equal("Jane Doe", helper.GetAdLongName(TestHost.Entry("Jane Doe"), "", out parsed, out exists));
            Assert.False(exists);
        }
    }//UserInfoTests
}
