/*
 * Dialog that gets a license for one terminal from ExternalServer and installs it through
 * FileManager.AddNewLicense. The constructor shows a waiting message and starts timer1. The first
 * tick looks for a license already issued to the terminal, and if none comes back it shows the
 * activation-key panel. A key entered by button or Enter is first checked as OEM. A plain key is
 * exchanged directly, while an OEM key leads to a product choice in listBox1 unless the server
 * offers exactly one product. Success shows OK, which sets Flag; an error shows a retry message
 * with a Repeat button that resets the key panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Alnotor.Licensing.LM; using Log = Alnotor.Log;
using Alnotor.Licensing;
namespace LicenseManagerProgram
{
	/// <summary>
	/// Окно для работы с лицензией
	/// </summary>
	public partial class GetLicense : Form
	{
		/// <summary>
		/// Код терминала
		/// </summary>
		string terminalId = "";
		/// <summary>
		/// Список сообщений
		/// </summary>
		private List<string> messages = new List<string>();
		/// <summary>
		/// Список сообщений
		/// </summary>
		public List<string> Messages
		{
			// Collects the result text of every AddNewLicense call made by this dialog, success or
			// failure.
			get { return messages; }
		}
		/// <summary>
		/// Set only by the OK button, so a caller reading it after the dialog closes can tell the
		/// user accepted a received license; any other way of closing leaves it false.
		/// </summary>
		public bool Flag { get; private set; }
		/// <summary>
		/// Becomes true once the entered key is known to be OEM and the product list is shown;
		/// while true, TryGetLicense uses the selected product instead of checking the key again.
		/// bRepeat_Click resets it.
		/// </summary>
		bool isOEMMode = false;
		/// <summary>
		/// No request runs here: startResponse only starts timer1, so the lookup happens on the
		/// first tick, once the form is processing messages.
		/// </summary>
		public GetLicense(string terminalId)
		{
			InitializeComponent();
			startResponse(terminalId);
		}
		/// <summary>
		/// Вывод сообщения
		/// </summary>
		/// <param name="message">Текст сообщения</param>
		/// <param name="font">Шрифт</param>
		/// <param name="foreColor">Цвет</param>
		public void setMessage(string message,Font font,Color foreColor)
		{
			// A null font falls back to Trebuchet MS 12, and a null message clears the box. Each
			// call replaces all text and the color.
			if (font != null)
				rtbInfo.Font = font;
			else
				rtbInfo.Font = new Font("Trebuchet MS", 12);
			rtbInfo.ForeColor = foreColor;
			if (message != null)
				rtbInfo.Text = message;
			else
				rtbInfo.Text = "";
		}
		/// <summary>
		/// Начало работы по восстановлению лицензии
		/// </summary>
		/// <param name="terminalId">Терминальный код</param>
		private void startResponse(string terminalId)
		{
			Font fo = new Font("Trebuchet MS", 12);
			setMessage("Поиск лицензиии для терминала \r\n\"" + terminalId + "\"" +
				"\r\nПожалуйста, подождите.", fo, Color.Black);
			// Every later request reads the terminal from this field.
			this.terminalId = terminalId;
			lTopInfo.Text = string.Format("Получение лицензии для терминала:\r\n\"{0}\"", terminalId);
			timer1.Start();
		}
		/// <summary>
		/// Начало работы по восстановлению лицензии
		/// </summary>
		public bool GetOldLicense()
		{
			// Any exception from the lookup is swallowed, so a failed request looks the same as
			// "no license found". The UI is changed only on success; on failure timer1_Tick
			// switches to key entry.
			string terminalId = this.terminalId;
			bool result = false;
			try
			{
				result = partOfGetOldLicense(terminalId);
			}
			catch (Exception)
			{
			}
			Font fo = new Font("Trebuchet MS", 12);
			if (result)
			{
				setMessage("Лицензия для терминала \"" + terminalId + "\" успешно получена!", fo, Color.DarkGreen);
				okButton.Visible = true;
				okButton.Enabled = true;
				cancelButton.Visible = false;
			}
			return result;
		}

		private bool partOfGetOldLicense(string deviceCode)
		{
			bool result = false;
			var web = new ExternalServer();
			string content = null;
			
			// A null reply means there is no existing license. The empty path makes AddNewLicense
			// write the text to a file named from the device code.
			content = web.GetExistedLicense(License.GetNameOfProduct(false), deviceCode);
			if (content != null)
			{
				string resultAddFile = FileManager.AddNewLicense(content, "", deviceCode);
				messages.Add(resultAddFile);
				// True means text was received; whether it installed is known only from the
				// message added to messages.
				result = true;
			}
			return result;
		}

		private bool IsOEMActivationCode(string activationCode)
		{
			// A new ExternalServer is created for each call, here and in the other request
			// helpers.
			var web = new ExternalServer();
			return web.IsOEMActivationCode(activationCode);
		}

		private Alnotor.LicensingOnline.AppInfo[] GetAvaibleLicenses(string activationCode)
		{
			var web = new ExternalServer();
			return web.GetAvaibleLicenses(activationCode);
		}

		private bool partOfGetLicense(string deviceCode, string licCode, Alnotor.LicensingOnline.AppInfo oemProd)
		{
			bool result = false;
			var web = new ExternalServer();
			string content = null;
			
			// oemProd is null for a plain key and is the chosen product for an OEM key.
			content = web.GetLicense(deviceCode, licCode, oemProd);
			if (content != null)
			{
				string resultAddFile = FileManager.AddNewLicense(content, "", deviceCode);
				messages.Add(resultAddFile);
				result = true;
			}
			return result;

		}

		/// <summary>
		/// Начало работы по восстановлению лицензии
		/// </summary>
		public bool GetLicenseByCode(string licCode, Alnotor.LicensingOnline.AppInfo oemProd = null)
		{
			string terminalId = this.terminalId;
			Exception exc1 = null;
			bool result = false;
			try
			{
				// The exception is kept so the message shown below can include it.
				result = partOfGetLicense(terminalId, licCode,oemProd);
			}
			catch (Exception exc)
			{
				exc1 = exc;
			}
			Font fo = new Font("Trebuchet MS", 12);
			if (!result)
			{
				// An exception with text goes to processException. A null reply or an exception
				// without text gets the generic retry message here.
				if (exc1 != null && exc1.Message != "")
				{
					processException(exc1);
				}
				else
				{
					setMessage(string.Format("Произошла ошибка при получении лицензии по коду \"{0}\", для терминала \"{1}\"" +
					"\r\nПовторить попытку?", licCode, terminalId), fo, Color.DarkRed);
					Log.Write("Произошла ошибка при восстановлении лицензии для терминала \"" + terminalId + "\"");
					bRepeat.Visible = true;
					rtbInfo.Visible = true;
					pInsertKey.Visible = false;
					cancelButton.Visible = true;
				}
			}
			else
			{
				setMessage(string.Format("Лицензия по коду \"{0}\" для терминала \"{1}\" успешно получена!",
					licCode, terminalId), fo, Color.DarkGreen);
				// On success the key panel is hidden and only OK remains, which sets Flag.
				okButton.Enabled = true;
				okButton.Visible = true;
				cancelButton.Visible = false;
				rtbInfo.Visible = true;
				pInsertKey.Visible = false;
			}
			return result;
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void okButton_Click(object sender, EventArgs e)
		{
			Flag = true;
			Close();
		}

		private void timer1_Tick(object sender, EventArgs e)
		{
			// A lookup that fails shows the key panel. The main cancel button is hidden because
			// the panel has its own, bCancel2.
			if (!GetOldLicense())
			{
				pInsertKey.Visible = true;
				rtbInfo.Visible = false;
				cancelButton.Visible = false;
			}
			// The timer stops after its first tick, so the lookup runs only once.
			timer1.Stop();

		}

		private void bCancel2_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void bCancel2_Click_1(object sender, EventArgs e)
		{
			Close();
		}

		
		private void bGetLicense_Click(object sender, EventArgs e)
		{
			Font fo = new Font("Trebuchet MS", 12);
			// The Enter-key path in tbCode_KeyPress calls TryGetLicense without showing this
			// waiting message.
			setMessage(string.Format("Получение лицензиии по коду \"{0}\" для терминала " +
				"\r\n\"{1}\"\r\nПожалуйста, подождите.",tbCode.Text,this.terminalId),
						fo, Color.Black);
			TryGetLicense();
		}

		void TryGetLicense()
		{
			if (!string.IsNullOrEmpty(tbCode.Text))
			{
				if (isOEMMode == false)
				{
					try
					{
						if (!IsOEMActivationCode(tbCode.Text))
						{
							// A plain key switches to the message view.
							bRepeat.Visible = false;
							rtbInfo.Visible = true;
							pInsertKey.Visible = false;
							cancelButton.Visible = true;
							okButton.Visible = false;
							// Refresh paints the waiting text before the 2000 ms pause and the
							// blocking request, because both run on the UI thread.
							this.Refresh();
							System.Threading.Thread.Sleep(2000);
							GetLicenseByCode(tbCode.Text);
						}
						else
						{
							isOEMMode = true;
							lbType.Visible = true;
							listBox1.Visible = true;
							// The form grows to 489 pixels so listBox1, which is 319 pixels tall,
							// fits; the key input is hidden but its text is kept for the request.
							this.Height = 489;
							CenterToScreen();
							tbCode.Visible = false;
							lInfoCode.Visible = false;
							
							try
							{
								var prods = GetAvaibleLicenses(tbCode.Text);
								// With exactly one product the form shrinks back to 200 pixels and
								// that product is requested at once. Otherwise each product is
								// listed, with its AppInfo stored as the item's Source. With zero
								// products the list is empty, so the next press shows the "choose
								// a product" box.
								if (prods.Length == 1)
								{
									lbType.Visible = false;
									listBox1.Visible = false;
									this.Height = 200;
									CenterToScreen();
									GetLicenseByCode(tbCode.Text, prods[0]);
								}
								else
								{
									foreach (var item in prods)
									{
										listBox1.Items.Add(new ExListBox.ParseMessageEventArgs(
											ExListBox.ParseMessageType.Info, item.ID, item.DisplayName, item));
									}
									listBox1.Invalidate();
									listBox1.Focus();
								}
							}
							catch (Exception ex)
							{
								processException(ex);
								
							}
						}
					}
					catch (Exception ex)
					{
						processException(ex);
					}
				}
				else
				{
					// This is the second press in OEM mode: the AppInfo stored in the selected
					// item's Source is sent with the same key.
					if (listBox1.SelectedItem != null)
					{
						lbType.Visible = false;
						listBox1.Visible = false;
						this.Height = 200;
						CenterToScreen();
						try
						{
							GetLicenseByCode(tbCode.Text, (Alnotor.LicensingOnline.AppInfo)((ExListBox.ParseMessageEventArgs)listBox1.SelectedItem).Source);
						}
						catch (Exception ex)
						{
							processException(ex);
						}
					}
					else
					{
						MessageBox.Show("Выберите продукт лицензии!", "Получение лицензии", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
				}
			}
			else
			{
				MessageBox.Show("Введите ключ активации!", "Получение лицензии", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			tbCode.Focus();
		}

		private class AppInfoWrapper
		{
			public AppInfoWrapper(Alnotor.LicensingOnline.AppInfo info)
			{
				Obj = info;
			}

			public Alnotor.LicensingOnline.AppInfo Obj { get; private set; }

			public override string ToString()
			{
				if (Obj != null)
					return Obj.DisplayName;
				return "";
			}
		}

		/// <summary>
		/// Shows the error text with the key and the terminal, logs the exception, and shrinks the
		/// form back to 200 pixels. It then shows Repeat and Cancel; bRepeat_Click restores key
		/// entry.
		/// </summary>
		void processException(Exception exc1)
		{
			Font fo = new Font("Trebuchet MS", 12);
			setMessage(string.Format("Произошла ошибка при получении лицензии по коду \"{0}\", для терминала \"{1}\":" +
			"\r\n\"{2}\"\r\nПовторить попытку?", tbCode.Text, terminalId, exc1.Message), fo, Color.DarkRed);
			Log.Write(exc1);
			lbType.Visible = false;
			listBox1.Visible = false;
			this.Height = 200;
			CenterToScreen();
			bRepeat.Visible = true;
			rtbInfo.Visible = true;
			pInsertKey.Visible = false;
			cancelButton.Visible = true;
		}

		private void tbCode_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Enter does the same as the "Получить" button, without the waiting message.
			if (e.KeyChar == (char)Keys.Enter)
			{
				TryGetLicense();
			}
		}

		/// <summary>
		/// Restores the key panel, clears the key, and turns off OEM mode, so the next key is
		/// checked from scratch.
		/// </summary>
		private void bRepeat_Click(object sender, EventArgs e)
		{
			pInsertKey.Visible = true;
			rtbInfo.Visible = false;
			cancelButton.Visible = false;
			tbCode.Visible = true;
			lInfoCode.Visible = true;

			tbCode.Text = "";
			tbCode.Focus();
			bRepeat.Visible = false;
			isOEMMode = false;
		}
	}
}
