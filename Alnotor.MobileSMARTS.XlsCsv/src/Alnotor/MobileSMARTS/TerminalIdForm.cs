/*
 * Dialog that shows the connected terminal's id. On load it starts the synchronizer's background
 * id lookup, and the synchronizer's WorkCompleted event fills the read-only text box. That event
 * fires on the worker thread, so the handler marshals to the UI thread with Invoke before touching
 * controls.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;


namespace Alnotor.MobileSMARTS
{
	/// <summary>
	/// Форма вывода ID терминала
	/// </summary>
	public class TerminalIdForm : Form
	{
        private Button closeButton;
        private Label label1;
        private TextBox textBox;
        private Button copyButton;
        private Label label2;

		// Required designer variable.
		private System.ComponentModel.Container components = null;
        private Synchronizer synchronizer;

		public TerminalIdForm(Synchronizer synchronizer)
			: base()
		{
            this.synchronizer = synchronizer;
            this.synchronizer.WorkCompleted += new WorkCompletedEventHandler(synchronizer_WorkCompleted);
            InitializeComponent();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
            // Removing a handler that is not subscribed has no effect, so unsubscribing both here
            // and in OnClosed does no harm.
            synchronizer.WorkCompleted -= new WorkCompletedEventHandler(synchronizer_WorkCompleted);
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new ComponentResourceManager(typeof(TerminalIdForm));
            this.closeButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.textBox = new System.Windows.Forms.TextBox();
            this.copyButton = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // closeButton
            // 
            resources.ApplyResources(this.closeButton, "closeButton");
            this.closeButton.Name = "closeButton";
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // label1
            // 
            this.label1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // textBox
            // 
            resources.ApplyResources(this.textBox, "textBox");
            this.textBox.Name = "textBox";
            this.textBox.ReadOnly = true;
            // 
            // copyButton
            // 
            resources.ApplyResources(this.copyButton, "copyButton");
            this.copyButton.Name = "copyButton";
            this.copyButton.Click += new System.EventHandler(this.copyButton_Click);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // TerminalIdForm
            // 
            resources.ApplyResources(this, "$this");
            this.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.Controls.Add(this.label2);
            this.Controls.Add(this.copyButton);
            this.Controls.Add(this.textBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.closeButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "TerminalIdForm";
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion

        public string Description
        {
            set { label1.Text = value; }
            get { return label1.Text; }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            GetTerminalId();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            synchronizer.WorkCompleted -= new WorkCompletedEventHandler(synchronizer_WorkCompleted);
        }

        private void GetTerminalId()
        {
            synchronizer.BeginGetTerminalId();
        }

        private void copyButton_Click(object sender, EventArgs e)
        {
            // Clipboard access can fail while another program holds it. The copy is retried after
            // each failure with a random 20 to 299 ms pause on the UI thread, and after the fifth
            // failure it gives up without a message.
            int tries = 0;
            while (tries < 5)
            {
                try
                {
                    Clipboard.SetDataObject(textBox.Text);
                }
                catch
                {
                    tries++;
                    Thread.Sleep(new Random().Next(20, 300));
                    continue;
                }
                break;
            }
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Runs for any WorkCompleted raised by the synchronizer, not only the id lookup. An
        /// exception shows an error text, a null or empty result shows a hint to install and start
        /// the terminal program, and any other result is shown as the id.
        /// </summary>
        private void OnWorkCompleted(object sender, WorkCompleteInfo e)
        {
            if (e.Result is Exception)
            {
                textBox.Text = "ОШИБКА!";
                return;
            }
            else
            {
                if (e.Result == null || e.Result.ToString() == "")
                {
                    textBox.Text = "Установите и запустите программу ТСД";
                    return;
                }

                textBox.Text = e.Result as string;
            }
        }

        private void synchronizer_WorkCompleted(object sender, WorkCompleteInfo e)
        {
            // Invoke blocks the worker thread until the UI thread has updated the text box.
            this.Invoke(new WorkCompletedEventHandler(OnWorkCompleted), new object[] { sender, e });
        }
	}
}
