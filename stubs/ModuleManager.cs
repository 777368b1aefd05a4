// Stand-in for the host's module manager: the modules the running host has loaded and its
// configuration values, both registered by the host part (example or tests).
using System;
using System.Collections.Generic;

namespace APModuleManagerModuleLib
{
    public enum APModuleEnum
    {
        Security,
        SettingsManager
    }
}

namespace Cobra.APUtil
{
    using APModuleManagerModuleLib;

    public class APModuleManager
    {
        private readonly Dictionary<APModuleEnum, object> _loadedModules = new Dictionary<APModuleEnum, object>();
        private readonly Dictionary<string, string> _cfgValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The configuration value of that key; null when none is set.
        /// </summary>
        public string GetCfgValue(string key)
        {
            string value;
            _cfgValues.TryGetValue(key, out value);
            return value;
        }//GetCfgValue

        public void SetCfgValue(string key, string value)
        {
            _cfgValues[key] = value;
        }//SetCfgValue

        /// <summary>
        /// The module the host has loaded for that slot; null when none is.
        /// </summary>
        public object GetLoadedModuleByEnum(APModuleEnum module)
        {
            object loaded;
            _loadedModules.TryGetValue(module, out loaded);
            return loaded;
        }//GetLoadedModuleByEnum

        public void SetLoadedModule(APModuleEnum module, object loaded)
        {
            _loadedModules[module] = loaded;
        }//SetLoadedModule
    }//APModuleManager

    public static class APModules
    {
        private static readonly APModuleManager _moduleManager = new APModuleManager();

        public static APModuleManager ModuleManager { get { return _moduleManager; } }

        public static APModuleManager GetRunningModuleManager()
        {
            return _moduleManager;
        }//GetRunningModuleManager
    }//APModules
}
