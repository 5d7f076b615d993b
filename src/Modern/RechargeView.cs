/*
 * Écran Recharge de l'interface moderne. La carte « Nouvelle recharge » prend le numéro (l'opérateur
 * en est déduit, la fiche du carnet donne le nom, le payeur, le reste à payer et l'offre habituelle),
 * l'opérateur, le montant avec les montants rapides et les frais, et le PIN ; « Envoyer » suit le
 * transfert classique : confirmation, contrôle du solde de la SIM, envoi USSD, SMS de confirmation
 * MOBILIS, enregistrement, réponse de l'opérateur, paiement et SMS au payeur. La carte « Commandes
 * opérateur » porte les dix commandes, la carte « Puces » le port, le signal et le solde de chaque SIM.
 * Les réglages USSD sont relus avant chaque opération et un seul échange modem a lieu à la fois.
 */
using System.Globalization;

namespace FlexyUSSDWindows.Modern;

internal sealed class RechargeView : UserControl
{
    private const string Mobilis = UssdGateway.Mobilis, Ooredoo = UssdGateway.Ooredoo, Djezzy = UssdGateway.Djezzy;

    /// <summary>
    /// Shared by every RechargeView: under Mono a serial port is not exclusive, and a theme toggle
    /// builds a new view while the old one's exchange may still be running.
    /// </summary>
    private static readonly SemaphoreSlim ModemGate = new(1, 1);

    private readonly bool performInitialRefresh;
    private readonly Dictionary<string, decimal?> balances = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Label Port, Label Signal, Label Balance, Label Info)> sims = new(StringComparer.OrdinalIgnoreCase);
    private List<PhonebookEntry> clients = new();
    private List<ClientOperationEntry> operations = new();
    private List<PayerPaymentEntry> payments = new();
    private PhonebookEntry? client;
    private PhonebookActions.UsualOffer? usual;
    private bool onScreen;
    private bool refreshStarted;
    /// <summary>A send or command of this screen is between its validation and its end.</summary>
    private bool actionRunning;

    private TextBox phoneBox = null!;
    private TextBox amountBox = null!;
    private TextBox pinBox = null!;
    private SegmentedSelector operatorSelector = null!;
    private Label numberLabel = null!;
    private Label portLabel = null!;
    private Label clientLabel = null!;
    private Label clientDetail = null!;
    private Label usualLabel = null!;
    private Label feeLabel = null!;
    private Panel quickHost = null!;
    private CheckBox payerSmsBox = null!;

    public event EventHandler<string>? StatusChanged;
    public event EventHandler<string>? SummaryChanged;

    /// <summary>Everything a validated operation needs; Amount is the invariant text sent in the USSD.</summary>
    private sealed record Target(UssdSettings Settings, string Port, string Phone, string Pin, string Amount);

    public RechargeView(bool performInitialRefresh)
    {
        this.performInitialRefresh = performInitialRefresh;
        Dock = DockStyle.Fill;
        BackColor = ModernTheme.PageBackground;
        Padding = new Padding(24);
        Font = ModernTheme.Body;
        var columns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380));
        columns.RowStyles.Add(new RowStyle(SizeType.Absolute, 436));
        columns.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        columns.Controls.Add(BuildRechargeCard(), 0, 0);
        columns.Controls.Add(BuildCommands(), 0, 1);
        var simCard = BuildSimCard();
        columns.Controls.Add(simCard, 1, 0);
        columns.SetRowSpan(simCard, 2);
        Controls.Add(columns);
        OnOperatorChanged();
        OnPhoneChanged();
    }

    private string SelectedOperator => UssdGateway.Operators[operatorSelector.SelectedIndex];

    // ------------------------------------------------------------------ mise en page

    private Control BuildRechargeCard()
    {
        var card = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 20, 20), Title = "Nouvelle recharge", Hint = "numéro, opérateur, montant", Padding = new Padding(16, 44, 16, 16) };
        var operatorCaption = ModernUi.CreateCaption("Opérateur", 0, 50);
        var phoneField = ModernUi.CreateField(out phoneBox, 360, "Numéro du client (06, 05, 07…)", 42, ModernTheme.Input);
        phoneField.Location = new Point(16, 72);
        phoneBox.TextChanged += (_, _) => OnPhoneChanged();
        operatorSelector = new SegmentedSelector { Height = 42, Top = 72 };
        foreach (var op in UssdGateway.Operators) operatorSelector.AddSegment(op, ModernUi.OperatorColor(op));
        operatorSelector.SelectionChanged += (_, _) => OnOperatorChanged();
        numberLabel = ModernUi.CreateText(string.Empty, 16, 120, 360, ModernTheme.Small, ModernTheme.TextMuted);
        portLabel = ModernUi.CreateText(string.Empty, 0, 120, 360, ModernTheme.Small, ModernTheme.TextMuted);
        clientLabel = ModernUi.CreateText(string.Empty, 16, 148, 700, ModernTheme.BodyStrong);
        clientDetail = ModernUi.CreateText(string.Empty, 16, 172, 700, ModernTheme.Small, ModernTheme.TextSecondary);
        usualLabel = ModernUi.CreateText(string.Empty, 16, 192, 700, ModernTheme.Small, ModernTheme.AccentDark);
        var pinCaption = ModernUi.CreateCaption("PIN", 0, 222);
        var amountField = ModernUi.CreateField(out amountBox, 360, "Montant en DA", 42, ModernTheme.Input);
        amountField.Location = new Point(16, 244);
        amountBox.TextChanged += (_, _) => UpdateFee();
        var pinField = ModernUi.CreateField(out pinBox, 200, "PIN", 42, ModernTheme.Input);
        pinField.Top = 244;
        pinBox.UseSystemPasswordChar = true;
        quickHost = new Panel { Location = new Point(16, 294), Size = new Size(700, 36), BackColor = ModernTheme.Surface };
        quickHost.Resize += (_, _) => LayoutQuickAmounts();
        feeLabel = ModernUi.CreateText(string.Empty, 16, 346, 420, ModernTheme.SmallStrong, ModernTheme.TextSecondary);
        payerSmsBox = PayerThanksSms.CreateSendOption(16, 370);
        var send = ModernUi.CreateButton("ENVOYER", 230, IconKind.ArrowRight, true, height: 46);
        send.Top = 344;
        send.Click += async (_, _) => await SendAsync();
        card.Controls.AddRange(new Control[]
        {
            ModernUi.CreateCaption("Numéro du client", 16, 50), operatorCaption, phoneField, operatorSelector, numberLabel, portLabel,
            clientLabel, clientDetail, usualLabel, ModernUi.CreateCaption("Montant (DA)", 16, 222), pinCaption, amountField, pinField,
            quickHost, feeLabel, payerSmsBox, send
        });
        card.Resize += (_, _) =>
        {
            var inner = card.Width - 32;
            var half = (inner - 16) / 2;
            phoneField.Width = amountField.Width = half;
            operatorSelector.Left = operatorCaption.Left = portLabel.Left = pinField.Left = pinCaption.Left = 32 + half;
            operatorSelector.Width = pinField.Width = inner - half - 16;
            clientLabel.Width = clientDetail.Width = usualLabel.Width = quickHost.Width = inner;
            send.Left = card.Width - 16 - send.Width;
        };
        return card;
    }

    private Control BuildCommands()
    {
        FlatActionButton Command(string op, bool activation, Func<Task> action)
        {
            var color = ModernUi.OperatorColor(op);
            var button = new FlatActionButton { Accented = color, Filled = activation, FillColor = color };
            button.Click += async (_, _) => await action();
            return button;
        }

        return new OperatorCommandsPanel(
            Command(Mobilis, false, () => TransferAsync(Mobilis, "MOBILIS Facture", t => UssdGateway.BuildTransferUssd(t.Settings, Mobilis, t.Phone, t.Pin, t.Amount))),
            Command(Ooredoo, false, OoredooOffersAsync),
            Command(Ooredoo, false, () => CommandAsync(Ooredoo, "OOREDOO 10 transactions", false, t => UssdGateway.ApplyTemplate(t.Settings.OoredooTransactionsTemplate, null, t.Pin, null, null), menu: true)),
            Command(Djezzy, false, () => TransferAsync(Djezzy, "DJEZZY Facture", t => UssdGateway.ApplyTemplate(t.Settings.DjezzyFactureTemplate, t.Phone, t.Pin, t.Amount, null))),
            Command(Djezzy, false, () => TransferAsync(Djezzy, "DJEZZY Recharge", t => UssdGateway.BuildTransferUssd(t.Settings, Djezzy, t.Phone, t.Pin, t.Amount))),
            Command(Djezzy, false, () => CommandAsync(Djezzy, "DJEZZY Flexy Bonus", false, t => UssdGateway.ApplyTemplate(t.Settings.DjezzyBonusTemplate, null, t.Pin, null, null))),
            Command(Djezzy, false, () => CommandAsync(Djezzy, "DJEZZY Vérification", false, t => UssdGateway.ApplyTemplate(t.Settings.DjezzyVerificationTemplate, null, t.Pin, null, null))),
            Command(Mobilis, true, () => TransferAsync(Mobilis, "MOBILIS ACTIV", t => UssdGateway.ApplyTemplate(t.Settings.MobilisActivTemplate, t.Phone, t.Pin, t.Amount, null, t.Settings.MobilisFournisseurCode))),
            Command(Ooredoo, true, OoredooActivationAsync),
            Command(Djezzy, true, () => CommandAsync(Djezzy, "DJEZZY ACTIV", true, t => UssdGateway.ApplyTemplate(t.Settings.DjezzyActivTemplate, t.Phone, t.Pin, null, null))));
    }

    private Control BuildSimCard()
    {
        var card = new CardPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, Title = "Puces", Hint = "port · signal · solde SIM", Padding = new Padding(16, 44, 16, 16) };
        var rows = new List<CardPanel>();
        foreach (var op in UssdGateway.Operators)
        {
            var color = ModernUi.OperatorColor(op);
            var row = new CardPanel { CornerRadius = 10, CardColor = ModernTheme.SurfaceMuted, OuterColor = ModernTheme.Surface, Padding = Padding.Empty };
            var refresh = new LinkAction { Text = "Actualiser", Location = new Point(250, 14) };
            refresh.Click += async (_, _) => await UseModemAsync(false, async () => { Status("Lecture du solde " + op + "…"); await ReadBalanceAsync(UssdSettingsStore.Load(), op, PinFor(op)); });
            var balance = ModernUi.CreateText("—", 120, 44, 208, ModernTheme.CompactAmount, color);
            balance.TextAlign = ContentAlignment.MiddleRight;
            balance.Height = 36;
            var info = ModernUi.CreateText("solde non lu", 120, 82, 208, ModernTheme.Tiny, ModernTheme.TextMuted);
            info.TextAlign = ContentAlignment.MiddleRight;
            var entry = (Port: ModernUi.CreateText("—", 16, 42, 200, ModernTheme.Small, ModernTheme.TextSecondary),
                Signal: ModernUi.CreateText("—", 16, 64, 200, ModernTheme.Small, ModernTheme.TextMuted), Balance: balance, Info: info);
            sims[op] = entry;
            row.Controls.AddRange(new Control[] { new Panel { Location = new Point(16, 19), Size = new Size(8, 8), BackColor = color }, ModernUi.CreateText(op, 32, 12, 0, ModernTheme.SmallStrong, color), refresh, entry.Port, entry.Signal, balance, info });
            foreach (Control control in row.Controls) if (control is Label) control.BackColor = ModernTheme.SurfaceMuted;
            row.Resize += (_, _) =>
            {
                refresh.Left = row.Width - 16 - refresh.Width;
                balance.Left = info.Left = row.Width - 16 - balance.Width;
                balance.Top = Math.Max(44, row.Height / 2 - 12);
                info.Top = balance.Bottom + 2;
            };
            rows.Add(row);
            card.Controls.Add(row);
        }
        card.Resize += (_, _) =>
        {
            var height = Math.Max(110, (card.Height - 52 - 16 - 24) / rows.Count);
            for (var index = 0; index < rows.Count; index++) rows[index].SetBounds(16, 52 + index * (height + 12), card.Width - 32, height);
        };
        return card;
    }

    private void LayoutQuickAmounts()
    {
        var count = quickHost.Controls.Count;
        var width = count == 0 ? 0 : (quickHost.Width - (count - 1) * 8) / count;
        for (var index = 0; index < count; index++) quickHost.Controls[index].SetBounds(index * (width + 8), 0, width, 36);
    }

    // ------------------------------------------------------------------ affichage

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        OnShown();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        OnShown();
    }

    /// <summary>
    /// Each time the screen comes into view the stores and quick amounts are reread (other screens
    /// write them); the first time, the ports, signals and balances are read unless the view was
    /// rebuilt by a theme toggle.
    /// </summary>
    private void OnShown()
    {
        if (!Visible || !IsHandleCreated)
        {
            onScreen = false;
            return;
        }
        if (onScreen) return;
        onScreen = true;
        ReloadData();
        OnPhoneChanged();
        ShowPort();
        foreach (var old in quickHost.Controls.Cast<Control>().ToList()) old.Dispose();
        foreach (var value in QuickAmountsStore.Load())
        {
            var button = ModernUi.CreateButton(value.ToString("N0", ModernUi.French), 80, height: 36);
            button.Click += (_, _) => amountBox.Text = value.ToString(CultureInfo.InvariantCulture);
            quickHost.Controls.Add(button);
        }
        LayoutQuickAmounts();
        if (performInitialRefresh && !refreshStarted)
        {
            refreshStarted = true;
            BeginInvoke(new Action(() => _ = RefreshAsync()));
        }
    }

    private void ReloadData()
    {
        clients = PhonebookStore.Load();
        operations = ClientOperationStore.Load();
        payments = PayerPaymentStore.Load();
    }

    private void OnPhoneChanged()
    {
        var digits = ModernUi.Digits(phoneBox.Text);
        var op = UssdGateway.OperatorFromPhoneNumber(digits);
        if (op != null) SelectOperator(op);
        numberLabel.Text = digits.Length == 0 ? "06 MOBILIS · 05 OOREDOO · 07 DJEZZY" : ModernUi.DescribeOperator(digits);
        var key = ModernUi.Comparable(digits);
        client = key.Length < 9 ? null : clients.FirstOrDefault(entry => ModernUi.ClientNumbers(entry).Any(number => ModernUi.Comparable(number) == key));
        usual = PhonebookActions.FindUsualOffer(client, operations);
        clientLabel.Text = client is not null ? client.Name : digits.Length == 0 ? "Aucun numéro saisi" : "Client comptoir (numéro absent du carnet)";
        clientDetail.Text = client is null ? string.Empty
            : $"Payeur : {(string.IsNullOrWhiteSpace(client.Payer) ? "—" : client.Payer)}   ·   Reste à payer : {ModernUi.MoneyDa(ModernUi.Outstanding(client, operations, payments))}";
        usualLabel.Text = usual is null ? string.Empty : "Offre habituelle : " + usual;
        // Le SMS de remerciement ne concerne qu'un client rattaché à un payeur.
        payerSmsBox.Visible = !string.IsNullOrWhiteSpace(client?.Payer);
        UpdateFee();
    }

    private void UpdateFee()
    {
        var valid = ModernUi.TryParseStrictAmount(amountBox.Text, out var amount) && amount > 0;
        var fee = RechargePricing.Fee(amount, client?.RechargeFeeExempt == true);
        feeLabel.Text = valid ? $"Frais {ModernUi.MoneyDa(fee)}   ·   Total à payer {ModernUi.MoneyDa(amount + fee)}" : "Frais : 10 DA par tranche de 1 000 DA";
    }

    private void SelectOperator(string op) => operatorSelector.Select(Array.IndexOf(UssdGateway.Operators, op));

    private void OnOperatorChanged()
    {
        pinBox.Text = UssdGateway.DefaultPin(SelectedOperator);
        ShowPort();
    }

    private void ShowPort()
    {
        var op = SelectedOperator;
        var settings = UssdSettingsStore.Load();
        var port = UssdGateway.PreferredPort(settings, op);
        portLabel.Text = "Puce " + op + " · " + (UssdGateway.UsesAdb(settings, op) ? "téléphone Android (ADB)" : string.IsNullOrWhiteSpace(port) ? "port non configuré" : "port " + port);
    }

    private string PinFor(string op) => op == SelectedOperator && pinBox.Text.Trim().Length > 0 ? pinBox.Text.Trim() : UssdGateway.DefaultPin(op);

    private void Status(string text)
    {
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(new Action<string>(Status), text);
        else StatusChanged?.Invoke(this, text);
    }

    private void Warn(string title, string message)
    {
        Status(message.Split('\n')[0].Trim());
        if (!IsDisposed) OperatorDialogs.ShowWarning(this, title, message);
    }

    private void SetBalance(string op, decimal? balance, string info)
    {
        if (IsDisposed) return;
        balances[op] = balance;
        sims[op].Balance.Text = balance.HasValue ? ModernUi.MoneyDa(balance.Value) : "—";
        sims[op].Info.Text = info;
        SummaryChanged?.Invoke(this, string.Join(" · ", UssdGateway.Operators.Select(name => name + " " + (balances.TryGetValue(name, out var value) && value.HasValue ? ModernUi.MoneyDa(value.Value) : "—"))));
    }

    // ------------------------------------------------------------------ modem : ports, signaux, soldes

    /// <summary>
    /// Runs work alone on the modems. A user action waits for the exchange in progress; a refresh
    /// or a detection is dropped when the modems are busy.
    /// </summary>
    private async Task UseModemAsync(bool wait, Func<Task> work)
    {
        if (ModemGate.CurrentCount == 0)
        {
            Status(wait ? "En attente du modem : une autre opération est en cours…" : "Modem occupé : réessayez après l'opération en cours.");
            if (!wait) return;
        }
        await ModemGate.WaitAsync();
        try
        {
            if (!IsDisposed) await work();
        }
        catch (Exception exception)
        {
            Warn("Modem", "Échec : " + exception.Message);
        }
        finally
        {
            ModemGate.Release();
        }
    }

    public void RefreshAllBalances() => _ = RefreshAsync();

    internal Task RefreshAsync() => UseModemAsync(false, () => RefreshSimsAsync(readBalances: true));

    /// <summary>Port presence and signal of each SIM, then its balance when asked (classic order MOBILIS, OOREDOO, DJEZZY).</summary>
    private async Task RefreshSimsAsync(bool readBalances)
    {
        var settings = UssdSettingsStore.Load();
        var ports = await UssdGateway.ListPortsAsync();
        foreach (var op in UssdGateway.Operators)
        {
            if (IsDisposed) return;
            var port = UssdGateway.PreferredPort(settings, op);
            var sim = sims[op];
            sim.Port.Text = string.IsNullOrWhiteSpace(port) ? "Port non configuré" : "Port " + port;
            if (UssdGateway.UsesAdb(settings, op))
            {
                var connected = await Task.Run(() => AndroidAdbService.TryGetConnectedDevice(settings.DjezzyAdbDeviceSerial, out _, out _));
                sim.Signal.Text = connected ? "ADB connecté" : "ADB non connecté";
                SetBalance(op, null, "téléphone Android");
                continue;
            }
            if (!ports.Contains(port, StringComparer.OrdinalIgnoreCase))
            {
                sim.Signal.Text = "Port introuvable (Détection)";
                SetBalance(op, null, "solde non lu");
                continue;
            }
            Status("Signal " + op + "…");
            var (bars, dbm) = await UssdGateway.GetSignalAsync(port);
            if (IsDisposed) return;
            sim.Signal.Text = dbm is null ? "Aucun signal" : "Signal " + new string('▮', bars) + new string('▯', 5 - bars) + "  " + dbm;
            if (readBalances)
            {
                Status("Lecture du solde " + op + "…");
                await ReadBalanceAsync(settings, op, PinFor(op));
            }
        }
        Status(readBalances ? "Soldes actualisés" : "Ports et signaux vérifiés");
    }

    /// <summary>Reads one SIM balance (MOBILIS by SMS, the others from the USSD reply) and shows it; never throws.</summary>
    private async Task<(decimal? Balance, string Info)> ReadBalanceAsync(UssdSettings settings, string op, string pin)
    {
        var port = UssdGateway.PreferredPort(settings, op);
        var ussd = UssdGateway.BuildBalanceUssd(settings, op, pin);
        decimal? balance = null;
        string info;
        if (UssdGateway.UsesAdb(settings, op)) info = "téléphone Android";
        else if (ussd is null) info = "code solde non configuré";
        else
        {
            try
            {
                if (op == Mobilis) balance = (await MobilisSms.FetchBalanceAsync(port, ussd, Status))?.Gts;
                else if (ModernUi.TryParseStrictAmount(UssdGateway.ExtractAmount(UssdGateway.CleanResponse(await UssdGateway.SendMenuCommandAsync(port, ussd))), out var value)) balance = value;
                info = balance.HasValue ? port + " · actualisé à " + DateTime.Now.ToString("HH:mm") : "solde illisible";
            }
            catch (Exception exception)
            {
                info = exception.Message;
            }
        }
        SetBalance(op, balance, info);
        return (balance, info);
    }

    public void DetectPorts() => _ = DetectPortsAsync();

    /// <summary>Classic DetectPortAndSignalAsync: each operator's detected port (and the ADB serial) is saved to the settings.</summary>
    internal Task DetectPortsAsync() => UseModemAsync(false, async () =>
    {
        Status("Détection des ports…");
        var ports = await UssdGateway.ListPortsAsync();
        var settings = UssdSettingsStore.Load();
        var serial = string.Empty;
        var adb = await Task.Run(() => AndroidAdbService.TryGetConnectedDevice(settings.DjezzyAdbDeviceSerial, out serial, out _));
        if (IsDisposed) return;
        if (ports.Count == 0 && !adb)
        {
            Warn("Détection", "Aucun port série ni téléphone ADB détecté.");
            return;
        }
        var detected = await UssdGateway.DetectOperatorPortsAsync(ports);
        if (IsDisposed) return;
        var changed = false;
        foreach (var pair in detected)
        {
            var current = pair.Key == Mobilis ? settings.MobilisPort : pair.Key == Ooredoo ? settings.OoredooPort : settings.DjezzyPort;
            if (string.Equals(current, pair.Value, StringComparison.OrdinalIgnoreCase)) continue;
            if (pair.Key == Mobilis) settings.MobilisPort = pair.Value;
            else if (pair.Key == Ooredoo) settings.OoredooPort = pair.Value;
            else settings.DjezzyPort = pair.Value;
            changed = true;
        }
        if (adb && settings.DjezzyUseAdb && !string.Equals(settings.DjezzyAdbDeviceSerial, serial, StringComparison.OrdinalIgnoreCase))
        {
            settings.DjezzyAdbDeviceSerial = serial;
            changed = true;
        }
        if (changed) UssdSettingsStore.Save(settings);
        ShowPort();
        await RefreshSimsAsync(readBalances: false);
        Status(detected.Count == 0 ? "Aucun modem reconnu sur " + ports.Count + " port(s)" : "Détection : " + string.Join(" · ", detected.Select(pair => pair.Key + " → " + pair.Value)));
    });

    public void ResetPorts() => _ = ResetPortsAsync();

    internal async Task ResetPortsAsync()
    {
        foreach (var sim in sims.Values) sim.Port.Text = sim.Signal.Text = "…";
        await Task.Delay(250);
        if (!IsDisposed) await DetectPortsAsync();
    }

    public void Prefill(string phoneNumber)
    {
        ReloadData();
        phoneBox.Text = ModernUi.Digits(phoneNumber);
        OnPhoneChanged();
        amountBox.Focus();
    }

    // ------------------------------------------------------------------ opérations

    /// <summary>
    /// Runs one send or command of the screen, its operator selected; refused (with a message)
    /// while another one of this screen is still running.
    /// </summary>
    private async Task ActAsync(string op, Func<Task> action)
    {
        if (actionRunning)
        {
            Warn("Recharge", "Une opération est déjà en cours sur cet écran.");
            return;
        }
        actionRunning = true;
        SelectOperator(op);
        try
        {
            await action();
        }
        finally
        {
            actionRunning = false;
        }
    }

    /// <summary>
    /// Validates the fields for op with freshly read settings; a mistake is answered with a
    /// message and gives null, so nothing is sent.
    /// </summary>
    private async Task<Target?> PrepareAsync(string op, string title, bool needPhone, bool needAmount)
    {
        var settings = UssdSettingsStore.Load();
        var phone = ModernUi.Digits(phoneBox.Text);
        var pin = pinBox.Text.Trim();
        var amount = 0m;
        var problem = needPhone && phone.Length == 0 ? "Saisissez le numéro du client."
            : needAmount && !(ModernUi.TryParseStrictAmount(amountBox.Text, out amount) && amount > 0) ? "Saisissez un montant valide, en DA."
            : pin.Length == 0 ? "Saisissez le PIN " + op + "."
            : null;
        if (problem != null)
        {
            Warn(title, problem);
            return null;
        }
        var port = UssdGateway.PreferredPort(settings, op);
        if (UssdGateway.UsesAdb(settings, op))
        {
            var reason = string.Empty;
            if (!await Task.Run(() => AndroidAdbService.TryGetConnectedDevice(settings.DjezzyAdbDeviceSerial, out _, out reason)))
            {
                Warn(title, "Téléphone DJEZZY non connecté : " + reason);
                return null;
            }
        }
        else if (string.IsNullOrWhiteSpace(port) || !(await UssdGateway.ListPortsAsync()).Contains(port, StringComparer.OrdinalIgnoreCase))
        {
            Status("Port " + op + " introuvable : rien n'est envoyé");
            if (!IsDisposed && OperatorDialogs.Confirm(this, title, $"Le port {op} ({(string.IsNullOrWhiteSpace(port) ? "non configuré" : port)}) est introuvable : rien n'est envoyé.\r\n\r\nLancer la détection des ports ?"))
                DetectPorts();
            return null;
        }
        return IsDisposed ? null : new Target(settings, port, phone, pin, amount.ToString("0.##", CultureInfo.InvariantCulture));
    }

    internal Task SendAsync()
    {
        var op = SelectedOperator;
        return TransferAsync(op, "Transfert " + op, t => UssdGateway.BuildTransferUssd(t.Settings, op, t.Phone, t.Pin, t.Amount));
    }

    /// <summary>One credit transfer (Envoyer, factures, MOBILIS ACTIV), flow of the classic ExecuteOperationWithSoldComparisonAsync.</summary>
    private Task TransferAsync(string op, string title, Func<Target, string?> build) => ActAsync(op, async () =>
    {
        var target = await PrepareAsync(op, title, needPhone: true, needAmount: true);
        if (target is null) return;
        var ussd = build(target);
        if (string.IsNullOrWhiteSpace(ussd))
        {
            Warn(title, "La commande " + title + " n'est pas configurée (Paramètres USSD).");
            return;
        }
        var amount = ModernUi.ParseAmount(target.Amount);
        var fee = RechargePricing.Fee(amount, client?.RechargeFeeExempt == true);
        if (!OperatorDialogs.Confirm(this, title,
                $"Envoyer {ModernUi.MoneyDa(amount)} au {ModernUi.Phone(target.Phone)} ({op}) ?\r\nClient : {client?.Name ?? "client comptoir"}\r\nFrais : {ModernUi.MoneyDa(fee)}   ·   Total à payer : {ModernUi.MoneyDa(amount + fee)}\r\n\r\nCode USSD : {ussd}"
                + PhonebookActions.UsualOfferNotice(usual, op, target.Amount)))
        {
            Status("Envoi annulé");
            return;
        }
        await UseModemAsync(true, () => TransferOnModemAsync(target, op, title, ussd!, amount));
    });

    private async Task TransferOnModemAsync(Target target, string op, string title, string ussd, decimal amount)
    {
        var adb = UssdGateway.UsesAdb(target.Settings, op);
        balances.TryGetValue(op, out var known);
        if (known is null || known < amount)
        {
            // Solde inconnu ou trop court : la fenêtre relit le solde, ou laisse envoyer quand il est inconnu.
            using var dialog = new BalanceCheckDialog(op, ModernUi.OperatorColor(op), title, amount, known, adb ? "téléphone Android" : sims[op].Info.Text,
                adb ? null : () => ReadBalanceAsync(target.Settings, op, target.Pin));
            var answer = dialog.ShowDialog(this);
            if (IsDisposed || answer is not (DialogResult.OK or DialogResult.Yes))
            {
                Status("Envoi annulé");
                return;
            }
        }
        var sent = false;
        try
        {
            // Un ancien SMS ne doit pas être pris pour la confirmation de ce transfert.
            if (op == Mobilis) await Task.Run(() => MobilisSms.ArchiveAndDeleteInbox(target.Port));
            Status("Envoi de " + ussd + "…");
            var reply = await UssdGateway.SendUssdAsync(target.Settings, target.Port, ussd, op);
            sent = true;
            if (IsDisposed) return;
            if (op == Ooredoo && UssdGateway.ContainsSabaqli(reply))
            {
                await SabaqliAsync(target, reply, amount);
                return;
            }
            if (UssdGateway.LooksLikeFailure(UssdGateway.CleanResponse(reply)))
            {
                Status(title + " refusé par l'opérateur : rien n'est enregistré");
                PhonebookActions.ShowOperatorResponse(this, title, ussd, reply);
                return;
            }
            string? extra = null;
            if (op == Mobilis)
            {
                if (UssdGateway.HasPendingMobilisConfirmation(reply))
                {
                    Warn(title, "MOBILIS attend encore une confirmation : le transfert n'est pas confirmé et n'a pas été enregistré.\r\n\r\n" + UssdGateway.CleanResponse(reply));
                    return;
                }
                extra = await MobilisSms.WaitTransferConfirmationAsync(target.Port, target.Phone, target.Amount, Status);
                if (IsDisposed) return;
                if (extra is null)
                {
                    Warn(title, "Le SMS MOBILIS confirmant le montant envoyé n'a pas été reçu. Le solde n'a pas été modifié et l'opération n'a pas été enregistrée.");
                    return;
                }
                extra = "SMS MOBILIS : " + extra;
            }
            await FinishAsync(target, op, title, target.Amount, ussd, reply, null, extra);
        }
        catch (Exception exception)
        {
            Warn(title, "Échec : " + exception.Message + (!sent ? string.Empty
                : PhonebookActions.IsTransferRecorded(target.Phone, op, target.Amount, ussd) ? "\r\n\r\nLe transfert a bien été enregistré."
                : "\r\n\r\nLa commande est partie : vérifiez le solde avant de la renvoyer."));
        }
    }

    /// <summary>
    /// After an operator's success: the operation is recorded, its reply shown, the payment asked
    /// (with the payer's thank-you SMS when ticked) and the SIM balance brought up to date.
    /// </summary>
    private async Task FinishAsync(Target target, string op, string title, string amountText, string ussd, string reply, string? offerLabel, string? extra)
    {
        var saved = PhonebookActions.SaveSuccessfulTransfer(PhonebookStore.Load(), target.Phone, op, amountText, ussd, reply, this, offerLabel);
        Status($"{title} enregistré : {amountText} → {ModernUi.Phone(target.Phone)}");
        PhonebookActions.ShowOperatorResponse(this, title, ussd, reply, extra);
        if (IsDisposed) return;
        if (PhonebookActions.PromptPaymentAfterTransfer(this, saved, target.Phone, amountText, op)
            && saved is not null && !string.IsNullOrWhiteSpace(saved.Payer) && payerSmsBox.Checked)
        {
            var paid = ModernUi.ParseAmount(amountText);
            paid += RechargePricing.Fee(paid, saved.RechargeFeeExempt == true);
            await PayerThanksSms.NotifyAsync(this, saved.Payer, paid, [(saved.Name, paid)], DateTime.Now, Status);
        }
        if (IsDisposed) return;
        ReloadData();
        OnPhoneChanged();
        // MOBILIS se lit par SMS (jusqu'à 90 s) : son solde est recalculé sur place, comme l'ancienne interface.
        if (op == Mobilis)
        {
            if (balances.TryGetValue(op, out var before) && before.HasValue && ModernUi.TryParseStrictAmount(amountText, out var sentAmount))
                SetBalance(op, Math.Max(0, before.Value - sentAmount), "calculé après l'envoi");
        }
        else if (!UssdGateway.UsesAdb(target.Settings, op))
        {
            await ReadBalanceAsync(target.Settings, op, target.Pin);
        }
    }

    /// <summary>
    /// Ooredoo refused because the client owes Sabaqli: the seller's balance is read (up to three
    /// times), then the credit asked plus the debt is offered and sent with the operator's 1/2
    /// choice made by hand.
    /// </summary>
    private async Task SabaqliAsync(Target target, string reply, decimal asked)
    {
        var debt = UssdGateway.ExtractSabaqliAmount(reply);
        Status("Sabaqli détecté : rien n'est enregistré");
        SabaqliDialogs.ShowDetected(this, debt);
        decimal? balance = null;
        for (var attempt = 0; attempt < 3 && balance is null && !IsDisposed; attempt++)
            balance = (await ReadBalanceAsync(target.Settings, Ooredoo, target.Pin)).Balance;
        if (IsDisposed) return;
        if (debt is null)
        {
            Warn("Sabaqli", "Le montant Sabaqli n'a pas été reconnu dans la réponse d'Ooredoo : aucun crédit n'est envoyé.\r\n\r\n" + UssdGateway.CleanResponse(reply));
            return;
        }
        var adjusted = asked + debt.Value;
        if (balance < adjusted)
        {
            Warn("Sabaqli", $"Le solde OOREDOO ({ModernUi.MoneyDa(balance!.Value)}) ne couvre pas le crédit ajusté de {ModernUi.MoneyDa(adjusted)}.");
            return;
        }
        if (!SabaqliDialogs.ConfirmCredit(this, target.Phone, debt.Value, adjusted)) return;
        var amountText = adjusted.ToString("0.##", CultureInfo.InvariantCulture);
        var ussd = UssdGateway.BuildTransferUssd(target.Settings, Ooredoo, target.Phone, target.Pin, amountText);
        if (ussd is null)
        {
            Warn("Sabaqli", "Le transfert OOREDOO n'est pas configuré (Paramètres USSD).");
            return;
        }
        Status("Envoi du crédit Sabaqli " + ussd + "…");
        var credit = await UssdGateway.SendOoredooSabaqliCreditAsync(target.Port, ussd, text => (int)Invoke(new Func<int>(() => SabaqliDialogs.ChooseOperatorOption(this, text))));
        if (IsDisposed) return;
        var clean = UssdGateway.CleanResponse(credit);
        // Le texte final peut encore nommer Sabaqli (remboursé) sans être un refus.
        if (UssdGateway.LooksLikeFailure(clean) && !UssdGateway.ContainsSabaqli(clean))
        {
            Status("Crédit Sabaqli refusé : rien n'est enregistré");
            PhonebookActions.ShowOperatorResponse(this, "Crédit Sabaqli OOREDOO", ussd, credit);
            return;
        }
        await FinishAsync(target, Ooredoo, "Crédit Sabaqli OOREDOO", amountText, ussd, credit, null, null);
    }

    /// <summary>Commands that are not sales (10 transactions, Flexy Bonus, Vérification, DJEZZY ACTIV): sent, then the reply shown.</summary>
    private Task CommandAsync(string op, string title, bool needPhone, Func<Target, string?> build, bool menu = false) => ActAsync(op, async () =>
    {
        var target = await PrepareAsync(op, title, needPhone, needAmount: false);
        if (target is null) return;
        var ussd = build(target);
        if (string.IsNullOrWhiteSpace(ussd))
        {
            Warn(title, "La commande " + title + " n'est pas configurée (Paramètres USSD).");
            return;
        }
        if (!OperatorDialogs.Confirm(this, title, "Envoyer la commande " + ussd + " ?")) return;
        await UseModemAsync(true, async () =>
        {
            Status("Envoi de " + ussd + "…");
            var reply = menu ? await UssdGateway.SendMenuCommandAsync(target.Port, ussd) : await UssdGateway.SendUssdAsync(target.Settings, target.Port, ussd!, op);
            if (IsDisposed) return;
            Status(title + " : réponse reçue");
            PhonebookActions.ShowOperatorResponse(this, title, ussd!, reply, autoCloseOnSuccess: !menu);
        });
    });

    internal Task OoredooOffersAsync() => ActAsync(Ooredoo, async () =>
    {
        const string title = "OOREDOO Offres *585#";
        var target = await PrepareAsync(Ooredoo, title, needPhone: true, needAmount: false);
        if (target is null) return;
        var root = OoredooOffers.BuildRootUssd(target.Phone, target.Pin);
        await UseModemAsync(true, async () =>
        {
            Status("Lecture des offres " + root + "…");
            var menus = await OoredooOffers.FetchMenusAsync(target.Port, root);
            if (IsDisposed) return;
            Status(menus.Count + " page(s) d'offres lues");
            OoredooOffers.ShowMenusDialog(this, target.Port, root, menus,
                async offer =>
                {
                    if (UssdGateway.LooksLikeFailure(UssdGateway.CleanResponse(offer.Response)))
                        PhonebookActions.ShowOperatorResponse(this, title, offer.Ussd, offer.Response);
                    else
                        await FinishAsync(target, Ooredoo, "Offre OOREDOO " + offer.Label, OoredooOffers.ExtractTransactionAmount(offer.Label), offer.Ussd, offer.Response, offer.Label, null);
                },
                label => Task.FromResult(OperatorDialogs.Confirm(this, title, $"Activer « {label} » pour le {ModernUi.Phone(target.Phone)} ?" + PhonebookActions.UsualOfferNotice(usual, Ooredoo, label))));
        });
    });

    internal Task OoredooActivationAsync() => ActAsync(Ooredoo, async () =>
    {
        var target = await PrepareAsync(Ooredoo, "OOREDOO ACTIV", needPhone: true, needAmount: false);
        if (target is null) return;
        await UseModemAsync(true, () =>
        {
            OoredooOffers.ShowActivDialog(this, (code, label) => ActivateOfferAsync(target, code, label));
            return Task.CompletedTask;
        });
    });

    /// <summary>One ACTIV catalogue offer; true closes the catalogue.</summary>
    private async Task<bool> ActivateOfferAsync(Target target, string code, string label)
    {
        const string title = "OOREDOO ACTIV";
        target = target with { Settings = UssdSettingsStore.Load() };
        var ussd = UssdGateway.ApplyTemplate(target.Settings.OoredooOfferTemplate, target.Phone, target.Pin, null, code);
        if (ussd is null)
        {
            Warn(title, "Le gabarit des offres OOREDOO n'est pas configuré (Paramètres USSD).");
            return false;
        }
        if (!OperatorDialogs.Confirm(this, title, $"Activer « {label} » pour le {ModernUi.Phone(target.Phone)} ?\r\n\r\nCode USSD : {ussd}" + PhonebookActions.UsualOfferNotice(usual, Ooredoo, label)))
            return false;
        try
        {
            Status("Envoi de " + ussd + "…");
            var reply = await UssdGateway.SendOoredooOfferAsync(target.Port, ussd, target.Pin);
            if (IsDisposed) return false;
            var amountText = OoredooOffers.ExtractTransactionAmount(label);
            if (UssdGateway.ContainsSabaqli(reply))
            {
                await SabaqliAsync(target, reply, ModernUi.TryParseStrictAmount(amountText, out var price) ? price : 0m);
                return true;
            }
            if (UssdGateway.LooksLikeFailure(UssdGateway.CleanResponse(reply)))
            {
                Status(title + " refusé par l'opérateur : rien n'est enregistré");
                PhonebookActions.ShowOperatorResponse(this, title, ussd, reply);
                return false;
            }
            await FinishAsync(target, Ooredoo, title + " " + label, amountText, ussd, reply, label, null);
            return true;
        }
        catch (Exception exception)
        {
            Warn(title, "Échec de l'offre " + label + " : " + exception.Message);
            return false;
        }
    }
}
