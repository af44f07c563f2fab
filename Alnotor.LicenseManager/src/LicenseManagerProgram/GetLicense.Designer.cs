namespace LicenseManagerProgram
{
	partial class GetLicense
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

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GetLicense));
			this.cancelButton = new System.Windows.Forms.Button();
			this.okButton = new System.Windows.Forms.Button();
			this.pInsertKey = new System.Windows.Forms.Panel();
			this.lTopInfo = new System.Windows.Forms.Label();
			this.bCancel2 = new System.Windows.Forms.Button();
			this.bGetLicense = new System.Windows.Forms.Button();
			this.tbCode = new System.Windows.Forms.TextBox();
			this.lInfoCode = new System.Windows.Forms.Label();
			this.lbType = new System.Windows.Forms.Label();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.bRepeat = new System.Windows.Forms.Button();
			this.rtbInfo = new System.Windows.Forms.RichTextBox();
			this.listBox1 = new Alnotor.Licensing.LM.ExListBox.MessageListBox();
			this.pInsertKey.SuspendLayout();
			this.SuspendLayout();
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.FlatAppearance.BorderSize = 0;
			this.cancelButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.cancelButton.Location = new System.Drawing.Point(238, 133);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 25);
			this.cancelButton.TabIndex = 1;
			this.cancelButton.Text = "Отмена";
			this.cancelButton.UseVisualStyleBackColor = true;
			this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.Enabled = false;
			this.okButton.FlatAppearance.BorderSize = 0;
			this.okButton.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.okButton.Location = new System.Drawing.Point(157, 133);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 25);
			this.okButton.TabIndex = 4;
			this.okButton.Text = "ОК";
			this.okButton.UseVisualStyleBackColor = true;
			this.okButton.Visible = false;
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// pInsertKey
			// 
			this.pInsertKey.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.pInsertKey.Controls.Add(this.lTopInfo);
			this.pInsertKey.Controls.Add(this.bCancel2);
			this.pInsertKey.Controls.Add(this.bGetLicense);
			this.pInsertKey.Controls.Add(this.tbCode);
			this.pInsertKey.Controls.Add(this.lInfoCode);
			this.pInsertKey.Controls.Add(this.lbType);
			this.pInsertKey.Controls.Add(this.listBox1);
			this.pInsertKey.Location = new System.Drawing.Point(12, 1);
			this.pInsertKey.Name = "pInsertKey";
			this.pInsertKey.Size = new System.Drawing.Size(360, 153);
			this.pInsertKey.TabIndex = 7;
			this.pInsertKey.Visible = false;
			// 
			// lTopInfo
			// 
			this.lTopInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.lTopInfo.Font = new System.Drawing.Font("Trebuchet MS", 9F);
			this.lTopInfo.Location = new System.Drawing.Point(4, 3);
			this.lTopInfo.Name = "lTopInfo";
			this.lTopInfo.Size = new System.Drawing.Size(353, 38);
			this.lTopInfo.TabIndex = 12;
			this.lTopInfo.Text = "label1";
			this.lTopInfo.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// bCancel2
			// 
			this.bCancel2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.bCancel2.FlatAppearance.BorderSize = 0;
			this.bCancel2.Location = new System.Drawing.Point(185, 105);
			this.bCancel2.Name = "bCancel2";
			this.bCancel2.Size = new System.Drawing.Size(75, 25);
			this.bCancel2.TabIndex = 11;
			this.bCancel2.Text = "Отмена";
			this.bCancel2.UseVisualStyleBackColor = true;
			this.bCancel2.Click += new System.EventHandler(this.bCancel2_Click_1);
			// 
			// bGetLicense
			// 
			this.bGetLicense.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.bGetLicense.FlatAppearance.BorderSize = 0;
			this.bGetLicense.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.bGetLicense.Location = new System.Drawing.Point(104, 105);
			this.bGetLicense.Name = "bGetLicense";
			this.bGetLicense.Size = new System.Drawing.Size(75, 25);
			this.bGetLicense.TabIndex = 10;
			this.bGetLicense.Text = "Получить";
			this.bGetLicense.UseVisualStyleBackColor = true;
			this.bGetLicense.Click += new System.EventHandler(this.bGetLicense_Click);
			// 
			// tbCode
			// 
			this.tbCode.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.tbCode.Font = new System.Drawing.Font("Trebuchet MS", 14.25F, System.Drawing.FontStyle.Bold);
			this.tbCode.Location = new System.Drawing.Point(51, 69);
			this.tbCode.Name = "tbCode";
			this.tbCode.Size = new System.Drawing.Size(265, 30);
			this.tbCode.TabIndex = 1;
			this.tbCode.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
			this.tbCode.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.tbCode_KeyPress);
			// 
			// lInfoCode
			// 
			this.lInfoCode.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.lInfoCode.Font = new System.Drawing.Font("Trebuchet MS", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.lInfoCode.Location = new System.Drawing.Point(3, 43);
			this.lInfoCode.Name = "lInfoCode";
			this.lInfoCode.Size = new System.Drawing.Size(354, 23);
			this.lInfoCode.TabIndex = 0;
			this.lInfoCode.Text = "Введите ключ активации:";
			this.lInfoCode.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// lbType
			// 
			this.lbType.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.lbType.Font = new System.Drawing.Font("Trebuchet MS", 14.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.lbType.Location = new System.Drawing.Point(6, 43);
			this.lbType.Name = "lbType";
			this.lbType.Size = new System.Drawing.Size(354, 23);
			this.lbType.TabIndex = 0;
			this.lbType.Text = "Выберите продукт:";
			this.lbType.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.lbType.Visible = false;
			// 
			// timer1
			// 
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// bRepeat
			// 
			this.bRepeat.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.bRepeat.FlatAppearance.BorderSize = 0;
			this.bRepeat.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this.bRepeat.Location = new System.Drawing.Point(76, 133);
			this.bRepeat.Name = "bRepeat";
			this.bRepeat.Size = new System.Drawing.Size(75, 25);
			this.bRepeat.TabIndex = 8;
			this.bRepeat.Text = "Повторить";
			this.bRepeat.UseVisualStyleBackColor = true;
			this.bRepeat.Visible = false;
			this.bRepeat.Click += new System.EventHandler(this.bRepeat_Click);
			// 
			// rtbInfo
			// 
			this.rtbInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
			| System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.rtbInfo.Location = new System.Drawing.Point(12, 9);
			this.rtbInfo.Name = "rtbInfo";
			this.rtbInfo.ReadOnly = true;
			this.rtbInfo.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
			this.rtbInfo.Size = new System.Drawing.Size(360, 122);
			this.rtbInfo.TabIndex = 9;
			this.rtbInfo.Text = "";
			// 
			// listBox1
			// 
			this.listBox1.AutoScroll = true;
			this.listBox1.AutoScrollMinSize = new System.Drawing.Size(324, 0);
			this.listBox1.BackColor = System.Drawing.Color.White;
			this.listBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.listBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.listBox1.Location = new System.Drawing.Point(3, 69);
			this.listBox1.Name = "listBox1";
			this.listBox1.SelectedIndex = -1;
			this.listBox1.SelectedItem = null;
			this.listBox1.Size = new System.Drawing.Size(354, 319);
			this.listBox1.TabIndex = 14;
			this.listBox1.Visible = false;
			// 
			// GetLicense
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.ClientSize = new System.Drawing.Size(384, 161);
			this.Controls.Add(this.pInsertKey);
			this.Controls.Add(this.rtbInfo);
			this.Controls.Add(this.bRepeat);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(400, 200);
			this.Name = "GetLicense";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Получение лицензии";
			this.pInsertKey.ResumeLayout(false);
			this.pInsertKey.PerformLayout();
			this.ResumeLayout(false);

		}

		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Panel pInsertKey;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Button bRepeat;
		private System.Windows.Forms.RichTextBox rtbInfo;
		private System.Windows.Forms.Button bCancel2;
		private System.Windows.Forms.Button bGetLicense;
		private System.Windows.Forms.Label lTopInfo;
		private System.Windows.Forms.TextBox tbCode;
		private System.Windows.Forms.Label lInfoCode;
		private System.Windows.Forms.Label lbType;
		private Alnotor.Licensing.LM.ExListBox.MessageListBox listBox1;
	}
}
