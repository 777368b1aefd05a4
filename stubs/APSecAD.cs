// Stand-in for the older AD security module: the group assignments that the host read from its
// database, and the helper that answers a user's function value from them.
using System;
using System.Collections.Generic;
using APSecNew;

namespace APSecAD
{
    public class DSGroupAssignsAD
    {
        public class GroupAssignsADRow
        {
            public Guid UserRecId { get; set; }

            /// <summary>
            /// Guid.Empty for the user's own row.
            /// </summary>
            public Guid GroupRecId { get; set; }

            public int Funktion { get; set; }
        }//GroupAssignsADRow

        private readonly List<GroupAssignsADRow> _rows = new List<GroupAssignsADRow>();

        public List<GroupAssignsADRow> GroupAssignsAD { get { return _rows; } }

        public void AddGroupAssignsADRow(Guid userRecId, Guid groupRecId, int funktion)
        {
            _rows.Add(new GroupAssignsADRow { UserRecId = userRecId, GroupRecId = groupRecId, Funktion = funktion });
        }//AddGroupAssignsADRow
    }//DSGroupAssignsAD

    public class SecSettings : ISecurityParameters
    {
        private readonly DSGroupAssignsAD _groupAssigns = new DSGroupAssignsAD();

        public DSGroupAssignsAD GroupAssigns { get { return _groupAssigns; } }
    }//SecSettings

    public class UserAndGroupHelper : IUserAndGroupHelper
    {
        /// <summary>
        /// The 0x8000 bit of a function value marks an external user.
        /// </summary>
        private const int EXTERNUSER = 0x8000;

        private DSGroupAssignsAD _groupAssigns;

        /// <summary>
        /// Takes the assignments of settings; null drops them.
        /// </summary>
        public void Init(SecSettings settings)
        {
            _groupAssigns = (settings != null) ? settings.GroupAssigns : null;
        }//Init

        /// <summary>
        /// The function value of that user in that group (Guid.Empty: the user's own row); 0 when
        /// no row assigns it.
        /// </summary>
        public int GetUserFunktion(Guid user, Guid group)
        {
            if (_groupAssigns == null)
                return 0;
            foreach (DSGroupAssignsAD.GroupAssignsADRow row in _groupAssigns.GroupAssignsAD)
            {
                if (row.UserRecId == user && row.GroupRecId == group)
                    return row.Funktion;
            }
            return 0;
        }//GetUserFunktion

        public DSGroupAssignsAD.GroupAssignsADRow[] SelectExternUserRows()
        {
            List<DSGroupAssignsAD.GroupAssignsADRow> rows = new List<DSGroupAssignsAD.GroupAssignsADRow>();
            if (_groupAssigns != null)
                rows.AddRange(_groupAssigns.GroupAssignsAD.FindAll(r => (r.Funktion & EXTERNUSER) == EXTERNUSER));
            return rows.ToArray();
        }//SelectExternUserRows
    }//UserAndGroupHelper
}
