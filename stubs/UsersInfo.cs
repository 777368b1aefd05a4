// Stand-in for the host's user-information contract, through which the host reads a user's
// directory attributes from the loaded security module.
using System;
using System.Collections;

namespace Cobra.UsersInfo
{
    public enum CommonAttribute
    {
        None,
        LastName,
        FirstName,
        EMail,
        PhoneNumber,
        Street,
        PostOfficeBox,
        PostalCode,
        City,
        Country,
        HomePhone,
        MobilePhone,
        Fax
    }

    public interface IUserInfoAttrib
    {
        string Name { get; }
        CommonAttribute Common { get; }
    }

    public interface IUserInfoAttribCollection : IEnumerable
    {
        object _NewEnum { get; }
        IUserInfoAttrib this[int Index] { get; }
        int Count { get; }
        void SelectCommonAttributes();
        IUserInfoAttrib this[CommonAttribute attrib] { get; }
    }

    public interface IUserInfo
    {
        object this[string Name] { get; }
        object this[IUserInfoAttrib Key] { get; }
        IUserInfoAttribCollection AllAttributes { get; }
        IUserInfoAttribCollection NonNullAttributes { get; }
    }

    public interface IUserInfoProvider
    {
        IUserInfo this[object user] { get; }
    }

    public interface IUsersInfoBroker
    {
        IUserInfoProvider GetInfoProvider(object context, object user);
    }
}
