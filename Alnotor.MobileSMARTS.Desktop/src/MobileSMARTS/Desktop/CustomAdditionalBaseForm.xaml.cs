/*
 * Dialog, bound to itself, that chooses how an additional base is located: automatically, by
 * folder, or by server reference, each with a handling name. The mode setters keep at most one
 * mode on, IsCorrectData tells the view whether the chosen mode's fields are filled, and OK or
 * Cancel closes the window with DialogResult true or false for the caller to read.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Alnotor.MobileSMARTS.Desktop
{
	public partial class CustomAdditionalBaseForm : Window, INotifyPropertyChanged
	{
		bool am = true;
		bool fm = false;
		bool sm = false;
		string folder = "";
		string server = "";
        string serverRef = "";
        string handlingName = "";

		public CustomAdditionalBaseForm()
		{
			InitializeComponent();
			DataContext = this;
		}

		public bool AutoMode
		{
			get
			{
				return am;
			}
			set
			{
				// Turning one mode on switches the other two off, and the inequality check stops
				// the setters from calling each other endlessly. Turning a mode off does not turn
				// another one on, so all three can be false.
				if (am != value)
				{
					am = value;
					if (value)
					{
						ServerMode = false;
						FolderMode = false;
					}
					// An empty name signals every property, so IsCorrectData and the
					// mode-dependent handling-name properties refresh as well.
					OnPropertyChanged("");
				}
			}
		}

		public bool FolderMode
		{
			get
			{
				return fm;
			}
			set
			{
				if (fm != value)
				{
					fm = value;
					if (value)
					{
						AutoMode = false;
						ServerMode = false;
					}
					OnPropertyChanged("");
				}
			}
		}

		public bool ServerMode
		{
			get
			{
				return sm;
			}
			set
			{
				if (sm != value)
				{
					sm = value;
					if (value)
					{
						AutoMode = false;
						FolderMode = false;
					}
					OnPropertyChanged("");
				}
			}
		}

		public string Folder
		{
			get
			{
				return folder;
			}
			set
			{
				folder = value;
				OnPropertyChanged("Folder");
				OnPropertyChanged("IsCorrectData");
			}
		}

		public string Server
		{
			get
			{
				return server;
			}
			set
			{
				server = value;
				OnPropertyChanged("");
				OnPropertyChanged("Server");
				OnPropertyChanged("IsCorrectData");
			}
		}

		public string ServerRef
		{
			get
			{
				return serverRef;
			}
			set
			{
				serverRef = value;
				OnPropertyChanged("ServerRef");
				OnPropertyChanged("IsCorrectData");
			}
		}

		public string HandlingName
		{
			get
			{
				return handlingName;
			}
			set
			{
				handlingName = value;
				OnPropertyChanged("HandlingName");
				OnPropertyChanged("IsCorrectData");
			}
		}

		/// <summary>
		/// ServHandlingName and FolderHandlingName are two views of the one handlingName field:
		/// each reads empty and ignores writes unless its own mode is active.
		/// </summary>
		public string ServHandlingName
		{
			get
			{
				if (ServerMode)
					return handlingName;
				return "";
			}
			set
			{
				if (ServerMode)
				{
					handlingName = value;
					OnPropertyChanged("");
				}
			}
		}

		public string FolderHandlingName
		{
			get
			{
				if (FolderMode)
					return handlingName;
				return "";
			}
			set
			{
				if (FolderMode)
				{
					handlingName = value;
					OnPropertyChanged("");
				}
			}
		}

		/// <summary>
		/// Auto mode always passes; folder mode needs Folder, and server mode needs both Server and
		/// ServerRef. The handling name is never required.
		/// </summary>
		public bool IsCorrectData
		{
			get
			{
				if (FolderMode && string.IsNullOrEmpty(Folder))
				{
					return false;
				}

				if (ServerMode && (string.IsNullOrEmpty(Server) || string.IsNullOrEmpty(ServerRef)))
				{
					return false;
				}

				return true;
			}
		}



		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = false;
			Close();
		}

		private void ok_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name = "")
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(name));
		}
	}
}
