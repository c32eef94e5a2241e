/*
 * Handles the configuration form's UI events: it enables or hides dependent controls, moves
 * domains between the available and included grids, and builds the exempt user and group lists,
 * with nearly every handler setting Dirty to mark unsaved changes. Exempt entries are picked from
 * a directory tree that loads lazily. Choosing a domain adds a root node whose Tag holds a
 * DirectoryEntry, and load_child_nodes then runs a BackgroundWorker whose load_child_worker lists
 * and filters that entry's children off the UI thread. load_child_worker_done turns the result
 * into child nodes, and expanding a node whose only child is a stub starts the next load.
 * AddExUserBtn_Click then turns the selected nodes into rows of ExUserDG or ExGroupDG.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System.DirectoryServices;
using log4net;

namespace DalriMex.Plugin.TwoFactorAuth
{
    public partial class Configuration : Form
    {
        #region Event Handlers

        /// <summary>
        /// Shared by both browse buttons: sender picks which text box gets the chosen path, and
        /// Dirty is set only when the dialog returns OK, so cancelling leaves the form untouched.
        /// </summary>
        private void CACertFileBrowseButton_Click(object sender, EventArgs e)
        {
            DialogResult res;
            string fileName;

            // The result and file name are copied into locals before the using block disposes the
            // dialog.
            using (var dialog = new OpenFileDialog())
            {
                res = dialog.ShowDialog();
                fileName = dialog.FileName;
            }

            if (res == DialogResult.OK)
            {
                if (sender == CACertFileBrowseButton)
                {
                    CACertFileTextBox.Text = fileName;
                }
                else if (sender == CACertFileBrowseButton2)
                {
                    CACertFileTextBox2.Text = fileName;
                }

                this.Dirty = true;
            }
        }

        /// <summary>
        /// The certificate file box, subject name box and browse button are usable only while
        /// verification is checked.
        /// </summary>
        private void VerifyCACertCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            var verifyCert = VerifyCACertCheckBox.CheckState == CheckState.Checked;
            CACertFileTextBox.Enabled = verifyCert;
            ServerSubjNameTextBox.Enabled = verifyCert;
            CACertFileBrowseButton.Enabled = verifyCert;
            this.Dirty = true;
        }

        /// <summary>
        /// Same rule as VerifyCACertCheckBox_CheckedChanged, applied to the second set of
        /// certificate controls.
        /// </summary>
        private void VerifyCACertCheckBox2_CheckedChanged(object sender, EventArgs e)
        {
            var verifyCert = VerifyCACertCheckBox2.CheckState == CheckState.Checked;
            CACertFileTextBox2.Enabled = verifyCert;
            ServerSubjNameTextBox2.Enabled = verifyCert;
            CACertFileBrowseButton2.Enabled = verifyCert;
            this.Dirty = true;
        }

        /// <summary>
        /// Keeps the allow and block choices opposite by hand. Choosing allow enables the cache
        /// period box and unchecks offline mode, which through EnableOfflineCB_CheckedChanged also
        /// disables the shared secret box.
        /// </summary>
        private void AuthFailAllowRB_CheckedChanged(object sender, EventArgs e)
        {
            AuthFailBlockRB.Checked = !AuthFailAllowRB.Checked;
            CacheCredPeriodTB.Enabled = AuthFailAllowRB.Checked;
            if(AuthFailAllowRB.Checked)
            {
                EnableOfflineCB.Checked = false;
            }
            this.Dirty = true;
        }

        private void AllowAdminORCB_CheckedChanged(object sender, EventArgs e)
        {
            // Any state other than Checked, including Indeterminate, disables the list.
            AdminORList.Enabled = AllowAdminORCB.CheckState == CheckState.Checked;
            this.Dirty = true;
        }

        #region DD Slot Methods

        /// <summary>
        /// Acts only for the button that became checked and unchecks the other two. If they share
        /// this handler, their own unchecking events fall through the Checked test, so there is no
        /// recursion.
        /// </summary>
        private void DDRBtn_CheckedChanged(object sender, EventArgs e)
        {
            if (((RadioButton)sender).Checked)
            {
                RadioButton[] ddbtns = { DDNoneRB, DDMostRecentRB, DDSpecificRB };
                foreach (var btn in ddbtns)
                {
                    if (btn != (RadioButton)sender && btn.Checked)
                    {
                        btn.Checked = false;
                    }
                }
                this.Dirty = true;
            }
        }

        #endregion

        #region Domain Selection

        /// <summary>
        /// Moves each selected row to the included grid, using the text of its "Domain" cell. Dirty
        /// is set once per moved row, so it stays unchanged when nothing is selected.
        /// </summary>
        private void domSendRBtn_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in AvailDomDG.SelectedRows)
            {
                this.IncDomDG.Rows.Add(new string[] { row.Cells["Domain"].Value.ToString() });
                this.AvailDomDG.Rows.Remove(row);
                this.Dirty = true;
            }
        }

        /// <summary>
        /// The reverse move reads the included grid's "Domain2" column, because the two grids name
        /// their columns differently.
        /// </summary>
        private void domSendLBtn_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in IncDomDG.SelectedRows)
            {
                this.AvailDomDG.Rows.Add(new string[] { row.Cells["Domain2"].Value.ToString() });
                this.IncDomDG.Rows.Remove(row);
                this.Dirty = true;
            }
        }

        #endregion

        #region Exempt User Selection

        /// <summary>
        /// Clears the selected rows from both exempt grids. Since the SelectionChanged handlers
        /// below clear one grid whenever the other is selected, usually only one grid contributes
        /// rows.
        /// </summary>
        private void RmExUserBtn_Click(object sender, EventArgs e)
        {
            foreach (DataGridViewRow row in ExUserDG.SelectedRows)
            {
                this.ExUserDG.Rows.Remove(row);
                this.Dirty = true;
            }
            foreach (DataGridViewRow row in ExGroupDG.SelectedRows)
            {
                this.ExGroupDG.Rows.Remove(row);
                this.Dirty = true;
            }
        }

        /// <summary>
        /// Decides which directory objects are shown in the tree. Entries with no objectClass, or
        /// with none of the listed classes, are rejected.
        /// </summary>
        private bool is_entry_exemptible(DirectoryEntry entry)
        {
            string objectClass = "objectClass";
            if(entry.Properties.Contains(objectClass))
            {
                var classVals = entry.Properties[objectClass];
                // Computer is tested first, so an entry whose class list holds both computer and
                // person is rejected.
                if (classVals.Contains("computer"))
                {
                    return false;
                }
                else if (classVals.Contains("organizationalUnit") || classVals.Contains("container") || classVals.Contains("group"))
                {
                    return true;
                }
                else if(classVals.Contains("person"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The displayed item text is looked up in m_DomainsR to get the domain string. A value of
        /// "." switches to local-user mode, where the tree and group controls are hidden, the local
        /// user box is shown, and the method returns before any directory access.
        /// </summary>
        private void ExUserDomDD_SelectedIndexChanged(object sender, EventArgs e)
        {
            string domain = m_DomainsR[this.ExUserDomDD.Items[ExUserDomDD.SelectedIndex].ToString()];
            bool bDotDomain = !String.IsNullOrEmpty(domain) && domain == ".";

            this.ExUserDomBrowser.Visible = !bDotDomain;
            this.ExGroupLbl.Visible = !bDotDomain;
            this.ExGroupDG.Visible = !bDotDomain;
            this.UserGroupCacheCB.Visible = !bDotDomain;
            this.UserGroupCacheTB.Visible = !bDotDomain;

            this.lblLocalUser.Visible = bDotDomain;
            this.tbLocalUser.Visible = bDotDomain;

            if (bDotDomain)
            {
                this.m_logger.Debug("Showing local exempt user UI");
                return;
            }

            this.m_logger.DebugFormat("Loading tree for domain {0}", domain);
            // Repainting stays suspended while the tree is replaced. EndUpdate sits after the
            // try/catch, so it runs on both success and failure.
            this.ExUserDomBrowser.BeginUpdate();
            this.ExUserDomBrowser.Nodes.Clear();
            GC.Collect();
            try
            {
                // DirectoryEntry binds when a property such as Name is first read, so an
                // unreachable domain usually fails at the Nodes.Add line. The catch then leaves a
                // single "Problem loading domain" node.
                var dentry = new DirectoryEntry("LDAP://" + domain);
                if (dentry == null)
                    throw new Exception("Failed to connect to " + domain);

                var parentNode = this.ExUserDomBrowser.Nodes.Add(dentry.Name);
                // The root node carries its DirectoryEntry in Tag, which is the only input
                // load_child_worker reads.
                parentNode.Tag = dentry;
                this.load_child_nodes(parentNode);
            }
            catch (Exception ex)
            {
                this.m_logger.ErrorFormat("Caught exception while loading tree: {0}", ex);
                this.ExUserDomBrowser.Nodes.Clear();
                this.ExUserDomBrowser.Nodes.Add("Problem loading domain");
            }
            this.ExUserDomBrowser.EndUpdate();
        }

        /// <summary>
        /// The TreeNode goes to the worker wrapped in an object array, and the worker returns it in
        /// e.Result together with the loaded data, so the completion handler knows which node to
        /// fill.
        /// </summary>
        private void load_child_nodes(TreeNode parentNode)
        {
            //Load node children asynchronously
            var bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler(this.load_child_worker);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.load_child_worker_done);
            var bw_args = new object[] { parentNode };
            bw.RunWorkerAsync(bw_args);
        }

        /// <summary>
        /// Runs off the UI thread and builds parallel name and entry lists without touching the
        /// TreeView. Kept entries later become the Tags of new nodes, while rejected ones are
        /// disposed here.
        /// </summary>
        private void load_child_worker(object sender, DoWorkEventArgs e)
        {
            var parentNode = (e.Argument as object[])[0] as TreeNode;
            List<string> childNames = new List<string>();
            List<DirectoryEntry> childEntries = new List<DirectoryEntry>();

            var dEntry = parentNode.Tag as DirectoryEntry;
            if (dEntry != null)
            {
                this.m_logger.DebugFormat("Base node: {0}", dEntry.Name);
                try
                {
                    foreach (DirectoryEntry entry in dEntry.Children)
                    {
                        if (is_entry_exemptible(entry))
                        {
                            childNames.Add(entry.Name);
                            childEntries.Add(entry);
                            this.m_logger.DebugFormat("Child node: {0}", entry.Name);
                        }
                        else
                        {
                            entry.Dispose();
                        }
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    this.m_logger.ErrorFormat("Caught exception while loading children: {0}", ex);
                    childNames.Add("Communication Error");
                    childEntries.Add(null);
                }
            }
            // A node without a DirectoryEntry Tag, or with no exemptible children, gets a single
            // "No children" placeholder. A lone error entry already makes the count 1, so no
            // placeholder is added then.
            if (childNames.Count == 0)
            {
                childNames.Add("No children");
                childEntries.Add(null);
            }
            // load_child_worker_done unpacks this array by position: node, names, then entries.
            e.Result = new object[] { parentNode, childNames, childEntries };
        }

        /// <summary>
        /// In WinForms the completion event is raised on the UI thread, so the tree can be changed
        /// here. Each name becomes a node whose Name equals its text, which makes the ContainsKey
        /// lookups in ExUserDomBrowser_AfterExpand work.
        /// </summary>
        private void load_child_worker_done(object sender, RunWorkerCompletedEventArgs e)
        {
            object[] args = e.Result as object[];
            var parentNode = args[0] as TreeNode;
            var childNames = args[1] as List<string>;
            var childEntries = args[2] as List<DirectoryEntry>;

            // A node removed from the tree meanwhile (another domain was chosen) is not filled.
            if (parentNode.TreeView == null)
            {
                return;
            }
            parentNode.TreeView.BeginUpdate();
            // Clearing first removes the "Loading..." stub or the earlier error child before the
            // new children are added.
            parentNode.Nodes.Clear();
            for (int i = 0; i < childNames.Count; i++)
            {
                var newNode = new TreeNode(childNames[i]);
                newNode.Name = childNames[i];
                newNode.Tag = childEntries[i];
                // Only real entries get a "Loading..." child, so placeholders such as "No
                // children" show no expand sign and never trigger a load.
                if (newNode.Tag != null)
                {
                    // The stub's Name, not only its text, is the key that
                    // ExUserDomBrowser_AfterExpand looks for.
                    newNode.Nodes.Add("Loading...").Name = "Loading...";
                }
                parentNode.Nodes.Add(newNode);
            }
            parentNode.TreeView.EndUpdate();
        }

        /// <summary>
        /// A '.' or Backspace deletes the selected admin rows. Dirty is set on every key press,
        /// including keys that delete nothing.
        /// </summary>
        private void AdminORList_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '.' || e.KeyChar == (char)Keys.Back)
            {
                foreach (DataGridViewRow row in AdminORList.SelectedRows)
                    AdminORList.Rows.Remove(row);
            }

            this.Dirty = true;
        }

        /// <summary>
        /// Loads only when the node's single child is a stub. For example, a new node with one
        /// "Loading..." child loads. A node whose lone child is "Communication Error" reloads on
        /// its next expand. A node with three loaded children, or with only "No children", is left
        /// as it is.
        /// </summary>
        private void ExUserDomBrowser_AfterExpand(object sender, TreeViewEventArgs e)
        {
            this.m_logger.DebugFormat("Tree browser expand event: e.node: {0} count: {1}",
                e.Node.Name, e.Node.Nodes.Count);
            if (e.Node.Nodes.Count == 1)
            {
                if (e.Node.Nodes.ContainsKey("Loading...") || e.Node.Nodes.ContainsKey("Communication Error"))
                {
                    this.m_logger.DebugFormat("Replacing stub node with nodes for node: {0}",
                        e.Node.Name);
                    this.load_child_nodes(e.Node);
                }
            }
        }

        private void Configuration_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The tree browser is disposed explicitly when the form closes, and a collection is
            // forced right after.
            this.ExUserDomBrowser.Dispose();
            GC.Collect();
        }

        private void AddExUserBtn_Click(object sender, EventArgs e)
        {
            if (ExUserDomBrowser.Visible == false)
            {
                var user = this.tbLocalUser.Text;
                if (String.IsNullOrWhiteSpace(user) == false)
                {
                    user = String.Format(".\\{0}", user);
                    this.ExUserDG.Rows.Add(new string[] { user });
                    this.Dirty = true;
                }

                return;
            }

            if (this.ExUserDomBrowser.SelectedNodes.Count == 0)
                return;
            
            foreach (TreeNode node in ExUserDomBrowser.SelectedNodes)
            {
                // Placeholder nodes have a null Tag and are skipped without logging.
                var entry = node.Tag as DirectoryEntry;
                if (entry != null)
                {
                    bool bContainer = false;
                    bool bGroup = false;
                    bool bUser = false;
                    string sAMAcctName = null;

                    if (entry.Properties.Contains("objectClass"))
                    {
                        var classVals = entry.Properties["objectClass"];
                        // Classes are tested in order (container, then group, then person), so
                        // each entry gets exactly one kind even if it lists several classes.
                        if (classVals.Contains("organizationalUnit") || classVals.Contains("container"))
                        {
                            bContainer = true;
                        }
                        else if (classVals.Contains("group"))
                        {
                            bGroup = true;
                        }
                        else if (classVals.Contains("person"))
                        {
                            bUser = true;
                        }
                    }

                    if (entry.Properties.Contains("sAMAccountName"))
                    {
                        // Only the first sAMAccountName value is used; without one, no domain\name
                        // form can be built.
                        var objVal = entry.Properties["sAMAccountName"][0];
                        if (objVal != null)
                        {
                            sAMAcctName = objVal.ToString();
                        }
                    }

                    if (bUser && sAMAcctName != null)
                    {
                        bool bToAdd = true;
                        string userEntry = this.ExUserDomDD.Items[this.ExUserDomDD.SelectedIndex] + "\\" + sAMAcctName;
                        foreach (DataGridViewRow row in ExUserDG.Rows)
                        {
                            if (((string)row.Cells[0].Value).Equals(userEntry))
                            {
                                this.m_logger.DebugFormat("Username {0} already exists in table", userEntry);
                                bToAdd = false;
                                break;
                            }
                        }

                        if (bToAdd)
                        {
                            this.ExUserDG.Rows.Add(new string[] { userEntry });
                            this.Dirty = true;
                        }
                    }
                    else if (bGroup || bContainer)
                    {
                        // Containers are stored by distinguished name and groups as
                        // domain\sAMAccountName. A container without distinguishedName falls back
                        // to its account name, and if neither exists groupEntry stays empty and
                        // nothing is added.
                        string groupEntry = String.Empty;
                        if (bContainer && entry.Properties.Contains("distinguishedName"))
                        {
                            groupEntry = entry.Properties["distinguishedName"].Value.ToString();
                        }
                        else if (sAMAcctName != null)
                        {
                            groupEntry = this.ExUserDomDD.Items[this.ExUserDomDD.SelectedIndex] + "\\" + sAMAcctName;
                        }

                        bool bToAdd = true;
                        foreach (DataGridViewRow row in ExGroupDG.Rows)
                        {
                            if (((string)row.Cells[0].Value).Equals(groupEntry))
                            {
                                this.m_logger.DebugFormat("Container {0} already exists in table", groupEntry);
                                bToAdd = false;
                                break;
                            }
                        }

                        if (bToAdd && !groupEntry.Equals(String.Empty))
                        {
                            this.ExGroupDG.Rows.Add(new string[] { groupEntry });
                            this.Dirty = true;
                        }
                    }
                    else
                    {
                        // Reached by a person without sAMAccountName, or by an entry matching none
                        // of the classes.
                        this.m_logger.DebugFormat("Failed to get user/sAMAccountName for entry {0}", entry.Name);
                    }
                }
            }
        }

        /// <summary>
        /// The other grid's handler is detached while its selection is cleared, so the clear does
        /// not fire back and wipe this grid's new selection. The handler is then reattached.
        /// </summary>
        private void ExGroupDG_SelectionChanged(object sender, EventArgs e)
        {
            this.ExUserDG.SelectionChanged -= this.ExUserDG_SelectionChanged;
            this.ExUserDG.ClearSelection();
            this.ExUserDG.SelectionChanged += this.ExUserDG_SelectionChanged;
        }

        private void ExUserDG_SelectionChanged(object sender, EventArgs e)
        {
            this.ExGroupDG.SelectionChanged -= this.ExGroupDG_SelectionChanged;
            this.ExGroupDG.ClearSelection();
            this.ExGroupDG.SelectionChanged += this.ExGroupDG_SelectionChanged;
        }

        #endregion

        private void UserGroupCacheCB_CheckedChanged(object sender, EventArgs e)
        {
            UserGroupCacheTB.Enabled = UserGroupCacheCB.CheckState == CheckState.Checked;
            this.Dirty = true;
        }

        // generic event handler for changed controls
        private void GenericSetting_Changed(object sender, EventArgs e)
        {
            this.Dirty = true;

            return;
        }

        /// <summary>
        /// Offline mode enables the shared secret box and forces block on failure, the reverse of
        /// AuthFailAllowRB_CheckedChanged, which turns offline mode off when allow is chosen.
        /// </summary>
        private void EnableOfflineCB_CheckedChanged(object sender, EventArgs e)
        {
            SharedSecretTextBox.Enabled = EnableOfflineCB.Checked;
            if (EnableOfflineCB.Checked)
            {
                this.AuthFailBlockRB.Checked = true;
            }
            this.Dirty = true;
            return;
        }

        /// <summary>
        /// Any finished cell edit marks the form dirty, even when the value did not change.
        /// </summary>
        private void OfflineRealmList_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            this.Dirty = true;
            return;
        }

        /// <summary>
        /// Moves the shared FAC group box into the primary page of the inner tab control when a
        /// secondary factor is enabled, and back onto the outer tab when it is not. Location and
        /// size are reset to suit each host.
        /// </summary>
        private void SecondaryFacCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (((CheckBox)sender).Checked)
            {
                this.InnerFACConfigTabControl.Visible = true;
                this.FACConfigTab.Controls.Remove(this.FACConfigGroupBox);
                this.PrimaryFacTabPage.Controls.Add(this.FACConfigGroupBox);
                this.FACConfigGroupBox.Location = new System.Drawing.Point(7, 6);
                this.FACConfigGroupBox.Size = new System.Drawing.Size(588, 194);
            }
            else
            {
                this.InnerFACConfigTabControl.Visible = false;
                this.PrimaryFacTabPage.Controls.Remove(this.FACConfigGroupBox);
                this.FACConfigTab.Controls.Add(this.FACConfigGroupBox);
                this.FACConfigGroupBox.Location = new System.Drawing.Point(6, 14);
                this.FACConfigGroupBox.Size = new System.Drawing.Size(604, 194);
            }
            this.Dirty = true;
            return;
        }

        #endregion

        /// <summary>
        /// The designer's components container is disposed only on an explicit dispose, before the
        /// base Form cleanup runs.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if( components != null )
                    components.Dispose();
            }
            base.Dispose( disposing );
        }
    }
}
