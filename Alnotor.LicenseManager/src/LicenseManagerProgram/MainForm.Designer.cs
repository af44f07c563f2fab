namespace LicenseManagerProgram
{
	partial class MainForm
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
			this.pButtons = new System.Windows.Forms.FlowLayoutPanel();
			this.bGetLicense = new System.Windows.Forms.Button();
			this.bAddFile = new System.Windows.Forms.Button();
			this.bHelp = new System.Windows.Forms.Button();
			this.grid = new System.Windows.Forms.DataGridView();
			this.lDetail = new System.Windows.Forms.Label();
			this.menu = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.miCopy = new System.Windows.Forms.ToolStripMenuItem();
			this.pButtons.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
			this.menu.SuspendLayout();
			this.SuspendLayout();
			// 
			// pButtons
			// 
			this.pButtons.Controls.Add(this.bGetLicense);
			this.pButtons.Controls.Add(this.bAddFile);
			this.pButtons.Controls.Add(this.bHelp);
			this.pButtons.Dock = System.Windows.Forms.DockStyle.Top;
			this.pButtons.Name = "pButtons";
			this.pButtons.Padding = new System.Windows.Forms.Padding(6);
			this.pButtons.Size = new System.Drawing.Size(900, 42);
			// 
			// bGetLicense
			// 
			this.bGetLicense.Name = "bGetLicense";
			this.bGetLicense.Size = new System.Drawing.Size(160, 25);
			this.bGetLicense.Text = "Получить лицензию";
			this.bGetLicense.Click += new System.EventHandler(this.bGetLicense_Click);
			// 
			// bAddFile
			// 
			this.bAddFile.Name = "bAddFile";
			this.bAddFile.Size = new System.Drawing.Size(190, 25);
			this.bAddFile.Text = "Установить файл лицензии";
			this.bAddFile.Click += new System.EventHandler(this.bAddFile_Click);
			// 
			// bHelp
			// 
			this.bHelp.Name = "bHelp";
			this.bHelp.Size = new System.Drawing.Size(110, 25);
			this.bHelp.Text = "О программе";
			this.bHelp.Click += new System.EventHandler(this.bHelp_Click);
			// 
			// grid
			// 
			this.grid.AllowUserToAddRows = false;
			this.grid.AllowUserToDeleteRows = false;
			this.grid.AutoGenerateColumns = false;
			this.grid.BackgroundColor = System.Drawing.SystemColors.Window;
			this.grid.ContextMenuStrip = this.menu;
			this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
			this.grid.MultiSelect = false;
			this.grid.Name = "grid";
			this.grid.ReadOnly = true;
			this.grid.RowHeadersVisible = false;
			this.grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			this.grid.Columns.Add(Column("DeviceId", "Код терминала", 200));
			this.grid.Columns.Add(Column("Application", "Продукт", 140));
			this.grid.Columns.Add(Column("StateString", "Состояние", 110));
			this.grid.Columns.Add(Column("EndDate", "Срок действия", 95));
			this.grid.Columns.Add(Column("SupportUntilDate", "Поддержка до", 95));
			this.grid.Columns.Add(Column("RDP", "RDP", 40));
			this.grid.Columns.Add(Column("AutoExchange", "Авто", 40));
			this.grid.Columns.Add(Column("RFID", "RFID", 40));
			this.grid.Columns.Add(Column("FilePath", "Расположение файла", 200));
			this.grid.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(this.grid_CellFormatting);
			this.grid.CurrentCellChanged += new System.EventHandler(this.grid_CurrentCellChanged);
			// 
			// lDetail
			// 
			this.lDetail.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.lDetail.ForeColor = System.Drawing.Color.DarkRed;
			this.lDetail.Name = "lDetail";
			this.lDetail.Padding = new System.Windows.Forms.Padding(6);
			this.lDetail.Size = new System.Drawing.Size(900, 40);
			// 
			// menu
			// 
			this.menu.Items.Add(this.miCopy);
			this.menu.Name = "menu";
			// 
			// miCopy
			// 
			this.miCopy.Name = "miCopy";
			this.miCopy.Text = "Копировать информацию";
			this.miCopy.Click += new System.EventHandler(this.miCopy_Click);
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(900, 400);
			this.Controls.Add(this.grid);
			this.Controls.Add(this.lDetail);
			this.Controls.Add(this.pButtons);
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Менеджер лицензий";
			this.pButtons.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
			this.menu.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		static System.Windows.Forms.DataGridViewTextBoxColumn Column(string property, string header, int width)
		{
			var column = new System.Windows.Forms.DataGridViewTextBoxColumn();
			column.DataPropertyName = property;
			column.HeaderText = header;
			column.Name = property;
			column.Width = width;
			column.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.Automatic;
			return column;
		}

		private System.Windows.Forms.FlowLayoutPanel pButtons;
		private System.Windows.Forms.Button bGetLicense;
		private System.Windows.Forms.Button bAddFile;
		private System.Windows.Forms.Button bHelp;
		private System.Windows.Forms.DataGridView grid;
		private System.Windows.Forms.Label lDetail;
		private System.Windows.Forms.ContextMenuStrip menu;
		private System.Windows.Forms.ToolStripMenuItem miCopy;
	}
}
