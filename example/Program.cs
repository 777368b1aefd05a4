/*
 * Loads the LDIF text into the process-wide directory and registers a settings manager and an
 * in-memory settings store holding a user-name display format. It then creates the security
 * module, registers it as the loaded Security module and configures it from the ADSettings file
 * through its IGroupsConfigure view. Finally it prints the configured groups and users, the
 * default user and group, the current user and the result of LogOn.
 */
using System;
using System.DirectoryServices;
using System.IO;
using APModuleManagerModuleLib;
using APSecNew;
using APSettingsManagerModuleLib;
using Cobra.APUtil;
using Cobra.Backbone.Settings;
using Cobra.Common;
using Cobra.Common.Settings;
using Cobra.Common.Settings.Interfaces;
using Cobra.Security;

namespace Cobra.Example
{
    /// <summary>
    /// Does the host's part: sets up the directory and the host's services, loads the security
    /// module, configures it from an ADSettings file and prints what the host would show.
    /// Arguments: [LDIF file] [ADSettings file]; defaults: the sample files beside the program.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // With a single argument only the LDIF path changes, so "Program my.ldif" still reads
            // ADSettings.xml from baseDir.
            string ldifPath = args.Length > 0 ? args[0] : Path.Combine(baseDir, "sample-directory.ldif");
            string settingsPath = args.Length > 1 ? args[1] : Path.Combine(baseDir, "ADSettings.xml");

            // The reader is disposed once Load returns; Load replaces the whole directory and
            // throws FormatException on a malformed line.
            using (TextReader ldif = File.OpenText(ldifPath))
            {
                DirectoryServer.Load(ldif);
            }
            APModules.ModuleManager.SetLoadedModule(APModuleEnum.SettingsManager, new APSettingsManager());
            MemorySettings settings = new MemorySettings();
            // MemorySettings stores under "scope|path|key", so a reader finds this value only with
            // the same scope, path and key.
            settings.WriteValue(SettingsScope.AppForCurrentMandant, "System/Settings", SettingsKeys.USER_NAME_DISPLAY_FORMAT, "{$LastName}, {$FirstName}");
            // Registration is keyed by the interface type, so ResolveType<ISettings> returns this
            // instance; registering ISettings again would replace it.
            CobraMain.Container.RegisterInstance<ISettings>(settings);

            ADSecNew security = new ADSecNew();
            APModules.ModuleManager.SetLoadedModule(APModuleEnum.Security, security);
            IGroupsConfigure configure = security;
            configure.ReadSettings(settingsPath);

            Console.WriteLine("Configured groups:");
            foreach (IPrincipal group in security.Groups)
                Console.WriteLine("  {0,-24} {1}", group.ShortName, group.LongName);
            Console.WriteLine("Configured users:");
            foreach (IPrincipal user in security.Users)
                Console.WriteLine("  {0,-24} {1}", user.ShortName, user.LongName);
            Console.WriteLine("Default user:  {0}", Describe(configure.DefaultUser));
            Console.WriteLine("Default group: {0}", Describe(configure.DefaultGroup));
            // Environment.UserName is printed beside the module's answer so the two can be
            // compared.
            Console.WriteLine("Current user:  {0} ({1})", Describe(security.CurrentUser), Environment.UserName);
            Console.WriteLine("LogOn:         {0}", security.LogOn());
            return 0;
        }//Main

        private static string Describe(IPrincipal principal)
        {
            // A null principal prints as "(none)" instead of throwing.
            return (principal != null) ? principal.ShortName + " (" + principal.LongName + ")" : "(none)";
        }//Describe
    }//Program
}
