/*
 * Builds a user's display long name from a format setting that is read once and cached in a static
 * field. The setting is split into literal text and keywords written as {$Keyword}. Each known
 * keyword maps to a directory attribute whose value is appended, and any other token is appended
 * as written. GetLongName reads attributes through the security module's user info broker, while
 * GetAdLongName reads them directly from a DirectoryEntry or SearchResult and starts from its CN.
 * Both keep the caller's fallback name unless at least one attribute produced text, and report
 * through out flags whether a setting exists and was parsed.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections;
using Cobra.Common;
using Cobra.Common.Settings;
using Cobra.Backbone.Settings;
using System.Collections.Generic;
using System.Linq;
using Cobra.Common.UserManagement;
using Cobra.UsersInfo;
using APModuleManagerModuleLib;
using Cobra.APUtil;
using Cobra.Common.Settings.Interfaces;
using APSecNew;

namespace Cobra.Security
{

    /// <summary>
    /// Helper class for dynamic usernames
    /// </summary>
    public class DynamicUserLongNameHelper : IDynamicUserLongNameHelper
    {
        #region Private Members

        /// <summary>
        /// Shared by every instance, so the first successful read serves all of them.
        /// </summary>
        private static string userNameSettings;
        private string UserNameSettings
        {
            get
            {
                // An empty value counts as not loaded, so when the setting is absent the settings
                // store is queried again on every access.
                if (string.IsNullOrEmpty(userNameSettings))
                    userNameSettings = this.GetUserNameSettings();

                return userNameSettings;
            }
        }
        #endregion  
        #region Public Methods
        /// <summary>
        /// Gets the UserNameSettingsLongname
        /// </summary>
        /// <param name="user">user</param>       
        /// <param name="currentLongName"></param>
        /// <param name="dynamicUserLongNameParsed"></param>
        /// <returns></returns>
        public string GetLongName(object user, string currentLongName,  out bool dynamicUserLongNameParsed, out bool dynamicUserLongNameSettingsExists)
        {
            // The out flags are assigned up front because every path must set them, including the
            // catch path.
            dynamicUserLongNameSettingsExists = false;
            dynamicUserLongNameParsed = false;
            string parsedLongName = string.Empty;
            bool hasParsed = false;
            try
            {
                // A setting made only of whitespace counts as no setting, and the current name is
                // returned.
                if (!string.IsNullOrWhiteSpace(UserNameSettings))
                {
                    dynamicUserLongNameSettingsExists = true;
                    IEnumerable<string> settingsParsed = ParseUserAttributeSettings(UserNameSettings);
                    // Empty tokens are dropped during parsing, so a setting of just "{$}" yields
                    // nothing and no lookup is made.
                    if (settingsParsed.Any())
                    {
                        // The broker comes from casting the loaded Security module. If the cast
                        // fails, broker is null, nothing is parsed and dynamicUserLongNameParsed
                        // stays false.
                        IUsersInfoBroker broker = (APModules.GetRunningModuleManager().GetLoadedModuleByEnum(APModuleEnum.Security) as IAPSecNew) as IUsersInfoBroker;
                        if (broker != null)
                        {
                            IUserInfo userInfo = broker.GetInfoProvider(null, user)[user];
                            foreach (string setting in settingsParsed)
                            {
                                // For the setting "{$LastName}, {$FirstName}", the tokens are
                                // "LastName", ", " and "FirstName". With sn "X" and givenName "Y",
                                // the result is "X, Y".
                                string attributeName = GetUserAttributeName(setting);
                                if (!string.IsNullOrEmpty(attributeName))
                                {
                                    //read username
                                    var attributeValue = userInfo[attributeName];
                                    if (attributeValue != null)
                                    {
                                        string readUserInfo = attributeValue.ToString();
                                        if (!string.IsNullOrEmpty(readUserInfo))
                                        {
                                            // Only a non-empty attribute value sets hasParsed.
                                            // Literal tokens alone, such as ", ", never replace
                                            // currentLongName.
                                            parsedLongName = parsedLongName + readUserInfo;
                                            hasParsed = true;
                                        }
                                    }
                                }
                                else
                                    parsedLongName = parsedLongName + setting;
                            }
                            // This is set once the loop ran with a broker, even when every
                            // attribute was empty and currentLongName is returned.
                            dynamicUserLongNameParsed = true;
                        }
                    }
                }
                if (hasParsed)
                    return parsedLongName;
                else
                    return currentLongName;
            }
            catch (Exception ex)
            {
                // Failures in the module lookup, the broker or the attribute indexer end here. Out
                // flags already set to true before the failure stay true.
                CobraMain.Logger.Error("Error in GetLongName", ex);
                // On any failure the current long name is kept.
                return currentLongName;
            }
        }

        /// <summary>
        /// Gets the Longname from user information: cn
        /// and replaces it with UserNameSettingsLongname
        /// </summary>
        /// <param name="user"></param>
        /// <param name="currentLongName"></param>
        /// <param name="dynamicUserLongNameParsed"></param>
        /// <returns></returns>
        public string GetAdLongName(object user, string currentLongName,  out bool dynamicUserLongNameParsed, out bool dynamicUserLongNameSettingsExists)
        {
            // Accepts a DirectoryEntry or a SearchResult. For any other object, or null, the
            // result is an empty string and both flags are false.
            System.DirectoryServices.DirectoryEntry directoryEntry = user as System.DirectoryServices.DirectoryEntry;
            // -- SearchResult
            if (directoryEntry == null)
            {
                // An entry obtained from a SearchResult belongs to this method and is disposed at
                // the end.
                directoryEntry = (user as System.DirectoryServices.SearchResult)?.GetDirectoryEntry();
            }
            String longName = "";
            dynamicUserLongNameSettingsExists = false;
            dynamicUserLongNameParsed = false;
            // The CN value is the default long name, and it is kept unless an attribute yields
            // text.
            if (directoryEntry != null)
            {
                //Standardname
                longName = directoryEntry.Properties["CN"][0].ToString();
                try
                {
                    if (!string.IsNullOrWhiteSpace(UserNameSettings))
                    {
                        dynamicUserLongNameSettingsExists = true;
                        string parsedLongName = string.Empty;
                        var hasParsed = false;
                        IEnumerable<string> settingsParsed = ParseUserAttributeSettings(UserNameSettings);
                        if (settingsParsed.Any())
                        {
                            parsedLongName = string.Empty;

                            foreach (string setting in settingsParsed)
                            {
                                string attributeName = GetUserAttributeName(setting);
                                if (!string.IsNullOrEmpty(attributeName))
                                {
                                    //read username
                                    if (directoryEntry.Properties.Contains(attributeName))
                                    {
                                        // Only the first value of a multi-valued attribute is
                                        // used.
                                        string readUserInfo = directoryEntry.Properties[attributeName][0].ToString();
                                        if (!string.IsNullOrEmpty(readUserInfo))
                                        {
                                            parsedLongName = parsedLongName + readUserInfo;
                                            hasParsed = true;
                                        }
                                    }
                                }
                                else
                                    parsedLongName = parsedLongName + setting;
                            }
                            dynamicUserLongNameParsed = true;
                        }
                        // When hasParsed is false, the CN read above stays the result even though
                        // the settings were parsed.
                        if (hasParsed)
                            longName = parsedLongName;
                    }
                }
                catch (Exception exc) // property not found
                {
                    // After an exception the CN stays the result, and flags already set remain
                    // true.
                    CobraMain.Logger.Error("Error in GetAdLongname", exc);
                }
                // An entry made here from a search result is released; the caller's own entry stays.
                if (!ReferenceEquals(directoryEntry, user))
                    directoryEntry.Dispose();
            }
            return longName;
        }
        /// <summary>
        /// Überprüft, ob ein Setting für Benutzername vorhanden ist.
        /// </summary>
        /// <returns></returns>
        public bool IsActive()
        {
            // Reading the property triggers the lazy settings lookup, so this call may query the
            // settings store.
            return !string.IsNullOrWhiteSpace(this.UserNameSettings);
        }
        #endregion

        /// <summary>
        /// Gets the user ActiveDirectory name of the keyword
        /// </summary>
        /// <param name="keyWord"></param>
        /// <returns></returns>
        private string GetUserAttributeName(string keyWord)
        {
            // Matching is exact and case-sensitive. Any other token, including literal text
            // between keywords, returns empty, which tells the callers to append it unchanged.
            switch (keyWord)
            {
                case "LastName":
                    return "sn";
                case "FirstName":
                    return "givenName";
                case "EMail":
                    return "mail";
                case "PhoneNumber":
                    return "telephoneNumber";
                case "Street":
                    return "streetAddress";
                case "PostOfficeBox":
                    return "postOfficeBox";
                case "PostalCode":
                    return "postalCode";
                case "City":
                    return "l";
                case "Country":
                    return "co";
                case "HomePhone":
                    return "homePhone";
                case "MobilePhone":
                    return "mobile";
                case "Fax":
                    return "facsimileTelephoneNumber";
                default:
                    return string.Empty;
            }

        }

        /// <summary>
        /// Reads the UserDisplayNameSettingsFromDatabase
        /// </summary>
        /// <returns></returns>
        private string GetUserNameSettings()
        {
            string settingsString = string.Empty;

            // ReadValue reports through its return value whether a value was found. A missing
            // value returns an empty string, which the cache treats as not loaded.
            if (CobraMain.Container.ResolveType<ISettings>().ReadValue(SettingsScope.AppForCurrentMandant, "System/Settings", SettingsKeys.USER_NAME_DISPLAY_FORMAT, ref settingsString))
            {
                return settingsString;
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Reads the flag in the AllApps scope. A missing value or a failed read yields false, and
        /// failures are logged only at debug level.
        /// </summary>
        public bool ReadDynamicUserLongnameSettingsDeaktivated()
        {
            try
            {
                bool settingsValue = false;
                // settingsValue keeps false unless ReadValue succeeds and fills it.
                if (CobraMain.Container.ResolveType<ISettings>().ReadValue(SettingsScope.AllApps, "System/Settings", SettingsKeys.DYNAMIC_USER_LONG_NAME_SETTINGS_DEACTIVATED, ref settingsValue))
                {
                    return settingsValue;
                }
                return false;
            }
            catch (Exception exception)
            {
                CobraMain.Logger.Debug("Error in RreadUserSettingsLongnameDeaktivated", exception);
                return false;
            }
        }

        /// <summary>
        /// Parsed die Einstellungen für UserLongName
        /// </summary>
        /// <param name="settingsString"></param>
        /// <returns></returns>
        private IEnumerable<string> ParseUserAttributeSettings(string settingsString)
        {
            // Splitting on "{$" and "}" removes the braces, so "Name: {$City}" gives "Name: " and
            // "City". Adjacent separators and the string ends produce empty tokens, which are
            // filtered out.
            Regex separators = new Regex(@"\{\$|\}");

            string[] tokens = separators.Split(settingsString);

            // ToList materializes the tokens, so the callers' Any check and foreach loop do not
            // run the filter twice.
            return tokens.Where(x => !string.IsNullOrEmpty(x)).ToList<string>();
        }

    }
}
