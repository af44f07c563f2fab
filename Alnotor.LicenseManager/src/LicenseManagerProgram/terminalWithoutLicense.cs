/*
 * Shows the given licenses as a list of terminal ids and lets the user pick one. The constructor
 * fills the list, storing a pair of row hash code and terminal id for each row. The Select button
 * and a double-click only close the form. The FormClosed handler then maps the selected row back
 * to its id and stores it in TerminalId, which the caller reads afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LicenseManagerProgram
{
    public partial class terminalWithoutLicense : Form
    {
        private string terminalId;
        /// <summary>
        /// Filled by UpdateList and searched by CloseWihtId to map a selected row back to its
        /// terminal id.
        /// </summary>
        List<HashFromList> curHashTable = new List<HashFromList>(); // таблица хэшей для терминалов

        public terminalWithoutLicense(List<License> currentLicenses)
        {
            InitializeComponent();
            UpdateList(currentLicenses); // обновление списка терминалов
        }

        #region главные кнопки

        private void Cancel_Click(object sender, EventArgs e)
        {
            TerminalId = null;
            // The table must be cleared before Close: FormClosed still runs CloseWihtId, which
            // then finds no entry and leaves TerminalId null even if a row is selected.
            curHashTable.Clear();
            this.Close();
        }

        #endregion

        public string TerminalId
        {
            get { return terminalId; }
            set
            {
                terminalId = value;
            }
        }

        // обновление списка терминалов
        private void UpdateList(List<License> currentLicenses)
        {
            curHashTable.Clear();
            // The predicate accepts either value of isLicensed, so the result is null only when no
            // entry matches, for example an empty list; then just an explanatory header is shown.
            License foundedTerminal = currentLicenses.Find(license => (license.isLicensed == false || license.isLicensed == true));
            if (foundedTerminal == null)
            {
                this.terminalList.Columns.Add("Нет доступных терминалов. Подсоедините терминал.", this.terminalList.Size.Width);
            }
            else
            {
                this.terminalList.Columns.Add("Выберите терминал терминал", this.terminalList.Size.Width);
                // выведем все строки
                foreach (License license in currentLicenses)
                {
                    ListViewItem currentListItem = this.terminalList.Items.Add(license.terminalId);
                    HashFromList tmpData = new HashFromList();
                    tmpData.terminalId = license.terminalId;
                    // The row's hash code is the lookup key; CloseWihtId computes it again on the
                    // selected item to find this entry.
                    tmpData.HashForSearch = currentListItem.GetHashCode();
                    curHashTable.Add(tmpData);
                }
            }
        }

        private void terminalList_SelectedIndexChanged(object sender, EventArgs e)
        {
            ListView currentList = sender as ListView;
            if (currentList.SelectedItems.Count > 0)
            {
                GoSelect.Enabled = true;
            }
            else
            {
                GoSelect.Enabled = false;
            }
            return;
        }

        // получаем идентификатор выбранного терминала
        private string CloseWihtId()
        {
            string foundHash = null;
            ListView currentList = this.terminalList;
            if (currentList.SelectedItems.Count > 0)
            {
                // Only the first selected row is resolved; no matching entry yields null.
                HashFromList currentHash = curHashTable.Find(curhash => curhash.HashForSearch == currentList.SelectedItems[0].GetHashCode());
                if (currentHash != null) foundHash = currentHash.terminalId; else foundHash = null;
            }
            else
            {
                GoSelect.Enabled = false;
            }
            return foundHash;
        }

        private void terminalWithoutLicense_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Runs however the form is closed, so every exit path sets TerminalId here.
            TerminalId = CloseWihtId();
        }

        private void GoSelect_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void terminalList_DoubleClick(object sender, EventArgs e)
        {
            ListView currentList = this.terminalList;
            if (currentList.SelectedItems.Count > 0)
            {
                // Closing is enough; the id of the selected row is picked up in FormClosed.
                this.Close();
            }
        }

        public class HashFromList
        {
            public string terminalId;
            public int HashForSearch;
        }

    }
}
