using System;
using APModuleManagerModuleLib;
using APSettingsManagerModuleLib;
using Cobra.APUtil;

namespace Cobra.APSecAD.SettingsBridge
{
    #region SettingsBridgeRoot

    /// <summary>
    /// Chooses between the settings manager's two trees: the old workspace settings, used until
    /// the database settings are marked Valid, and the database settings.
    /// </summary>
    public class SettingsBridgeRoot
    {
        private readonly IAPSettingsManager _manager;

        /// <param name="manager">null: the settings manager the running host has loaded</param>
        public SettingsBridgeRoot(IAPSettingsManager manager)
        {
            _manager = manager ?? (IAPSettingsManager)APModules.GetRunningModuleManager().GetLoadedModuleByEnum(APModuleEnum.SettingsManager);
            DatabaseSettings = new SettingsBridgeNode(_manager.DatabaseRoot);
            UseOldSettings = !string.Equals(DatabaseSettings.GetString("Valid"), bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }//ctor

        /// <summary>
        /// The root of the database settings.
        /// </summary>
        public SettingsBridgeNode DatabaseSettings { get; private set; }

        /// <summary>
        /// True while OpenBridgeNode opens below the old workspace settings.
        /// </summary>
        public bool UseOldSettings { get; set; }

        public SettingsBridgeNode OpenBridgeNode(string path, bool write, bool create)
        {
            IAPSettingsNode root = UseOldSettings ? _manager.WorkspaceRoot : _manager.DatabaseRoot;
            return new SettingsBridgeNode(root).OpenBridgeNode(path, write, create);
        }//OpenBridgeNode
    }//SettingsBridgeRoot

    #endregion SettingsBridgeRoot
}
