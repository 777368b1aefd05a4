// Stand-in for the host's framework services: the logger, the service container, the settings
// store (values by scope, path and key) and the user-management contract.
using System;
using System.Collections.Generic;
using log4net;

namespace Cobra.Common
{
    public static class CobraMain
    {
        private static readonly ILog _logger = LogManager.GetLogger("Cobra");
        private static readonly ServiceContainer _container = new ServiceContainer();

        public static ILog Logger { get { return _logger; } }

        public static ServiceContainer Container { get { return _container; } }
    }//CobraMain

    public class ServiceContainer
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public void RegisterInstance<T>(T instance)
        {
            _instances[typeof(T)] = instance;
        }//RegisterInstance

        /// <summary>
        /// The registered instance; throws when none is registered for T.
        /// </summary>
        public T ResolveType<T>()
        {
            object instance;
            if (!_instances.TryGetValue(typeof(T), out instance))
                throw new InvalidOperationException("No instance registered for " + typeof(T).FullName);
            return (T)instance;
        }//ResolveType
    }//ServiceContainer
}

namespace Cobra.Common.Settings
{
    public enum SettingsScope
    {
        AllApps,
        AppForCurrentMandant
    }
}

namespace Cobra.Common.Settings.Interfaces
{
    public interface ISettings
    {
        /// <summary>
        /// Sets value and returns true when a value is stored for scope, path and key.
        /// </summary>
        bool ReadValue<T>(SettingsScope scope, string path, string key, ref T value);
    }

    public class MemorySettings : ISettings
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void WriteValue<T>(SettingsScope scope, string path, string key, T value)
        {
            _values[scope + "|" + path + "|" + key] = value;
        }//WriteValue

        public bool ReadValue<T>(SettingsScope scope, string path, string key, ref T value)
        {
            object stored;
            if (!_values.TryGetValue(scope + "|" + path + "|" + key, out stored))
                return false;
            value = (T)stored;
            return true;
        }//ReadValue
    }//MemorySettings
}

namespace Cobra.Backbone.Settings
{
    public static class SettingsKeys
    {
        public const string USER_NAME_DISPLAY_FORMAT = "USER_NAME_DISPLAY_FORMAT";
        public const string DYNAMIC_USER_LONG_NAME_SETTINGS_DEACTIVATED = "DYNAMIC_USER_LONG_NAME_SETTINGS_DEACTIVATED";
    }
}

namespace Cobra.Common.UserManagement
{
    public interface IDynamicUserLongNameHelper
    {
        string GetLongName(object user, string currentLongName, out bool dynamicUserLongNameParsed, out bool dynamicUserLongNameSettingsExists);
        string GetAdLongName(object user, string currentLongName, out bool dynamicUserLongNameParsed, out bool dynamicUserLongNameSettingsExists);
        bool IsActive();
        bool ReadDynamicUserLongnameSettingsDeaktivated();
    }
}
