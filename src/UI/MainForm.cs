/*
 * Builds the application's only window, a dark WinForms shell with a menu, a branding header, a
 * two-button tab bar, two workspaces that swap visibility, and a status strip. The client/auditor
 * workspace shows live adapter data from NetworkMonitor, ping results from PingService and TCP
 * throughput results from SpeedClient, and writes evidence images and CSV rows through
 * EvidenceService. The server workspace drives SpeedServer and lists each finished session in a
 * history table and a log. Every service event handler first marshals itself onto the UI thread
 * with BeginInvoke, then updates the cards. Settings are loaded once, written back and saved
 * whenever a persisted control changes, and all services are stopped when the window closes.
 */
using NetDetect.Models;
using NetDetect.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

#pragma warning disable CS8602, CS8600, CS8619, CS8618, CS8625

namespace NetDetect.UI;

/// <summary>
/// The constructor creates every service, and this form owns them until FormClosing disposes them.
/// The latest network snapshot and the last speed result are shared state that the snapshot
/// handler, the speed-test handlers and the evidence capture all read and change.
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// Raises SnapshotUpdated and AdaptersListUpdated. Monitoring only starts in OnLoad, and the
    /// auto-detect flag and selected adapter id are pushed into it from the menu, the checkbox and
    /// the adapter combo.
    /// </summary>
    private readonly NetworkMonitor _networkMonitor;
    /// <summary>
    /// Raises PingCompleted. Its TargetHost comes from settings at startup and can be changed later
    /// from the Configurações menu.
    /// </summary>
    private readonly PingService _pingService;
    /// <summary>
    /// Client side of the throughput test. It raises TestStarted, ProgressTick and TestCompleted,
    /// and those handlers, not RunSpeedTestAction, switch the run and cancel buttons on and off.
    /// </summary>
    private readonly SpeedClient _speedClient;
    /// <summary>
    /// Listening side of the throughput test. Start and Stop are called from the buttons, from
    /// auto-start in OnLoad and from FormClosing, and its events feed the server workspace.
    /// </summary>
    private readonly SpeedServer _speedServer;
    /// <summary>
    /// Loaded once in the constructor. Most persisted controls copy their new value into it and
    /// call Save straight away, so changes are stored on every edit rather than on exit.
    /// </summary>
    private readonly AppSettings _settings;

    // === MENU SUPERIOR ===
    private MenuStrip _menuStrip = null!;
    /// <summary>
    /// Kept as fields because each toggle's click lambda sets its own Checked state, and the
    /// auto-detect checkbox also updates _menuAutoDetectToggle so the two controls stay in
    /// agreement.
    /// </summary>
    private ToolStripMenuItem _menuSoundToggle = null!;
    private ToolStripMenuItem _menuAutoDetectToggle = null!;
    private ToolStripMenuItem _menuClearLabelToggle = null!;
    /// <summary>
    /// Its text includes the current ping target, so the click handler rewrites the text whenever a
    /// new target is accepted.
    /// </summary>
    private ToolStripMenuItem _menuPingTarget = null!;

    // === BRANDING & ABAS ===
    private Panel _brandingPanel = null!;
    /// <summary>
    /// Shows the image from EmbeddedAssets.GetLogoImage at a fixed position on the left of the
    /// branding panel.
    /// </summary>
    private PictureBox _picLogo = null!;
    private Label _lblBrandingTitle = null!;
    private Label _lblBrandingSubtitle = null!;

    private Panel _tabBarPanel = null!;
    /// <summary>
    /// The two tab buttons are only restyled by SwitchToTab. Neither one owns a page; the
    /// workspaces themselves are hidden and shown.
    /// </summary>
    private RoundedButton _btnTabClient = null!;
    private RoundedButton _btnTabServer = null!;

    // === CONTAINERS DE SERVIÇO ===
    private Panel _mainContainer = null!;
    
    // =========================================================================
    // MODO CLIENTE / AUDITOR DE PONTO
    // =========================================================================
    private Panel _panelClientWorkspace = null!;
    private Panel _topBar = null!;
    /// <summary>
    /// Filled only by OnAdaptersListUpdated with AdapterItem objects. A selection the user makes is
    /// passed to the monitor unless _isUpdatingAdaptersCombo is set.
    /// </summary>
    private ComboBox _cboAdapters = null!;
    private CheckBox _chkAutoDetect = null!;
    private RoundedButton _btnRefreshAdapters = null!;
    /// <summary>
    /// The point label typed here goes into every evidence capture and every CSV row appended after
    /// a speed test.
    /// </summary>
    private TextBox _txtPointLabel = null!;
    private RoundedButton _btnCaptureEvidence = null!;
    private RoundedButton _btnOpenFolder = null!;

    /// <summary>
    /// Holds the test server target as typed. RunSpeedTestAction checks it with
    /// SpeedClient.ParseAndValidateTarget before a run.
    /// </summary>
    private TextBox _txtSpeedServerHost = null!;
    private NumericUpDown _numSpeedDuration = null!;
    private NumericUpDown _numSpeedThreads = null!;
    private RoundedButton _btnRunSpeedTest = null!;
    /// <summary>
    /// Starts disabled. OnSpeedClientStarted turns it on and OnSpeedClientCompleted turns it off
    /// again.
    /// </summary>
    private RoundedButton _btnCancelSpeedTest = null!;

    private Panel _framePanel = null!;
    /// <summary>
    /// Shows the carrier state and link uptime from each snapshot, docked above the card grid.
    /// </summary>
    private CarrierBanner _carrierBanner = null!;
    private TableLayoutPanel _cardsGrid = null!;
    private InfoCard _cardSpeed = null!;
    private InfoCard _cardSpeedBandwidth = null!;
    private InfoCard _cardIp = null!;
    private InfoCard _cardMask = null!;
    private InfoCard _cardGateway = null!;
    private InfoCard _cardDhcp = null!;
    private InfoCard _cardDns = null!;
    private InfoCard _cardPing = null!;
    private InfoCard _cardMac = null!;
    /// <summary>
    /// Shows the configured server while idle and the target with its outcome after each run. The
    /// host text box also rewrites its value on every keystroke.
    /// </summary>
    private InfoCard _cardSpeedDetails = null!;

    // =========================================================================
    // MODO SERVIDOR CORE
    // =========================================================================
    private Panel _panelServerWorkspace = null!;
    private Panel _serverTopBar = null!;
    /// <summary>
    /// A RoundedButton with IsClickable set to false, used as a coloured status badge that
    /// OnSpeedServerStateChanged restyles.
    /// </summary>
    private RoundedButton _lblServerStatusBadge = null!;
    private NumericUpDown _numServerPort = null!;
    private RoundedButton _btnStartServer = null!;
    private RoundedButton _btnStopServer = null!;
    private CheckBox _chkAutoStartServer = null!;

    /// <summary>
    /// A single row of three cards: this machine's IPv4 addresses, live throughput and the last
    /// finished session.
    /// </summary>
    private TableLayoutPanel _serverCardsGrid = null!;
    private InfoCard _cardServerIps = null!;
    private RoundedButton _btnCopyServerIp = null!;
    private InfoCard _cardServerLive = null!;
    private InfoCard _cardServerLast = null!;

    private SplitContainer _serverBottomSplit = null!;
    /// <summary>
    /// Newest sessions are inserted at index 0, so the list reads from most recent to oldest.
    /// </summary>
    private ListView _lvServerHistory = null!;
    private RoundedButton _btnClearServerHistory = null!;
    /// <summary>
    /// Read-only console that OnSpeedServerLogMessage appends timestamped lines to. Only the Limpar
    /// button clears it.
    /// </summary>
    private TextBox _txtServerLog = null!;

    // =========================================================================
    // STATUS STRIP
    // =========================================================================
    private StatusStrip _statusStrip = null!;
    /// <summary>
    /// Counts successful captures made since this window opened. The count is not read back from
    /// disk.
    /// </summary>
    private ToolStripStatusLabel _lblEvidenceCount = null!;
    /// <summary>
    /// Mirrors the server badge so the server state stays visible while the client tab is active.
    /// </summary>
    private ToolStripStatusLabel _lblServerModeIndicator = null!;
    /// <summary>
    /// Shared status line that tabs, actions and handlers overwrite. It always shows the latest
    /// message only.
    /// </summary>
    private ToolStripStatusLabel _lblLastStatus = null!;
    private ToolStripStatusLabel _lblShortcuts = null!;

    /// <summary>
    /// Null until the first SnapshotUpdated arrives, so capture and speed testing refuse to run
    /// before then. After that it is the same object the monitor handed over, and this form writes
    /// speed-test fields into it.
    /// </summary>
    private NetworkInfoSnapshot? _currentSnapshot;
    /// <summary>
    /// The last client test result, whether it succeeded or failed. OnSnapshotUpdated copies it
    /// onto every new snapshot so later captures and CSV rows still carry it.
    /// </summary>
    private SpeedTestResult? _lastSpeedResult;
    private int _evidenceCount = 0;
    /// <summary>
    /// Session-only option flipped by the menu. Unlike the other toggles it is not saved in
    /// settings, so it is off again at each start.
    /// </summary>
    private bool _clearLabelAfterCapture = false;
    /// <summary>
    /// Re-entrancy guard. While true, the combo's SelectedIndexChanged handler ignores changes so
    /// that selections made in code are not sent back to the monitor.
    /// </summary>
    private bool _isUpdatingAdaptersCombo = false;
    /// <summary>
    /// Read by the F9 key handler to bring the client tab forward before a test starts.
    /// </summary>
    private int _activeTabIndex = 0; // 0 = Cliente/Auditor, 1 = Servidor/Core
    /// <summary>
    /// Set by ClientConnected and cleared by test finish, stop, state change and history clear.
    /// Progress ticks that arrive while it is false are dropped, so a late tick cannot overwrite a
    /// reset live card.
    /// </summary>
    private volatile bool _isServerMeasuring = false;
    /// <summary>
    /// The most recent ping status text. Captures and CSV rows record this instead of running a new
    /// ping.
    /// </summary>
    private string _currentPingStatus = "Aguardando teste...";
    /// <summary>
    /// Copied by the copy button. It falls back to the loopback address when no physical IPv4
    /// address is found.
    /// </summary>
    private string _primaryServerIp = "127.0.0.1";

    /// <summary>
    /// Settings are loaded before the services are built, so the monitor and ping service start
    /// with the stored auto-detect flag and ping target. Events are subscribed only after
    /// InitializeComponents, so every control a handler touches already exists. The services
    /// themselves are started later, in OnLoad.
    /// </summary>
    public MainForm()
    {
        _settings = AppSettings.Load();
        _networkMonitor = new NetworkMonitor { AutoDetectActive = _settings.AutoDetect };
        _pingService = new PingService { TargetHost = _settings.PingTarget };
        _speedClient = new SpeedClient();
        _speedServer = new SpeedServer();

        InitializeComponents();

        _networkMonitor.SnapshotUpdated += OnSnapshotUpdated;
        _networkMonitor.AdaptersListUpdated += OnAdaptersListUpdated;
        _pingService.PingCompleted += OnPingCompleted;

        // Subscrever eventos do Cliente e Servidor
        _speedClient.TestStarted += OnSpeedClientStarted;
        _speedClient.ProgressTick += OnSpeedClientProgressTick;
        _speedClient.TestCompleted += OnSpeedClientCompleted;

        _speedServer.ServerStateChanged += OnSpeedServerStateChanged;
        _speedServer.ClientConnected += OnSpeedServerClientConnected;
        _speedServer.ProgressTick += OnSpeedServerProgressTick;
        _speedServer.TestFinished += OnSpeedServerTestFinished;
        _speedServer.LogMessage += OnSpeedServerLogMessage;

        // KeyPreview sends key presses to the form before the focused child, so the function keys
        // and Esc also work while the cursor is in a text box.
        this.KeyPreview = true;
        // MainForm_KeyDown handles the shortcut keys. FormClosing shuts down every service before
        // the process ends.
        this.KeyDown += MainForm_KeyDown;
        this.FormClosing += MainForm_FormClosing;
    }

    /// <summary>
    /// Builds the menu, header, tab bar and status strip before the workspaces, then adds the
    /// controls to the form in the order the docking layout needs, and finally selects the client
    /// tab.
    /// </summary>
    private void InitializeComponents()
    {
        this.Text = "SOLRELIO NETDETECT - Auditoria de Switches, Vazão Real TCP & Evidências (Windows 11)";
        this.StartPosition = FormStartPosition.CenterScreen;
        this.ClientSize = new Size(1060, 870);
        this.MinimumSize = new Size(940, 780);
        this.BackColor = Color.FromArgb(18, 22, 28);
        this.ForeColor = Color.White;
        this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular);
        // If GetAppIcon returns null, the form keeps its current icon.
        this.Icon = EmbeddedAssets.GetAppIcon() ?? this.Icon;

        // 0. Construir Menu Superior
        BuildMenu();

        // 1. Construir Branding com Logo
        BuildBrandingPanel();

        // 2. Construir Barra de Abas
        BuildTabBar();

        // 3. Construir Status Strip
        BuildStatusStrip();

        // 4. Container Principal
        _mainContainer = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(18, 22, 28)
        };

        // 5. Construir Ambos os Workspaces
        BuildClientWorkspace();
        // Both workspaces are built up front. SwitchToTab only flips their Visible flags, so each
        // keeps its state while hidden.
        BuildServerWorkspace();

        // Both workspaces share one fill container, and only one of them is visible at a time.
        _mainContainer.Controls.Add(_panelClientWorkspace);
        _mainContainer.Controls.Add(_panelServerWorkspace);

        // Adicionar ao Form na ordem correta
        this.Controls.Add(_mainContainer);
        // WinForms docks controls from the last one added to the first. So the menu takes the top
        // edge first, the status strip the bottom, then branding and tab bar stack below the menu,
        // and the main container fills the rest. Changing this order rearranges the layout.
        this.Controls.Add(_tabBarPanel);
        this.Controls.Add(_brandingPanel);
        this.Controls.Add(_statusStrip);
        this.Controls.Add(_menuStrip);
        // Registering the strip as MainMenuStrip lets the form treat it as its menu for keyboard
        // handling such as the Alt access keys.
        this.MainMenuStrip = _menuStrip;

        // Definir Aba Cliente Ativa por Padrão
        SwitchToTab(0);
    }

    /// <summary>
    /// Builds four top-level menus. Their items call the same action methods as the buttons and
    /// shortcut keys, so behaviour stays identical whichever route the user takes.
    /// </summary>
    private void BuildMenu()
    {
        _menuStrip = new MenuStrip
        {
            Renderer = new DarkMenuRenderer(),
            BackColor = Color.FromArgb(18, 22, 28),
            ForeColor = Color.FromArgb(226, 232, 240),
            Font = new Font("Segoe UI", 9.5f)
        };

        var menuArquivo = new ToolStripMenuItem("&Arquivo");
        // F12, like F9, F5, F1 and F2 below, is shown as the item's shortcut and is also handled
        // in MainForm_KeyDown.
        var itemCapturar = new ToolStripMenuItem("📸 Capturar Evidência (Print Screen)", null, (s, e) => CaptureEvidenceAction()) { ShortcutKeys = Keys.F12 };
        var itemTestarVazao = new ToolStripMenuItem("🚀 Executar Teste de Vazão TCP", null, (s, e) => RunSpeedTestAction()) { ShortcutKeys = Keys.F9 };
        var itemAbrirPasta = new ToolStripMenuItem("📁 Abrir Pasta de Evidências", null, (s, e) => OpenEvidenceFolder());
        var itemAbrirCsv = new ToolStripMenuItem("📊 Abrir Inventário (CSV / Excel)", null, (s, e) => OpenCsvInventory());
        var itemRefreshAdapters = new ToolStripMenuItem("🔄 Atualizar Placas de Rede", null, (s, e) => RefreshAdaptersAction()) { ShortcutKeys = Keys.F5 };
        var itemSair = new ToolStripMenuItem("❌ Sair e Encerrar Aplicação (Esc)", null, (s, e) => Close());

        menuArquivo.DropDownItems.AddRange(new ToolStripItem[] 
        {
            itemCapturar,
            itemTestarVazao,
            new ToolStripSeparator(),
            itemAbrirPasta,
            itemAbrirCsv,
            new ToolStripSeparator(),
            itemRefreshAdapters,
            new ToolStripSeparator(),
            itemSair
        });

        var menuModo = new ToolStripMenuItem("&Modo");
        var itemModoCliente = new ToolStripMenuItem("💻 Modo Cliente / Auditor de Ponto", null, (s, e) => SwitchToTab(0)) { ShortcutKeys = Keys.F1 };
        var itemModoServidor = new ToolStripMenuItem("🖥️ Modo Servidor de Teste (Core)", null, (s, e) => SwitchToTab(1)) { ShortcutKeys = Keys.F2 };
        menuModo.DropDownItems.AddRange(new ToolStripItem[] { itemModoCliente, itemModoServidor });

        var menuConfig = new ToolStripMenuItem("&Configurações");
        // Flips the static SoundService flag, then copies the new value into the check mark and
        // the settings and saves them.
        _menuSoundToggle = new ToolStripMenuItem("🔊 Alertas Sonoros (Bip)", null, (s, e) => {
            SoundService.SoundEnabled = !SoundService.SoundEnabled;
            _menuSoundToggle.Checked = SoundService.SoundEnabled;
            _settings.SoundEnabled = SoundService.SoundEnabled;
            _settings.Save();
        }) { Checked = _settings.SoundEnabled };
        // Applies the stored sound preference at startup. Without this line the static flag would
        // keep its default until the first click.
        SoundService.SoundEnabled = _settings.SoundEnabled;

        // Flips auto-detect on the monitor and mirrors it to the checkbox, the menu and settings.
        // Setting _chkAutoDetect.Checked also raises that checkbox's CheckedChanged handler, which
        // writes the same value again. _chkAutoDetect is created later in BuildClientWorkspace,
        // but this lambda only reads it on click.
        _menuAutoDetectToggle = new ToolStripMenuItem("🔌 Auto-detectar Placa Ethernet Ativa", null, (s, e) => {
            _networkMonitor.AutoDetectActive = !_networkMonitor.AutoDetectActive;
            _chkAutoDetect.Checked = _networkMonitor.AutoDetectActive;
            _menuAutoDetectToggle.Checked = _networkMonitor.AutoDetectActive;
            _settings.AutoDetect = _networkMonitor.AutoDetectActive;
            _settings.Save();
        }) { Checked = _settings.AutoDetect };

        // Only flips the in-memory flag and its check mark. CaptureEvidenceAction reads the flag
        // after a successful capture.
        _menuClearLabelToggle = new ToolStripMenuItem("🧹 Limpar Etiqueta Após Cada Captura", null, (s, e) => {
            _clearLabelAfterCapture = !_clearLabelAfterCapture;
            _menuClearLabelToggle.Checked = _clearLabelAfterCapture;
        }) { Checked = false };

        // Asks for a new ping target, pre-filled with the current one. A blank or whitespace-only
        // answer changes nothing; otherwise the service, the menu text, the ping card subtitle and
        // settings are all updated. _cardPing is built later, but the lambda only touches it on
        // click.
        _menuPingTarget = new ToolStripMenuItem($"🎯 Alvo do Ping Externo ({_pingService.TargetHost})...", null, (s, e) => {
            string current = _pingService.TargetHost;
            string input = InputBoxDialog.Show("Informe o IP ou Host externo para teste contínuo:", "Alvo do Ping", current);
            if (!string.IsNullOrWhiteSpace(input))
            {
                _pingService.TargetHost = input;
                _menuPingTarget.Text = $"🎯 Alvo do Ping Externo ({input})...";
                _cardPing.Subtitle = $"Conectividade ponta a ponta através do Firewall ({input})";
                _settings.PingTarget = input;
                _settings.Save();
            }
        });

        menuConfig.DropDownItems.AddRange(new ToolStripItem[] 
        {
            _menuSoundToggle,
            _menuAutoDetectToggle,
            _menuClearLabelToggle,
            new ToolStripSeparator(),
            _menuPingTarget
        });

        var menuAjuda = new ToolStripMenuItem("&Ajuda");
        // Shows a static information box with the shortcut list.
        var itemAbout = new ToolStripMenuItem("ℹ️ Sobre o NetDetect", null, (s, e) => ShowAboutDialog());
        menuAjuda.DropDownItems.Add(itemAbout);

        _menuStrip.Items.AddRange(new ToolStripItem[] 
        {
            menuArquivo,
            menuModo,
            menuConfig,
            menuAjuda
        });
    }

    /// <summary>
    /// Lays out the header with absolute positions: logo on the left, title and subtitle stacked to
    /// its right. The Paint handler draws a separator along the bottom edge.
    /// </summary>
    private void BuildBrandingPanel()
    {
        _brandingPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 66,
            BackColor = Color.FromArgb(16, 20, 26),
            Padding = new Padding(16, 6, 16, 6)
        };
        _brandingPanel.Paint += (s, e) => {
            using (Pen p = new Pen(Color.FromArgb(45, 55, 72), 1.5f))
            {
                // The line is drawn at Height - 1, the last pixel row inside the panel. At Height
                // it would fall outside and not be seen.
                e.Graphics.DrawLine(p, 0, _brandingPanel.Height - 1, _brandingPanel.Width, _brandingPanel.Height - 1);
            }
        };

        _picLogo = new PictureBox
        {
            Size = new Size(180, 48),
            Location = new Point(16, 9),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            Image = EmbeddedAssets.GetLogoImage()
        };

        // x = 208 places the stack just right of the logo: 16 (logo left) + 180 (logo width) =
        // 196, plus a 12 px gap.
        var stackPanel = new TableLayoutPanel
        {
            Location = new Point(208, 6),
            Size = new Size(950, 52),
            RowCount = 2,
            ColumnCount = 1,
            BackColor = Color.Transparent,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        // 32 + 20 = 52 px, which matches the stack height, so title and subtitle fill it exactly.
        stackPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
        stackPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));

        _lblBrandingTitle = new Label
        {
            Text = "SOLRELIO NETDETECT",
            Font = new Font("Segoe UI", 16.5f, FontStyle.Bold),
            ForeColor = Color.White,
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            TextAlign = ContentAlignment.BottomLeft
        };

        _lblBrandingSubtitle = new Label
        {
            Text = "AUDITORIA DE INFRAESTRUTURA  •  VAZÃO REAL (.NET 9)  •  EVIDÊNCIAS DE SWITCHES",
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(56, 189, 248),
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            TextAlign = ContentAlignment.TopLeft
        };

        stackPanel.Controls.Add(_lblBrandingTitle, 0, 0);
        stackPanel.Controls.Add(_lblBrandingSubtitle, 0, 1);

        _brandingPanel.Controls.Add(stackPanel);
        _brandingPanel.Controls.Add(_picLogo);
    }

    /// <summary>
    /// Two fixed-size buttons act as tabs. The tab bar never tracks which one is active;
    /// SwitchToTab restyles both buttons each time.
    /// </summary>
    private void BuildTabBar()
    {
        _tabBarPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 44,
            BackColor = Color.FromArgb(14, 17, 23),
            Padding = new Padding(16, 0, 16, 0)
        };
        // Same bottom separator technique as the branding panel, drawn at Height - 1.
        _tabBarPanel.Paint += (s, e) => {
            using (Pen p = new Pen(Color.FromArgb(38, 48, 64), 1.5f))
            {
                e.Graphics.DrawLine(p, 0, _tabBarPanel.Height - 1, _tabBarPanel.Width, _tabBarPanel.Height - 1);
            }
        };

        _btnTabClient = new RoundedButton
        {
            Text = "💻 CLIENTE / AUDITOR DE PONTO  [F1]",
            Size = new Size(330, 44),
            Location = new Point(16, 0),
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            TextAlign = ContentAlignment.MiddleCenter,
            BorderRadius = 4
        };
        _btnTabClient.Click += (s, e) => SwitchToTab(0);

        _btnTabServer = new RoundedButton
        {
            Text = "🖥️ SERVIDOR DE TESTE (CORE)  [F2]",
            Size = new Size(320, 44),
            Location = new Point(350, 0),
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            TextAlign = ContentAlignment.MiddleCenter,
            BorderRadius = 4
        };
        _btnTabServer.Click += (s, e) => SwitchToTab(1);

        _tabBarPanel.Controls.Add(_btnTabClient);
        _tabBarPanel.Controls.Add(_btnTabServer);
    }

    /// <summary>
    /// Index 0 selects the client workspace and any other value selects the server workspace. Each
    /// call restyles both buttons, so a tab's highlight comes only from the last call.
    /// </summary>
    private void SwitchToTab(int index)
    {
        _activeTabIndex = index;
        if (index == 0)
        {
            // Aba Cliente
            _btnTabClient.BackColor = Color.FromArgb(30, 41, 59);
            _btnTabClient.ForeColor = Color.FromArgb(56, 189, 248);
            _btnTabClient.BorderColor = Color.FromArgb(56, 189, 248);
            _btnTabClient.BorderSize = 1;

            _btnTabServer.BackColor = Color.FromArgb(14, 17, 23);
            _btnTabServer.ForeColor = Color.FromArgb(148, 163, 184);
            _btnTabServer.BorderColor = Color.Transparent;
            _btnTabServer.BorderSize = 0;

            _panelClientWorkspace.Visible = true;
            _panelServerWorkspace.Visible = false;
            _lblLastStatus.Text = "Modo: Cliente / Auditor de Ponto. Conecte o cabo de rede para testar.";
        }
        else
        {
            // Aba Servidor
            _btnTabServer.BackColor = Color.FromArgb(30, 41, 59);
            _btnTabServer.ForeColor = Color.FromArgb(56, 189, 248);
            _btnTabServer.BorderColor = Color.FromArgb(56, 189, 248);
            _btnTabServer.BorderSize = 1;

            _btnTabClient.BackColor = Color.FromArgb(14, 17, 23);
            _btnTabClient.ForeColor = Color.FromArgb(148, 163, 184);
            _btnTabClient.BorderColor = Color.Transparent;
            _btnTabClient.BorderSize = 0;

            _panelClientWorkspace.Visible = false;
            _panelServerWorkspace.Visible = true;

            // Switching to the server tab re-reads the local IPv4 addresses so the card shows
            // current values before any snapshot arrives.
            UpdateServerLocalIps();
            // The status text shows the port configured at the moment of switching, whether or not
            // the server is running.
            _lblLastStatus.Text = $"Modo: Servidor de Teste. Escutando na porta TCP {_numServerPort.Value}.";
        }
    }

    /// <summary>
    /// Builds the client workspace: a three-row control deck on top and, below it, a framed area
    /// with the carrier banner and a 5 × 2 grid of information cards.
    /// </summary>
    private void BuildClientWorkspace()
    {
        _panelClientWorkspace = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(18, 22, 28)
        };

        // ---------------------------------------------------------------------
        // TOP BAR DECK
        // ---------------------------------------------------------------------
        _topBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 150,
            BackColor = Color.FromArgb(24, 29, 38),
            Padding = new Padding(16, 8, 16, 8)
        };
        _topBar.Paint += (s, e) => {
            using (Pen p = new Pen(Color.FromArgb(45, 55, 72), 1f))
            {
                e.Graphics.DrawLine(p, 0, _topBar.Height - 1, _topBar.Width, _topBar.Height - 1);
            }
        };

        // Column 0 is a fixed 175 px label column, column 1 takes all remaining width, and columns
        // 2 and 3 size themselves to their buttons. The three row percentages add up to 100.
        var topLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 3,
            BackColor = Color.Transparent,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175f));
        topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        topLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        topLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
        topLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));
        topLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 33.34f));

        // ROW 1: Placa de Rede Ethernet
        var lblAd = new Label
        {
            Text = "PLACA DE REDE:",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(148, 163, 184),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 0, 8, 0)
        };

        _cboAdapters = new ComboBox
        {
            Dock = DockStyle.Fill,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 10f),
            BackColor = Color.FromArgb(36, 44, 58),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Margin = new Padding(0, 4, 12, 4)
        };
        // Only selections made by the user reach the monitor. Changes made in code inside
        // OnAdaptersListUpdated run with the guard flag set and return here.
        _cboAdapters.SelectedIndexChanged += (s, e) => {
            if (_isUpdatingAdaptersCombo) return;
            // The pattern check also skips the event when nothing is selected.
            if (_cboAdapters.SelectedItem is AdapterItem item)
            {
                _networkMonitor.SelectedAdapterId = item.Id;
            }
        };

        _chkAutoDetect = new CheckBox
        {
            Text = "Auto-detectar cabo",
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(56, 189, 248),
            Checked = _settings.AutoDetect,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(4, 0, 12, 0)
        };
        // Keeps the monitor, the menu check mark and settings in step with the checkbox and saves
        // immediately. The initial Checked value set from settings does not raise this handler,
        // because it is assigned before the handler is attached.
        _chkAutoDetect.CheckedChanged += (s, e) => {
            _networkMonitor.AutoDetectActive = _chkAutoDetect.Checked;
            _menuAutoDetectToggle.Checked = _chkAutoDetect.Checked;
            _settings.AutoDetect = _chkAutoDetect.Checked;
            _settings.Save();
        };

        _btnRefreshAdapters = new RoundedButton
        {
            Text = "🔄 Atualizar (F5)",
            Size = new Size(140, 36),
            BackColor = Color.FromArgb(51, 65, 85),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 2, 0, 2),
            BorderRadius = 4
        };
        // Same action as F5 and the menu item.
        _btnRefreshAdapters.Click += (s, e) => RefreshAdaptersAction();

        topLayout.Controls.Add(lblAd, 0, 0);
        topLayout.Controls.Add(_cboAdapters, 1, 0);
        topLayout.Controls.Add(_chkAutoDetect, 2, 0);
        topLayout.Controls.Add(_btnRefreshAdapters, 3, 0);

        // ROW 2: Rótulo / Evidência
        var lblPoint = new Label
        {
            Text = "ETIQUETA / PONTO:",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(148, 163, 184),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 0, 8, 0)
        };

        _txtPointLabel = new TextBox
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            BackColor = Color.FromArgb(36, 44, 58),
            ForeColor = Color.FromArgb(250, 204, 21),
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(0, 4, 12, 4)
        };

        _btnCaptureEvidence = new RoundedButton
        {
            Text = "📸 CAPTURAR EVIDÊNCIA [F12]",
            Size = new Size(280, 36),
            BackColor = Color.FromArgb(2, 132, 199),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(4, 2, 8, 2),
            BorderRadius = 4
        };
        // Same action as F12 and the menu item.
        _btnCaptureEvidence.Click += (s, e) => CaptureEvidenceAction();

        _btnOpenFolder = new RoundedButton
        {
            Text = "📁 Pasta",
            Size = new Size(110, 36),
            BackColor = Color.FromArgb(51, 65, 85),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 2, 0, 2),
            BorderRadius = 4
        };
        _btnOpenFolder.Click += (s, e) => OpenEvidenceFolder();

        topLayout.Controls.Add(lblPoint, 0, 1);
        topLayout.Controls.Add(_txtPointLabel, 1, 1);
        topLayout.Controls.Add(_btnCaptureEvidence, 2, 1);
        topLayout.Controls.Add(_btnOpenFolder, 3, 1);

        // ROW 3: Servidor de Teste de Vazão (Real TCP)
        var lblSpeed = new Label
        {
            Text = "SERVIDOR DE TESTE:",
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(56, 189, 248),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(0, 0, 8, 0)
        };

        // The host box takes all leftover width, the two numeric boxes get fixed widths of 64 and
        // 56 px, and the small labels autosize between them.
        var innerSpeedLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 6,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 2, 12, 2),
            Padding = new Padding(0)
        };
        innerSpeedLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        innerSpeedLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        innerSpeedLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64f));
        innerSpeedLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        innerSpeedLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        innerSpeedLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 56f));

        _txtSpeedServerHost = new TextBox
        {
            Text = _settings.IPerfServer,
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
            BackColor = Color.FromArgb(36, 44, 58),
            ForeColor = Color.FromArgb(56, 189, 248),
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(0, 2, 6, 2)
        };
        // Fires on every keystroke: it stores the trimmed text, saves settings and mirrors it into
        // the details card. _cardSpeedDetails is created further down in this method, before any
        // user input can raise this event.
        _txtSpeedServerHost.TextChanged += (s, e) => {
            _settings.IPerfServer = _txtSpeedServerHost.Text.Trim();
            _settings.Save();
            _cardSpeedDetails.ValueText = _settings.IPerfServer;
        };

        var lblDuration = new Label
        {
            Text = "Duração:",
            AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(148, 163, 184),
            Anchor = AnchorStyles.Right,
            Margin = new Padding(8, 0, 4, 0)
        };

        _numSpeedDuration = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 300,
            Value = Math.Clamp(_settings.SpeedDuration, 1, 300),
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            BackColor = Color.FromArgb(36, 44, 58),
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Dock = DockStyle.Fill,
            Margin = new Padding(2, 2, 2, 2)
        };
        // Persists every change. RunSpeedTestAction reads the control again and saves it once more
        // before each run.
        _numSpeedDuration.ValueChanged += (s, e) => {
            _settings.SpeedDuration = (int)_numSpeedDuration.Value;
            _settings.Save();
        };

        var lblSec = new Label
        {
            Text = "s",
            AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(148, 163, 184),
            Anchor = AnchorStyles.Left,
            Margin = new Padding(2, 0, 8, 0)
        };

        var lblThreads = new Label
        {
            Text = "Threads:",
            AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(148, 163, 184),
            Anchor = AnchorStyles.Right,
            Margin = new Padding(4, 0, 4, 0)
        };

        _numSpeedThreads = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 32,
            Value = Math.Clamp(_settings.SpeedThreads, 1, 32),
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            BackColor = Color.FromArgb(36, 44, 58),
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Dock = DockStyle.Fill,
            Margin = new Padding(2, 2, 0, 2)
        };
        _numSpeedThreads.ValueChanged += (s, e) => {
            _settings.SpeedThreads = (int)_numSpeedThreads.Value;
            _settings.Save();
        };

        innerSpeedLayout.Controls.Add(_txtSpeedServerHost, 0, 0);
        innerSpeedLayout.Controls.Add(lblDuration, 1, 0);
        innerSpeedLayout.Controls.Add(_numSpeedDuration, 2, 0);
        innerSpeedLayout.Controls.Add(lblSec, 3, 0);
        innerSpeedLayout.Controls.Add(lblThreads, 4, 0);
        innerSpeedLayout.Controls.Add(_numSpeedThreads, 5, 0);

        _btnRunSpeedTest = new RoundedButton
        {
            Text = "🚀 TESTAR VAZÃO [F9]",
            Size = new Size(280, 36),
            BackColor = Color.FromArgb(16, 185, 129),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(4, 2, 8, 2),
            BorderRadius = 4
        };
        // Same action as F9 and the menu item. SpeedClient.IsRunning is checked inside, so a
        // second press during a run does nothing.
        _btnRunSpeedTest.Click += (s, e) => RunSpeedTestAction();

        _btnCancelSpeedTest = new RoundedButton
        {
            Text = "⏹️ Parar",
            Size = new Size(110, 36),
            BackColor = Color.FromArgb(185, 28, 28),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Anchor = AnchorStyles.Right,
            Margin = new Padding(0, 2, 0, 2),
            Enabled = false,
            BorderRadius = 4
        };
        // Asks the client to cancel. The run and cancel buttons are reset by the TestCompleted
        // handler, not by this click.
        _btnCancelSpeedTest.Click += (s, e) => _speedClient.CancelTest();

        topLayout.Controls.Add(lblSpeed, 0, 2);
        topLayout.Controls.Add(innerSpeedLayout, 1, 2);
        topLayout.Controls.Add(_btnRunSpeedTest, 2, 2);
        topLayout.Controls.Add(_btnCancelSpeedTest, 3, 2);

        _topBar.Controls.Add(topLayout);

        // ---------------------------------------------------------------------
        // CARD GRID SCROLLABLE FRAME
        // ---------------------------------------------------------------------
        _framePanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(18, 22, 28),
            Padding = new Padding(16, 10, 16, 10)
        };
        // Draws a border inset 12 px horizontally and 6 px vertically, so it sits inside the
        // panel's 16/10 padding around the banner and grid.
        _framePanel.Paint += (s, e) => {
            Rectangle r = new Rectangle(12, 6, _framePanel.Width - 24, _framePanel.Height - 12);
            using (Pen p = new Pen(Color.FromArgb(38, 48, 64), 2f))
            {
                e.Graphics.DrawRectangle(p, r);
            }
        };

        _carrierBanner = new CarrierBanner
        {
            Dock = DockStyle.Top,
            Height = 74
        };

        // Five rows of 20 % and two columns of 50 % give ten equal cells, exactly one for each
        // card below.
        _cardsGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 5,
            ColumnCount = 2,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 8, 0, 0)
        };
        _cardsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        _cardsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        _cardsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
        _cardsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
        _cardsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
        _cardsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));
        _cardsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 20f));

        _cardSpeed = new InfoCard { Title = "Velocidade Negociada (Link Físico)", ValueText = "---", Subtitle = "Taxa física de transmissão negociada na porta", ValueColor = Color.FromArgb(56, 189, 248), Dock = DockStyle.Fill, Margin = new Padding(4) };
        // The subtitle is built once from the stored duration and threads. Later it is only
        // replaced by the speed-test handlers, not by edits to the numeric boxes.
        _cardSpeedBandwidth = new InfoCard { Title = "Largura de Banda Real (Vazão TCP)", ValueText = "Não executado", Subtitle = $"Pressione [F9] para testar ({_settings.SpeedDuration}s, {_settings.SpeedThreads} threads)", ValueColor = Color.FromArgb(16, 185, 129), Dock = DockStyle.Fill, Margin = new Padding(4) };
        _cardIp = new InfoCard { Title = "Endereço IP Local (IPv4)", ValueText = "Sem IP", Subtitle = "Endereço IPv4 atribuído à placa de rede", ValueColor = Color.FromArgb(250, 204, 21), Dock = DockStyle.Fill, Margin = new Padding(4) };
        _cardMask = new InfoCard { Title = "Máscara de Sub-rede & CIDR", ValueText = "N/A", Subtitle = "Máscara IPv4 e notação de prefixo de rede", ValueColor = Color.FromArgb(241, 245, 249), Dock = DockStyle.Fill, Margin = new Padding(4) };
        _cardGateway = new InfoCard { Title = "Default Gateway (Roteador de Saída)", ValueText = "Nenhum", Subtitle = "Gateway padrão da VLAN / Segmento", ValueColor = Color.FromArgb(167, 139, 250), Dock = DockStyle.Fill, Margin = new Padding(4) };
        _cardDhcp = new InfoCard { Title = "Servidor DHCP (Origem do Lease)", ValueText = "Desconhecido", Subtitle = "Identifica o roteador/core que forneceu a VLAN", ValueColor = Color.FromArgb(251, 146, 60), Dock = DockStyle.Fill, Margin = new Padding(4) };
        _cardDns = new InfoCard { Title = "Servidores DNS (Resolução de Nomes)", ValueText = "Nenhum", Subtitle = "Servidores DNS primário e secundário", ValueColor = Color.FromArgb(241, 245, 249), Dock = DockStyle.Fill, Margin = new Padding(4) };
        // The subtitle names the ping target current at construction. The ping-target menu
        // rewrites it when the target changes.
        _cardPing = new InfoCard { Title = "Conectividade Externa (Ping)", ValueText = "Aguardando...", Subtitle = $"Conectividade através dos switches e Firewall ({_pingService.TargetHost})", ValueColor = Color.FromArgb(148, 163, 184), Dock = DockStyle.Fill, Margin = new Padding(4) };
        _cardMac = new InfoCard { Title = "Endereço Físico (MAC Address)", ValueText = "---", Subtitle = "Identificador de hardware da placa de rede", ValueColor = Color.FromArgb(148, 163, 184), Dock = DockStyle.Fill, Margin = new Padding(4) };
        // Like the branding stack, this shows the stored port and thread count from startup. The
        // speed-test handlers overwrite it later.
        _cardSpeedDetails = new InfoCard { Title = "Servidor de Teste / Parâmetros", ValueText = _settings.IPerfServer, Subtitle = $"Porta padrão TCP {_settings.SpeedServerPort} | {_settings.SpeedThreads} fluxos simultâneos", ValueColor = Color.FromArgb(56, 189, 248), Dock = DockStyle.Fill, Margin = new Padding(4) };

        // Positions are (column, row): speed results fill the first row, addressing the next two,
        // DNS and ping the fourth, MAC and server details the last.
        _cardsGrid.Controls.Add(_cardSpeed, 0, 0);
        _cardsGrid.Controls.Add(_cardSpeedBandwidth, 1, 0);
        _cardsGrid.Controls.Add(_cardIp, 0, 1);
        _cardsGrid.Controls.Add(_cardMask, 1, 1);
        _cardsGrid.Controls.Add(_cardGateway, 0, 2);
        _cardsGrid.Controls.Add(_cardDhcp, 1, 2);
        _cardsGrid.Controls.Add(_cardDns, 0, 3);
        _cardsGrid.Controls.Add(_cardPing, 1, 3);
        _cardsGrid.Controls.Add(_cardMac, 0, 4);
        _cardsGrid.Controls.Add(_cardSpeedDetails, 1, 4);

        // The grid is added before the banner, so under the reverse docking order the banner takes
        // the top 74 px first and the grid fills what remains.
        _framePanel.Controls.Add(_cardsGrid);
        _framePanel.Controls.Add(_carrierBanner);

        // Same ordering rule: the deck docks to the top and the frame fills the space below it.
        _panelClientWorkspace.Controls.Add(_framePanel);
        _panelClientWorkspace.Controls.Add(_topBar);
    }

    /// <summary>
    /// Builds the server workspace hidden, with an absolute-positioned control bar, a three-card
    /// row and a split view of history and log beneath.
    /// </summary>
    private void BuildServerWorkspace()
    {
        _panelServerWorkspace = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(18, 22, 28),
            Visible = false,
            Padding = new Padding(16, 10, 16, 10)
        };

        // ---------------------------------------------------------------------
        // TOP BAR DECK DO SERVIDOR
        // ---------------------------------------------------------------------
        _serverTopBar = new Panel
        {
            Dock = DockStyle.Top,
            Height = 74,
            BackColor = Color.FromArgb(24, 29, 38),
            Padding = new Padding(16, 12, 16, 12)
        };
        _serverTopBar.Paint += (s, e) => {
            using (Pen p = new Pen(Color.FromArgb(45, 55, 72), 1f))
            {
                e.Graphics.DrawLine(p, 0, _serverTopBar.Height - 1, _serverTopBar.Width, _serverTopBar.Height - 1);
            }
        };

        // Starts in the stopped look. OnSpeedServerStateChanged is the only code that changes it
        // afterwards.
        _lblServerStatusBadge = new RoundedButton
        {
            Text = "⚪ SERVIDOR PARADO",
            Size = new Size(220, 36),
            Location = new Point(16, 18),
            BackColor = Color.FromArgb(45, 55, 72),
            ForeColor = Color.FromArgb(203, 213, 225),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            BorderRadius = 4,
            IsClickable = false
        };

        var lblPort = new Label
        {
            Text = "PORTA TCP:",
            Size = new Size(88, 36),
            Location = new Point(246, 18),
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(148, 163, 184),
            TextAlign = ContentAlignment.MiddleRight
        };

        _numServerPort = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 65535,
            Value = Math.Clamp(_settings.SpeedServerPort, 1, 65535),
            Size = new Size(76, 34),
            Location = new Point(338, 20),
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            BackColor = Color.FromArgb(36, 44, 58),
            ForeColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle
        };
        // Persists the port on every change. This port is also the one RunSpeedTestAction passes
        // to the client, so one setting serves both sides.
        _numServerPort.ValueChanged += (s, e) => {
            _settings.SpeedServerPort = (int)_numServerPort.Value;
            _settings.Save();
        };

        _btnStartServer = new RoundedButton
        {
            Text = "▶️ INICIAR SERVIDOR",
            Size = new Size(200, 36),
            Location = new Point(424, 18),
            BackColor = Color.FromArgb(5, 150, 105),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            BorderRadius = 4
        };
        // UI state is not changed here. The badge and buttons only change when the server raises
        // ServerStateChanged.
        _btnStartServer.Click += (s, e) => StartServerAction();

        _btnStopServer = new RoundedButton
        {
            Text = "⏹️ PARAR SERVIDOR",
            Size = new Size(195, 36),
            Location = new Point(634, 18),
            BackColor = Color.FromArgb(185, 28, 28),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Enabled = false,
            BorderRadius = 4
        };
        _btnStopServer.Click += (s, e) => StopServerAction();

        // Only saves the preference. It takes effect at the next launch, when OnLoad checks
        // SpeedServerAutoStart.
        _chkAutoStartServer = new CheckBox
        {
            Text = "Auto-iniciar com o app",
            Size = new Size(180, 36),
            Location = new Point(840, 18),
            Font = new Font("Segoe UI", 9f, FontStyle.Regular),
            ForeColor = Color.FromArgb(148, 163, 184),
            Checked = _settings.SpeedServerAutoStart
        };
        _chkAutoStartServer.CheckedChanged += (s, e) => {
            _settings.SpeedServerAutoStart = _chkAutoStartServer.Checked;
            _settings.Save();
        };

        _serverTopBar.Controls.Add(_lblServerStatusBadge);
        _serverTopBar.Controls.Add(lblPort);
        _serverTopBar.Controls.Add(_numServerPort);
        _serverTopBar.Controls.Add(_btnStartServer);
        _serverTopBar.Controls.Add(_btnStopServer);
        _serverTopBar.Controls.Add(_chkAutoStartServer);

        // ---------------------------------------------------------------------
        // CARD GRID DO SERVIDOR
        // ---------------------------------------------------------------------
        _serverCardsGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 150,
            RowCount = 1,
            ColumnCount = 3,
            BackColor = Color.Transparent,
            Padding = new Padding(0, 8, 0, 8)
        };
        // 35 + 32 + 33 = 100 %, with the widest column for the IP list.
        _serverCardsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35f));
        _serverCardsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32f));
        _serverCardsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33f));

        // Card IPs
        _cardServerIps = new InfoCard
        {
            Title = "Endereço IPv4 Deste Servidor",
            ValueText = "127.0.0.1",
            Subtitle = "Informe este IP no notebook cliente na outra ponta",
            ValueColor = Color.FromArgb(250, 204, 21),
            Dock = DockStyle.Fill,
            Margin = new Padding(4)
        };
        
        // The button lives inside the IP card. Its starting x is worked out from the card's width
        // at construction time, and the Top | Right anchor then keeps it at the same distance from
        // the card's right edge as the card resizes.
        _btnCopyServerIp = new RoundedButton
        {
            Text = "📋 Copiar IP",
            Size = new Size(110, 30),
            Location = new Point(_cardServerIps.Width - 120, 10),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            BackColor = Color.FromArgb(51, 65, 85),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            BorderRadius = 4
        };
        // Copies only the primary address. Any exception from the clipboard is swallowed, and in
        // that case the status line is not updated.
        _btnCopyServerIp.Click += (s, e) => {
            if (!string.IsNullOrWhiteSpace(_primaryServerIp))
            {
                try {
                    Clipboard.SetText(_primaryServerIp);
                    _lblLastStatus.Text = $"IP {_primaryServerIp} copiado para a Área de Transferência!";
                } catch { }
            }
        };
        _cardServerIps.Controls.Add(_btnCopyServerIp);

        // Card Vazão Ao Vivo
        _cardServerLive = new InfoCard
        {
            Title = "Vazão em Tempo Real",
            ValueText = "-----",
            Subtitle = "Aguardando início de medição...",
            ValueColor = Color.FromArgb(148, 163, 184),
            Dock = DockStyle.Fill,
            Margin = new Padding(4)
        };

        // Card Último Teste
        _cardServerLast = new InfoCard
        {
            Title = "Último Teste Concluído",
            ValueText = "Aguardando conexões...",
            Subtitle = "Média, pico máximo e mínimo recebidos",
            ValueColor = Color.FromArgb(56, 189, 248),
            Dock = DockStyle.Fill,
            Margin = new Padding(4)
        };

        _serverCardsGrid.Controls.Add(_cardServerIps, 0, 0);
        _serverCardsGrid.Controls.Add(_cardServerLive, 1, 0);
        _serverCardsGrid.Controls.Add(_cardServerLast, 2, 0);

        // ---------------------------------------------------------------------
        // PAINEL INFERIOR: HISTÓRICO E LOGS DO SERVIDOR
        // ---------------------------------------------------------------------
        _serverBottomSplit = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            SplitterDistance = 620,
            BackColor = Color.FromArgb(38, 48, 64)
        };

        // Painel Esquerdo: Histórico de Medições (ListView)
        var histPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(24, 29, 38),
            Padding = new Padding(8)
        };
        // Header strip above the list: title docked left, clear button docked right.
        var histHeader = new Panel { Dock = DockStyle.Top, Height = 30, BackColor = Color.Transparent };
        var lblHist = new Label
        {
            Text = "📊 HISTÓRICO DE MEDIÇÕES RECEBIDAS",
            Dock = DockStyle.Left,
            AutoSize = true,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(226, 232, 240),
            TextAlign = ContentAlignment.MiddleLeft
        };

        _btnClearServerHistory = new RoundedButton
        {
            Text = "🧹 Limpar Registros",
            Dock = DockStyle.Right,
            Width = 160,
            BackColor = Color.FromArgb(51, 65, 85),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            BorderRadius = 4
        };
        // Clears the history list and resets both cards. It also lowers _isServerMeasuring, so a
        // session already in progress stops updating the live card until the next ClientConnected.
        _btnClearServerHistory.Click += (s, e) => {
            _isServerMeasuring = false;
            _lvServerHistory.Items.Clear();
            _cardServerLast.ValueText = "Aguardando conexões...";
            _cardServerLast.Subtitle = "Média, pico máximo e mínimo recebidos";
            _cardServerLast.ValueColor = Color.FromArgb(56, 189, 248);
            _cardServerLive.ValueText = "-----";
            _cardServerLive.Subtitle = "Aguardando início de medição...";
            _cardServerLive.ValueColor = Color.FromArgb(148, 163, 184);
            _lblLastStatus.Text = "Registros de medição de velocidade do servidor limpos com sucesso.";
        };

        histHeader.Controls.Add(lblHist);
        histHeader.Controls.Add(_btnClearServerHistory);

        // Details view whose seven columns must stay in the same order as the SubItems added in
        // OnSpeedServerTestFinished.
        _lvServerHistory = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            BackColor = Color.FromArgb(16, 20, 26),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9f),
            BorderStyle = BorderStyle.FixedSingle
        };
        _lvServerHistory.Columns.Add("Horário", 75);
        _lvServerHistory.Columns.Add("IP Cliente", 130);
        _lvServerHistory.Columns.Add("Duração", 65);
        _lvServerHistory.Columns.Add("Threads", 60);
        _lvServerHistory.Columns.Add("Vazão Média", 110);
        _lvServerHistory.Columns.Add("Pico Máx", 95);
        _lvServerHistory.Columns.Add("Pico Mín", 95);

        histPanel.Controls.Add(_lvServerHistory);
        histPanel.Controls.Add(histHeader);

        // Painel Direito: Log de Transferências (Console)
        var logPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(24, 29, 38),
            Padding = new Padding(8)
        };
        var logHeader = new Panel { Dock = DockStyle.Top, Height = 28, BackColor = Color.Transparent };
        var lblLog = new Label
        {
            Text = "📜 LOG DE ATIVIDADES",
            Dock = DockStyle.Left,
            Width = 200,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(226, 232, 240),
            TextAlign = ContentAlignment.MiddleLeft
        };

        var btnClearLog = new RoundedButton
        {
            Text = "🧹 Limpar",
            Dock = DockStyle.Right,
            Width = 90,
            BackColor = Color.FromArgb(51, 65, 85),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            BorderRadius = 4
        };
        // Clears only the console text. Nothing else in the server state depends on it.
        btnClearLog.Click += (s, e) => _txtServerLog.Clear();

        logHeader.Controls.Add(lblLog);
        logHeader.Controls.Add(btnClearLog);

        // Read-only and multiline with a vertical scrollbar. AppendText from the log handler adds
        // lines at the end.
        _txtServerLog = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = Color.FromArgb(13, 17, 23),
            ForeColor = Color.FromArgb(56, 189, 248),
            Font = new Font("Consolas", 9f),
            BorderStyle = BorderStyle.FixedSingle
        };

        logPanel.Controls.Add(_txtServerLog);
        logPanel.Controls.Add(logHeader);

        // Montagem final do Splitter
        _serverBottomSplit.Panel1.Controls.Add(histPanel);
        // History goes in the left panel of the vertical split and the log in the right.
        _serverBottomSplit.Panel2.Controls.Add(logPanel);

        // Added before the cards grid and top bar, so those dock to the top first and the split
        // fills the remaining height.
        _panelServerWorkspace.Controls.Add(_serverBottomSplit);
        _panelServerWorkspace.Controls.Add(_serverCardsGrid);
        _panelServerWorkspace.Controls.Add(_serverTopBar);
    }

    /// <summary>
    /// The last-status label uses Spring so it takes the leftover width between the fixed labels on
    /// the left and the shortcut hint on the right.
    /// </summary>
    private void BuildStatusStrip()
    {
        _statusStrip = new StatusStrip
        {
            BackColor = Color.FromArgb(18, 22, 28),
            ForeColor = Color.FromArgb(148, 163, 184),
            Font = new Font("Segoe UI", 9f)
        };

        _lblEvidenceCount = new ToolStripStatusLabel
        {
            Text = "📸 Evidências salvas: 0",
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(56, 189, 248)
        };

        _lblServerModeIndicator = new ToolStripStatusLabel
        {
            Text = "⚪ Servidor: Parado",
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(148, 163, 184),
            Margin = new Padding(12, 0, 0, 0)
        };

        _lblLastStatus = new ToolStripStatusLabel
        {
            Text = "Monitorando conexões de rede em tempo real...",
            Spring = true,
            TextAlign = ContentAlignment.MiddleLeft
        };

        _lblShortcuts = new ToolStripStatusLabel
        {
            Text = "[F1] Cliente  |  [F2] Servidor  |  [F12] Capturar  |  [F9] Testar Vazão  |  [F5] Atualizar  |  [Esc] Sair",
            ForeColor = Color.FromArgb(100, 116, 139)
        };

        _statusStrip.Items.AddRange(new ToolStripItem[] { _lblEvidenceCount, _lblServerModeIndicator, _lblLastStatus, _lblShortcuts });
    }

    protected override void OnLoad(EventArgs e)
    {
        // Services are started here rather than in the constructor. By this point the window
        // handle exists, so handlers that call BeginInvoke from other threads can post to it.
        base.OnLoad(e);
        _networkMonitor.Start();
        _pingService.Start();
        // Fills the server IP card once at startup so it is correct before the first snapshot
        // arrives.
        UpdateServerLocalIps();

        // Iniciar servidor de testes automaticamente se configurado
        if (_settings.SpeedServerAutoStart)
        {
            // Auto-start uses the same path as the button, so a busy port shows the same error
            // dialog at launch.
            StartServerAction();
        }

        // Puts the cursor in the point label box so the user can type a label and press F12 right
        // away.
        _txtPointLabel.Focus();
    }

    private void OnAdaptersListUpdated(List<AdapterItem> adapters)
    {
        // The monitor may raise this from another thread. The call re-queues itself on the UI
        // thread and returns.
        if (InvokeRequired) { BeginInvoke(() => OnAdaptersListUpdated(adapters)); return; }

        // NÃO atualiza o ComboBox se o usuário estiver com o dropdown aberto!
        if (_cboAdapters.DroppedDown)
        {
            // Rebuilding the list while the dropdown is open would change it under the user, so
            // the update is skipped. The next list update from the monitor will try again.
            return;
        }

        // The list counts as changed when the count differs or any position holds a different Id
        // or Status. For example, a combo holding [A, B] receiving [A, B, C] is rebuilt, while [A,
        // B] receiving [A, B] with B's status changed is also rebuilt.
        bool needsUpdate = _cboAdapters.Items.Count != adapters.Count;
        if (!needsUpdate)
        {
            for (int i = 0; i < adapters.Count; i++)
            {
                var comboItem = _cboAdapters.Items[i] as AdapterItem;
                // Entries that are not AdapterItem give null here and never mark the list as
                // changed.
                if (comboItem != null && (comboItem.Id != adapters[i].Id || comboItem.Status != adapters[i].Status))
                {
                    needsUpdate = true;
                    break;
                }
            }
        }

        // Same list: only the highlighted entry may need to follow the monitor's current
        // selection, for example after auto-detect moved it to another adapter.
        if (!needsUpdate)
        {
            if (_cboAdapters.Items.Count > 0)
            {
                string targetId = _networkMonitor.SelectedAdapterId ?? "";
                var selected = _cboAdapters.SelectedItem as AdapterItem;
                if (selected?.Id != targetId)
                {
                    var foundItem = _cboAdapters.Items.Cast<AdapterItem>().FirstOrDefault(a => a.Id == targetId);
                    if (foundItem != null)
                    {
                        // The guard stops the SelectedIndexChanged handler from sending this
                        // code-made selection straight back to the monitor.
                        _isUpdatingAdaptersCombo = true;
                        try {
                            _cboAdapters.SelectedItem = foundItem;
                        } finally {
                            _isUpdatingAdaptersCombo = false;
                        }
                    }
                }
            }
            return;
        }

        _isUpdatingAdaptersCombo = true;
        try
        {
            // The selection to keep is the combo's current item, or the monitor's selection if
            // nothing is shown yet.
            string? selectedId = (_cboAdapters.SelectedItem as AdapterItem)?.Id ?? _networkMonitor.SelectedAdapterId;
            _cboAdapters.Items.Clear();

            AdapterItem? itemToSelect = null;

            foreach (var adapter in adapters)
            {
                _cboAdapters.Items.Add(adapter);
                if (adapter.Id == selectedId)
                {
                    itemToSelect = adapter;
                }
            }

            // The previous adapter is selected again when it is still in the new list. Otherwise
            // the first entry is taken. For example, a selected B that vanished from [A, B] → [A,
            // C] leaves A selected.
            if (itemToSelect != null)
            {
                _cboAdapters.SelectedItem = itemToSelect;
            }
            else if (_cboAdapters.Items.Count > 0)
            {
                _cboAdapters.SelectedIndex = 0;
            }
        }
        finally
        {
            // Reset in finally so an exception during the rebuild cannot leave user selections
            // ignored for good.
            _isUpdatingAdaptersCombo = false;
        }
    }

    private void OnSnapshotUpdated(NetworkInfoSnapshot snapshot)
    {
        // Marshals to the UI thread, then stores the snapshot as the one that captures and
        // speed-test results are written into.
        if (InvokeRequired) { BeginInvoke(() => OnSnapshotUpdated(snapshot)); return; }
        _currentSnapshot = snapshot;

        // New snapshots do not carry speed data, so the last test result is copied onto each one.
        // Unlike UpdateSnapshotWithSpeed, this writes the bare server host without the port.
        if (_lastSpeedResult != null)
        {
            snapshot.IPerfServer = _lastSpeedResult.ServerHost;
            snapshot.IPerfBandwidthFormatted = _lastSpeedResult.BandwidthFormatted;
            snapshot.IPerfMaxFormatted = _lastSpeedResult.MaxBandwidthFormatted;
            snapshot.IPerfMinFormatted = _lastSpeedResult.MinBandwidthFormatted;
            snapshot.IPerfBandwidthMbps = _lastSpeedResult.BandwidthMbps;
            snapshot.IPerfMaxMbps = _lastSpeedResult.MaxBandwidthMbps;
            snapshot.IPerfMinMbps = _lastSpeedResult.MinBandwidthMbps;
            snapshot.IPerfStatus = _lastSpeedResult.StatusMessage;
            snapshot.SpeedDuration = _lastSpeedResult.DurationSeconds;
            snapshot.SpeedThreads = _lastSpeedResult.ParallelThreads;
        }

        _carrierBanner.Carrier = snapshot.Carrier;
        _carrierBanner.LinkUptime = snapshot.LinkUptime;

        _cardSpeed.ValueText = snapshot.SpeedFormatted;
        // Only CarrierUp counts as a negotiated port. Any other carrier state shows the waiting
        // text.
        _cardSpeed.Subtitle = (snapshot.Carrier == CarrierState.CarrierUp) ? "Porta negociada com sucesso" : "Aguardando link físico";

        // Three cases: a valid IP is shown green; link up without a valid IP shows the address
        // tagged APIPA, or "Obtendo DHCP..." when there is none; no link shows "Sem IP".
        if (snapshot.HasValidIp)
        {
            _cardIp.ValueText = snapshot.IpAddressString;
            _cardIp.ValueColor = Color.FromArgb(74, 222, 128);
            _cardIp.Subtitle = "Endereço IPv4 atribuído e roteável";
        }
        else if (snapshot.Carrier == CarrierState.CarrierUp)
        {
            _cardIp.ValueText = snapshot.IpAddress != null ? $"{snapshot.IpAddress} (APIPA)" : "Obtendo DHCP...";
            _cardIp.ValueColor = Color.FromArgb(251, 146, 60);
            _cardIp.Subtitle = "Aguardando concessão do servidor DHCP";
        }
        else
        {
            _cardIp.ValueText = "Sem IP";
            _cardIp.ValueColor = Color.FromArgb(148, 163, 184);
            _cardIp.Subtitle = "Placa desconectada da rede";
        }

        _cardMask.ValueText = snapshot.SubnetMaskFormatted;
        _cardMask.Subtitle = snapshot.SubnetMask != null ? $"Segmento /{snapshot.CidrPrefix}" : "Nenhuma máscara ativa";

        _cardGateway.ValueText = snapshot.GatewayFormatted;
        // Gateway and DHCP values are greyed out when the matching address is null.
        _cardGateway.ValueColor = snapshot.Gateway != null ? Color.FromArgb(167, 139, 250) : Color.FromArgb(148, 163, 184);

        _cardDhcp.ValueText = snapshot.DhcpServerFormatted;
        _cardDhcp.ValueColor = snapshot.DhcpServer != null ? Color.FromArgb(251, 146, 60) : Color.FromArgb(148, 163, 184);

        _cardDns.ValueText = snapshot.DnsServersFormatted;

        _cardMac.ValueText = snapshot.MacAddress;
        _cardMac.Subtitle = snapshot.AdapterName + " (" + snapshot.AdapterDescription + ")";

        // Refreshing the server IP card on every snapshot keeps it current even while the client
        // tab is showing.
        UpdateServerLocalIps();
    }

    private void OnPingCompleted(object? sender, PingResultEventArgs e)
    {
        if (InvokeRequired) { BeginInvoke(() => OnPingCompleted(sender, e)); return; }

        // The status text is stored so that captures and CSV rows record the latest ping result
        // without pinging again.
        _currentPingStatus = e.StatusMessage;
        _cardPing.ValueText = e.StatusMessage;
        // Success shows the round-trip time in green; failure shows a red no-reply message naming
        // the target.
        if (e.Success)
        {
            _cardPing.ValueColor = Color.FromArgb(74, 222, 128);
            _cardPing.Subtitle = $"Resposta de {e.Target}: {e.RoundtripTime} ms (Firewall OK)";
        }
        else
        {
            _cardPing.ValueColor = Color.FromArgb(248, 113, 113);
            _cardPing.Subtitle = $"Sem resposta de {e.Target} através do Firewall";
        }
    }

    // =========================================================================
    // IMPLEMENTAÇÃO NATIVA DE CLIENTE .NET TCP
    // =========================================================================
    private async void RunSpeedTestAction()
    {
        // Runs on the UI thread. It checks in order: no test already running, a live carrier, a
        // valid target and a valid IP (or the user's consent). Then it saves the run parameters
        // and awaits the client, whose events drive all UI updates. Because this is async void, an
        // exception thrown by RunTestAsync is not caught here.
        if (_speedClient.IsRunning) return;

        // 1. Validar se o cabo de rede está plugado fisicamente antes de tentar
        if (_currentSnapshot == null || _currentSnapshot.Carrier != CarrierState.CarrierUp)
        {
            MessageBox.Show(
                "Cabo de rede desconectado (No Carrier).\n\n" +
                "Conecte o cabo à porta do switch e aguarde a negociação antes de testar a vazão de rede.",
                "Cabo Desconectado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        string input = _txtSpeedServerHost.Text.Trim();
        int duration = (int)_numSpeedDuration.Value;
        int threads = (int)_numSpeedThreads.Value;

        // Only isValid and error are used here. RunTestAsync below receives the raw trimmed input
        // together with the saved port.
        var (host, port, isValid, error) = SpeedClient.ParseAndValidateTarget(input, _settings.SpeedServerPort);
        if (!isValid)
        {
            MessageBox.Show(error, "Servidor Não Informado ou Inválido", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtSpeedServerHost.Focus();
            return;
        }

        // 2. Validar se o IP está obtido
        if (_currentSnapshot != null && !_currentSnapshot.HasValidIp)
        {
            var confirm = MessageBox.Show(
                "A placa de rede ainda não obteve um endereço IP válido (DHCP pendente ou APIPA 169.254.x.x).\n\n" +
                "Deseja tentar executar o teste mesmo assim?",
                "IP Pendente", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;
        }

        // Salvar configurações
        _settings.IPerfServer = input;
        _settings.SpeedDuration = duration;
        _settings.SpeedThreads = threads;
        _settings.Save();

        // Executar teste
        await _speedClient.RunTestAsync(input, duration, threads, _settings.SpeedServerPort);
    }

    /// <summary>
    /// First client event of a run. It locks the run button, enables cancel and puts both speed
    /// cards into the yellow connecting state.
    /// </summary>
    private void OnSpeedClientStarted(string server, int duration, int threads)
    {
        if (InvokeRequired) { BeginInvoke(() => OnSpeedClientStarted(server, duration, threads)); return; }

        _btnRunSpeedTest.Enabled = false;
        _btnCancelSpeedTest.Enabled = true;

        _cardSpeedBandwidth.ValueText = "CONECTANDO...";
        _cardSpeedBandwidth.ValueColor = Color.FromArgb(250, 204, 21);
        _cardSpeedBandwidth.Subtitle = "Verificando conexão TCP com " + server + "...";
        _cardSpeedBandwidth.SubtitleColor = Color.FromArgb(250, 204, 21);

        _cardSpeedDetails.ValueText = $"{server} (Em teste)";
        _cardSpeedDetails.Subtitle = $"Configurado: {duration}s com {threads} fluxos paralelos";
        _cardSpeedDetails.SubtitleColor = Color.FromArgb(250, 204, 21);

        _lblLastStatus.Text = $"Conectando ao servidor {server} ({duration}s, {threads} threads)...";
    }

    /// <summary>
    /// Countdown updates during a run. A positive instant rate is shown in short format with the
    /// seconds left, otherwise "TESTANDO (Ns)". For example, 0 Mbps with 7 s left reads "TESTANDO
    /// (7s)".
    /// </summary>
    private void OnSpeedClientProgressTick(int secondsRemaining, double instantMbps, string message)
    {
        if (InvokeRequired) { BeginInvoke(() => OnSpeedClientProgressTick(secondsRemaining, instantMbps, message)); return; }

        _cardSpeedBandwidth.ValueText = (instantMbps > 0) 
            ? $"{SpeedTestResult.FormatBandwidthShort(instantMbps)} ({secondsRemaining}s)" 
            : $"TESTANDO ({secondsRemaining}s)";
        _cardSpeedBandwidth.Subtitle = message;
        _cardSpeedBandwidth.SubtitleColor = Color.FromArgb(56, 189, 248);
        _lblLastStatus.Text = message;
    }

    /// <summary>
    /// Stores the result for later snapshots and captures and unlocks the buttons, then picks one
    /// of three branches: success, server offline, or any other failure.
    /// </summary>
    private void OnSpeedClientCompleted(SpeedTestResult result)
    {
        if (InvokeRequired) { BeginInvoke(() => OnSpeedClientCompleted(result)); return; }

        _lastSpeedResult = result;
        _btnRunSpeedTest.Enabled = true;
        _btnCancelSpeedTest.Enabled = false;

        if (result.Success)
        {
            _cardSpeedBandwidth.ValueText = "Média: " + result.BandwidthFormatted;
            _cardSpeedBandwidth.ValueColor = Color.FromArgb(74, 222, 128);
            _cardSpeedBandwidth.Subtitle = "Pico Máx: " + result.MaxBandwidthFormatted + "  |  Pico Mín: " + result.MinBandwidthFormatted;
            _cardSpeedBandwidth.SubtitleColor = Color.FromArgb(226, 232, 240);

            _cardSpeedDetails.ValueText = $"{result.ServerHost}:{result.ServerPort} (OK)";
            _cardSpeedDetails.Subtitle = $"Média: {result.BandwidthFormatted} (Máx: {result.MaxBandwidthFormatted} / Mín: {result.MinBandwidthFormatted})";
            _cardSpeedDetails.SubtitleColor = Color.FromArgb(148, 163, 184);

            // The success branch always plays the IP-acquired sound and writes a CSV row tagged
            // Medicao_Vazao_TCP, provided a snapshot exists.
            _lblLastStatus.Text = "Medição de vazão concluída: Média " + result.BandwidthFormatted + " (Registrado no CSV!)";
            SoundService.PlayIpAcquired();

            if (_currentSnapshot != null)
            {
                // The result is merged into the snapshot first, so the CSV row written next
                // carries this run's numbers.
                UpdateSnapshotWithSpeed(result);
                // Forçar salvamento no CSV automaticamente!
                EvidenceService.AppendRowToCsv(_currentSnapshot, _txtPointLabel.Text.Trim(), _currentPingStatus, "Medicao_Vazao_TCP");
            }
        }
        else
        {
            // The offline branch also writes a CSV row, tagged Falha_Servidor_Offline, so an
            // unreachable server is still recorded as evidence for the point.
            if (result.IsOffline)
            {
                _cardSpeedBandwidth.ValueText = "SERVIDOR OFFLINE";
                _cardSpeedBandwidth.ValueColor = Color.FromArgb(248, 113, 113);
                _cardSpeedBandwidth.Subtitle = result.StatusMessage;
                _cardSpeedBandwidth.SubtitleColor = Color.FromArgb(252, 165, 165);

                _cardSpeedDetails.ValueText = $"{result.ServerHost}:{result.ServerPort} (OFFLINE)";
                _cardSpeedDetails.Subtitle = "Servidor inalcançável ou porta sem resposta";
                _cardSpeedDetails.SubtitleColor = Color.FromArgb(248, 113, 113);

                _lblLastStatus.Text = "Servidor Offline: " + result.StatusMessage;
                SoundService.PlayCarrierDown();
                
                // Salvar aviso no CSV que o servidor está off (opcional, mas útil para evidência)
                if (_currentSnapshot != null)
                {
                    UpdateSnapshotWithSpeed(result);
                    EvidenceService.AppendRowToCsv(_currentSnapshot, _txtPointLabel.Text.Trim(), _currentPingStatus, "Falha_Servidor_Offline");
                }
            }
            else
            {
                // Any other failure updates the cards and the snapshot but does not append a CSV
                // row. It is only recorded if the user captures evidence afterwards.
                _cardSpeedBandwidth.ValueText = result.BandwidthFormatted;
                _cardSpeedBandwidth.ValueColor = Color.FromArgb(248, 113, 113);
                _cardSpeedBandwidth.Subtitle = result.StatusMessage;
                _cardSpeedBandwidth.SubtitleColor = Color.FromArgb(248, 113, 113);

                _cardSpeedDetails.ValueText = result.ServerHost + " (Falha)";
                _cardSpeedDetails.Subtitle = result.StatusMessage;
                _cardSpeedDetails.SubtitleColor = Color.FromArgb(248, 113, 113);

                _lblLastStatus.Text = "Teste finalizado com falha: " + result.StatusMessage;
                SoundService.PlayCarrierDown();
                
                if (_currentSnapshot != null)
                {
                    UpdateSnapshotWithSpeed(result);
                }
            }
        }
    }

    /// <summary>
    /// Copies a result into the current snapshot, writing the server as host:port. It does nothing
    /// when no snapshot exists yet.
    /// </summary>
    private void UpdateSnapshotWithSpeed(SpeedTestResult result)
    {
        if (_currentSnapshot == null) return;
        _currentSnapshot.IPerfServer = $"{result.ServerHost}:{result.ServerPort}";
        _currentSnapshot.SpeedDuration = result.DurationSeconds;
        _currentSnapshot.SpeedThreads = result.ParallelThreads;
        _currentSnapshot.IPerfBandwidthFormatted = result.BandwidthFormatted;
        _currentSnapshot.IPerfMaxFormatted = result.MaxBandwidthFormatted;
        _currentSnapshot.IPerfMinFormatted = result.MinBandwidthFormatted;
        _currentSnapshot.IPerfBandwidthMbps = result.BandwidthMbps;
        _currentSnapshot.IPerfMaxMbps = result.MaxBandwidthMbps;
        _currentSnapshot.IPerfMinMbps = result.MinBandwidthMbps;
        _currentSnapshot.IPerfStatus = result.StatusMessage;
    }

    // =========================================================================
    // IMPLEMENTAÇÃO NATIVA DO SERVIDOR .NET TCP
    // =========================================================================
    private void StartServerAction()
    {
        // The port comes from the numeric box at the moment of the click. A failure to start (for
        // example, port already in use) is shown in a dialog; success is reported through
        // ServerStateChanged.
        int port = (int)_numServerPort.Value;
        try
        {
            _speedServer.Start(port);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Falha ao iniciar servidor na porta {port}:\n\n{ex.Message}",
                "Erro no Servidor", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The measuring flag is lowered before stopping, so ticks that arrive during shutdown are
    /// ignored.
    /// </summary>
    private void StopServerAction()
    {
        _isServerMeasuring = false;
        try
        {
            _speedServer.Stop();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erro ao parar servidor:\n" + ex.Message, "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The only code that restyles the server badge and buttons. It runs for both start and stop
    /// and always clears any measurement in progress.
    /// </summary>
    private void OnSpeedServerStateChanged(bool isRunning, int port)
    {
        if (InvokeRequired) { BeginInvoke(() => OnSpeedServerStateChanged(isRunning, port)); return; }

        _isServerMeasuring = false;

        if (isRunning)
        {
            _lblServerStatusBadge.Text = $"🟢 ONLINE (PORTA {port})";
            _lblServerStatusBadge.BackColor = Color.FromArgb(6, 95, 70);
            _lblServerStatusBadge.ForeColor = Color.FromArgb(52, 211, 153);

            _btnStartServer.Enabled = false;
            _btnStopServer.Enabled = true;
            // The port box is locked while the server runs, so the displayed port always matches
            // the one in use.
            _numServerPort.Enabled = false;

            _cardServerLive.ValueText = "-----";
            _cardServerLive.Subtitle = "Aguardando conexões...";
            _cardServerLive.ValueColor = Color.FromArgb(148, 163, 184);

            _lblServerModeIndicator.Text = $"🟢 Servidor: Online ({port})";
            _lblServerModeIndicator.ForeColor = Color.FromArgb(52, 211, 153);
        }
        else
        {
            _lblServerStatusBadge.Text = "⚪ SERVIDOR PARADO";
            _lblServerStatusBadge.BackColor = Color.FromArgb(45, 55, 72);
            _lblServerStatusBadge.ForeColor = Color.FromArgb(203, 213, 225);

            _btnStartServer.Enabled = true;
            _btnStopServer.Enabled = false;
            _numServerPort.Enabled = true;

            _cardServerLive.ValueText = "-----";
            _cardServerLive.Subtitle = "Aguardando início de medição...";
            _cardServerLive.ValueColor = Color.FromArgb(148, 163, 184);

            _lblServerModeIndicator.Text = "⚪ Servidor: Parado";
            _lblServerModeIndicator.ForeColor = Color.FromArgb(148, 163, 184);
        }
    }

    /// <summary>
    /// Marks a measurement as active so the following progress ticks are allowed to update the live
    /// card.
    /// </summary>
    private void OnSpeedServerClientConnected(string clientEp, int threads, int duration)
    {
        if (InvokeRequired) { BeginInvoke(() => OnSpeedServerClientConnected(clientEp, threads, duration)); return; }

        _isServerMeasuring = true;
        _cardServerLive.ValueText = "RECEBENDO...";
        _cardServerLive.Subtitle = $"Cliente {clientEp} conectado ({duration}s, {threads} threads)";
        _cardServerLive.ValueColor = Color.FromArgb(250, 204, 21);
    }

    private void OnSpeedServerProgressTick(double instantMbps, int secondCount)
    {
        if (InvokeRequired) { BeginInvoke(() => OnSpeedServerProgressTick(instantMbps, secondCount)); return; }

        // Ticks are dropped unless a client is connected. Clearing the history or stopping the
        // server lowers the flag, which prevents stale ticks from repainting the card.
        if (!_isServerMeasuring) return;

        _cardServerLive.ValueText = SpeedTestResult.FormatBandwidth(instantMbps);
        _cardServerLive.ValueColor = Color.FromArgb(52, 211, 153);
        _cardServerLive.Subtitle = $"Recebendo fluxo contínuo (segundo {secondCount})...";
    }

    /// <summary>
    /// Ends the measurement, adds the session to the top of the history, resets the live card and
    /// shows the averages on the last-test card.
    /// </summary>
    private void OnSpeedServerTestFinished(SpeedServerSessionLog log)
    {
        if (InvokeRequired) { BeginInvoke(() => OnSpeedServerTestFinished(log)); return; }

        _isServerMeasuring = false;

        // The SubItems are added in the same order as the ListView columns: time, client endpoint,
        // duration, threads, average, max, min.
        var lvItem = new ListViewItem(log.Timestamp.ToString("HH:mm:ss"));
        lvItem.SubItems.Add(log.ClientEndpoint);
        lvItem.SubItems.Add($"{log.DurationSeconds}s");
        lvItem.SubItems.Add(log.ParallelThreads.ToString());
        lvItem.SubItems.Add(log.AvgFormatted);
        lvItem.SubItems.Add(log.MaxFormatted);
        lvItem.SubItems.Add(log.MinFormatted);

        _lvServerHistory.Items.Insert(0, lvItem);

        _cardServerLive.ValueText = "-----";
        _cardServerLive.Subtitle = "Aguardando nova conexão...";
        _cardServerLive.ValueColor = Color.FromArgb(148, 163, 184);

        _cardServerLast.ValueText = "Média: " + log.AvgFormatted;
        _cardServerLast.Subtitle = $"Máx: {log.MaxFormatted} | Mín: {log.MinFormatted} ({log.ClientEndpoint})";
        _cardServerLast.ValueColor = Color.FromArgb(74, 222, 128);

        SoundService.PlayIpAcquired();
    }

    private void OnSpeedServerLogMessage(string message)
    {
        if (InvokeRequired) { BeginInvoke(() => OnSpeedServerLogMessage(message)); return; }

        // Each line is stamped with local time as HH:mm:ss, such as "[14:05:09] message", and
        // appended with a newline.
        string line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        _txtServerLog.AppendText(line + Environment.NewLine);
    }

    /// <summary>
    /// Reads the physical IPv4 addresses. The first one becomes the primary address shown and
    /// copied; when there are several, the subtitle lists them all joined by bullets instead of
    /// naming the adapter.
    /// </summary>
    private void UpdateServerLocalIps()
    {
        var ips = NetworkMonitor.GetPhysicalIPv4Addresses();
        if (ips.Count > 0)
        {
            _primaryServerIp = ips[0].IPv4;
            string allIps = string.Join("  •  ", ips.Select(p => p.IPv4));
            _cardServerIps.ValueText = _primaryServerIp;
            _cardServerIps.Subtitle = ips.Count > 1 
                ? "Todos os IPs: " + allIps 
                : "Adaptador: " + ips[0].Name;
        }
        else
        {
            // With no physical address, the copy button falls back to loopback while the card
            // shows that no routable IP exists.
            _primaryServerIp = "127.0.0.1";
            _cardServerIps.ValueText = "Sem IP Roteável";
            _cardServerIps.Subtitle = "Conecte o servidor à rede física para obter um IP";
        }
    }

    // =========================================================================
    // AÇÕES DE CAPTURA E ARQUIVOS
    // =========================================================================
    private void CaptureEvidenceAction()
    {
        // A capture needs a snapshot, because every field of the evidence image and CSV row comes
        // from it.
        if (_currentSnapshot == null)
        {
            MessageBox.Show("Nenhum dado de rede detectado ainda para salvar como evidência.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Server, duration and threads come from the current controls, not from the last run. So a
        // capture records what is configured now.
        _currentSnapshot.IPerfServer = _txtSpeedServerHost.Text.Trim();
        _currentSnapshot.SpeedDuration = (int)_numSpeedDuration.Value;
        _currentSnapshot.SpeedThreads = (int)_numSpeedThreads.Value;

        // Only a successful last result supplies the bandwidth figures. Otherwise the card's
        // current text is recorded as-is (for example "Não executado" or "SERVIDOR OFFLINE") with
        // "---" for the peaks.
        if (_lastSpeedResult != null && _lastSpeedResult.Success)
        {
            _currentSnapshot.IPerfBandwidthFormatted = _lastSpeedResult.BandwidthFormatted;
            _currentSnapshot.IPerfMaxFormatted = _lastSpeedResult.MaxBandwidthFormatted;
            _currentSnapshot.IPerfMinFormatted = _lastSpeedResult.MinBandwidthFormatted;
            _currentSnapshot.IPerfBandwidthMbps = _lastSpeedResult.BandwidthMbps;
            _currentSnapshot.IPerfMaxMbps = _lastSpeedResult.MaxBandwidthMbps;
            _currentSnapshot.IPerfMinMbps = _lastSpeedResult.MinBandwidthMbps;
            _currentSnapshot.IPerfStatus = _lastSpeedResult.StatusMessage;
        }
        else
        {
            _currentSnapshot.IPerfBandwidthFormatted = _cardSpeedBandwidth.ValueText;
            _currentSnapshot.IPerfMaxFormatted = "---";
            _currentSnapshot.IPerfMinFormatted = "---";
            // Falls back to "Não testado" when no test has run in this session.
            _currentSnapshot.IPerfStatus = _lastSpeedResult?.StatusMessage ?? "Não testado";
        }

        string label = _txtPointLabel.Text.Trim();
        // EvidenceService gets this form, the enriched snapshot, the label and the stored ping
        // status, and reports success with the saved image path or a failure message.
        var result = EvidenceService.CaptureEvidence(this, _currentSnapshot, label, _currentPingStatus);

        if (result.Success)
        {
            // The counter and status line change only on success. A failure shows the service's
            // message and leaves the label untouched.
            _evidenceCount++;
            _lblEvidenceCount.Text = $"📸 Evidências salvas: {_evidenceCount}";
            _lblLastStatus.Text = "Salvo: " + Path.GetFileName(result.ImagePath) + " | CSV atualizado!";
            // The label is cleared only when the session toggle is on. Focus then returns to the
            // box either way, ready for the next point.
            if (_clearLabelAfterCapture) _txtPointLabel.Clear();
            _txtPointLabel.Focus();
        }
        else
        {
            MessageBox.Show(result.Message, "Erro na Captura", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenEvidenceFolder()
    {
        try {
            string folder = EvidenceService.GetEvidenceFolder();
            // UseShellExecute lets the shell open the folder path in the default file browser. Any
            // failure is shown in a dialog.
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        } catch (Exception ex) {
            MessageBox.Show("Falha ao abrir pasta: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenCsvInventory()
    {
        try {
            string csv = EvidenceService.GetCsvPath();
            // The file's existence is checked first, so an empty inventory gets an explanatory
            // message instead of a shell error.
            if (!File.Exists(csv)) {
                MessageBox.Show("Nenhum dado foi registrado no inventário CSV ainda. Capture uma evidência primeiro.", "Inventário Vazio", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Opened through the shell, so the program associated with CSV files opens it.
            Process.Start(new ProcessStartInfo { FileName = csv, UseShellExecute = true });
        } catch (Exception ex) {
            MessageBox.Show("Falha ao abrir arquivo CSV: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void RefreshAdaptersAction()
    {
        // Asks the monitor to rescan now. The combo and cards update later through the monitor's
        // events, while the server IP card is refreshed directly.
        _networkMonitor.RefreshNow();
        UpdateServerLocalIps();
        _lblLastStatus.Text = "Placas de rede atualizadas com sucesso.";
    }

    private void ShowAboutDialog()
    {
        // Static text only. Nothing in the dialog reads live state.
        MessageBox.Show(
            "SOLRELIO NETDETECT v2.0 (Pure .NET 9 Engine)\n\n" +
            "Ferramenta Nativa de Diagnóstico, Teste de Vazão TCP e Coleta de Evidências para Migração de Switches.\n\n" +
            "Atalhos Rápidos:\n" +
            "• [F1]: Alternar para Aba Cliente / Auditor de Ponto\n" +
            "• [F2]: Alternar para Aba Servidor de Teste (Core)\n" +
            "• [F12]: Capturar Evidência Completa (Foto PNG + CSV + Clipboard)\n" +
            "• [F9]: Executar Teste de Vazão Real (.NET Sockets)\n" +
            "• [F5]: Atualizar Placas de Rede\n" +
            "• [Esc]: Sair e Encerrar a Aplicação\n\n" +
            "Destaques:\n" +
            "• Motor de Medição 100% C# nativo (sem dependências de Cygwin ou arquivos externos)\n" +
            "• Suporte a múltiplas threads simultâneas e duração configurável pelo usuário\n" +
            "• Detecção em tempo real de Carrier e cálculo de Picos (Máx, Mín) e Média\n" +
            "• Servidor Core integrado para operar em notebooks ou servidores no data center\n" +
            "• Geração automática de inventário CSV estruturado",
            "Sobre o NetDetect", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Each recognised key runs its action, marks the event handled and returns, so only one action
    /// runs per key press. Other keys pass through to the focused control.
    /// </summary>
    private void MainForm_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.F1) { SwitchToTab(0); e.Handled = true; return; }
        if (e.KeyCode == Keys.F2) { SwitchToTab(1); e.Handled = true; return; }
        if (e.KeyCode == Keys.F12) { CaptureEvidenceAction(); e.Handled = true; return; }
        if (e.KeyCode == Keys.F9) {
            // F9 brings the client tab forward first so the cards the test updates are visible.
            if (_activeTabIndex != 0) SwitchToTab(0);
            RunSpeedTestAction();
            e.Handled = true;
            return;
        }
        if (e.KeyCode == Keys.F5) { RefreshAdaptersAction(); e.Handled = true; return; }
        // Esc closes the window, which runs MainForm_FormClosing.
        if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; }
    }

    /// <summary>
    /// Stops the client, then the server, monitor and ping service, disposing each in turn. Any
    /// exception is swallowed, and the finally block calls Environment.Exit(0), so the process ends
    /// with code 0 even if a shutdown step throws.
    /// </summary>
    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        try
        {
            _speedClient.CancelTest();
            _speedServer.Stop();
            _speedServer.Dispose();
            _networkMonitor.Stop();
            _networkMonitor.Dispose();
            _pingService.Stop();
            _pingService.Dispose();
        }
        catch { }
        finally
        {
            Environment.Exit(0);
        }
    }
}
