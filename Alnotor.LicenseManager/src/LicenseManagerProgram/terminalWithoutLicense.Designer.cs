namespace LicenseManagerProgram
{
    partial class terminalWithoutLicense
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(terminalWithoutLicense));
            this.terminalList = new System.Windows.Forms.ListView();
            this.GoSelect = new System.Windows.Forms.Button();
            this.Cancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // terminalList
            // 
            this.terminalList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.terminalList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.terminalList.Location = new System.Drawing.Point(0, 0);
            this.terminalList.Name = "terminalList";
            this.terminalList.Size = new System.Drawing.Size(329, 330);
            this.terminalList.TabIndex = 0;
            this.terminalList.UseCompatibleStateImageBehavior = false;
            this.terminalList.View = System.Windows.Forms.View.Details;
            this.terminalList.SelectedIndexChanged += new System.EventHandler(this.terminalList_SelectedIndexChanged);
            this.terminalList.DoubleClick += new System.EventHandler(this.terminalList_DoubleClick);
            // 
            // GoSelect
            // 
            this.GoSelect.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.GoSelect.BackColor = System.Drawing.Color.Transparent;
            this.GoSelect.Enabled = false;
            this.GoSelect.FlatAppearance.BorderSize = 0;
            this.GoSelect.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.GoSelect.Location = new System.Drawing.Point(64, 330);
            this.GoSelect.Name = "GoSelect";
            this.GoSelect.Size = new System.Drawing.Size(75, 25);
            this.GoSelect.TabIndex = 1;
            this.GoSelect.Text = "Выбрать";
            this.GoSelect.UseVisualStyleBackColor = false;
            this.GoSelect.Click += new System.EventHandler(this.GoSelect_Click);
            // 
            // Cancel
            // 
            this.Cancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.Cancel.BackColor = System.Drawing.Color.Transparent;
            this.Cancel.FlatAppearance.BorderSize = 0;
            this.Cancel.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.Cancel.Location = new System.Drawing.Point(178, 330);
            this.Cancel.Name = "Cancel";
            this.Cancel.Size = new System.Drawing.Size(75, 25);
            this.Cancel.TabIndex = 2;
            this.Cancel.Text = "Отмена";
            this.Cancel.UseVisualStyleBackColor = false;
            this.Cancel.Click += new System.EventHandler(this.Cancel_Click);
            // 
            // terminalWithoutLicense
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.ClientSize = new System.Drawing.Size(329, 356);
            this.Controls.Add(this.Cancel);
            this.Controls.Add(this.GoSelect);
            this.Controls.Add(this.terminalList);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(345, 395);
            this.Name = "terminalWithoutLicense";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Менеджер лицензий";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.terminalWithoutLicense_FormClosed);
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.ListView terminalList;
        private System.Windows.Forms.Button GoSelect;
        private System.Windows.Forms.Button Cancel;
    }
}
