/*
 * Keeps its own list of picked nodes in place of the TreeView's single selection and shows them by
 * recoloring the nodes. Mouse clicks and PickNode update the list, and Paint recolors each node as
 * it joins or leaves the list.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace DalriMex.Shared.Configuration
{
    /// <summary>
    /// A TreeView whose SelectedNodes holds every node picked with Ctrl-click (toggle) and
    /// Shift-click (the visible range from the last picked node) besides the clicked one.
    /// </summary>
    public class MultiSelectTreeview : TreeView
    {
        private List<TreeNode> m_selectedNodes = new List<TreeNode>();
        private TreeNode m_lastNode;

        public List<TreeNode> SelectedNodes
        {
            get { return m_selectedNodes; }
            // The old nodes are repainted in the tree's colors before the new list is painted, and
            // null gives an empty list; changes made directly to the list returned by the getter
            // are not painted.
            set
            {
                foreach (TreeNode node in m_selectedNodes)
                    Paint(node, false);
                m_selectedNodes = value ?? new List<TreeNode>();
                foreach (TreeNode node in m_selectedNodes)
                    Paint(node, true);
            }
        }

        protected override void OnBeforeSelect(TreeViewCancelEventArgs e)
        {
            base.OnBeforeSelect(e);
            // The tree's own single selection is not used; the picked nodes are painted instead.
            e.Cancel = true;
        }

        protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
        {
            base.OnNodeMouseClick(e);
            if (e.Button == MouseButtons.Left)
                PickNode(e.Node, ModifierKeys);
        }

        public void PickNode(TreeNode node, Keys modifiers)
        {
            // Control is checked first, so a Ctrl+Shift-click toggles a single node.
            if ((modifiers & Keys.Control) != 0)
            {
                if (m_selectedNodes.Remove(node))
                    Paint(node, false);
                else
                    Add(node);
            }
            else if ((modifiers & Keys.Shift) != 0 && m_lastNode != null && m_lastNode.TreeView == this)
            {
                // The direction comes from on-screen position: an anchor at top 40 and a clicked
                // node at 100 walk down through NextVisibleNode. If the clicked node is never
                // reached, the walk adds every node up to the end of the visible list.
                bool forward = m_lastNode.Bounds.Top <= node.Bounds.Top;
                for (TreeNode n = m_lastNode; n != null; n = forward ? n.NextVisibleNode : n.PrevVisibleNode)
                {
                    if (!m_selectedNodes.Contains(n))
                        Add(n);
                    if (n == node)
                        break;
                }
            }
            else
            {
                SelectedNodes = new List<TreeNode>();
                Add(node);
            }
            // The clicked node becomes the Shift anchor even when a Ctrl-click has just unpicked
            // it.
            m_lastNode = node;
        }

        private void Add(TreeNode node)
        {
            m_selectedNodes.Add(node);
            Paint(node, true);
        }

        private void Paint(TreeNode node, bool picked)
        {
            // Unpicking sets the tree's own colors, so colors a node had before it was picked are
            // not restored.
            node.BackColor = picked ? System.Drawing.SystemColors.Highlight : BackColor;
            node.ForeColor = picked ? System.Drawing.SystemColors.HighlightText : ForeColor;
        }
    }
}
