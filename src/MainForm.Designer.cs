namespace LorroVel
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tabMain = new System.Windows.Forms.TabControl();
            this.tabConnect = new System.Windows.Forms.TabPage();
            this.tabApps = new System.Windows.Forms.TabPage();
            this.tabDevice = new System.Windows.Forms.TabPage();
            this.tabTemplates = new System.Windows.Forms.TabPage();
            this.pnlConnectButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.btnDevices = new System.Windows.Forms.Button();
            this.btnConnect = new System.Windows.Forms.Button();
            this.btnUsbToWifi = new System.Windows.Forms.Button();
            this.btnTestConnection = new System.Windows.Forms.Button();
            this.btnAdbTcp = new System.Windows.Forms.Button();
            this.btnDisconnectSel = new System.Windows.Forms.Button();
            this.btnDisconnect = new System.Windows.Forms.Button();
            this.btnThanks = new System.Windows.Forms.Button();
            this.lstDevices = new System.Windows.Forms.ListBox();
            this.txtLog = new System.Windows.Forms.RichTextBox();
            this.pnlAppsButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.cboDevices = new System.Windows.Forms.ComboBox();
            this.btnDevicesRefresh = new System.Windows.Forms.Button();
            this.btnRefreshApps = new System.Windows.Forms.Button();
            this.btnAppInfo = new System.Windows.Forms.Button();
            this.btnPermissions = new System.Windows.Forms.Button();
            this.chkAll = new System.Windows.Forms.CheckBox();
            this.pnlAppsProgress = new System.Windows.Forms.FlowLayoutPanel();
            this.prgApps = new System.Windows.Forms.ProgressBar();
            this.lblProgress = new System.Windows.Forms.Label();
            this.lstApps = new System.Windows.Forms.ListView();
            this.colName = new System.Windows.Forms.ColumnHeader();
            this.colPackage = new System.Windows.Forms.ColumnHeader();
            this.colType = new System.Windows.Forms.ColumnHeader();
            this.colPath = new System.Windows.Forms.ColumnHeader();
            this.imgApps = new System.Windows.Forms.ImageList(this.components);
            this.txtLogApps = new System.Windows.Forms.RichTextBox();
            this.pnlDevButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.cboDev = new System.Windows.Forms.ComboBox();
            this.btnDevRefresh = new System.Windows.Forms.Button();
            this.btnDevWake = new System.Windows.Forms.Button();
            this.btnSpecs = new System.Windows.Forms.Button();
            this.btnTerm = new System.Windows.Forms.Button();
            this.btnTermStop = new System.Windows.Forms.Button();
            this.btnScreenshot = new System.Windows.Forms.Button();
            this.btnScrcpy = new System.Windows.Forms.Button();
            this.pnlTermProgress = new System.Windows.Forms.FlowLayoutPanel();
            this.prgTerm = new System.Windows.Forms.ProgressBar();
            this.lblTermProgress = new System.Windows.Forms.Label();
            this.txtTermOut = new System.Windows.Forms.RichTextBox();
            this.txtTermIn = new System.Windows.Forms.TextBox();
            this.pnlTplButtons = new System.Windows.Forms.FlowLayoutPanel();
            this.cboTplDevices = new System.Windows.Forms.ComboBox();
            this.btnTplDevicesRefresh = new System.Windows.Forms.Button();
            this.btnTplGet = new System.Windows.Forms.Button();
            this.btnTplSave = new System.Windows.Forms.Button();
            this.btnTplLoad = new System.Windows.Forms.Button();
            this.pnlTplFolder = new System.Windows.Forms.FlowLayoutPanel();
            this.lblTplFolder = new System.Windows.Forms.Label();
            this.txtTplFolder = new System.Windows.Forms.TextBox();
            this.btnTplBrowse = new System.Windows.Forms.Button();
            this.prgTpl = new System.Windows.Forms.ProgressBar();
            this.lblTplProgress = new System.Windows.Forms.Label();
            this.txtTplData = new System.Windows.Forms.RichTextBox();
            this.lblTplStatus = new System.Windows.Forms.Label();
            this.tabMain.SuspendLayout();
            this.tabConnect.SuspendLayout();
            this.tabApps.SuspendLayout();
            this.tabDevice.SuspendLayout();
            this.tabTemplates.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabMain
            // 
            this.tabMain.Controls.Add(this.tabConnect);
            this.tabMain.Controls.Add(this.tabApps);
            this.tabMain.Controls.Add(this.tabDevice);
            this.tabMain.Controls.Add(this.tabTemplates);
            this.tabMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabMain.Name = "tabMain";
            // 
            // tabConnect
            // 
            this.tabConnect.Controls.Add(this.txtLog);
            this.tabConnect.Controls.Add(this.lstDevices);
            this.tabConnect.Controls.Add(this.pnlConnectButtons);
            this.tabConnect.Name = "tabConnect";
            this.tabConnect.Padding = new System.Windows.Forms.Padding(4);
            this.tabConnect.Text = "Подключение";
            // 
            // pnlConnectButtons
            // 
            this.pnlConnectButtons.AutoSize = true;
            this.pnlConnectButtons.Controls.Add(this.btnDevices);
            this.pnlConnectButtons.Controls.Add(this.btnConnect);
            this.pnlConnectButtons.Controls.Add(this.btnUsbToWifi);
            this.pnlConnectButtons.Controls.Add(this.btnTestConnection);
            this.pnlConnectButtons.Controls.Add(this.btnAdbTcp);
            this.pnlConnectButtons.Controls.Add(this.btnDisconnectSel);
            this.pnlConnectButtons.Controls.Add(this.btnDisconnect);
            this.pnlConnectButtons.Controls.Add(this.btnThanks);
            this.pnlConnectButtons.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlConnectButtons.Name = "pnlConnectButtons";
            // 
            // btnDevices
            // 
            this.btnDevices.AutoSize = true;
            this.btnDevices.Name = "btnDevices";
            this.btnDevices.Text = "Обновить устройства";
            this.btnDevices.Click += new System.EventHandler(this.BtnDevices_Click);
            // 
            // btnConnect
            // 
            this.btnConnect.AutoSize = true;
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Text = "Подключить по IP";
            this.btnConnect.Click += new System.EventHandler(this.BtnConnect_Click);
            // 
            // btnUsbToWifi
            // 
            this.btnUsbToWifi.AutoSize = true;
            this.btnUsbToWifi.Name = "btnUsbToWifi";
            this.btnUsbToWifi.Text = "USB → Wi-Fi";
            this.btnUsbToWifi.Click += new System.EventHandler(this.BtnUsbToWifi_Click);
            // 
            // btnTestConnection
            // 
            this.btnTestConnection.AutoSize = true;
            this.btnTestConnection.Name = "btnTestConnection";
            this.btnTestConnection.Text = "Тест соединения";
            this.btnTestConnection.Click += new System.EventHandler(this.BtnTestConnection_Click);
            // 
            // btnAdbTcp
            // 
            this.btnAdbTcp.AutoSize = true;
            this.btnAdbTcp.Name = "btnAdbTcp";
            this.btnAdbTcp.Text = "Режим TCP/IP 5555";
            this.btnAdbTcp.Click += new System.EventHandler(this.BtnAdbTcp_Click);
            // 
            // btnDisconnectSel
            // 
            this.btnDisconnectSel.AutoSize = true;
            this.btnDisconnectSel.Name = "btnDisconnectSel";
            this.btnDisconnectSel.Text = "Отключить выбранное";
            this.btnDisconnectSel.Click += new System.EventHandler(this.BtnDisconnectSel_Click);
            // 
            // btnDisconnect
            // 
            this.btnDisconnect.AutoSize = true;
            this.btnDisconnect.Name = "btnDisconnect";
            this.btnDisconnect.Text = "Отключить все";
            this.btnDisconnect.Click += new System.EventHandler(this.BtnDisconnect_Click);
            // 
            // btnThanks
            // 
            this.btnThanks.AutoSize = true;
            this.btnThanks.Name = "btnThanks";
            this.btnThanks.Text = "Благодарность";
            this.btnThanks.Click += new System.EventHandler(this.BtnThanks_Click);
            // 
            // lstDevices
            // 
            this.lstDevices.Dock = System.Windows.Forms.DockStyle.Top;
            this.lstDevices.Height = 140;
            this.lstDevices.IntegralHeight = false;
            this.lstDevices.Name = "lstDevices";
            this.lstDevices.DoubleClick += new System.EventHandler(this.LstDevices_DoubleClick);
            // 
            // txtLog
            // 
            this.txtLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            // 
            // tabApps
            // 
            this.tabApps.Controls.Add(this.lstApps);
            this.tabApps.Controls.Add(this.txtLogApps);
            this.tabApps.Controls.Add(this.pnlAppsProgress);
            this.tabApps.Controls.Add(this.pnlAppsButtons);
            this.tabApps.Name = "tabApps";
            this.tabApps.Padding = new System.Windows.Forms.Padding(4);
            this.tabApps.Text = "Программы";
            // 
            // pnlAppsButtons
            // 
            this.pnlAppsButtons.AutoSize = true;
            this.pnlAppsButtons.Controls.Add(this.cboDevices);
            this.pnlAppsButtons.Controls.Add(this.btnDevicesRefresh);
            this.pnlAppsButtons.Controls.Add(this.btnRefreshApps);
            this.pnlAppsButtons.Controls.Add(this.btnAppInfo);
            this.pnlAppsButtons.Controls.Add(this.btnPermissions);
            this.pnlAppsButtons.Controls.Add(this.chkAll);
            this.pnlAppsButtons.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlAppsButtons.Name = "pnlAppsButtons";
            // 
            // cboDevices
            // 
            this.cboDevices.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboDevices.Name = "cboDevices";
            this.cboDevices.Width = 260;
            // 
            // btnDevicesRefresh
            // 
            this.btnDevicesRefresh.AutoSize = true;
            this.btnDevicesRefresh.Name = "btnDevicesRefresh";
            this.btnDevicesRefresh.Text = "Обновить устройства";
            this.btnDevicesRefresh.Click += new System.EventHandler(this.BtnDevicesRefresh_Click);
            // 
            // btnRefreshApps
            // 
            this.btnRefreshApps.AutoSize = true;
            this.btnRefreshApps.Name = "btnRefreshApps";
            this.btnRefreshApps.Text = "Обновить список";
            this.btnRefreshApps.Click += new System.EventHandler(this.BtnRefreshApps_Click);
            // 
            // btnAppInfo
            // 
            this.btnAppInfo.AutoSize = true;
            this.btnAppInfo.Name = "btnAppInfo";
            this.btnAppInfo.Text = "Информация";
            this.btnAppInfo.Click += new System.EventHandler(this.BtnAppInfo_Click);
            // 
            // btnPermissions
            // 
            this.btnPermissions.AutoSize = true;
            this.btnPermissions.Name = "btnPermissions";
            this.btnPermissions.Text = "Разрешения";
            this.btnPermissions.Click += new System.EventHandler(this.BtnPermissions_Click);
            // 
            // chkAll
            // 
            this.chkAll.AutoSize = true;
            this.chkAll.Name = "chkAll";
            this.chkAll.Text = "Выбрать все";
            this.chkAll.CheckedChanged += new System.EventHandler(this.ChkAll_CheckedChanged);
            // 
            // pnlAppsProgress
            // 
            this.pnlAppsProgress.AutoSize = true;
            this.pnlAppsProgress.Controls.Add(this.prgApps);
            this.pnlAppsProgress.Controls.Add(this.lblProgress);
            this.pnlAppsProgress.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlAppsProgress.Name = "pnlAppsProgress";
            // 
            // prgApps
            // 
            this.prgApps.Name = "prgApps";
            this.prgApps.Width = 300;
            // 
            // lblProgress
            // 
            this.lblProgress.AutoSize = true;
            this.lblProgress.Name = "lblProgress";
            // 
            // lstApps
            // 
            this.lstApps.CheckBoxes = true;
            this.lstApps.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colName,
            this.colPackage,
            this.colType,
            this.colPath});
            this.lstApps.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstApps.FullRowSelect = true;
            this.lstApps.HideSelection = false;
            this.lstApps.MultiSelect = false;
            this.lstApps.Name = "lstApps";
            this.lstApps.SmallImageList = this.imgApps;
            this.lstApps.View = System.Windows.Forms.View.Details;
            this.lstApps.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.LstApps_ColumnClick);
            // 
            // colName
            // 
            this.colName.Text = "Название";
            this.colName.Width = 200;
            // 
            // colPackage
            // 
            this.colPackage.Text = "Пакет";
            this.colPackage.Width = 220;
            // 
            // colType
            // 
            this.colType.Text = "Тип";
            this.colType.Width = 120;
            // 
            // colPath
            // 
            this.colPath.Text = "Путь APK";
            this.colPath.Width = 300;
            // 
            // imgApps
            // 
            this.imgApps.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imgApps.ImageSize = new System.Drawing.Size(16, 16);
            // 
            // txtLogApps
            // 
            this.txtLogApps.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.txtLogApps.Height = 120;
            this.txtLogApps.Name = "txtLogApps";
            this.txtLogApps.ReadOnly = true;
            // 
            // tabDevice
            // 
            this.tabDevice.Controls.Add(this.txtTermOut);
            this.tabDevice.Controls.Add(this.txtTermIn);
            this.tabDevice.Controls.Add(this.pnlTermProgress);
            this.tabDevice.Controls.Add(this.pnlDevButtons);
            this.tabDevice.Name = "tabDevice";
            this.tabDevice.Padding = new System.Windows.Forms.Padding(4);
            this.tabDevice.Text = "Устройство";
            // 
            // pnlDevButtons
            // 
            this.pnlDevButtons.AutoSize = true;
            this.pnlDevButtons.Controls.Add(this.cboDev);
            this.pnlDevButtons.Controls.Add(this.btnDevRefresh);
            this.pnlDevButtons.Controls.Add(this.btnDevWake);
            this.pnlDevButtons.Controls.Add(this.btnSpecs);
            this.pnlDevButtons.Controls.Add(this.btnTerm);
            this.pnlDevButtons.Controls.Add(this.btnTermStop);
            this.pnlDevButtons.Controls.Add(this.btnScreenshot);
            this.pnlDevButtons.Controls.Add(this.btnScrcpy);
            this.pnlDevButtons.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlDevButtons.Name = "pnlDevButtons";
            // 
            // cboDev
            // 
            this.cboDev.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboDev.Name = "cboDev";
            this.cboDev.Width = 260;
            // 
            // btnDevRefresh
            // 
            this.btnDevRefresh.AutoSize = true;
            this.btnDevRefresh.Name = "btnDevRefresh";
            this.btnDevRefresh.Text = "Обновить устройства";
            this.btnDevRefresh.Click += new System.EventHandler(this.BtnDevRefresh_Click);
            // 
            // btnDevWake
            // 
            this.btnDevWake.AutoSize = true;
            this.btnDevWake.Name = "btnDevWake";
            this.btnDevWake.Text = "Разбудить";
            this.btnDevWake.Click += new System.EventHandler(this.BtnDevWake_Click);
            // 
            // btnSpecs
            // 
            this.btnSpecs.AutoSize = true;
            this.btnSpecs.Name = "btnSpecs";
            this.btnSpecs.Text = "Характеристики";
            this.btnSpecs.Click += new System.EventHandler(this.BtnSpecs_Click);
            // 
            // btnTerm
            // 
            this.btnTerm.AutoSize = true;
            this.btnTerm.Name = "btnTerm";
            this.btnTerm.Text = "Терминал";
            this.btnTerm.Click += new System.EventHandler(this.BtnTerminal_Click);
            // 
            // btnTermStop
            // 
            this.btnTermStop.AutoSize = true;
            this.btnTermStop.Name = "btnTermStop";
            this.btnTermStop.Text = "Закрыть терминал";
            this.btnTermStop.Click += new System.EventHandler(this.BtnTermStop_Click);
            // 
            // btnScreenshot
            // 
            this.btnScreenshot.AutoSize = true;
            this.btnScreenshot.Name = "btnScreenshot";
            this.btnScreenshot.Text = "Скриншот";
            this.btnScreenshot.Click += new System.EventHandler(this.BtnScreenshot_Click);
            // 
            // btnScrcpy
            // 
            this.btnScrcpy.AutoSize = true;
            this.btnScrcpy.Name = "btnScrcpy";
            this.btnScrcpy.Text = "Трансляция экрана";
            this.btnScrcpy.Click += new System.EventHandler(this.BtnScrcpy_Click);
            // 
            // pnlTermProgress
            // 
            this.pnlTermProgress.AutoSize = true;
            this.pnlTermProgress.Controls.Add(this.prgTerm);
            this.pnlTermProgress.Controls.Add(this.lblTermProgress);
            this.pnlTermProgress.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTermProgress.Name = "pnlTermProgress";
            this.pnlTermProgress.Visible = false;
            // 
            // prgTerm
            // 
            this.prgTerm.Name = "prgTerm";
            this.prgTerm.Width = 300;
            // 
            // lblTermProgress
            // 
            this.lblTermProgress.AutoSize = true;
            this.lblTermProgress.Name = "lblTermProgress";
            // 
            // txtTermOut
            // 
            this.txtTermOut.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtTermOut.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9F);
            this.txtTermOut.Name = "txtTermOut";
            this.txtTermOut.ReadOnly = true;
            // 
            // txtTermIn
            // 
            this.txtTermIn.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.txtTermIn.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9F);
            this.txtTermIn.Name = "txtTermIn";
            this.txtTermIn.KeyDown += new System.Windows.Forms.KeyEventHandler(this.TxtTermIn_KeyDown);
            // 
            // tabTemplates
            // 
            this.tabTemplates.Controls.Add(this.txtTplData);
            this.tabTemplates.Controls.Add(this.lblTplStatus);
            this.tabTemplates.Controls.Add(this.pnlTplFolder);
            this.tabTemplates.Controls.Add(this.pnlTplButtons);
            this.tabTemplates.Name = "tabTemplates";
            this.tabTemplates.Padding = new System.Windows.Forms.Padding(4);
            this.tabTemplates.Text = "Шаблоны устройств";
            // 
            // pnlTplButtons
            // 
            this.pnlTplButtons.AutoSize = true;
            this.pnlTplButtons.Controls.Add(this.cboTplDevices);
            this.pnlTplButtons.Controls.Add(this.btnTplDevicesRefresh);
            this.pnlTplButtons.Controls.Add(this.btnTplGet);
            this.pnlTplButtons.Controls.Add(this.btnTplSave);
            this.pnlTplButtons.Controls.Add(this.btnTplLoad);
            this.pnlTplButtons.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTplButtons.Name = "pnlTplButtons";
            // 
            // cboTplDevices
            // 
            this.cboTplDevices.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboTplDevices.Name = "cboTplDevices";
            this.cboTplDevices.Width = 260;
            // 
            // btnTplDevicesRefresh
            // 
            this.btnTplDevicesRefresh.AutoSize = true;
            this.btnTplDevicesRefresh.Name = "btnTplDevicesRefresh";
            this.btnTplDevicesRefresh.Text = "Обновить устройства";
            this.btnTplDevicesRefresh.Click += new System.EventHandler(this.BtnTplDevicesRefresh_Click);
            // 
            // btnTplGet
            // 
            this.btnTplGet.AutoSize = true;
            this.btnTplGet.Name = "btnTplGet";
            this.btnTplGet.Text = "Данные устройства";
            this.btnTplGet.Click += new System.EventHandler(this.BtnTplGet_Click);
            // 
            // btnTplSave
            // 
            this.btnTplSave.AutoSize = true;
            this.btnTplSave.Name = "btnTplSave";
            this.btnTplSave.Text = "Сохранить шаблон";
            this.btnTplSave.Click += new System.EventHandler(this.BtnTplSave_Click);
            // 
            // btnTplLoad
            // 
            this.btnTplLoad.AutoSize = true;
            this.btnTplLoad.Name = "btnTplLoad";
            this.btnTplLoad.Text = "Применить шаблон";
            this.btnTplLoad.Click += new System.EventHandler(this.BtnTplLoad_Click);
            // 
            // pnlTplFolder
            // 
            this.pnlTplFolder.AutoSize = true;
            this.pnlTplFolder.Controls.Add(this.lblTplFolder);
            this.pnlTplFolder.Controls.Add(this.txtTplFolder);
            this.pnlTplFolder.Controls.Add(this.btnTplBrowse);
            this.pnlTplFolder.Controls.Add(this.prgTpl);
            this.pnlTplFolder.Controls.Add(this.lblTplProgress);
            this.pnlTplFolder.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTplFolder.Name = "pnlTplFolder";
            // 
            // lblTplFolder
            // 
            this.lblTplFolder.AutoSize = true;
            this.lblTplFolder.Name = "lblTplFolder";
            this.lblTplFolder.Text = "Папка шаблона:";
            // 
            // txtTplFolder
            // 
            this.txtTplFolder.Name = "txtTplFolder";
            this.txtTplFolder.Width = 360;
            // 
            // btnTplBrowse
            // 
            this.btnTplBrowse.AutoSize = true;
            this.btnTplBrowse.Name = "btnTplBrowse";
            this.btnTplBrowse.Text = "Обзор...";
            this.btnTplBrowse.Click += new System.EventHandler(this.BtnTplBrowse_Click);
            // 
            // prgTpl
            // 
            this.prgTpl.Name = "prgTpl";
            this.prgTpl.Width = 200;
            // 
            // lblTplProgress
            // 
            this.lblTplProgress.AutoSize = true;
            this.lblTplProgress.Name = "lblTplProgress";
            // 
            // txtTplData
            // 
            this.txtTplData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtTplData.Name = "txtTplData";
            this.txtTplData.ReadOnly = true;
            // 
            // lblTplStatus
            // 
            this.lblTplStatus.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblTplStatus.Height = 22;
            this.lblTplStatus.Name = "lblTplStatus";
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(1000, 640);
            this.Controls.Add(this.tabMain);
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "LorroVel — управление Android-устройствами через ADB";
            this.tabMain.ResumeLayout(false);
            this.tabConnect.ResumeLayout(false);
            this.tabConnect.PerformLayout();
            this.tabApps.ResumeLayout(false);
            this.tabApps.PerformLayout();
            this.tabDevice.ResumeLayout(false);
            this.tabDevice.PerformLayout();
            this.tabTemplates.ResumeLayout(false);
            this.tabTemplates.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.TabControl tabMain;
        private System.Windows.Forms.TabPage tabConnect;
        private System.Windows.Forms.TabPage tabApps;
        private System.Windows.Forms.TabPage tabDevice;
        private System.Windows.Forms.TabPage tabTemplates;
        private System.Windows.Forms.FlowLayoutPanel pnlConnectButtons;
        private System.Windows.Forms.Button btnDevices;
        private System.Windows.Forms.Button btnConnect;
        private System.Windows.Forms.Button btnUsbToWifi;
        private System.Windows.Forms.Button btnTestConnection;
        private System.Windows.Forms.Button btnAdbTcp;
        private System.Windows.Forms.Button btnDisconnectSel;
        private System.Windows.Forms.Button btnDisconnect;
        private System.Windows.Forms.Button btnThanks;
        private System.Windows.Forms.ListBox lstDevices;
        private System.Windows.Forms.RichTextBox txtLog;
        private System.Windows.Forms.FlowLayoutPanel pnlAppsButtons;
        private System.Windows.Forms.ComboBox cboDevices;
        private System.Windows.Forms.Button btnDevicesRefresh;
        private System.Windows.Forms.Button btnRefreshApps;
        private System.Windows.Forms.Button btnAppInfo;
        private System.Windows.Forms.Button btnPermissions;
        private System.Windows.Forms.CheckBox chkAll;
        private System.Windows.Forms.FlowLayoutPanel pnlAppsProgress;
        private System.Windows.Forms.ProgressBar prgApps;
        private System.Windows.Forms.Label lblProgress;
        private System.Windows.Forms.ListView lstApps;
        private System.Windows.Forms.ColumnHeader colName;
        private System.Windows.Forms.ColumnHeader colPackage;
        private System.Windows.Forms.ColumnHeader colType;
        private System.Windows.Forms.ColumnHeader colPath;
        private System.Windows.Forms.ImageList imgApps;
        private System.Windows.Forms.RichTextBox txtLogApps;
        private System.Windows.Forms.FlowLayoutPanel pnlDevButtons;
        private System.Windows.Forms.ComboBox cboDev;
        private System.Windows.Forms.Button btnDevRefresh;
        private System.Windows.Forms.Button btnDevWake;
        private System.Windows.Forms.Button btnSpecs;
        private System.Windows.Forms.Button btnTerm;
        private System.Windows.Forms.Button btnTermStop;
        private System.Windows.Forms.Button btnScreenshot;
        private System.Windows.Forms.Button btnScrcpy;
        private System.Windows.Forms.FlowLayoutPanel pnlTermProgress;
        private System.Windows.Forms.ProgressBar prgTerm;
        private System.Windows.Forms.Label lblTermProgress;
        private System.Windows.Forms.RichTextBox txtTermOut;
        private System.Windows.Forms.TextBox txtTermIn;
        private System.Windows.Forms.FlowLayoutPanel pnlTplButtons;
        private System.Windows.Forms.ComboBox cboTplDevices;
        private System.Windows.Forms.Button btnTplDevicesRefresh;
        private System.Windows.Forms.Button btnTplGet;
        private System.Windows.Forms.Button btnTplSave;
        private System.Windows.Forms.Button btnTplLoad;
        private System.Windows.Forms.FlowLayoutPanel pnlTplFolder;
        private System.Windows.Forms.Label lblTplFolder;
        private System.Windows.Forms.TextBox txtTplFolder;
        private System.Windows.Forms.Button btnTplBrowse;
        private System.Windows.Forms.ProgressBar prgTpl;
        private System.Windows.Forms.Label lblTplProgress;
        private System.Windows.Forms.RichTextBox txtTplData;
        private System.Windows.Forms.Label lblTplStatus;
    }
}
