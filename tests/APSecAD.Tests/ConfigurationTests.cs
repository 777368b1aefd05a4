/*
 * Tests the module's settings side through its public contract: the AD flags and their one-time
 * migration from the old workspace tree into the database tree, the configured-group list with
 * commit and cancel, reading and writing the configuration, and the default user and group. Each
 * test starts from TestHost.Start or TestHost.Configured. Results are checked through
 * IGroupsConfigure and IAdSecNewBridge, or by reading the settings trees of
 * TestHost.SettingsManager back through SettingsBridgeNode. Principals handed to a module come
 * from that same instance, except in the test showing that a foreign one is refused.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using APSecNew;
using APSecurityAdNew;
using APSettingsManagerModuleLib;
using Cobra.APSecAD.SettingsBridge;
using Xunit;

namespace Cobra.Security.Tests
{
    /// <summary>
    /// Jobs 1, 5, 6 and 7: the AD flags and their migration, configuring groups, saving and
    /// loading the configuration, the default user and group.
    /// </summary>
    public class ConfigurationTests
    {
        /// <summary>
        /// The old settings are written after Start and before the first flag read, so migration is
        /// expected no earlier than GetAdDisabled. The checks find DisableAD false carried over
        /// (without old settings the flag reads true), the database marked Valid, and the AD node,
        /// its version, root, group and default user copied under Security/AD:Main.
        /// </summary>
        [Fact]
        public void AdFlags_MigrateTheOldSettingsOnce()
        {
            IAdSecNewBridge bridge = TestHost.Start();
            SettingsBridgeNode old = new SettingsBridgeNode(TestHost.SettingsManager.WorkspaceRoot).OpenBridgeNode("Security", true, true);
            old.SetBool("DisableAD", false);
            old.SetString("ADNode", "Main");
            SettingsBridgeNode oldAd = old.OpenBridgeNode("AD:Main", true, true);
            oldAd.SetInt32("Version", 1);
            oldAd.SetString("LDAPRoot", "LDAP://" + TestHost.Root);
            oldAd.OpenBridgeNode("Groups", true, true).SetString("0fd32fdf-6ee5-5c8a-968f-077228644559", "Sales");
            oldAd.OpenBridgeNode("DefaultUser", true, true).SetString("2b97f440-0d9e-5624-b619-dd72cde24d31", "Jane Doe");

            Assert.False(bridge.GetAdDisabled());

            SettingsBridgeNode database = new SettingsBridgeNode(TestHost.SettingsManager.DatabaseRoot);
            Assert.True(database.GetBool("Valid"));
            SettingsBridgeNode ad = database.OpenBridgeNode("Security/AD:Main", false, false);
            Assert.Equal("Main", database.OpenBridgeNode("Security", false, false).GetString("ADNode"));
            Assert.Equal(1, ad.GetInt32("Version"));
            Assert.Equal("LDAP://" + TestHost.Root, ad.GetString("LDAPRoot"));
            // SetString(key, value) on the old tree is read back as the own value of a subnode
            // named by the key, which GetString(null) here and GetString("") below both return.
            Assert.Equal("Sales", ad.OpenBridgeNode("Groups/0fd32fdf-6ee5-5c8a-968f-077228644559", false, false).GetString(null));
            Assert.Equal("Jane Doe", ad.BrowseBridgeSubNodes("DefaultUser")[0].GetString(""));

            bridge.SetAdDisabled(true);
            Assert.True(bridge.GetAdDisabled());
            Assert.True(bridge.GetAdConfigured());
        }

        /// <summary>
        /// Without old settings, the first flag read is expected to write the defaults: AD
        /// disabled, ADNode Default, version 1 and no groups.
        /// </summary>
        [Fact]
        public void AdFlags_MigrationWithoutOldSettingsWritesTheDefaults()
        {
            IAdSecNewBridge bridge = TestHost.Start();

            Assert.True(bridge.GetAdDisabled());
            SettingsBridgeNode security = new SettingsBridgeNode(TestHost.SettingsManager.DatabaseRoot).OpenBridgeNode("Security", false, false);
            Assert.Equal("Default", security.GetString("ADNode"));
            Assert.Equal(1, security.OpenBridgeNode("AD:Default", false, false).GetInt32("Version"));
            Assert.Empty(security.OpenBridgeNode("AD:Default", false, false).BrowseBridgeSubNodes("Groups"));

            Assert.True(bridge.GetAdConfigured());
        }

        /// <summary>
        /// Add returns false rather than throwing for a duplicate and for a user.
        /// ConfiguredBaseGroups shows pending changes at once, while CancelChanges goes back to the
        /// last Commit. The first cancel restores the same Sales instance, a second cancel with
        /// nothing pending keeps it, and after an empty list is committed a cancel drops both new
        /// additions.
        /// </summary>
        [Fact]
        public void ConfiguredGroups_AddRemoveCancelCommit()
        {
            ADSecNew sec = TestHost.Start();
            IGroupsConfigure configure = sec;
            IPrincipal sales = TestHost.Group(sec, "Sales");

            Assert.True(configure.AddToConfiguredGroups(sales));
            Assert.False(configure.AddToConfiguredGroups(sales));
            Assert.False(configure.AddToConfiguredGroups(TestHost.User(sec, "jdoe")));
            configure.Commit();

            Assert.Equal(new[] { "Managers", "Sales" }, TestHost.ShortNames(sec.Groups));
            Assert.Equal(new[] { "jdoe", "christopher.longname", "mmiller", TestHost.OsUser }, TestHost.ShortNames(sec.Users));

            Assert.True(configure.RemoveFromConfiguredGroups(sales));
            Assert.Equal(0, configure.ConfiguredBaseGroups.Count);
            configure.CancelChanges();
            Assert.Same(sales, configure.ConfiguredBaseGroups[0]);
            configure.CancelChanges();
            Assert.Same(sales, configure.ConfiguredBaseGroups[0]);

            Assert.True(configure.RemoveFromConfiguredGroups(sales));
            configure.Commit();
            configure.AddToConfiguredGroups(sales);
            configure.AddToConfiguredGroups(TestHost.Group(sec, "Managers"));
            configure.CancelChanges();
            Assert.Equal(0, configure.ConfiguredBaseGroups.Count);
        }

        /// <summary>
        /// The group comes from a second module over the same directory, and this module is still
        /// expected to reject it.
        /// </summary>
        [Fact]
        public void ConfiguredGroups_RefuseAPrincipalOfAnotherModule()
        {
            IPrincipal foreign = TestHost.Group(TestHost.Start(), "Sales");
            IGroupsConfigure sec = TestHost.Start();

            Assert.False(sec.AddToConfiguredGroups(foreign));
        }

        [Fact]
        public void Settings_RoundTripThroughFileNodeRawNodeAndDatabaseId()
        {
            // Configured under the name Ops (EU) *, that group reads back with the short name
            // Ops-EU.
            ADSecNew sec = TestHost.Configured("Sales", "Ops (EU) *");
            IGroupsConfigure configure = sec;
            configure.DefaultUser = TestHost.User(sec, "mmiller");
            configure.DefaultGroup = TestHost.Group(sec, "Managers");
            string file = Path.GetTempFileName();
            IAPSettingsNode raw = new APSettingsNode("AD:Main");
            SettingsBridgeNode database = new SettingsBridgeNode(TestHost.SettingsManager.DatabaseRoot);
            // The database tree is prepared the same way the migration leaves it, so the copy
            // written to Security/AD:Main is where the integer source in the loop is expected to
            // load from.
            database.SetBool("Valid", true);
            database.OpenBridgeNode("Security", true, true).SetString("ADNode", "Main");

            configure.WriteSettings(file);
            configure.WriteSettings(new SettingsBridgeNode(raw));
            configure.WriteSettings(database.OpenBridgeNode("Security/AD:Main", true, true));

            // Each source is read into a new module, and all four must return both groups in their
            // written order and both defaults.
            foreach (object source in new object[] { file, new SettingsBridgeNode(raw), raw, 7 })
            {
                IGroupsConfigure loaded = new ADSecNew();
                loaded.ReadSettings(source);
                Assert.Equal(new[] { "Sales", "Ops-EU" }, TestHost.ShortNames(loaded.ConfiguredBaseGroups));
                Assert.Equal("mmiller", loaded.DefaultUser.ShortName);
                Assert.Equal("Managers", loaded.DefaultGroup.ShortName);
            }
            File.Delete(file);

            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, new ADSettings(sec));
            stream.Position = 0;
            ADSecNew fromBinary = new ADSecNew();
            ((ADSettings)formatter.Deserialize(stream)).Configure(fromBinary);
            Assert.Equal("mmiller", ((IGroupsConfigure)fromBinary).DefaultUser.ShortName);
            Assert.Equal("Managers", ((IGroupsConfigure)fromBinary).DefaultGroup.ShortName);
        }

        /// <summary>
        /// Both GUIDs are fresh and match nothing, so Managers can return only through its
        /// LongName, and Gone, found under neither, is dropped. The file names no defaults, so, as
        /// the test name says, they fall back to the first user and group; the group here is
        /// Managers.
        /// </summary>
        [Fact]
        public void Settings_FallBackFromGuidToLongNameAndToTheFirstUserAndGroup()
        {
            IGroupsConfigure sec = TestHost.Start();
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<ADSettingsDataV1><Group Guid=\"" + Guid.NewGuid() + "\" LongName=\"Managers\" />" +
                "<Group Guid=\"" + Guid.NewGuid() + "\" LongName=\"Gone\" /></ADSettingsDataV1>");

            sec.ReadSettings(file);
            File.Delete(file);

            Assert.Equal(new[] { "Managers" }, TestHost.ShortNames(sec.ConfiguredBaseGroups));
            Assert.Equal("mmiller", sec.DefaultUser.ShortName);
            Assert.Equal("Managers", sec.DefaultGroup.ShortName);
        }

        /// <summary>
        /// An empty string and a double throw ArgumentOutOfRangeException, and so does
        /// WriteSettings with an integer, even though ReadSettings accepts one in the round-trip
        /// test. A file with the wrong root element throws InvalidOperationException and leaves
        /// Sales configured.
        /// </summary>
        [Fact]
        public void Settings_RefuseWhatIsNeitherFileNorNode_AndKeepTheConfigurationOnABadFile()
        {
            IGroupsConfigure sec = TestHost.Configured("Sales");

            Assert.Throws<ArgumentOutOfRangeException>(() => sec.ReadSettings(""));
            Assert.Throws<ArgumentOutOfRangeException>(() => sec.ReadSettings(2.5));
            Assert.Throws<ArgumentOutOfRangeException>(() => sec.WriteSettings(7));

            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<Other />");
            Assert.Throws<InvalidOperationException>(() => sec.ReadSettings(file));
            File.Delete(file);
            Assert.Equal(new[] { "Sales" }, TestHost.ShortNames(sec.ConfiguredBaseGroups));
        }

        /// <summary>
        /// The setters check the principal's type. Valid values read back as the same instances,
        /// and null clears the default user.
        /// </summary>
        [Fact]
        public void DefaultUserAndGroup_CheckTheType()
        {
            ADSecNew sec = TestHost.Configured("Sales");
            IGroupsConfigure configure = sec;
            IPrincipal jdoe = TestHost.User(sec, "jdoe");
            IPrincipal sales = TestHost.Group(sec, "Sales");

            Assert.Throws<ArgumentException>(() => configure.DefaultUser = sales);
            Assert.Throws<ArgumentException>(() => configure.DefaultGroup = jdoe);
            configure.DefaultUser = jdoe;
            configure.DefaultGroup = sales;
            Assert.Same(jdoe, configure.DefaultUser);
            Assert.Same(sales, configure.DefaultGroup);
            configure.DefaultUser = null;
            Assert.Null(configure.DefaultUser);
        }
    }//ConfigurationTests
}
