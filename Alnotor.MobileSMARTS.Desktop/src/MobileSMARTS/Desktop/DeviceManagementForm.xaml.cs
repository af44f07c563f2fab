/*
 * Shows the devices registered in the current app and sends text messages to one device's user or
 * to everyone. When server mode is on, loading the form starts a refresh and a timer that repeats
 * it every seven seconds. Each refresh fetches devices on its own thread, then rebuilds Devices on
 * the UI thread and keeps the selected device by id. Unloading stops the timer.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Alnotor.Warehouse;
using System.Collections.ObjectModel;

namespace Alnotor.MobileSMARTS.Desktop
{
	/// <summary>
	/// Логика взаимодействия для DeviceManagementForm.xaml
	/// </summary>
	public partial class DeviceManagementForm : UserForm
	{
		public DeviceManagementForm()
		{
			InitializeComponent();
		}

		public bool IsMonitoringAvaible
		{
			get
			{
				if (App.AppSettings == null)
					return false;
				return App.AppSettings.ServerMode;
			}
		}

		bool initialized = false;
		/// <summary>
		/// Reads true whenever monitoring is off, so the view never waits for a load that will not
		/// run.
		/// </summary>
		public bool Initialized
		{
			get
			{
				if (!IsMonitoringAvaible)
					return true;
				return initialized;
			}
			set
			{
				if (initialized != value)
				{
					initialized = value;
					OnPropertyChanged();
				}
			}
		}

		protected override void OnUnloaded(object sender, RoutedEventArgs e)
		{
			if (autoRefreshTimer != null)
			{
				// Stopping before disposing prevents further ticks; the field goes back to null so
				// a later OnLoaded creates a new timer.
				autoRefreshTimer.Change(Timeout.Infinite, Timeout.Infinite);
				autoRefreshTimer.Dispose();
				autoRefreshTimer = null;
			}
		}

		Exception servEx = null;

		public string ServerErrorText
		{
			get
			{
				if (servEx == null)
					return "";
				return servEx.Message;
			}
		}

		public bool IsServerError
		{
			get
			{
				return servEx != null;
			}
		}

		protected override void OnLoaded(object sender, RoutedEventArgs e)
		{
			if (IsMonitoringAvaible)
			{
				RefreshData();
				if (autoRefreshTimer == null)
				{
					// The first tick comes after 7000 ms and then every 7000 ms, on a thread-pool
					// thread rather than the UI thread.
					autoRefreshTimer = new System.Threading.Timer(AutoRefreshByTimer, null, 7000, 7000);
				}
			}
		}

		Timer autoRefreshTimer = null;

		private void AutoRefreshByTimer(object state)
		{
			// Silent refreshes leave Initialized unchanged, so periodic reloads do not bring back
			// the loading state.
			RefreshData(true);
		}

		public bool IsDataAvaible
		{
			get
			{
				return IsMonitoringAvaible && Initialized && !IsServerError;
			}
		}

		public class DeviceInfoView
		{
			public DeviceInfoView(DeviceInfo di)
			{
				this.Main = di;
			}

			public DeviceInfo Main { get; set; }

			/// <summary>
			/// Online while the last report is at most 60 seconds old: 60 s gives true, 61 s gives
			/// false.
			/// </summary>
			public bool Online
			{
				get
				{
					double tsecbeat = (DateTime.Now - Main.LastInfoTime).TotalSeconds;
					if (tsecbeat > 60)
						return false;
					return true;
				}
			}

			/// <summary>
			/// Falls back to the raw UserId when no user can be resolved.
			/// </summary>
			public string UserName
			{
				get
				{
					var u = User;
					if (u == null)
						return Main.UserId;
					return u.Name;
				}
			}

			public Warehouse.User User
			{
				get
				{
					if (string.IsNullOrEmpty(Main.UserId))
						return null;
					var users = App.Users;
					if (users == null)
						return null;
					return users.FindById(Main.UserId);
				}
			}

			public string Warehouse
			{
				get
				{
					if (string.IsNullOrEmpty(Main.WarehouseId))
						return "";
					var whs = App.Warehouses;
					if (whs == null)
						return Main.WarehouseId;
					var curw = whs.FindById(Main.WarehouseId);
					if (curw == null)
						return Main.WarehouseId;
					return curw.Name;
				}
			}

			/// <summary>
			/// Missing or non-numeric text reads as 0: "85" gives 85, "n/a" gives 0.
			/// </summary>
			public int BatteryStatus
			{
				get
				{
					if (string.IsNullOrEmpty(Main.BatteryStatus))
						return 0;
					int result = 0;
					if (int.TryParse(Main.BatteryStatus, out result))
						return result;
					return 0;
				}
			}
		}

		ObservableCollection<DeviceInfoView> devices = new ObservableCollection<DeviceInfoView>();
		public ObservableCollection<DeviceInfoView> Devices { get { return devices; } }

		int refreshing = 0;

		private void RefreshData(bool silent = false)
		{
			// The check and the increment are one step, so a timer tick and a user refresh cannot
			// both start a load.
			if (Interlocked.CompareExchange(ref refreshing, 1, 0) != 0)
				return;
			if (!silent)
				Initialized = false;
			// Cleared before the worker starts, so an earlier failure stops showing as soon as a
			// new load begins.
			servEx = null;
			Thread t = new Thread(() =>
			{
				Thread.Sleep(100);
				try
				{
					StorageConnector sc = new StorageConnector();
					sc.SelectCurrentApp(App.Instance.Id);
					var devs = sc.GetDevices();
					App.RefreshData();
					// The collection is bound to the grid, so it is cleared and refilled on the UI
					// thread; a null result leaves it empty.
					this.Dispatcher.Invoke(() =>
					{
						var selectedView = devicesGrid.SelectedValue as DeviceInfoView;
						if (devs != null)
						{
							devices.Clear();
							foreach (var dev in devs)
							{
								devices.Add(new DeviceInfoView(dev));
							}
						}
						else
						{
							devices.Clear();
						}
						// Selection is restored by DeviceId because the rebuilt rows are new
						// objects; if the device is gone, the selection becomes null.
						if (selectedView != null)
						{
							selectedView = (from i in devices where i.Main.DeviceId == selectedView.Main.DeviceId select i).FirstOrDefault();
							devicesGrid.SelectedValue = selectedView;
						}
					});
				}
				catch (Exception ex)
				{
					// The error is only recorded here; the grid and message panel hide once
					// the properties are signalled below.
					servEx = ex;
				}
				finally
				{
					// Releases the guard whether or not the load failed, so the next refresh can
					// start.
					Interlocked.Decrement(ref refreshing);
				}
				// This runs after either outcome so the loading indicator always clears; every
				// property is signalled, as the error may change while Initialized stays true.
				initialized = true;
				OnPropertyChanged();
				this.Dispatcher.Invoke(() =>
				{
					Focus();
				});
			});
			t.Priority = ThreadPriority.BelowNormal;
			t.Start();
		}

		private void Refresh_CanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
			e.Handled = true;
		}

		private void Refresh_Executed(object sender, ExecutedRoutedEventArgs e)
		{
			// Ignored while a non-silent load runs, because Initialized stays false until it
			// finishes.
			if (Initialized && IsMonitoringAvaible)
			{
				RefreshData();
			}
		}
		DeviceInfoView selectedDevice = null;

		private void DevicesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Only the first newly added item is kept; a change that adds nothing clears the
			// selection.
			if (e.AddedItems != null && e.AddedItems.Count > 0)
			{
				selectedDevice = e.AddedItems[0] as DeviceInfoView;
			}
			else
			{
				selectedDevice = null;
			}
			OnPropertyChanged("SelectedDevice");
			OnPropertyChanged("MessageSendingEnabled");
			OnPropertyChanged("MessageUserName");
		}

		public DeviceInfoView SelectedDevice
		{
			get
			{
				return selectedDevice;
			}
		}

		public bool MessageSendingEnabled
		{ 
			get 
			{
				// Sending is possible with a selected device or with the all-users box checked.
				if (selectedDevice == null && !((messageAllUsersCheck.IsChecked ?? false) ))
					return false;
				return true;
			} 
		}

		public string MessageUserName 
		{
			get
			{
				// The label ends in a colon: the all-users text, otherwise the selected device's
				// user name, or empty when neither applies.
				if ((messageAllUsersCheck.IsChecked ?? false))
				{
					return "Всем:";
				}
				if (SelectedDevice == null)
					return "";
				if (string.IsNullOrEmpty(SelectedDevice.UserName))
					return "";
				return SelectedDevice.UserName + ":";
			}
		}


		string messageErrorText = "";
		public string MessageErrorText
		{ 
			get 
			{ return messageErrorText; } 
			set
			{ 
				messageErrorText = value; 
				OnPropertyChanged("MessageErrorText"); 
			}
		}

		private void MessageSend_Click(object sender, RoutedEventArgs e)
		{
			if (string.IsNullOrEmpty(messageText.Text))
				return;
			// An empty id addresses everyone; null means no device is selected or its user could
			// not be resolved, and then nothing is sent.
			string usrid = null;
			if ((messageAllUsersCheck.IsChecked ?? false))
			{
				usrid = "";
			}
			else
			{
				usrid = SelectedDevice?.User?.Id;
			}
			if (usrid == null)
			{
				return;
			}
			// The cursor is reset after the try and catch, so it clears on both outcomes; on
			// failure the text is kept so it can be sent again.
			System.Windows.Input.Mouse.OverrideCursor = Cursors.Wait;
			try
			{
				StorageConnector sc = new StorageConnector();
				sc.SelectCurrentApp(App.Instance.Id);
				sc.SendMessage(messageText.Text, "", usrid);
				messageText.Text = "";
				MessageErrorText = "";
			}
			catch (Exception ex)
			{
				MessageErrorText = ex.Message;
			}
			System.Windows.Input.Mouse.OverrideCursor = null;
		}

		private void MessageForAll_Changed(object sender, RoutedEventArgs e)
		{
			OnPropertyChanged("MessageSendingEnabled");
			OnPropertyChanged("MessageUserName");
		}

		private void MessageText_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Return && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
			{
				// Ctrl+Enter sends; the click handler does not use its arguments, so nulls are
				// passed.
				MessageSend_Click(null, null);
			}
		}
	}
}
