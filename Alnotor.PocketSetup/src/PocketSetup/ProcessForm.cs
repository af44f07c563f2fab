/*
 * Dialog window that shows progress while extra files are copied to the terminal. It has no
 * control box, so the user can't close it; the caller shows it, writes the status text to Label
 * and moves ProgressBar itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Alnotor.PocketSetup
{
    /// <summary>
    /// Окно хода копирования дополнительных файлов на ТСД
    /// </summary>
    public class ProcessForm : Form
    {
        public ProcessForm()
        {
            Text = "Копирование файлов на ТСД";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(400, 70);
            Label = new Label { Location = new Point(12, 9), Size = new Size(376, 20) };
            ProgressBar = new ProgressBar { Location = new Point(12, 35), Size = new Size(376, 23) };
            Controls.Add(Label);
            Controls.Add(ProgressBar);
        }

        /// <summary>
        /// Set once in the constructor; callers change its Text but can't replace the control.
        /// </summary>
        public Label Label { get; private set; }

        public ProgressBar ProgressBar { get; private set; }
    }
}
