/*
 * Watches for a handheld terminal on each timer tick and switches the form between a waiting
 * panel, the main panel and an Android panel to match. When a Windows terminal is first found, it
 * runs the setup steps once and reads the device code. The flag terminalAvaible holds the last
 * detected state across ticks and stops those steps from running again. The file also decides
 * whether the setup button is enabled, switches between simple and advanced settings, opens web
 * pages from link labels and disposes the form's components.
 */
using System;
using System.Windows.Forms;
using System.Devices;
using Alnotor.Warehouse;

namespace Alnotor.PocketSetup
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Result of TerminalAvaible: None means neither a Windows nor an Android terminal was
        /// detected.
        /// </summary>
        private enum TSD_Type { None, Win, Android };

        private System.Windows.Forms.Panel mainPanel;

        /// <summary>
        /// Reads the device code into deviceCodeTextBox, or puts an explanation there instead. A
        /// message box appears only when showErrors is true. The copy button is only ever enabled
        /// here, so after a failed read it keeps whatever state it had before.
        /// </summary>
        private void UpdateDeviceCode(bool showErrors)
        {
            bool ok = false;
            try
            {
                string code = GetDeviceCode();
                // A null or empty code is treated the same as a code that was not received.
                if ((code == null) || (code == string.Empty))
                {
                    deviceCodeTextBox.Text = "Код не получен! Установите программу на терминал и запустите ее.";
                }
                else if (code.Trim() == "43004500480054000000-00")
                {
                    // A code equal to this fixed value after trimming is rejected as not unique to
                    // one terminal, so ok stays false.
                    deviceCodeTextBox.Text = "Неуникальный код для терминала Opticon H-15! Установите программу на терминал с правильным профилем и запустите ее.";
                }
                else
                {
                    deviceCodeTextBox.Text = code;
                    ok = true;
                }
            }
            catch (Exception e)
            {
                deviceCodeTextBox.Text = "Код не получен! Код может быть получен после установки и запуска программы на терминале.";
                Log.Write("Ошибка при получении кода терминала.", e);
                if (showErrors)
                {
                    string msg = e.Message;
                    // The missing-file message is matched in both its English and Russian system
                    // wording, so either one is replaced with the friendlier text. Any other
                    // message is shown unchanged.
                    if ((msg == "The system cannot find the file specified") || (msg == "Не удается найти указанный файл"))
                    {
                        msg = "программа не установлена или ни разу не запускалась.";
                    }
                    MessageBox.Show("Ошибка при получении кода терминала: " + msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            if (ok)
            {
                copyToBufferButton.Enabled = true;
            }
        }

        private void getDeviceCodeButton_Click(object sender, EventArgs e)
        {
            UpdateDeviceCode(true);
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // The timer is stopped while a tick runs so a slow detection cannot overlap the next
            // tick. The finally block restarts it even if an exception is thrown.
            timer1.Enabled = false;
            try
            {
                switch (TerminalAvaible())
                {
                    case TSD_Type.None:
                        {
                            // Clearing the flag means that a Windows terminal connected again
                            // later goes through the setup steps again.
                            terminalAvaible = false;
                            waitPanel.Visible = true;
                            mainPanel.Visible = false;
                            androidPanel.Visible = false;
                        }
                        break;

                    case TSD_Type.Win:
                        {
                            // The Windows setup steps run only when the state changes from no
                            // terminal or an Android one to a connected Windows one, not on every
                            // tick while the terminal stays connected.
                            if (terminalAvaible == false)
                            {
                                Cursor = Cursors.WaitCursor;
                                waitPanel.Visible = false;
                                mainPanel.Visible = true;
                                androidPanel.Visible = false;
                                terminalAvaible = true;

                                // ShowMainState repeats the panel settings and the code read done
                                // here, then also calls SelectBaseFromList.
                                SetSecurityFlags();
                                FindDeviceConfig();
                                UpdateDeviceCode(false);
                                ShowMainState();
                            }
                        }
                        break;

                    case TSD_Type.Android:
                        // Unlike the Windows branch, this branch sets the panels again on every
                        // tick, with no other setup. The flag stays false, so a Windows terminal
                        // found on a later tick is set up.
                        terminalAvaible = false;
                        waitPanel.Visible = false;
                        mainPanel.Visible = false;
                        androidPanel.Visible = true;
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            finally
            {
                // The cursor is reset on every tick, including ticks that never set the wait
                // cursor.
                Cursor = Cursors.Arrow;
                timer1.Enabled = true;
            }
        }

        /// <summary>
        /// Puts the form into the connected state and sets terminalAvaible itself, so the next tick
        /// does not rerun the Windows setup steps.
        /// </summary>
        private void ShowMainState()
        {
            terminalAvaible = true;
            UpdateDeviceCode(false);
            mainPanel.Visible = true;
            waitPanel.Visible = false;
            androidPanel.Visible = false;
            SelectBaseFromList();
        }

        /// <summary>
        /// The Windows check comes first. The Android check runs only when no Windows device is
        /// connected or when the Windows check threw. The Windows check's exceptions are logged and
        /// swallowed, but the Android check's exceptions reach the caller; in timer1_Tick the outer
        /// catch handles them.
        /// </summary>
        private TSD_Type TerminalAvaible()
        {
            TSD_Type res = TSD_Type.None;

            RemoteDeviceManager manager = null;
            try
            {
                manager = new RemoteDeviceManager();
                bool device_found = manager.Devices.FirstConnectedDevice != null;
                // Setting manager to null after disposing it stops the finally block from
                // disposing it a second time. If an exception occurs before this point, finally
                // does the disposing.
                manager.Dispose();
                manager = null;
                if (device_found)
                {
                    res = TSD_Type.Win;
                    return res;
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
            finally
            {
                if (manager != null)
                    manager.Dispose();
            }

            if (AndroidDevice.IsAndroidDeviceConnected())
            {
                res = TSD_Type.Android;
            }

            return res;
        }

        private void copyToBufferButton_Click(object sender, EventArgs e)
        {
            // Copies whatever text the code box currently holds.
            Clipboard.SetText(deviceCodeTextBox.Text);
        }

        private void advOpsButton_Click(object sender, EventArgs e)
        {
            // Each click swaps which settings panel is visible. The button text then names the
            // other view: "back to normal settings" or "advanced settings".
            if (simplePropsPanel.Visible)
            {
                simplePropsPanel.Visible = false;
                advPropsPanel.Visible = true;
                advOpsButton.Text = "К обычным настройкам...";
            }
            else
            {
                simplePropsPanel.Visible = true;
                advPropsPanel.Visible = false;
                advOpsButton.Text = "Расширенные настройки...";
            }
        }

        private void CheckSetupAvaibility()
        {
            // The checks run in order and the first failing one disables setup. For example, with
            // an environment and a preset selected, modPathButton checked and whdocsBox empty, the
            // button is disabled.
            bool fEnabled = true;

            // With no current environment, setup is allowed only when the selected item is the
            // no-configuration entry, or when nothing is chosen (Setup then asks whether to go on).
            if (currentEnvironment == null)
            {
                ConfigItem item = chooseConfigComboBox.SelectedItem as ConfigItem;
                if (item != null && item.Text != _strNoConfiguration)
                {
                    fEnabled = false;
                }
            }
            else if (presetsBox.SelectedItem == null)
            {
                fEnabled = false;
            }
            else if (modPathButton.Checked && string.IsNullOrEmpty(whdocsBox.Text))
            {
                fEnabled = false;
            }
            else if (configSelectPanel.Visible == true && (chooseConfigComboBox.SelectedItem as ConfigItem) == null)
            {
                fEnabled = false;
            }
            else if (serverConfigBox.Visible == true && string.IsNullOrEmpty(webServiceUrlTextBox.Text))
            {
                fEnabled = false;
            }

            setupButton.Enabled = fEnabled;
        }

        private void whdocsBox_TextChanged(object sender, EventArgs e)
        {
            // The path text only affects the check when modPathButton is checked, so other edits
            // skip it.
            if (modPathButton.Checked)
            {
                CheckSetupAvaibility();
            }
        }

        private void activeSyncLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // These three handlers pass a fixed web address to Process.Start, which opens it with
            // the system's default handler.
            System.Diagnostics.Process.Start("http://www.microsoft.com/downloads/ru-ru/details.aspx?FamilyID=9e641c34-6f7f-404d-a04b-dc09f8141141");
        }

        private void deviceManager32LinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.microsoft.com/downloads/ru-ru/details.aspx?FamilyID=46f72df1-e46a-4a5f-a791-09f07aaa1914");
        }

        private void deviceManager64LinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.microsoft.com/downloads/ru-ru/details.aspx?FamilyID=4F68EB56-7825-43B2-AC89-2030ED98ED95");
        }

        private void addinsButton_Click(object sender, EventArgs e)
        {
            AddinsForm form = new AddinsForm();
            form.ShowDialog();
        }

        private void LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // LinkData takes precedence. Without it, the target is cut from linkLabel1's text
            // whichever label raised the event.
            string linkTarget;
            if (e.Link.LinkData != null)
                linkTarget = e.Link.LinkData.ToString();
            else
                linkTarget = linkLabel1.Text.Substring(e.Link.Start, e.Link.Length);

            // A target without a scheme separator gets the http prefix so Process.Start treats it
            // as a web address.
            if (!linkTarget.Contains("://"))
            {
                linkTarget = "http://" + linkTarget;
            }

            System.Diagnostics.Process.Start(linkTarget);
            LinkLabel label = sender as LinkLabel;
            if (label != null)
                label.LinkVisited = true;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Components are released only on an explicit dispose. The base class is disposed in
            // both cases.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
