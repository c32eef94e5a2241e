/*
 * Validates the plugin's configuration form before its settings are stored, and handles the Apply,
 * Save and Cancel buttons. Both saving paths call ValidateInput, which runs the section checks in
 * a fixed order and stops at the first failure after showing one message box. Only input that
 * passes every check reaches StoreSettings. Apply also needs the Dirty flag to be set and clears
 * it afterwards, while Save and Cancel set DialogResult and close the form.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DalriMex.RestAPI;
using DalriMex.Shared;
using log4net;

namespace DalriMex.Plugin.TwoFactorAuth
{
    public partial class Configuration : System.Windows.Forms.Form
    {
        private void applyButton_Click(object sender, EventArgs e)
        {
            // Apply does nothing when nothing has changed. Dirty is cleared only after a
            // successful store, so a failed validation leaves the pending changes marked.
            if (Dirty && ValidateInput())
            {
                StoreSettings();
                Dirty = false;
            }
        }
        private void saveButton_Click(object sender, EventArgs e)
        {
            // Unlike Apply, Save validates and stores even when Dirty is false, then closes the
            // form with OK.
            if (ValidateInput())
            {
                StoreSettings();
                DialogResult = DialogResult.OK;
                Close();
            }
        }
        private void cancelButton_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
        /// <summary>
        /// Checks the primary server fields, then the secondary server fields only when the
        /// secondary box is checked. All text is trimmed, so an entry of only whitespace counts as
        /// empty.
        /// </summary>
        private bool ValidateGeneralInput()
        {
            if (FACNameIPTextBox.Text.Trim().Length == 0)
            {
                MessageBox.Show("Please set the Name/IP of the TalviTra to connect to");
                return false;
            }

            if (FACAdminTB.Text.Trim().Length == 0)
            {
                MessageBox.Show("Please enter the TalviTra Administrator Name to be used for web service access");
                return false;
            }

            if (RestAPIKeyTextBox.Text.Trim().Length == 0)
            {
                MessageBox.Show("Please enter the Rest API Key for web service access");
                return false;
            }

            if (VerifyCACertCheckBox.CheckState == CheckState.Checked)
            {
                if (ServerSubjNameTextBox.Text.Trim().Length <= 0)
                {
                    MessageBox.Show("Server Subject Name is required to validate the TalviTra we are connecting to");
                    return false;
                }

                // An empty CA file path passes here; only a non-empty path to a file that does not
                // exist is rejected.
                if (CACertFileTextBox.Text.Trim().Length > 0 && !File.Exists(CACertFileTextBox.Text.Trim()))
                {
                    MessageBox.Show("CA certificate file does not exist.Please select a valid certificate file.");
                    return false;
                }
            }

            if (SecondaryFacCheckBox.Checked)
            {
                if (FACNameIPTextBox2.Text.Trim().Length == 0)
                {
                    MessageBox.Show("Please set the Name/IP of the secondary TalviTra to connect to");
                    return false;
                }

                if (FACAdminTB2.Text.Trim().Length == 0)
                {
                    MessageBox.Show("Please enter the secondary TalviTra's Administrator Name for web service access");
                    return false;
                }

                if (RestAPIKeyTextBox2.Text.Trim().Length == 0)
                {
                    MessageBox.Show("Please enter the secondary TalviTra's Rest API Key for web service access");
                    return false;
                }

                if (VerifyCACertCheckBox2.CheckState == CheckState.Checked)
                {
                    if (ServerSubjNameTextBox2.Text.Trim().Length <= 0)
                    {
                        MessageBox.Show("Server Subject Name is required to validate the secondary TalviTra we are connecting to");
                        return false;
                    }

                    if (CACertFileTextBox2.Text.Trim().Length > 0 && !File.Exists(CACertFileTextBox2.Text.Trim()))
                    {
                        MessageBox.Show("CA certificate file for secondary TalviTra does not exist. Please select a valid certificate file.");
                        return false;
                    }
                }
            }

            return true;
        }
        private bool ValidateAuthenticationInput()
        {
            // Any exception counts as invalid input. Convert.ToInt32 throws on empty or
            // non-numeric text and on overflow, and an out-of-range value is turned into a
            // FormatException so it gets the same message. For example, "301" and "-1" fail, while
            // "0" and "300" pass.
            try
            {
                Int32 timeout = Convert.ToInt32(TimeoutTextBox.Text.Trim());

                if (timeout < 0 || timeout > 300) throw new FormatException();
            }
            catch (Exception)
            {
                MessageBox.Show("The timeout value must be from 0 to 300 seconds");
                return false;
            }

            try
            {
                Int32 retries = Convert.ToInt32(RetriesTextBox.Text.Trim());

                if (retries < 0 || retries > 3) throw new FormatException();
            }
            catch (Exception)
            {
                MessageBox.Show("The retry value must be a positive integer >= 0 and <= 3.");
                return false;
            }

            // The validity period is checked only when the allow option is selected; otherwise its
            // text box is ignored.
            if (AuthFailAllowRB.Checked)
            {
                try
                {
                    UInt32 lifetime = Convert.ToUInt32(CacheCredPeriodTB.Text.Trim());
                    // Convert.ToUInt32 already throws on negative text. In the default unchecked
                    // context the cast turns values above 2147483647 negative, so "3000000000" is
                    // rejected here as well.
                    if ((Int32)lifetime < 0) throw new FormatException();
                }
                catch (Exception)
                {
                    MessageBox.Show("The validity period value must be a positive 32-bit integer >= 0.");
                    return false;
                }
            }

            return true;
        }
        private bool ValidateOfflineInput()
        {
            if (EnableOfflineCB.Checked)
            {
                try
                {
                    // Only an empty or whitespace-only secret fails. The realm check below runs
                    // whether or not offline validation is enabled.
                    string token = SharedSecretTextBox.Text.Trim();
                    if (string.IsNullOrEmpty(token))
                        throw new FormatException();
                }
                catch (Exception)
                {
                    MessageBox.Show("The shared secret must be configured when offline token validation is enabled.");
                    return false;
                }
            }

            // A name must start with a letter or digit and, if it is longer than one character,
            // also end with one; periods, hyphens and underscores are allowed only in between. For
            // example, "a", "corp.local" and "x_1" pass, while "-a", "a." and "a b" fail.
            Regex namevalidator = new Regex("^[A-Za-z0-9]([A-Za-z0-9\\.\\-_]*[A-Za-z0-9]){0,1}$");
            foreach (DataGridViewRow row in OfflineRealmList.Rows)
            {
                try
                {
                    // Reads the second column of each row. A null cell makes Trim throw, and that
                    // exception lands in the catch like any other invalid name.
                    string name = ((string)row.Cells[1].Value).Trim();
                    if (string.IsNullOrEmpty(name)) throw new FormatException();

                    // NOTE: the periodic symbol "." represents the local domain, so we would not validate them against
                    // the name validator since . confilicts with the assert in the name validator
                    if (name != "." && !namevalidator.IsMatch(name))
                        throw new FormatException();
                }
                catch (Exception)
                {
                    MessageBox.Show("Realm names may only contain letters, numbers, periods (.), hyphens (-), and underscores (_). They cannot begin or end with special characters.");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Always succeeds, so the domain settings add no condition to ValidateInput.
        /// </summary>
        private bool ValidateDomainInput()
        {
            return true;
        }
        private bool ValidateExemptUserInput()
        {
            // Follows the same rule as the credential validity period: it is checked only when the
            // cache is enabled, and the accepted range is 0 to 2147483647.
            if (UserGroupCacheCB.Checked)
            {
                try
                {
                    UInt32 lifetime = Convert.ToUInt32(UserGroupCacheTB.Text.Trim());
                    if ((Int32)lifetime < 0) throw new FormatException();
                }
                catch (Exception)
                {
                    MessageBox.Show("The user group cache lifetime must be a positive 32-bit integer >= 0.");
                    return false;
                }
            }

            return true;
        }
        private bool ValidateInput()
        {
            // The || chain short-circuits, so no later section is checked once one fails, and the
            // user sees at most one message per attempt.
            if (!ValidateGeneralInput()
             || !ValidateAuthenticationInput()
             || !ValidateOfflineInput()
             || !ValidateDomainInput()
             || !ValidateExemptUserInput())
                return false;
            return true;
        }
    }
}
