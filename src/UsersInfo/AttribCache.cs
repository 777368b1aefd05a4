/*
 * Holds one fixed table of twelve pairs, each mapping a directory attribute name such as sn or
 * mail to its CommonAttribute meaning. GetAttribs hands that same table to every caller.
 */
using System;
using System.DirectoryServices;

namespace Cobra.UsersInfo
{
    #region AttribCache

    /// <summary>
    /// The user attributes this module knows, each with its directory name and common meaning.
    /// </summary>
    internal static class AttribCache
    {
        /// <summary>
        /// Built once when the class is first used; its order is the order callers see.
        /// </summary>
        private static readonly IUserInfoAttrib[] _attribs = new IUserInfoAttrib[]
        {
            new UserInfoAttrib("sn", CommonAttribute.LastName),
            new UserInfoAttrib("givenName", CommonAttribute.FirstName),
            new UserInfoAttrib("mail", CommonAttribute.EMail),
            new UserInfoAttrib("telephoneNumber", CommonAttribute.PhoneNumber),
            new UserInfoAttrib("streetAddress", CommonAttribute.Street),
            new UserInfoAttrib("postOfficeBox", CommonAttribute.PostOfficeBox),
            new UserInfoAttrib("postalCode", CommonAttribute.PostalCode),
            new UserInfoAttrib("l", CommonAttribute.City),
            new UserInfoAttrib("co", CommonAttribute.Country),
            new UserInfoAttrib("homePhone", CommonAttribute.HomePhone),
            new UserInfoAttrib("mobile", CommonAttribute.MobilePhone),
            new UserInfoAttrib("facsimileTelephoneNumber", CommonAttribute.Fax)
        };

        public static IUserInfoAttrib[] GetAttribs(DirectoryEntry entry, string language)
        {
            // The same array instance goes to every caller, so writing into it changes it for all
            // later callers.
            return _attribs;
        }//GetAttribs

        /// <summary>
        /// Name and Common are set only in the constructor, so each pair keeps its values once the
        /// table is built.
        /// </summary>
        private class UserInfoAttrib : IUserInfoAttrib
        {
            public UserInfoAttrib(string name, CommonAttribute common)
            {
                Name = name;
                Common = common;
            }//ctor

            public string Name { get; private set; }

            public CommonAttribute Common { get; private set; }
        }//UserInfoAttrib
    }//AttribCache

    #endregion AttribCache
}
