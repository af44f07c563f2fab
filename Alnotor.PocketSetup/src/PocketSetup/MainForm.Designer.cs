using System.Drawing;
using System.Windows.Forms;

namespace Alnotor.PocketSetup
{
    public partial class MainForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.mainPanel = new System.Windows.Forms.Panel();
            this.waitPanel = new System.Windows.Forms.Panel();
            this.androidPanel = new System.Windows.Forms.Panel();
            this.waitLabel = new System.Windows.Forms.Label();
            this.activeSyncLinkLabel = new System.Windows.Forms.LinkLabel();
            this.deviceManager32LinkLabel = new System.Windows.Forms.LinkLabel();
            this.deviceManager64LinkLabel = new System.Windows.Forms.LinkLabel();
            this.androidLabel = new System.Windows.Forms.Label();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.terminalGroupBox = new System.Windows.Forms.GroupBox();
            this.presetsBox = new System.Windows.Forms.ComboBox();
            this.loadPresetButton = new System.Windows.Forms.Button();
            this.tsdPictureBox = new System.Windows.Forms.PictureBox();
            this.notFoundDeviceLabel = new System.Windows.Forms.Label();
            this.deviceCodeGroupBox = new System.Windows.Forms.GroupBox();
            this.deviceCodeTextBox = new System.Windows.Forms.TextBox();
            this.getDeviceCodeButton = new System.Windows.Forms.Button();
            this.copyToBufferButton = new System.Windows.Forms.Button();
            this.configSelectPanel = new System.Windows.Forms.Panel();
            this.chooseConfigLabel = new System.Windows.Forms.Label();
            this.chooseConfigComboBox = new System.Windows.Forms.ComboBox();
            this.loadConfigCircle = new System.Windows.Forms.ProgressBar();
            this.configAuthorCaption = new System.Windows.Forms.Label();
            this.configAuthorLabel = new System.Windows.Forms.Label();
            this.configDateCaption = new System.Windows.Forms.Label();
            this.configDateLabel = new System.Windows.Forms.Label();
            this.configDescrCaption = new System.Windows.Forms.Label();
            this.configDescrLabel = new System.Windows.Forms.Label();
            this.msIpLabel = new System.Windows.Forms.Label();
            this.msServerIpBox = new System.Windows.Forms.ComboBox();
            this.serverConfigBox = new System.Windows.Forms.GroupBox();
            this.webServiceUrlTextBox = new System.Windows.Forms.TextBox();
            this.gzipBox = new System.Windows.Forms.CheckBox();
            this.advServerPropsPanel = new System.Windows.Forms.Panel();
            this.userLabel = new System.Windows.Forms.Label();
            this.userTextBox = new System.Windows.Forms.TextBox();
            this.pswdLabel = new System.Windows.Forms.Label();
            this.pswdTextBox = new System.Windows.Forms.TextBox();
            this.domainLabel = new System.Windows.Forms.Label();
            this.domainTextBox = new System.Windows.Forms.TextBox();
            this.proxyLabel = new System.Windows.Forms.Label();
            this.proxyTextBox = new System.Windows.Forms.TextBox();
            this.simplePropsPanel = new System.Windows.Forms.Panel();
            this.groupBox7 = new System.Windows.Forms.GroupBox();
            this.defaultPathButton = new System.Windows.Forms.RadioButton();
            this.modPathButton = new System.Windows.Forms.RadioButton();
            this.whdocsBox = new System.Windows.Forms.ComboBox();
            this.autorunBox = new System.Windows.Forms.CheckBox();
            this.kioskBox = new System.Windows.Forms.CheckBox();
            this.soundsBox = new System.Windows.Forms.CheckBox();
            this.vibrateBox = new System.Windows.Forms.CheckBox();
            this.vibrateDeviceBox = new System.Windows.Forms.NumericUpDown();
            this.advPropsPanel = new System.Windows.Forms.Panel();
            this.versionLabel = new System.Windows.Forms.Label();
            this.versionBox = new System.Windows.Forms.ComboBox();
            this.networkNameLabel = new System.Windows.Forms.Label();
            this.networkNameBox = new System.Windows.Forms.TextBox();
            this.checkConnectionLabel = new System.Windows.Forms.Label();
            this.checkConnectionBox = new System.Windows.Forms.TextBox();
            this.delayConnectionLabel = new System.Windows.Forms.Label();
            this.delayConnectionBox = new System.Windows.Forms.NumericUpDown();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.syncOnlineBox = new System.Windows.Forms.NumericUpDown();
            this.syncTimeBox = new System.Windows.Forms.CheckBox();
            this.blockBox = new System.Windows.Forms.CheckBox();
            this.processLogBox = new System.Windows.Forms.CheckBox();
            this.nomenuBox = new System.Windows.Forms.CheckBox();
            this.blockWindowLabel = new System.Windows.Forms.Label();
            this.blockWindowBox = new System.Windows.Forms.ComboBox();
            this.escLabel = new System.Windows.Forms.Label();
            this.escComboBox = new System.Windows.Forms.ComboBox();
            this.enterLabel = new System.Windows.Forms.Label();
            this.enterComboBox = new System.Windows.Forms.ComboBox();
            this.changeUserLabel = new System.Windows.Forms.Label();
            this.changeUserBox = new System.Windows.Forms.ComboBox();
            this.advOpsButton = new System.Windows.Forms.Button();
            this.addinsButton = new System.Windows.Forms.Button();
            this.setupButton = new System.Windows.Forms.Button();
            this.exitButton = new System.Windows.Forms.Button();
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // waitPanel
            // 
            this.waitPanel.Location = new Point(0, 0);
            this.waitPanel.Size = new Size(700, 490);
            this.waitPanel.Controls.AddRange(new Control[] { this.waitLabel, this.activeSyncLinkLabel, this.deviceManager32LinkLabel, this.deviceManager64LinkLabel });
            this.waitLabel.Location = new Point(40, 150);
            this.waitLabel.Size = new Size(620, 60);
            this.waitLabel.Font = new Font(this.Font.FontFamily, 11F);
            this.waitLabel.Text = "Терминал не подключен. Подключите терминал и установите соединение при помощи ActiveSync или Центра устройств Windows Mobile.";
            this.waitLabel.TextAlign = ContentAlignment.MiddleCenter;
            this.activeSyncLinkLabel.Location = new Point(200, 230);
            this.activeSyncLinkLabel.Size = new Size(400, 20);
            this.activeSyncLinkLabel.Text = "Скачать ActiveSync (Windows XP)";
            this.activeSyncLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.activeSyncLinkLabel_LinkClicked);
            this.deviceManager32LinkLabel.Location = new Point(200, 255);
            this.deviceManager32LinkLabel.Size = new Size(400, 20);
            this.deviceManager32LinkLabel.Text = "Скачать Центр устройств Windows Mobile (32 бит)";
            this.deviceManager32LinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.deviceManager32LinkLabel_LinkClicked);
            this.deviceManager64LinkLabel.Location = new Point(200, 280);
            this.deviceManager64LinkLabel.Size = new Size(400, 20);
            this.deviceManager64LinkLabel.Text = "Скачать Центр устройств Windows Mobile (64 бит)";
            this.deviceManager64LinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(this.deviceManager64LinkLabel_LinkClicked);
            // 
            // androidPanel
            // 
            this.androidPanel.Location = new Point(0, 0);
            this.androidPanel.Size = new Size(700, 490);
            this.androidPanel.Visible = false;
            this.androidPanel.Controls.AddRange(new Control[] { this.androidLabel, this.linkLabel1 });
            this.androidLabel.Location = new Point(40, 150);
            this.androidLabel.Size = new Size(620, 60);
            this.androidLabel.Font = new Font(this.Font.FontFamily, 11F);
            this.androidLabel.Text = "Подключен терминал Android. Клиент на него устанавливается из его магазина приложений.";
            this.androidLabel.TextAlign = ContentAlignment.MiddleCenter;
            this.linkLabel1.Location = new Point(200, 230);
            this.linkLabel1.Size = new Size(400, 20);
            this.linkLabel1.Text = "Подробнее: alnotor.ru";
            this.linkLabel1.LinkArea = new LinkArea(12, 10);
            this.linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(this.LinkClicked);
            // 
            // mainPanel
            // 
            this.mainPanel.Location = new Point(0, 0);
            this.mainPanel.Size = new Size(700, 490);
            this.mainPanel.Visible = false;
            this.mainPanel.Controls.AddRange(new Control[] { this.terminalGroupBox, this.deviceCodeGroupBox, this.configSelectPanel, this.serverConfigBox, this.advServerPropsPanel, this.simplePropsPanel, this.advPropsPanel });
            // 
            // terminalGroupBox
            // 
            this.terminalGroupBox.Location = new Point(12, 8);
            this.terminalGroupBox.Size = new Size(330, 230);
            this.terminalGroupBox.Text = "Модель терминала";
            this.terminalGroupBox.Controls.AddRange(new Control[] { this.presetsBox, this.loadPresetButton, this.tsdPictureBox, this.notFoundDeviceLabel });
            this.presetsBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.presetsBox.Location = new Point(10, 22);
            this.presetsBox.Size = new Size(310, 21);
            this.presetsBox.SelectedIndexChanged += new System.EventHandler(this.presetsBox_SelectedIndexChanged);
            this.loadPresetButton.Location = new Point(10, 52);
            this.loadPresetButton.Size = new Size(150, 23);
            this.loadPresetButton.Text = "Настройки модели";
            this.loadPresetButton.Click += new System.EventHandler(this.loadPresetButton_Click);
            this.tsdPictureBox.Location = new Point(200, 52);
            this.tsdPictureBox.Size = new Size(120, 170);
            this.tsdPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            this.notFoundDeviceLabel.Location = new Point(10, 85);
            this.notFoundDeviceLabel.Size = new Size(180, 60);
            this.notFoundDeviceLabel.ForeColor = Color.Red;
            this.notFoundDeviceLabel.Text = "Модель терминала не определена. Выберите ее из списка.";
            this.notFoundDeviceLabel.Visible = false;
            // 
            // deviceCodeGroupBox
            // 
            this.deviceCodeGroupBox.Location = new Point(12, 244);
            this.deviceCodeGroupBox.Size = new Size(330, 75);
            this.deviceCodeGroupBox.Text = "Код терминала";
            this.deviceCodeGroupBox.Controls.AddRange(new Control[] { this.deviceCodeTextBox, this.getDeviceCodeButton, this.copyToBufferButton });
            this.deviceCodeTextBox.Location = new Point(10, 20);
            this.deviceCodeTextBox.Size = new Size(310, 20);
            this.deviceCodeTextBox.ReadOnly = true;
            this.getDeviceCodeButton.Location = new Point(10, 46);
            this.getDeviceCodeButton.Size = new Size(100, 23);
            this.getDeviceCodeButton.Text = "Получить";
            this.getDeviceCodeButton.Click += new System.EventHandler(this.getDeviceCodeButton_Click);
            this.copyToBufferButton.Location = new Point(116, 46);
            this.copyToBufferButton.Size = new Size(204, 23);
            this.copyToBufferButton.Text = "Копировать в буфер обмена";
            this.copyToBufferButton.Enabled = false;
            this.copyToBufferButton.Click += new System.EventHandler(this.copyToBufferButton_Click);
            // 
            // configSelectPanel
            // 
            this.configSelectPanel.Location = new Point(352, 8);
            this.configSelectPanel.Size = new Size(336, 150);
            this.configSelectPanel.Controls.AddRange(new Control[] { this.loadConfigCircle, this.chooseConfigLabel, this.chooseConfigComboBox, this.configAuthorCaption, this.configAuthorLabel, this.configDateCaption, this.configDateLabel, this.configDescrCaption, this.configDescrLabel, this.msIpLabel, this.msServerIpBox });
            this.chooseConfigLabel.Location = new Point(0, 8);
            this.chooseConfigLabel.Size = new Size(336, 16);
            this.chooseConfigLabel.Text = "Конфигурация (приложение):";
            this.chooseConfigComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.chooseConfigComboBox.Location = new Point(0, 26);
            this.chooseConfigComboBox.Size = new Size(336, 21);
            this.chooseConfigComboBox.SelectedIndexChanged += new System.EventHandler(this.chooseConfigComboBox_SelectedIndexChanged);
            this.loadConfigCircle.Location = new Point(0, 52);
            this.loadConfigCircle.Size = new Size(336, 10);
            this.loadConfigCircle.Style = ProgressBarStyle.Marquee;
            this.loadConfigCircle.Visible = false;
            this.configAuthorCaption.Location = new Point(0, 66);
            this.configAuthorCaption.Size = new Size(70, 16);
            this.configAuthorCaption.Text = "Автор:";
            this.configAuthorLabel.Location = new Point(70, 66);
            this.configAuthorLabel.Size = new Size(266, 16);
            this.configDateCaption.Location = new Point(0, 84);
            this.configDateCaption.Size = new Size(70, 16);
            this.configDateCaption.Text = "Изменена:";
            this.configDateLabel.Location = new Point(70, 84);
            this.configDateLabel.Size = new Size(266, 16);
            this.configDescrCaption.Location = new Point(0, 102);
            this.configDescrCaption.Size = new Size(70, 16);
            this.configDescrCaption.Text = "Описание:";
            this.configDescrLabel.Location = new Point(70, 102);
            this.configDescrLabel.Size = new Size(266, 16);
            this.msIpLabel.Location = new Point(0, 126);
            this.msIpLabel.Size = new Size(120, 16);
            this.msIpLabel.Text = "IP-адрес сервера:";
            this.msIpLabel.Visible = false;
            this.msServerIpBox.Location = new Point(120, 123);
            this.msServerIpBox.Size = new Size(216, 21);
            this.msServerIpBox.Visible = false;
            // 
            // serverConfigBox
            // 
            this.serverConfigBox.Location = new Point(352, 160);
            this.serverConfigBox.Size = new Size(336, 60);
            this.serverConfigBox.Text = "Адрес сервера";
            this.serverConfigBox.Controls.AddRange(new Control[] { this.webServiceUrlTextBox, this.gzipBox });
            this.webServiceUrlTextBox.Location = new Point(10, 22);
            this.webServiceUrlTextBox.Size = new Size(220, 20);
            this.gzipBox.Location = new Point(240, 22);
            this.gzipBox.Size = new Size(90, 20);
            this.gzipBox.Text = "Сжатие";
            // 
            // advServerPropsPanel
            // 
            this.advServerPropsPanel.Location = new Point(352, 222);
            this.advServerPropsPanel.Size = new Size(336, 100);
            this.advServerPropsPanel.Controls.AddRange(new Control[] { this.userLabel, this.userTextBox, this.pswdLabel, this.pswdTextBox, this.domainLabel, this.domainTextBox, this.proxyLabel, this.proxyTextBox });
            this.userLabel.Location = new Point(0, 4);
            this.userLabel.Size = new Size(100, 16);
            this.userLabel.Text = "Пользователь:";
            this.userTextBox.Location = new Point(100, 0);
            this.userTextBox.Size = new Size(236, 20);
            this.pswdLabel.Location = new Point(0, 28);
            this.pswdLabel.Size = new Size(100, 16);
            this.pswdLabel.Text = "Пароль:";
            this.pswdTextBox.Location = new Point(100, 24);
            this.pswdTextBox.Size = new Size(236, 20);
            this.pswdTextBox.UseSystemPasswordChar = true;
            this.domainLabel.Location = new Point(0, 52);
            this.domainLabel.Size = new Size(100, 16);
            this.domainLabel.Text = "Домен:";
            this.domainTextBox.Location = new Point(100, 48);
            this.domainTextBox.Size = new Size(236, 20);
            this.proxyLabel.Location = new Point(0, 76);
            this.proxyLabel.Size = new Size(100, 16);
            this.proxyLabel.Text = "Прокси:";
            this.proxyTextBox.Location = new Point(100, 72);
            this.proxyTextBox.Size = new Size(236, 20);
            // 
            // simplePropsPanel
            // 
            this.simplePropsPanel.Location = new Point(12, 325);
            this.simplePropsPanel.Size = new Size(676, 160);
            this.simplePropsPanel.Enabled = false;
            this.simplePropsPanel.Controls.AddRange(new Control[] { this.groupBox7, this.autorunBox, this.kioskBox, this.soundsBox, this.vibrateBox, this.vibrateDeviceBox });
            this.groupBox7.Location = new Point(0, 0);
            this.groupBox7.Size = new Size(330, 100);
            this.groupBox7.Text = "Хранение документов на ТСД";
            this.groupBox7.Controls.AddRange(new Control[] { this.defaultPathButton, this.modPathButton, this.whdocsBox });
            this.defaultPathButton.Location = new Point(10, 20);
            this.defaultPathButton.Size = new Size(310, 20);
            this.defaultPathButton.Text = "В папке программы (Documents)";
            this.defaultPathButton.Checked = true;
            this.defaultPathButton.CheckedChanged += new System.EventHandler(this.defaultPathButton_CheckedChanged);
            this.modPathButton.Location = new Point(10, 44);
            this.modPathButton.Size = new Size(310, 20);
            this.modPathButton.Text = "В другой папке:";
            this.whdocsBox.Location = new Point(28, 68);
            this.whdocsBox.Size = new Size(292, 21);
            this.whdocsBox.Enabled = false;
            this.whdocsBox.TextChanged += new System.EventHandler(this.whdocsBox_TextChanged);
            this.autorunBox.Location = new Point(340, 4);
            this.autorunBox.Size = new Size(330, 20);
            this.autorunBox.Text = "Запускать клиент при включении терминала";
            this.kioskBox.Location = new Point(340, 28);
            this.kioskBox.Size = new Size(330, 20);
            this.kioskBox.Text = "Режим киоска";
            this.soundsBox.Location = new Point(340, 52);
            this.soundsBox.Size = new Size(330, 20);
            this.soundsBox.Text = "Звуковые сигналы";
            this.vibrateBox.Location = new Point(340, 76);
            this.vibrateBox.Size = new Size(160, 20);
            this.vibrateBox.Text = "Вибросигнал, номер:";
            this.vibrateBox.CheckedChanged += new System.EventHandler(this.vibrateBox_CheckedChanged);
            this.vibrateDeviceBox.Location = new Point(505, 76);
            this.vibrateDeviceBox.Size = new Size(60, 20);
            this.vibrateDeviceBox.Enabled = false;
            // 
            // advPropsPanel
            // 
            this.advPropsPanel.Location = new Point(12, 325);
            this.advPropsPanel.Size = new Size(676, 160);
            this.advPropsPanel.Enabled = false;
            this.advPropsPanel.Visible = false;
            this.advPropsPanel.Controls.AddRange(new Control[] { this.versionLabel, this.versionBox, this.networkNameLabel, this.networkNameBox, this.checkConnectionLabel, this.checkConnectionBox, this.delayConnectionLabel, this.delayConnectionBox, this.checkBox1, this.syncOnlineBox, this.syncTimeBox, this.blockBox, this.processLogBox, this.nomenuBox, this.blockWindowLabel, this.blockWindowBox, this.escLabel, this.escComboBox, this.enterLabel, this.enterComboBox, this.changeUserLabel, this.changeUserBox });
            this.versionLabel.Location = new Point(0, 4);
            this.versionLabel.Size = new Size(130, 16);
            this.versionLabel.Text = "Система терминала:";
            this.versionBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.versionBox.Items.AddRange(new object[] { "Автоматически", "WinMobile", "WinCE" });
            this.versionBox.Location = new Point(130, 0);
            this.versionBox.Size = new Size(190, 21);
            this.versionBox.SelectedIndex = 0;
            this.versionBox.SelectedIndexChanged += new System.EventHandler(this.versionBox_SelectedIndexChanged);
            this.networkNameLabel.Location = new Point(0, 30);
            this.networkNameLabel.Size = new Size(130, 16);
            this.networkNameLabel.Text = "Сетевое имя:";
            this.networkNameBox.Location = new Point(130, 26);
            this.networkNameBox.Size = new Size(190, 20);
            this.checkConnectionLabel.Location = new Point(0, 56);
            this.checkConnectionLabel.Size = new Size(190, 16);
            this.checkConnectionLabel.Text = "Проверка связи, сек:";
            this.checkConnectionBox.Location = new Point(190, 52);
            this.checkConnectionBox.Size = new Size(130, 20);
            this.checkConnectionBox.Text = "30";
            this.delayConnectionLabel.Location = new Point(0, 82);
            this.delayConnectionLabel.Size = new Size(190, 16);
            this.delayConnectionLabel.Text = "Задержка проверки, сек:";
            this.delayConnectionBox.Location = new Point(190, 78);
            this.delayConnectionBox.Size = new Size(130, 20);
            this.delayConnectionBox.Maximum = 3600;
            this.checkBox1.Location = new Point(0, 104);
            this.checkBox1.Size = new Size(190, 20);
            this.checkBox1.Text = "Без фоновой синхронизации";
            this.checkBox1.Checked = true;
            this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            this.syncOnlineBox.Location = new Point(190, 104);
            this.syncOnlineBox.Size = new Size(130, 20);
            this.syncOnlineBox.Maximum = 86400;
            this.syncOnlineBox.Enabled = false;
            this.syncTimeBox.Location = new Point(0, 130);
            this.syncTimeBox.Size = new Size(170, 20);
            this.syncTimeBox.Text = "Синхронизация времени";
            this.blockBox.Location = new Point(172, 130);
            this.blockBox.Size = new Size(165, 20);
            this.blockBox.Text = "Блокировка терминала";
            this.processLogBox.Location = new Point(340, 104);
            this.processLogBox.Size = new Size(160, 20);
            this.processLogBox.Text = "Журнал работы";
            this.nomenuBox.Location = new Point(340, 130);
            this.nomenuBox.Size = new Size(160, 20);
            this.nomenuBox.Text = "Без главного меню";
            this.blockWindowLabel.Location = new Point(340, 4);
            this.blockWindowLabel.Size = new Size(150, 16);
            this.blockWindowLabel.Text = "Клавиша блокировки:";
            this.blockWindowBox.Location = new Point(490, 0);
            this.blockWindowBox.Size = new Size(186, 21);
            this.escLabel.Location = new Point(340, 30);
            this.escLabel.Size = new Size(150, 16);
            this.escLabel.Text = "Клавиша Esc:";
            this.escComboBox.Location = new Point(490, 26);
            this.escComboBox.Size = new Size(186, 21);
            this.enterLabel.Location = new Point(340, 56);
            this.enterLabel.Size = new Size(150, 16);
            this.enterLabel.Text = "Клавиша Enter:";
            this.enterComboBox.Location = new Point(490, 52);
            this.enterComboBox.Size = new Size(186, 21);
            this.changeUserLabel.Location = new Point(340, 82);
            this.changeUserLabel.Size = new Size(150, 16);
            this.changeUserLabel.Text = "Смена пользователя:";
            this.changeUserBox.Location = new Point(490, 78);
            this.changeUserBox.Size = new Size(186, 21);
            // 
            // buttons
            // 
            this.advOpsButton.Location = new Point(12, 500);
            this.advOpsButton.Size = new Size(180, 28);
            this.advOpsButton.Text = "Расширенные настройки...";
            this.advOpsButton.Enabled = false;
            this.advOpsButton.Click += new System.EventHandler(this.advOpsButton_Click);
            this.addinsButton.Location = new Point(200, 500);
            this.addinsButton.Size = new Size(120, 28);
            this.addinsButton.Text = "Дополнения...";
            this.addinsButton.Click += new System.EventHandler(this.addinsButton_Click);
            this.setupButton.Location = new Point(472, 500);
            this.setupButton.Size = new Size(110, 28);
            this.setupButton.Text = "Установить";
            this.setupButton.Enabled = false;
            this.setupButton.Click += new System.EventHandler(this.setupButton_Click);
            this.exitButton.Location = new Point(590, 500);
            this.exitButton.Size = new Size(98, 28);
            this.exitButton.Text = "Выход";
            this.exitButton.Click += new System.EventHandler(this.exitButton_Click);
            // 
            // MainForm
            // 
            this.ClientSize = new Size(700, 540);
            this.Controls.AddRange(new Control[] { this.waitPanel, this.androidPanel, this.mainPanel, this.advOpsButton, this.addinsButton, this.setupButton, this.exitButton });
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Установка клиента Mobile SMARTS на ТСД";
            this.Load += new System.EventHandler(this.MainForm_Load);
        }

        #endregion

        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Panel waitPanel;
        private System.Windows.Forms.Panel androidPanel;
        private System.Windows.Forms.Label waitLabel;
        private System.Windows.Forms.LinkLabel activeSyncLinkLabel;
        private System.Windows.Forms.LinkLabel deviceManager32LinkLabel;
        private System.Windows.Forms.LinkLabel deviceManager64LinkLabel;
        private System.Windows.Forms.Label androidLabel;
        private System.Windows.Forms.LinkLabel linkLabel1;
        private System.Windows.Forms.GroupBox terminalGroupBox;
        private System.Windows.Forms.ComboBox presetsBox;
        private System.Windows.Forms.Button loadPresetButton;
        private System.Windows.Forms.PictureBox tsdPictureBox;
        private System.Windows.Forms.Label notFoundDeviceLabel;
        private System.Windows.Forms.GroupBox deviceCodeGroupBox;
        private System.Windows.Forms.TextBox deviceCodeTextBox;
        private System.Windows.Forms.Button getDeviceCodeButton;
        private System.Windows.Forms.Button copyToBufferButton;
        private System.Windows.Forms.Panel configSelectPanel;
        private System.Windows.Forms.Label chooseConfigLabel;
        private System.Windows.Forms.ComboBox chooseConfigComboBox;
        private System.Windows.Forms.ProgressBar loadConfigCircle;
        private System.Windows.Forms.Label configAuthorCaption;
        private System.Windows.Forms.Label configAuthorLabel;
        private System.Windows.Forms.Label configDateCaption;
        private System.Windows.Forms.Label configDateLabel;
        private System.Windows.Forms.Label configDescrCaption;
        private System.Windows.Forms.Label configDescrLabel;
        private System.Windows.Forms.Label msIpLabel;
        private System.Windows.Forms.ComboBox msServerIpBox;
        private System.Windows.Forms.GroupBox serverConfigBox;
        private System.Windows.Forms.TextBox webServiceUrlTextBox;
        private System.Windows.Forms.CheckBox gzipBox;
        private System.Windows.Forms.Panel advServerPropsPanel;
        private System.Windows.Forms.Label userLabel;
        private System.Windows.Forms.TextBox userTextBox;
        private System.Windows.Forms.Label pswdLabel;
        private System.Windows.Forms.TextBox pswdTextBox;
        private System.Windows.Forms.Label domainLabel;
        private System.Windows.Forms.TextBox domainTextBox;
        private System.Windows.Forms.Label proxyLabel;
        private System.Windows.Forms.TextBox proxyTextBox;
        private System.Windows.Forms.Panel simplePropsPanel;
        private System.Windows.Forms.GroupBox groupBox7;
        private System.Windows.Forms.RadioButton defaultPathButton;
        private System.Windows.Forms.RadioButton modPathButton;
        private System.Windows.Forms.ComboBox whdocsBox;
        private System.Windows.Forms.CheckBox autorunBox;
        private System.Windows.Forms.CheckBox kioskBox;
        private System.Windows.Forms.CheckBox soundsBox;
        private System.Windows.Forms.CheckBox vibrateBox;
        private System.Windows.Forms.NumericUpDown vibrateDeviceBox;
        private System.Windows.Forms.Panel advPropsPanel;
        private System.Windows.Forms.Label versionLabel;
        private System.Windows.Forms.ComboBox versionBox;
        private System.Windows.Forms.Label networkNameLabel;
        private System.Windows.Forms.TextBox networkNameBox;
        private System.Windows.Forms.Label checkConnectionLabel;
        private System.Windows.Forms.TextBox checkConnectionBox;
        private System.Windows.Forms.Label delayConnectionLabel;
        private System.Windows.Forms.NumericUpDown delayConnectionBox;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.NumericUpDown syncOnlineBox;
        private System.Windows.Forms.CheckBox syncTimeBox;
        private System.Windows.Forms.CheckBox blockBox;
        private System.Windows.Forms.CheckBox processLogBox;
        private System.Windows.Forms.CheckBox nomenuBox;
        private System.Windows.Forms.Label blockWindowLabel;
        private System.Windows.Forms.ComboBox blockWindowBox;
        private System.Windows.Forms.Label escLabel;
        private System.Windows.Forms.ComboBox escComboBox;
        private System.Windows.Forms.Label enterLabel;
        private System.Windows.Forms.ComboBox enterComboBox;
        private System.Windows.Forms.Label changeUserLabel;
        private System.Windows.Forms.ComboBox changeUserBox;
        private System.Windows.Forms.Button advOpsButton;
        private System.Windows.Forms.Button addinsButton;
        private System.Windows.Forms.Button setupButton;
        private System.Windows.Forms.Button exitButton;
    }
}
