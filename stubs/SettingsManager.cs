// Stand-in for the host's settings manager module: two in-memory trees of named nodes (the old
// workspace settings and the database settings), each node with an optional value and children.
using System;
using System.Collections.Generic;

namespace APSettingsManagerModuleLib
{
    #region Interfaces

    public interface IAPSettingsNode
    {
        string Name { get; }

        /// <summary>
        /// The node's own value; null when none is set.
        /// </summary>
        object Value { get; set; }

        /// <summary>
        /// The child of that name (case-insensitive); null when missing and create is false.
        /// </summary>
        IAPSettingsNode GetSubNode(string name, bool create);

        IList<IAPSettingsNode> SubNodes { get; }

        void DeleteSubNode(string name);
    }

    public interface IAPSettingsManager
    {
        IAPSettingsNode WorkspaceRoot { get; }
        IAPSettingsNode DatabaseRoot { get; }
    }

    #endregion Interfaces

    #region In-memory implementation

    public class APSettingsNode : IAPSettingsNode
    {
        private readonly List<IAPSettingsNode> _subNodes = new List<IAPSettingsNode>();

        public APSettingsNode(string name)
        {
            Name = name;
        }//ctor

        public string Name { get; private set; }

        public object Value { get; set; }

        public IList<IAPSettingsNode> SubNodes { get { return _subNodes.AsReadOnly(); } }

        public IAPSettingsNode GetSubNode(string name, bool create)
        {
            IAPSettingsNode node = _subNodes.Find(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
            if (node == null && create)
            {
                node = new APSettingsNode(name);
                _subNodes.Add(node);
            }
            return node;
        }//GetSubNode

        public void DeleteSubNode(string name)
        {
            _subNodes.RemoveAll(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
        }//DeleteSubNode
    }//APSettingsNode

    public class APSettingsManager : IAPSettingsManager
    {
        private readonly IAPSettingsNode _workspaceRoot = new APSettingsNode("");
        private readonly IAPSettingsNode _databaseRoot = new APSettingsNode("");

        public IAPSettingsNode WorkspaceRoot { get { return _workspaceRoot; } }

        public IAPSettingsNode DatabaseRoot { get { return _databaseRoot; } }
    }//APSettingsManager

    #endregion In-memory implementation
}
