using System;
using System.Collections.Generic;
using APSettingsManagerModuleLib;

namespace Cobra.APSecAD.SettingsBridge
{
    #region SettingsBridgeNode

    /// <summary>
    /// Wraps one settings node. A key names a child node whose own value holds the setting; a
    /// null or empty key stands for this node's own value. Paths separate levels with '/'.
    /// </summary>
    public class SettingsBridgeNode
    {
        private IAPSettingsNode _node;

        public SettingsBridgeNode(IAPSettingsNode node)
        {
            _node = node;
        }//ctor

        public string GetNodeName()
        {
            return _node.Name;
        }//GetNodeName

        #region Values

        /// <summary>
        /// The value as text; null when none is set.
        /// </summary>
        public string GetString(string key)
        {
            object value = GetValue(key);
            return (value != null) ? value.ToString() : null;
        }//GetString

        /// <summary>
        /// Throws when no value is set.
        /// </summary>
        public bool GetBool(string key)
        {
            return Convert.ToBoolean(GetRequiredValue(key));
        }//GetBool

        /// <summary>
        /// Throws when no value is set.
        /// </summary>
        public int GetInt32(string key)
        {
            return Convert.ToInt32(GetRequiredValue(key));
        }//GetInt32

        public void SetString(string key, string value)
        {
            ValueNode(key, true).Value = value;
        }//SetString

        public void SetBool(string key, bool value)
        {
            ValueNode(key, true).Value = value;
        }//SetBool

        public void SetInt32(string key, int value)
        {
            ValueNode(key, true).Value = value;
        }//SetInt32

        private object GetValue(string key)
        {
            IAPSettingsNode node = ValueNode(key, false);
            return (node != null) ? node.Value : null;
        }//GetValue

        private object GetRequiredValue(string key)
        {
            object value = GetValue(key);
            if (value == null)
                throw new KeyNotFoundException("No settings value " + key + " below " + _node.Name);
            return value;
        }//GetRequiredValue

        private IAPSettingsNode ValueNode(string key, bool create)
        {
            return string.IsNullOrEmpty(key) ? _node : _node.GetSubNode(key, create);
        }//ValueNode

        #endregion Values

        #region Nodes

        /// <summary>
        /// The node at that path below this one; null when missing and create is false.
        /// </summary>
        public SettingsBridgeNode OpenBridgeNode(string path, bool write, bool create)
        {
            IAPSettingsNode node = _node;
            foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                node = node.GetSubNode(name, create);
                if (node == null)
                    return null;
            }
            return new SettingsBridgeNode(node);
        }//OpenBridgeNode

        /// <summary>
        /// The children of child name; empty when it is missing.
        /// </summary>
        public List<SettingsBridgeNode> BrowseBridgeSubNodes(string name)
        {
            List<SettingsBridgeNode> subNodes = new List<SettingsBridgeNode>();
            IAPSettingsNode node = _node.GetSubNode(name, false);
            if (node != null)
            {
                foreach (IAPSettingsNode subNode in node.SubNodes)
                    subNodes.Add(new SettingsBridgeNode(subNode));
            }
            return subNodes;
        }//BrowseBridgeSubNodes

        /// <summary>
        /// Deletes the node at that path; a missing node is no error.
        /// </summary>
        public void DeleteNode(string path)
        {
            string trimmed = path.TrimEnd('/');
            int slash = trimmed.LastIndexOf('/');
            SettingsBridgeNode parent = (slash < 0) ? this : OpenBridgeNode(trimmed.Substring(0, slash), true, false);
            if (parent != null)
                parent._node.DeleteSubNode(trimmed.Substring(slash + 1));
        }//DeleteNode

        /// <summary>
        /// Lets go of the wrapped node; this wrapper is unusable afterwards.
        /// </summary>
        public void ReleaseInnerObject()
        {
            _node = null;
        }//ReleaseInnerObject

        #endregion Nodes
    }//SettingsBridgeNode

    #endregion SettingsBridgeNode
}
