// Stand-in for the host application's security contract (COM interop of the host that loads
// this module): the interfaces and enums that the module implements and the host calls.
using System;
using System.Collections;

namespace APSecNew
{
    #region Enums

    public enum PrincipalType
    {
        typeInvalid,
        typeUser,
        typeGroup,
        User = typeUser,
        Group = typeGroup
    }

    [Flags]
    public enum PropertyKind
    {
        LongName = 1,
        ShortName = 2,
        Guid = 4,
        ObjectName = ShortName,
        ObjectGuid = Guid,
        InternalID = Guid,
        propGuid = Guid
    }

    /// <summary>
    /// All = Configured | NotConfigured
    /// </summary>
    [Flags]
    public enum GroupScope
    {
        Configured = 1,
        NotConfigured = 2,
        All = 3
    }

    #endregion Enums

    #region Interfaces

    public interface IAPSecNew
    {
        IPrincipal CurrentUser { get; }
        IPrincipals Users { get; }
        IPrincipals Groups { get; }
        int ApplType { get; }
        int ApplCode { get; }
        bool LogOn();
        void LogOff();
    }

    public interface IGroupsConfigure
    {
        bool AddToConfiguredGroups(IPrincipal group);
        bool RemoveFromConfiguredGroups(IPrincipal group);
        void Commit();
        void CancelChanges();
        IPrincipals ConfiguredBaseGroups { get; }
        IPrincipals GetGroups(GroupScope scope);
        IPrincipal FindPrincipal(object nameOrGuid, PropertyKind whatattribute, PrincipalType whatType, GroupScope scope);
        IPrincipals FindPrincipals(object[] names, PropertyKind whatattribute, PrincipalType whatType, GroupScope scope);
        void ReadSettings(object settingsNodeOrFileName);
        void WriteSettings(object settingsNodeOrFileName);
        IPrincipal DefaultUser { get; set; }
        IPrincipal DefaultGroup { get; set; }
        void EnableExtendedUserMan(ISecurityParameters settingsObject, bool enable);
        IUserAndGroupHelper UserAndGroupHelper { get; }
    }

    public interface IExtendedProperties
    {
        object this[string Key] { get; set; }
        object ADSIObject { get; }
    }

    public interface ISecurityParameters
    {
    }

    public interface IUserAndGroupHelper
    {
    }

    public interface IPrincipal
    {
        string ShortName { get; }
        string LongName { get; }
        Guid ID { get; }
        IExtendedProperties ExtendedProperties { get; }
        bool IsMemberOf(IPrincipal group);
        bool IsGroupAdmin(IPrincipal user);
        IPrincipals Groups { get; }
        IPrincipals Members { get; }
        PrincipalType Typ { get; }
    }

    public interface IPrincipalUser : IPrincipal
    {
        bool ExternUser { get; }
        IPrincipals AdminGroups { get; }
    }

    public interface IPrincipals : IEnumerable
    {
        int Count { get; }
        IPrincipal this[int Index] { get; }
        object _NewEnum { get; }
        IPrincipal Find(string nameOrGuid, PropertyKind whatProperty);
    }

    #endregion Interfaces
}

namespace APSecurityAdNew
{
    /// <summary>
    /// Stand-in for the bridge interface through which the older AD module reaches this one.
    /// </summary>
    public interface IAdSecNewBridge
    {
        bool GetAdDisabled();
        void SetAdDisabled(bool newVal);
        bool GetAdConfigured();
    }
}
