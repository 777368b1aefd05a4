using System;
using System.DirectoryServices;
using ActiveDs;

namespace Cobra.UsersInfo
{
    #region ADUserInfoProvider

    /// <summary>
    /// Gives the user information of a directory entry or an ADSI object; null for anything else.
    /// </summary>
    internal class ADUserInfoProvider : IUserInfoProvider
    {
        public IUserInfo this[object user]
        {
            get
            {
                DirectoryEntry entry = user as DirectoryEntry;
                if (entry != null)
                    return ADUserInfo.Create(entry);
                return ADUserInfo.Create(user as IADs);
            }//Get
        }//this[]
    }//ADUserInfoProvider

    #endregion ADUserInfoProvider
}
