/*
 * Sets up the main window of a tool built around serial ports, stored USSD settings, SMS and a
 * phonebook of clients with payers and settlements. The constructor fills the designer controls
 * and loads settings, ports and the phonebook while isInitializing is true. It then adds entries
 * to the parameters menu and wires three WinForms timers; closing the window stops them and makes
 * one last backup. Layout methods work out button rows from the screen DPI and the group box
 * width. A phonebook context menu, with a right-click handler that selects the row under the
 * pointer, sends settlement, payer and number actions to the selected entry.
 */
using System.Text.Json;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO.Ports;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;

namespace FlexyUSSDWindows;

public partial class MainForm : Form
{
    /// <summary>
    /// In-memory list behind the phonebook ListView; it is read-only as a reference, so the list
    /// object is shared for the form's lifetime and only its contents change.
    /// </summary>
    private readonly List<PhonebookEntry> phonebookEntries = [];
    /// <summary>
    /// The three signal-bar controls are created here but only get their position, size and parent
    /// in ConfigureSignalBars.
    /// </summary>
    private readonly SignalBarsControl mobilisSignalBars = new();
    private readonly SignalBarsControl ooredooSignalBars = new();
    private readonly SignalBarsControl operatorCSignalBars = new();
    /// <summary>
    /// Extra column that ConfigurePhonebookPayerControls appends after the designer's phonebook
    /// columns.
    /// </summary>
    private readonly ColumnHeader phonebookOutstandingColumn = new();
    private Button djezzySoldButton;
    private Button djezzyActivButton;
    /// <summary>
    /// Starts at -1, a value no list index can have.
    /// </summary>
    private int editingPhonebookIndex = -1;
    /// <summary>
    /// Initial and maximum count are both 1, so only one caller at a time can hold each gate; a
    /// second WaitAsync waits until Release.
    /// </summary>
    private readonly SemaphoreSlim mobilisSoldCheckGate = new(1, 1);
    private readonly SemaphoreSlim smsInboxOperationGate = new(1, 1);
    /// <summary>
    /// Two minutes between ticks (120,000 ms); the interval is fixed here and the Tick handler is
    /// attached in the constructor.
    /// </summary>
    private readonly System.Windows.Forms.Timer smsArchiveMonitorTimer = new() { Interval = 120_000 };
    /// <summary>
    /// 15 * 60 * 1000 = 900,000 ms, so a backup is attempted every fifteen minutes once the timer
    /// is started.
    /// </summary>
    private readonly System.Windows.Forms.Timer automaticBackupTimer = new() { Interval = 15 * 60 * 1000 };
    /// <summary>
    /// 5 * 60 * 1000 = 300,000 ms, a check for automatic credit requests every five minutes.
    /// </summary>
    private readonly System.Windows.Forms.Timer automaticCreditTimer = new() { Interval = 5 * 60 * 1000 };
    /// <summary>
    /// Keys are compared with OrdinalIgnoreCase, so operator names that differ only in letter case
    /// share one entry.
    /// </summary>
    private readonly Dictionary<string, string> lastKnownSoldByOperator = new(StringComparer.OrdinalIgnoreCase);
    private UssdSettings ussdSettings;
    private bool isInitializing;
    private bool isSmsArchiveMonitorRunning;
    private bool isAutomaticCreditRequestRunning;
    private bool startupBalanceInitializationComplete;
    private bool isAdjustingPhonebookColumns;

    private IContainer components;
    private ComboBox portComboBox;
    private Button refreshButton;
    private Button detectPortButton;
    private Label portLabel;
    private Label operatorLabel;
    private ComboBox operatorComboBox;
    private Label mobilisSignalLabel;
    private Label ooredooSignalLabel;
    private Label operatorCSignalLabel;
    private Label soldCreditsLabel;
    private Label phoneLabel;
    private TextBox phoneTextBox;
    private Label pinLabel;
    private TextBox pinTextBox;
    private Label amountLabel;
    private TextBox amountTextBox;
    private Button sendButton;
    private Button ooredooOffersButton;
    private Button ooredoo1000Button;
    private Button ooredoo1500Button;
    private Button ooredoo2000Button;
    private Button ooredoo2500Button;
    private Button ooredoo500Button;
    private Button ooredoo1200Button;
    private Button mobilisSoldButton;
    private Button ooredooSoldButton;
    private Button mobilisFactureButton;
    private Button mobilisActivButton;
    private Button ooredooActivButton;
    private GroupBox connectionGroupBox;
    private GroupBox phonebookGroupBox;
    private TextBox nameTextBox;
    private TextBox payerTextBox;
    private Button addPhonebookButton;
    private ListView phonebookListBox;
    private ColumnHeader phonebookNameColumn;
    private ColumnHeader phonebookNumberColumn;
    private ColumnHeader phonebookLastAmountColumn;
    private ColumnHeader phonebookTotalSentColumn;
    private Button deletePhonebookButton;
    private Button editPhonebookButton;
    private TextBox searchPhonebookTextBox;
    private Button searchPhonebookButton;
    private Button sendSmsButton;
    private Button usePhonebookButton;
    private MenuStrip mainMenuStrip;
    private ToolStripMenuItem fileToolStripMenuItem;
    private ToolStripMenuItem exitToolStripMenuItem;
    private ToolStripMenuItem toolsToolStripMenuItem;
    private ToolStripMenuItem refreshPortsToolStripMenuItem;
    private ToolStripMenuItem autoDetectToolStripMenuItem;
    private ToolStripMenuItem ooredoo585MenuToolStripMenuItem;
    private ToolStripMenuItem parametersToolStripMenuItem;
    private ToolStripMenuItem configureUssdCommandsToolStripMenuItem;
    private ToolStripMenuItem importPhonebookDatToolStripMenuItem;
    private ToolStripMenuItem restorePhonebookBackupToolStripMenuItem;
    private ToolStripMenuItem phonebookBackupManagerToolStripMenuItem;
    private ToolStripMenuItem savePhonebookToolStripMenuItem;
    private ToolStripMenuItem exportPhonebookToolStripMenuItem;
    private ToolStripMenuItem readReceivedSmsToolStripMenuItem;
    private ToolStripMenuItem operationHistoryToolStripMenuItem;
    private ToolStripMenuItem payerMovementsToolStripMenuItem;
    private ToolStripMenuItem refreshAllSoldToolStripMenuItem;
    private ToolStripMenuItem refreshMobilisSoldToolStripMenuItem;
    private ToolStripMenuItem refreshOoredooSoldToolStripMenuItem;
    private ToolStripMenuItem helpToolStripMenuItem;
    private ToolStripMenuItem aboutToolStripMenuItem;

    public MainForm()
    {
        // This flag stays true until setup ends (and while an action selects its operator), so
        // handlers that check it can ignore the events raised while controls are being filled in,
        // such as the operator selection below.
        isInitializing = true;
        // Must run first: ConfigureSignalBars reads connectionGroupBox.BackColor and adds to its
        // Controls, and every later step uses designer controls.
        InitializeComponent();
        ConfigureSignalBars();
        ussdSettings = UssdSettingsStore.Load();
        // Re-fits the phonebook columns each time the list is resized, including resizes caused by
        // the form layout.
        phonebookListBox.SizeChanged += (_, _) => AutoAdjustPhonebookColumns();
        LoadAvailablePorts();
        // Selecting index 0 raises the combo box's selection events while isInitializing is still
        // true; the port and PIN for that operator are then set explicitly by the next two calls.
        operatorComboBox.SelectedIndex = 0;
        SetPortForSelectedOperator();
        SetPinForSelectedOperator();
        ConfigurePhonebookPayerControls();
        LoadPhonebook();
        ConfigurePhonebookSettlementMenu();
        // Cleared before Load is attached, so events raised once the form is shown are handled
        // normally.
        isInitializing = false;
        Load += MainForm_Load;
        FormClosed += (_, _) =>
        {
            // Stopping the timers first means no further tick can start after the window has
            // closed, before the final backup below.
            smsArchiveMonitorTimer.Stop();
            automaticBackupTimer.Stop();
            automaticCreditTimer.Stop();
            TryCreateAutomaticBackup();
        };
        smsArchiveMonitorTimer.Tick += smsArchiveMonitorTimer_Tick;
        automaticBackupTimer.Tick += (_, _) => TryCreateAutomaticBackup();
        // An async void lambda: the timer does not wait for the check to finish, so a slow check
        // can still be running when the next tick fires.
        automaticCreditTimer.Tick += async (_, _) => await CheckAutomaticCreditRequestsAsync();
        var backupMenuItem = new ToolStripMenuItem("Backup / Restore") { ToolTipText = "Sauvegarde automatique, export et import des données" };
        backupMenuItem.Click += (_, _) => ShowApplicationBackupDialog();
        // Insert puts each item ahead of the designer's items. Because both the payer item and the
        // client item use index 3, the client item pushes the payer item down to index 4, giving
        // the order backup, credit, sent SMS, clients, payers.
        parametersToolStripMenuItem.DropDownItems.Insert(0, backupMenuItem);
        var creditAutomationItem = new ToolStripMenuItem("Fournisseurs / crédit auto");
        creditAutomationItem.Click += (_, _) => ShowSupplierCreditSettingsDialog();
        parametersToolStripMenuItem.DropDownItems.Insert(1, creditAutomationItem);
        var sentSmsHistoryItem = new ToolStripMenuItem("SMS envoyés");
        sentSmsHistoryItem.Click += (_, _) => ShowSentSmsHistoryDialog();
        parametersToolStripMenuItem.DropDownItems.Insert(2, sentSmsHistoryItem);
        var payerListItem = new ToolStripMenuItem("Gestion des payeurs");
        payerListItem.Click += (_, _) => ShowPayerListDialog();
        parametersToolStripMenuItem.DropDownItems.Insert(3, payerListItem);
        var clientListItem = new ToolStripMenuItem("Gestion des clients");
        clientListItem.Click += (_, _) => ShowClientManagementDialog();
        parametersToolStripMenuItem.DropDownItems.Insert(3, clientListItem);
    }

    /// <summary>
    /// Places the three bars 184 pixels apart (157, 341, 525) on the same row, 65 by 40 pixels
    /// each, in unscaled design coordinates.
    /// </summary>
    private void ConfigureSignalBars()
    {
        mobilisSignalBars.Location = new Point(157, 134);
        ooredooSignalBars.Location = new Point(341, 134);
        operatorCSignalBars.Location = new Point(525, 134);
        mobilisSignalBars.Text = "MOBILIS";
        ooredooSignalBars.Text = "OOREDOO";
        operatorCSignalBars.Text = "DJEZZY";
        mobilisSignalBars.Size = new Size(65, 40);
        ooredooSignalBars.Size = new Size(65, 40);
        operatorCSignalBars.Size = new Size(65, 40);
        // Copies the group box colour so the bars blend into it; setting this before adding them
        // to the group box keeps them from showing a different background.
        mobilisSignalBars.BackColor = connectionGroupBox.BackColor;
        ooredooSignalBars.BackColor = connectionGroupBox.BackColor;
        operatorCSignalBars.BackColor = connectionGroupBox.BackColor;
        connectionGroupBox.Controls.Add(mobilisSignalBars);
        connectionGroupBox.Controls.Add(ooredooSignalBars);
        connectionGroupBox.Controls.Add(operatorCSignalBars);
    }

    /// <summary>
    /// Creates the six extra operator buttons, gives them a first position from the current row
    /// bottoms, attaches their click handlers and adds them to the connection group box. The final
    /// bounds, and the group box height, come from ArrangeUssdControls at the end, which re-places
    /// every button it receives plus djezzySoldButton. Example at 96 DPI: if the lower of the two
    /// activation buttons ends at 400, row1Top is 414, row2Top is 452 and the height set here is
    /// 452 + 30 + 12 = 494, before ArrangeUssdControls recomputes it.
    /// </summary>
    private void ConfigureDjezzyControls()
    {
        // Design sizes assume 96 DPI. For example, at 144 DPI dpiScale is 1.5, so Scale(14) gives
        // 21 pixels.
        // Mono's WinForms has no DeviceDpi; the screen DPI comes from a Graphics of the form.
        using var graphics = CreateGraphics();
        var dpiScale = graphics.DpiX / 96f;
        int Scale(int value) => (int)Math.Round(value * dpiScale);

        var row1Top = Math.Max(mobilisActivButton.Bottom, ooredooActivButton.Bottom) + Scale(14);
        var row2Top = row1Top + Scale(38);
        var operatorRowHeight = Scale(30);

        var djezzyFactureButton = CreateDjezzyButton("DJEZZY FACTURE", Scale(20), row1Top, Scale(170));
        var djezzyRechargeButton = CreateDjezzyButton("DJEZZY RECHARGE", Scale(200), row1Top, Scale(170));
        var djezzyBonusButton = CreateDjezzyButton("FLEXY BONUS *764#", Scale(380), row1Top, Scale(170));
        djezzySoldButton = CreateDjezzyButton("DJEZZY: N/A", Scale(20), row2Top, Scale(260));
        var djezzyVerificationButton = CreateDjezzyButton("DJEZZY VÉRIFICATION *762#", 290, 550, 260);
        djezzyActivButton = CreateDjezzyButton("DJEZZY ACTIV", Scale(20), Scale(590), Scale(170));
        // CreateDjezzyButton gives a flat white-on-navy look; these lines return the balance and
        // bill buttons to the system colours and fonts of the matching buttons so each row looks
        // alike.
        djezzySoldButton.UseVisualStyleBackColor = true;
        djezzySoldButton.BackColor = SystemColors.Control;
        djezzySoldButton.ForeColor = SystemColors.ControlText;
        djezzySoldButton.FlatStyle = FlatStyle.Standard;
        djezzySoldButton.Font = mobilisSoldButton.Font;
        djezzySoldButton.TextAlign = ContentAlignment.MiddleCenter;
        mobilisSoldButton.TextAlign = ContentAlignment.MiddleCenter;
        ooredooSoldButton.TextAlign = ContentAlignment.MiddleCenter;
        djezzyFactureButton.UseVisualStyleBackColor = true;
        djezzyFactureButton.BackColor = SystemColors.Control;
        djezzyFactureButton.ForeColor = SystemColors.ControlText;
        djezzyFactureButton.FlatStyle = FlatStyle.Standard;
        djezzyFactureButton.Font = mobilisFactureButton.Font;
        djezzyFactureButton.TextAlign = ContentAlignment.MiddleCenter;
        mobilisFactureButton.TextAlign = ContentAlignment.MiddleCenter;
        djezzyActivButton.Font = mobilisActivButton.Font;
        djezzyActivButton.TextAlign = ContentAlignment.MiddleCenter;
        mobilisActivButton.TextAlign = ContentAlignment.MiddleCenter;
        ooredooActivButton.TextAlign = ContentAlignment.MiddleCenter;
        djezzyVerificationButton.Left = Scale(290);
        djezzyVerificationButton.Top = row2Top;
        djezzyVerificationButton.Width = Scale(260);
        djezzyVerificationButton.Height = operatorRowHeight;
        // The chained assignment gives all four buttons the same scaled row height of 30.
        djezzyBonusButton.Height = djezzyRechargeButton.Height = djezzyFactureButton.Height = djezzySoldButton.Height = operatorRowHeight;
        connectionGroupBox.Height = row2Top + operatorRowHeight + Scale(12);

        // One handler object carries the scale factor and a reference back to this form for every
        // click handler attached below.
        var handlers = new DjezzyButtonHandlers { dpiScale = dpiScale, form = this };
        djezzyFactureButton.Click += handlers.DjezzyFactureButton_Click;
        djezzyRechargeButton.Click += handlers.DjezzyRechargeButton_Click;
        djezzyBonusButton.Click += handlers.FlexyBonusButton_Click;
        djezzySoldButton.Click += handlers.DjezzySoldButton_Click;
        djezzyVerificationButton.Click += handlers.DjezzyVerificationButton_Click;
        djezzyActivButton.Click += handlers.DjezzyActivButton_Click;

        connectionGroupBox.Controls.Add(djezzyFactureButton);
        connectionGroupBox.Controls.Add(djezzyRechargeButton);
        connectionGroupBox.Controls.Add(djezzyBonusButton);
        connectionGroupBox.Controls.Add(djezzySoldButton);
        connectionGroupBox.Controls.Add(djezzyVerificationButton);
        connectionGroupBox.Controls.Add(djezzyActivButton);
        ArrangeUssdControls(djezzyFactureButton, djezzyRechargeButton, djezzyBonusButton, djezzyVerificationButton, djezzyActivButton);
    }

    /// <summary>
    /// Lays the USSD buttons out in six rows across the group box: two halves, five equal cells,
    /// one cell plus two bill buttons, then three rows of thirds. Rows are 42 scaled pixels apart
    /// (10 gap + 32 height). Example: client width 600 at 96 DPI gives innerWidth 568, halves of
    /// 279, fifths of (568 - 40) / 5 = 105, bill buttons of (568 - 105 - 20) / 2 = 221 and thirds
    /// of 548 / 3 = 182. Integer division leaves the rounding pixels at the right edge.
    /// </summary>
    private void ArrangeUssdControls(Button djezzyFactureButton, Button djezzyRechargeButton, Button djezzyBonusButton, Button djezzyVerificationButton, Button djezzyActiv)
    {
        // Mono's WinForms has no DeviceDpi; the screen DPI comes from a Graphics of the form.
        using var graphics = CreateGraphics();
        var dpiScale = graphics.DpiX / 96f;
        int Scale(int value) => (int)Math.Round(value * dpiScale);

        var margin = Scale(16);
        var gap = Scale(10);
        var buttonHeight = Scale(32);
        var innerWidth = connectionGroupBox.ClientSize.Width - (margin * 2);
        // Stops when the client area is 32 scaled pixels wide or less, as in an unlaid-out or
        // collapsed box, so no button gets a zero or negative width.
        if (innerWidth <= 0) return;

        var standardRowDistance = gap + buttonHeight;
        // The first row starts at the higher of the two existing tops; every later row is offset
        // from it, so moving those two buttons moves the whole grid.
        var top = Math.Min(sendButton.Top, ooredooOffersButton.Top);
        var halfWidth = (innerWidth - gap) / 2;
        sendButton.SetBounds(margin, top, halfWidth, buttonHeight);
        ooredooOffersButton.SetBounds(margin + halfWidth + gap, top, halfWidth, buttonHeight);

        top += standardRowDistance;
        var ooredooButtons = new[] { ooredoo500Button, ooredoo1000Button, ooredoo1200Button, ooredoo1500Button, ooredoo2000Button };
        var ooredooWidth = (innerWidth - (gap * 4)) / 5;
        for (var index = 0; index < ooredooButtons.Length; index++)
            ooredooButtons[index].SetBounds(margin + index * (ooredooWidth + gap), top, ooredooWidth, buttonHeight);

        top += standardRowDistance;
        ooredoo2500Button.SetBounds(margin, top, ooredooWidth, buttonHeight);
        var factureWidth = (innerWidth - ooredooWidth - gap * 2) / 2;
        mobilisFactureButton.SetBounds(margin + ooredooWidth + gap, top, factureWidth, buttonHeight);
        djezzyFactureButton.SetBounds(margin + ooredooWidth + factureWidth + gap * 2, top, factureWidth, buttonHeight);

        top += standardRowDistance;
        // The same thirds width is reused by the last row, so the recharge, bonus and verification
        // buttons line up with the balance buttons above them.
        var soldWidth = (innerWidth - gap * 2) / 3;
        mobilisSoldButton.SetBounds(margin, top, soldWidth, buttonHeight);
        ooredooSoldButton.SetBounds(margin + soldWidth + gap, top, soldWidth, buttonHeight);
        djezzySoldButton.SetBounds(margin + (soldWidth + gap) * 2, top, soldWidth, buttonHeight);

        top += standardRowDistance;
        var activWidth = (innerWidth - gap * 2) / 3;
        mobilisActivButton.SetBounds(margin, top, activWidth, buttonHeight);
        ooredooActivButton.SetBounds(margin + activWidth + gap, top, activWidth, buttonHeight);
        djezzyActiv.SetBounds(margin + (activWidth + gap) * 2, top, activWidth, buttonHeight);

        top += standardRowDistance;
        djezzyRechargeButton.SetBounds(margin, top, soldWidth, buttonHeight);
        djezzyBonusButton.SetBounds(margin + soldWidth + gap, top, soldWidth, buttonHeight);
        djezzyVerificationButton.SetBounds(margin + (soldWidth + gap) * 2, top, soldWidth, buttonHeight);

        // The box grows or shrinks to end one margin below the last row, for example top + 5 * 42
        // + 32 + 16 at 96 DPI.
        connectionGroupBox.Height = djezzyVerificationButton.Bottom + margin;
    }

    /// <summary>
    /// Builds an unscaled 32-pixel-high flat button with a fixed bold 8.5-point font;
    /// UseVisualStyleBackColor is false so the custom back colour is actually drawn.
    /// </summary>
    private static Button CreateDjezzyButton(string text, int left, int top, int width)
    {
        return new Button
        {
            Text = text,
            Left = left,
            Top = top,
            Width = width,
            Height = 32,
            BackColor = Color.MidnightBlue,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            UseVisualStyleBackColor = false
        };
    }

    /// <summary>
    /// Builds the right-click menu once and attaches it to the phonebook list. Every action reads
    /// the selected entry when it is clicked, not when the menu was built.
    /// </summary>
    private void ConfigurePhonebookSettlementMenu()
    {
        var phonebookMenu = new ContextMenuStrip();
        var settlementItem = new ToolStripMenuItem("Règlement total du client...");
        var depositItem = new ToolStripMenuItem("Ajouter un versement client...");
        var attachPayerItem = new ToolStripMenuItem("Attacher à un payeur...");
        var detachPayerItem = new ToolStripMenuItem("Détacher du payeur");
        var chooseNumberItem = new ToolStripMenuItem("Choisir un numéro...");
        var managementItem = new ToolStripMenuItem("Gestion des règlements clients et payeurs");

        settlementItem.Click += (_, _) => AddSettlementForSelectedClient("REGLEMENT");
        depositItem.Click += (_, _) => AddSettlementForSelectedClient("VERSEMENT");
        attachPayerItem.Click += (_, _) => AttachSelectedClientToPayer();
        detachPayerItem.Click += (_, _) => DetachSelectedClientFromPayer();
        chooseNumberItem.Click += (_, _) => ChooseNumberForSelectedClient();
        managementItem.Click += (_, _) => ShowSettlementManagementDialog();
        // Re-evaluated on every opening: with no selected entry every client action is off. Detach
        // also needs a non-blank Payer, and choosing a number needs more than one number, so a
        // one-number client cannot open that dialog.
        phonebookMenu.Opening += (_, _) =>
        {
            var selected = GetSelectedPhonebookEntry() is not null;
            settlementItem.Enabled = selected;
            depositItem.Enabled = selected;
            attachPayerItem.Enabled = selected;
            detachPayerItem.Enabled = selected && !string.IsNullOrWhiteSpace(GetSelectedPhonebookEntry()?.Payer);
            chooseNumberItem.Enabled = selected && GetClientPhoneNumbers(GetSelectedPhonebookEntry()).Count > 1;
        };

        phonebookMenu.Items.Add(settlementItem);
        phonebookMenu.Items.Add(depositItem);
        phonebookMenu.Items.Add(new ToolStripSeparator());
        phonebookMenu.Items.Add(chooseNumberItem);
        phonebookMenu.Items.Add(new ToolStripSeparator());
        phonebookMenu.Items.Add(attachPayerItem);
        phonebookMenu.Items.Add(detachPayerItem);
        phonebookMenu.Items.Add(new ToolStripSeparator());
        phonebookMenu.Items.Add(managementItem);

        phonebookListBox.ContextMenuStrip = phonebookMenu;
        // The MouseDown handler runs before the menu opens, so the Opening check above sees the
        // row that was right-clicked.
        phonebookListBox.MouseDown += phonebookListBox_MouseDown;
    }

    /// <summary>
    /// Shows a modal list of the selected client's numbers and copies the chosen one into the phone
    /// box. Closing with the window button returns Cancel and leaves the box unchanged.
    /// </summary>
    private void ChooseNumberForSelectedClient()
    {
        var entry = GetSelectedPhonebookEntry();
        var numbers = GetClientPhoneNumbers(entry);
        // Returns without a dialog when nothing is selected or the client has no numbers, so the
        // combo box below always has an item at index 0.
        if (entry is null || numbers.Count == 0) return;

        using var dialog = new Form
        {
            Text = "Choisir le numéro - " + entry.Name,
            ClientSize = new Size(390, 125),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false
        };
        // DropDownList lets the user only pick one of the listed numbers, not type a new one.
        var numberCombo = new ComboBox { Left = 14, Top = 18, Width = 362, DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var number in numbers) numberCombo.Items.Add(number);
        numberCombo.SelectedIndex = 0;
        var useButton = new Button { Left = 276, Top = 66, Width = 100, Text = "Utiliser", DialogResult = DialogResult.OK };
        dialog.Controls.Add(numberCombo);
        dialog.Controls.Add(useButton);
        dialog.AcceptButton = useButton;
        if (dialog.ShowDialog(this) == DialogResult.OK)
            phoneTextBox.Text = numberCombo.SelectedItem?.ToString() ?? entry.PhoneNumber;
    }

    /// <summary>
    /// The payer box is read-only and only shows the linked payer; the new outstanding column goes
    /// after the columns created by the designer, so it is the last column.
    /// </summary>
    private void ConfigurePhonebookPayerControls()
    {
        SetPlaceholder(payerTextBox, "Payeur associé — clic droit sur le client pour attacher");
        payerTextBox.ReadOnly = true;
        phonebookOutstandingColumn.Text = "Reste à payer";
        phonebookOutstandingColumn.Width = 115;
        phonebookListBox.Columns.Add(phonebookOutstandingColumn);
    }

    private void RefreshDeclaredPayerSuggestions()
    {
    }

    /// <summary>
    /// Only a right click on an actual row changes the selection; a right click on empty space
    /// keeps the earlier selection for the menu.
    /// </summary>
    private void phonebookListBox_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right) return;
        var item = phonebookListBox.HitTest(e.Location).Item;
        if (item is null) return;

        // Le clic droit cible le client réellement pointé.
        phonebookListBox.SelectedItems.Clear();
        item.Selected = true;
        item.Focused = true;
    }

}
