using System;
using System.Drawing;
using System.Windows.Forms;
using Alnotor.CompactForms;

namespace Alnotor.Warehouse.Compact
{
	/// <summary>
	/// Login screen: the user types the password; the user whose stored password is its MD5 hash
	/// logs in and is left in Session["currentUser"]. A password that matches no user is refused
	/// and the screen stays. "Выход" leaves Session["currentUser"] empty.
	/// </summary>
	public class LoginForm : Form
	{
		private readonly System.Windows.Forms.Label promptLabel;
		private readonly System.Windows.Forms.Label errorLabel;
		private readonly TextBox passwordBox;

		public LoginForm()
		{
			Font = new Font("Tahoma", 9F);
			BackColor = SystemColors.Window;

			System.Windows.Forms.Label titleLabel = new System.Windows.Forms.Label();
			titleLabel.Dock = DockStyle.Top;
			titleLabel.Height = 40;
			titleLabel.Font = new Font("Tahoma", 10F, FontStyle.Bold);
			titleLabel.TextAlign = ContentAlignment.MiddleCenter;
			titleLabel.Text = LR.Get("Вход в систему");

			promptLabel = new System.Windows.Forms.Label();
			promptLabel.Dock = DockStyle.Top;
			promptLabel.Height = 40;
			promptLabel.TextAlign = ContentAlignment.MiddleCenter;
			promptLabel.Text = LR.Get("Введите пароль");

			passwordBox = new TextBox();
			passwordBox.Dock = DockStyle.Top;
			passwordBox.PasswordChar = '*';

			errorLabel = new System.Windows.Forms.Label();
			errorLabel.Dock = DockStyle.Top;
			errorLabel.Height = 40;
			errorLabel.ForeColor = Color.DarkRed;
			errorLabel.TextAlign = ContentAlignment.MiddleCenter;

			Button loginButton = MainForm.NewButton(LR.Get("Войти"));
			loginButton.Click += delegate { TryLogin(); };

			Button exitButton = MainForm.NewButton(LR.Get("Выход"));
			exitButton.Click += delegate
			{
				FormStack.Session["currentUser"] = null;
				Close();
			};

			Controls.Add(errorLabel);
			Controls.Add(passwordBox);
			Controls.Add(promptLabel);
			Controls.Add(titleLabel);
			Controls.Add(loginButton);
			Controls.Add(exitButton);
			AcceptButton = loginButton;
			ActiveControl = passwordBox;
			FormStack.Session["currentUser"] = null;
		}

		protected string Prompt
		{
			get { return promptLabel.Text; }
			set { promptLabel.Text = value; }
		}

		private void TryLogin()
		{
			User user = FindUser(passwordBox.Text);
			if (user == null)
			{
				errorLabel.Text = LR.Get("Пользователь не найден.");
				passwordBox.Text = "";
				passwordBox.Focus();
				return;
			}
			FormStack.Session["currentUser"] = user;
			Close();
		}

		/// <summary>
		/// The user whose password hash is the MD5 of the entry, or null.
		/// </summary>
		protected virtual User FindUser(string entry)
		{
			UserCollection users = Environment.Users.FindByPassword(MD5.Digest(entry).ToString());
			return users.Count > 0 ? users[0] : null;
		}
	}
}
