/*
 * Builds a settlement screen that loads clients, payers, recharge operations, payments and
 * linked-application ledgers from their stores. It then draws a toolbar, three KPI cards, a client
 * situation table, a payment form and a recent-payments list. Every change follows the same path:
 * change the in-memory list, save it through its store, reload it, then call RefreshAll, which
 * rebuilds filters, tables and KPIs from the fields under the updating guard. LoadData must run
 * before any refresh because it also syncs the shared ledger and applies payer advances, which can
 * rewrite payments. A modal dialog manages payers, and closing it reloads everything.
 */
using System.Text.Json;

namespace FlexyUSSDWindows.Modern;

// « Règlements » de la nouvelle interface : encaissements des payeurs. Situation des comptes (reçu
// payeur – recharges), filtre par payeur, saisie d'un règlement rapide (ENTRÉE) et liste détaillée.
internal class ReglementsView : UserControl
{
    /// <summary>
    /// Raised with a readable message after syncs, saves, deletions and errors, with this control
    /// as sender. Messages raised from the constructor reach no handler, because none can be
    /// attached before it returns.
    /// </summary>
    public event EventHandler<string>? StatusChanged;

    /// <summary>
    /// Phonebook clients. The Payer property links each one to a payer by name, compared without
    /// case, and a blank Payer means a direct client.
    /// </summary>
    private List<PhonebookEntry> clients = [];
    /// <summary>
    /// Declared payers, sorted by name only when displayed. Rows are matched by Id when deleting or
    /// editing.
    /// </summary>
    private List<PayerEntry> payers = [];
    /// <summary>
    /// Recharge operations, only read here through the ModernUi totals.
    /// </summary>
    private List<ClientOperationEntry> operations = [];
    /// <summary>
    /// Replaced by a fresh load after every save. Deletion therefore matches entries by Id, so it
    /// still works after the list has been reloaded.
    /// </summary>
    private List<PayerPaymentEntry> payments = [];
    /// <summary>
    /// Ledgers of the linked applications. When loading them fails this is emptied, which removes
    /// their dues from the table and the KPIs.
    /// </summary>
    private List<SharedLedger> others = [];
    // Avertissement ledger ADSL&Recharge (null = synchronisation saine), pour afficher un KPI d'erreur.
    private string? ledgerWarning;

    private ComboBox payerFilter = null!;
    private ComboBox periodFilter = null!;
    private Label rechargeKpi = null!;
    private Label paidKpi = null!;
    private Label dueKpi = null!;
    private Label dueCaption = null!;
    private ListView situationTable = null!;
    private ListView paymentsTable = null!;
    private CheckBox smsOption = null!;
    private ComboBox clientCombo = null!;
    private TextBox amountBox = null!;
    private ComboBox typeCombo = null!;
    private TextBox noteBox = null!;
    private Label situationFooter = null!;
    /// <summary>
    /// True while RefreshAll runs. The combo SelectedIndexChanged handlers check it, so that
    /// repopulating the combos does not start a nested refresh.
    /// </summary>
    private bool updating;

    /// <summary>
    /// Order matters: LoadData fills the lists, BuildLayout creates the controls RefreshAll writes
    /// into, and RefreshAll then fills them. Refreshing before the layout exists would hit the
    /// null-forgiven fields.
    /// </summary>
    public ReglementsView()
    {
        Dock = DockStyle.Fill;
        BackColor = ModernTheme.PageBackground;
        Padding = new Padding(24);
        Font = ModernTheme.Body;

        LoadData();
        BuildLayout();
        RefreshAll();
    }

    private void LoadData()
    {
        // Reset first so that a warning from an earlier load does not stay in the KPI caption once
        // the ledger reads correctly again.
        ledgerWarning = null;
        // Accusés du ledger ADSL&Recharge : un règlement saisi dans l'appli associée apparaît ici
        // sans attendre le prochain démarrage.
        int confirmed = SharedPayers.Sync();
        // A positive count is reported. Otherwise a recorded LastError is reported instead, so a
        // success and an error message are never raised together here.
        if (confirmed > 0)
        {
            StatusChanged?.Invoke(this, $"{confirmed} règlement(s) reçu(s) via ADSL&Recharge");
        }
        else if (SharedPayers.LastError is not null)
        {
            // Synchronisation bloquée : on le dit tout de suite, au lieu de laisser un panneau de
            // statut vide derrière.
            StatusChanged?.Invoke(this, SharedPayers.LastError);
        }
        // The stores are read after Sync, so anything Sync wrote to them is picked up in this same
        // load.
        clients = PhonebookStore.Load();
        payers = PayerStore.Load();
        operations = ClientOperationStore.Load();
        payments = PayerPaymentStore.Load();
        // Only InvalidOperationException is caught. The screen still opens with local data, others
        // stays empty, and the exception message becomes the warning shown in the due KPI caption.
        try
        {
            others = SharedPayers.LoadOthers();
            // LoadOthers can succeed and still leave a warning in
            // SharedLedgerAccounting.LastWarning. It is copied here so RefreshKpis can flag the
            // ledger as out of sync.
            ledgerWarning = SharedLedgerAccounting.LastWarning;
            if (ledgerWarning is not null)
            {
                StatusChanged?.Invoke(this, ledgerWarning);
            }
        }
        catch (InvalidOperationException exception)
        {
            others = [];
            ledgerWarning = exception.Message;
            StatusChanged?.Invoke(this, exception.Message);
        }

        // Avances des payeurs : versées mais pas encore prélevées, elles sont appliquées aux dettes
        // de leurs clients.
        var transfers = new List<SharedTransfer>();
        // ApplyAdvances works on the loaded lists and may add entries to payments. taken is the
        // number of settlements drawn from advances; zero means nothing is saved here.
        int taken = PayerSettlement.ApplyAdvances(clients, operations, payments, others, transfers);
        if (taken > 0)
        {
            // With transfers, payments and transfers are saved together through SaveSettlement.
            // Without transfers, only the payment store is written.
            if (transfers.Count > 0)
            {
                SharedPayers.SaveSettlement(payments, transfers);
            }
            else
            {
                PayerPaymentStore.Save(payments);
            }
            // A second Sync follows the save. Its returned count is not reported; only taken
            // appears in the status message.
            SharedPayers.Sync();
            StatusChanged?.Invoke(this, $"{taken} règlement(s) prélevé(s) sur les avances des payeurs");
        }
    }

    private void BuildLayout()
    {
        // Three rows: a fixed 62-pixel toolbar, a fixed 112-pixel KPI row, and the body taking all
        // the remaining height.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        layout.Controls.Add(BuildToolbar(), 0, 0);
        layout.Controls.Add(BuildKpiRow(), 0, 1);
        layout.Controls.Add(BuildBody(), 0, 2);

        Controls.Add(layout);
    }

    private Control BuildToolbar()
    {
        // Controls sit at absolute X positions (58, 316, 378, 594, 814) to form one line, so
        // widening or moving one means shifting the ones to its right.
        var bar = new Panel { Dock = DockStyle.Fill };
        bar.Controls.Add(ModernUi.CreateText("Payeur", 2, 12, 0, ModernTheme.SmallStrong, ModernTheme.TextSecondary));
        var filterBox = ModernUi.CreateCombo(out payerFilter, 240);
        filterBox.Location = new Point(58, 4);
        // The updating check stops RefreshFilters, which clears and refills this combo, from
        // triggering another refresh.
        payerFilter.SelectedIndexChanged += (_, _) => { if (!updating) RefreshAll(); };
        bar.Controls.Add(ModernUi.CreateText("Période", 316, 12, 0, ModernTheme.SmallStrong, ModernTheme.TextSecondary));
        var periodBox = ModernUi.CreateCombo(out periodFilter, 200);
        periodBox.Location = new Point(378, 4);
        periodFilter.Items.AddRange(new object[] { "Ce mois", "30 derniers jours", "Tout l'historique" });
        // Set before the handler below is attached, so it causes no refresh. The default period is
        // the current month.
        periodFilter.SelectedIndex = 0;
        periodFilter.SelectedIndexChanged += (_, _) => { if (!updating) RefreshAll(); };
        var managePayers = ModernUi.CreateButton("GÉRER LES PAYEURS", 210, IconKind.Users);
        managePayers.Location = new Point(594, 4);
        managePayers.Click += (_, _) => ShowPayersDialog();
        var refresh = ModernUi.CreateButton("ACTUALISER", 150, IconKind.Refresh);
        refresh.Location = new Point(814, 4);
        // ACTUALISER reloads from disk before refreshing, so it shows synced and advance-applied
        // data rather than redrawing memory.
        refresh.Click += (_, _) =>
        {
            LoadData();
            RefreshAll();
        };
        bar.Controls.Add(filterBox);
        bar.Controls.Add(periodBox);
        bar.Controls.Add(managePayers);
        bar.Controls.Add(refresh);
        return bar;
    }

    private Control BuildKpiRow()
    {
        var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        // Three equal percentage columns. 33.333332f times three gives 99.999996, which stays at
        // or under 100 percent.
        for (int i = 0; i < 3; i++)
        {
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333332f));
        }
        // Only the due card keeps its caption label, through dueCaption, because RefreshKpis
        // rewrites that caption. The other captions are discarded with out _.
        row.Controls.Add(BuildKpiCard("Recharges cumulées", out rechargeKpi, ModernTheme.TextPrimary, false, out _), 0, 0);
        row.Controls.Add(BuildKpiCard("Encaissé sur la période", out paidKpi, ModernTheme.Mobilis, false, out _), 1, 0);
        row.Controls.Add(BuildKpiCard("Reste dû", out dueKpi, ModernTheme.Danger, danger: true, out dueCaption), 2, 0);
        return row;
    }

    /// <summary>
    /// Returns the card and hands back both labels through out parameters. danger switches the card
    /// and its caption to the danger palette. The value label shows a dash until the first
    /// RefreshKpis.
    /// </summary>
    private static Control BuildKpiCard(string caption, out Label value, Color valueColor, bool danger, out Label captionLabel)
    {
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 20, 20),
            Padding = new Padding(18, 14, 18, 14),
        };
        if (danger)
        {
            card.CardColor = ModernTheme.DangerSurface;
            card.BorderColor = ModernTheme.DangerSoftBorder;
        }
        captionLabel = ModernUi.CreateText(caption, 18, 16, 0, ModernTheme.Small,
            danger ? ModernTheme.DangerText : ModernTheme.TextMuted);
        value = ModernUi.CreateText("—", 17, 38, 0, ModernTheme.Amount, valueColor);
        card.Controls.Add(captionLabel);
        card.Controls.Add(value);
        return card;
    }

    private Control BuildBody()
    {
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The situation card takes all the width left over after a fixed 420-pixel right column
        // that holds the form and the payment list.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 420));
        body.Controls.Add(BuildSituationCard(), 0, 0);
        body.Controls.Add(BuildRightColumn(), 1, 0);
        return body;
    }

    private Control BuildSituationCard()
    {
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 20, 0),
            Title = "Situation des clients",
            Hint = "clients débiteurs d'abord",
            Padding = new Padding(16, 44, 16, 16),
        };
        // Seven columns. Every row RefreshSituation adds must carry exactly six subitems after the
        // name so the columns line up.
        situationTable = ModernUi.CreateTable(
            ("Client", HorizontalAlignment.Left),
            ("Téléphone", HorizontalAlignment.Left),
            ("Payeur", HorizontalAlignment.Left),
            ("Recharges (DA)", HorizontalAlignment.Right),
            ("Règlements (DA)", HorizontalAlignment.Right),
            ("Reste (DA)", HorizontalAlignment.Right),
            ("État", HorizontalAlignment.Center));
        situationTable.Location = new Point(16, 50);
        // Selecting a client row fills the form with that client's outstanding amount.
        situationTable.SelectedIndexChanged += (_, _) => OnSituationSelectionChanged();

        var settle = ModernUi.CreateButton("RÈGLEMENT TOTAL DU CLIENT", 280, IconKind.None, true, default, 40);
        settle.Click += (_, _) => AddPaymentForSelectedSituation();
        var settlePayer = ModernUi.CreateButton("RÈGLEMENT DU PAYEUR", 230, IconKind.Users, false, default, 40);
        settlePayer.Click += (_, _) => AddPayerSettlement();
        var footer = ModernUi.CreateText("—", 18, 0, 0, ModernTheme.Small, ModernTheme.TextMuted);

        card.Controls.Add(situationTable);
        card.Controls.Add(settle);
        card.Controls.Add(settlePayer);
        card.Controls.Add(footer);
        // Layout is done by hand on resize. A card 500 pixels tall gives a table 500 − 50 − 66 =
        // 384 pixels high. Below 256 pixels of card height the table stays at its 140-pixel
        // minimum and the buttons move below the visible area.
        card.Resize += (_, _) =>
        {
            int w = card.Width - 32;
            situationTable.Width = w;
            situationTable.Height = Math.Max(140, card.Height - 50 - 66);
            settle.Location = new Point(16, situationTable.Bottom + 12);
            settlePayer.Location = new Point(settle.Right + 10, settle.Top);
            // The footer sits 24 pixels under the table, beside the second button.
            footer.Location = new Point(settlePayer.Right + 16, situationTable.Bottom + 24);
            ModernUi.AutoSizeColumns(situationTable, 0, 140);
        };
        // Keeps the footer label so RefreshSituation can write the client and debtor counts into
        // it.
        situationFooter = footer;
        return card;
    }

    private Control BuildRightColumn()
    {
        var column = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        // 358 pixels are fixed for the form, whose button ends at 290 + 42 = 332 plus card
        // padding. The payment list takes the rest of the height.
        column.RowStyles.Add(new RowStyle(SizeType.Absolute, 358));
        column.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        column.Controls.Add(BuildPaymentFormCard(), 0, 0);
        column.Controls.Add(BuildPaymentsCard(), 0, 1);
        return column;
    }

    private Control BuildPaymentFormCard()
    {
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 20),
            Title = "Enregistrer un règlement",
            Padding = new Padding(16, 44, 16, 16),
        };
        card.Controls.Add(ModernUi.CreateCaption("Client", 16, 48));
        var clientField = ModernUi.CreateCombo(out clientCombo, 372, 42);
        clientField.Location = new Point(16, 70);
        card.Controls.Add(ModernUi.CreateCaption("Montant (DA)", 16, 122));
        var amountField = ModernUi.CreateField(out amountBox, 180, "0", 42, ModernTheme.Input);
        amountField.Location = new Point(16, 144);
        card.Controls.Add(ModernUi.CreateCaption("Type", 206, 122));
        var typeField = ModernUi.CreateCombo(out typeCombo, 182, 42);
        typeField.Location = new Point(206, 144);
        // The third entry is the same type the total-settlement button writes, so manual and
        // one-click total payments carry the same label.
        typeCombo.Items.AddRange(new object[] { "ESPECES", "VIREMENT", "REGLEMENT TOTAL", "AUTRE" });
        typeCombo.SelectedIndex = 0;
        card.Controls.Add(ModernUi.CreateCaption("Note", 16, 196));
        var noteField = ModernUi.CreateField(out noteBox, 372, "Facultatif — référence, remarque", 42, null);
        noteField.Location = new Point(16, 218);
        // The checkbox comes from PayerThanksSms and is read in SavePayment after each save.
        smsOption = PayerThanksSms.CreateSendOption(16, 262);
        card.Controls.Add(smsOption);
        var validate = ModernUi.CreateButton("VALIDER LE RÈGLEMENT", 372, IconKind.Check, true, default, 42);
        validate.Location = new Point(16, 290);
        validate.Click += (_, _) => AddPaymentFromForm();

        card.Controls.Add(clientField);
        card.Controls.Add(amountField);
        card.Controls.Add(typeField);
        card.Controls.Add(noteField);
        card.Controls.Add(validate);
        // The amount and type fields split one row. A 420-pixel card gives w = 388 and half = (388
        // − 8) / 2 = 190, so the type field starts at 16 + 190 + 8 = 214.
        card.Resize += (_, _) =>
        {
            int w = card.Width - 32;
            int half = (w - 8) / 2;
            clientField.Width = w;
            noteField.Width = w;
            validate.Width = w;
            amountField.Width = half;
            typeField.Width = half;
            typeField.Left = 16 + half + 8;
        };
        return card;
    }

    private Control BuildPaymentsCard()
    {
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            Title = "Derniers règlements",
            Padding = new Padding(16, 44, 16, 16),
        };
        paymentsTable = ModernUi.CreateTable(
            ("Date", HorizontalAlignment.Left),
            ("Client", HorizontalAlignment.Left),
            ("Type", HorizontalAlignment.Left),
            ("Montant (DA)", HorizontalAlignment.Right));
        paymentsTable.Location = new Point(16, 50);
        var delete = ModernUi.CreateButton("SUPPRIMER LE RÈGLEMENT", 372, IconKind.None, false, ModernTheme.Danger, 40);
        delete.Click += (_, _) => DeleteSelectedPayment();

        card.Controls.Add(paymentsTable);
        card.Controls.Add(delete);
        // The delete button is pinned to the bottom by hand and the table fills the space above
        // it. With a card 300 pixels tall and a 40-pixel button, the button top is 300 − 16 − 40 =
        // 244 and the table height is 244 − 12 − 50 = 182.
        card.Resize += (_, _) =>
        {
            int w = card.Width - 32;
            paymentsTable.Width = w;
            delete.Width = w;
            delete.Location = new Point(16, card.Height - 16 - delete.Height);
            paymentsTable.Height = Math.Max(40, delete.Top - 12 - paymentsTable.Top);
            ModernUi.AutoSizeColumns(paymentsTable, 1, 120);
        };
        return card;
    }

    /// <summary>
    /// Single entry point for redrawing. Filters come first because the later steps read the
    /// selected payer and period from the combos; the tables come next and the KPIs last.
    /// </summary>
    private void RefreshAll()
    {
        // A refresh already in progress ignores nested calls. The finally block clears the flag
        // even if a step throws, so later refreshes are not blocked for good.
        if (updating)
        {
            return;
        }
        updating = true;
        try
        {
            RefreshFilters();
            RefreshSituation();
            RefreshPayments();
            RefreshKpis();
        }
        finally
        {
            updating = false;
        }
    }

    private void RefreshFilters()
    {
        // The current filter text is saved before Items.Clear drops the selection, then restored
        // if that payer still exists. After a payer is deleted or renamed, the filter falls back
        // to all payers.
        string filter = payerFilter.SelectedItem as string ?? "Tous les payeurs";
        payerFilter.BeginUpdate();
        payerFilter.Items.Clear();
        payerFilter.Items.Add("Tous les payeurs");
        payerFilter.Items.Add("Direct");
        foreach (var payer in payers.OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            payerFilter.Items.Add(payer.Name);
        }
        payerFilter.EndUpdate();
        // Setting SelectedItem fires SelectedIndexChanged, whose handler returns at once because
        // updating is true.
        payerFilter.SelectedItem = payerFilter.Items.Contains(filter) ? filter : "Tous les payeurs";

        // The client list follows the payer filter just restored, so the form can only pick an
        // in-scope client. The earlier choice is kept if still listed, otherwise the first name is
        // selected, and an empty list leaves nothing selected.
        string? previousClient = clientCombo.SelectedItem as string;
        clientCombo.BeginUpdate();
        clientCombo.Items.Clear();
        foreach (var client in FilteredClients().OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            clientCombo.Items.Add(client.Name ?? string.Empty);
        }
        clientCombo.EndUpdate();
        if (previousClient is not null && clientCombo.Items.Contains(previousClient))
        {
            clientCombo.SelectedItem = previousClient;
        }
        else if (clientCombo.Items.Count > 0)
        {
            clientCombo.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Returns the clients for the toolbar filter: everyone, only clients with a blank Payer for
    /// the direct bucket, or clients whose Payer equals the selected name ignoring case. The result
    /// is lazy, so each enumeration reruns the filter against the current combo selection.
    /// </summary>
    private IEnumerable<PhonebookEntry> FilteredClients()
    {
        string filter = payerFilter.SelectedItem as string ?? "Tous les payeurs";
        if (string.Equals(filter, "Tous les payeurs", StringComparison.OrdinalIgnoreCase))
        {
            return clients;
        }
        if (string.Equals(filter, "Direct", StringComparison.OrdinalIgnoreCase))
        {
            return clients.Where(client => string.IsNullOrWhiteSpace(client.Payer));
        }
        return clients.Where(client => string.Equals(client.Payer, filter, StringComparison.OrdinalIgnoreCase));
    }

    // Dettes des autres applis par payeur, regroupées par application, payeur et client.
    private List<(string App, string Payer, string Client, string Phone, decimal Amount)> OtherAppDues()
    {
        // Empty when there are no ledgers. It is also empty for the direct bucket, because these
        // dues are always tied to a payer name.
        if (others.Count == 0)
        {
            return [];
        }
        string filter = payerFilter.SelectedItem as string ?? "Tous les payeurs";
        if (string.Equals(filter, "Direct", StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }
        // For all payers, every distinct payer name found in any ledger's dues is queried;
        // otherwise only the selected name is.
        IEnumerable<string> selectedPayers = string.Equals(filter, "Tous les payeurs", StringComparison.OrdinalIgnoreCase)
            ? others.SelectMany(ledger => ledger.Dues).Select(due => due.Payer).Distinct(StringComparer.OrdinalIgnoreCase)
            : [filter];
        // Dues are merged by application plus upper-cased payer and client, so spellings that
        // differ only in case fall into one row. Dues of 300 and 200 for one application, with the
        // payer once in lower case and once in upper case, become one row of 500 showing the first
        // phone seen. Rows summing to zero or less are dropped.
        return selectedPayers
            .SelectMany(payer => SharedPayers.OtherDues(payer, others))
            .GroupBy(due => (due.App, Payer: due.Payer.ToUpperInvariant(), Client: (due.Client ?? string.Empty).ToUpperInvariant()))
            .Select(group => (group.Key.App, group.Key.Payer, group.Key.Client,
                Phone: group.First().Phone ?? string.Empty, Amount: group.Sum(due => due.Amount)))
            .Where(row => row.Amount > 0)
            .ToList();
    }

    // Début de la période filtrée.
    private DateTime PeriodStart()
    {
        string period = periodFilter.SelectedItem as string ?? "Ce mois";
        var now = DateTime.Now;
        // At 14:00 on the 15th of a month, the current month gives the 1st at midnight, and thirty
        // days gives midnight thirty days before today. Any other choice gives DateTime.MinValue,
        // so every payment passes.
        return period switch
        {
            "Ce mois" => new DateTime(now.Year, now.Month, 1),
            "30 derniers jours" => now.Date.AddDays(-30),
            _ => DateTime.MinValue,
        };
    }

    private void RefreshSituation()
    {
        // Each in-scope client gets recharges, payments and outstanding from ModernUi. Clients
        // with neither recharges nor payments are hidden. Debtors sort first by largest due, then
        // by name.
        var rows = FilteredClients()
            .Select(client => new
            {
                Client = client,
                Recharges = ModernUi.Recharges(client, operations),
                Paid = ModernUi.Payments(client, payments),
                Due = ModernUi.Outstanding(client, operations, payments),
            })
            .Where(row => row.Recharges > 0 || row.Paid > 0)
            .OrderByDescending(row => row.Due)
            .ThenBy(row => row.Client.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        situationTable.BeginUpdate();
        situationTable.Items.Clear();
        foreach (var row in rows)
        {
            // The client object is kept in Tag for the selection handler and the total-settlement
            // button. Rows without a Tag are the linked-application rows.
            var item = new ListViewItem(string.IsNullOrWhiteSpace(row.Client.Name) ? "(sans nom)" : row.Client.Name)
            {
                Tag = row.Client,
            };
            // Only the first of the client's numbers is shown.
            item.SubItems.Add(ModernUi.Phone(ModernUi.ClientNumbers(row.Client).FirstOrDefault()));
            item.SubItems.Add(string.IsNullOrWhiteSpace(row.Client.Payer) ? "Direct" : row.Client.Payer);
            item.SubItems.Add(ModernUi.Money(row.Recharges));
            item.SubItems.Add(ModernUi.Money(row.Paid));
            item.SubItems.Add(ModernUi.Money(row.Due));
            item.SubItems.Add(row.Due > 0 ? "Dû" : "Soldé");
            // Debtor rows are painted entirely in the danger colour; settled rows keep the default
            // colours.
            if (row.Due > 0)
            {
                item.ForeColor = ModernTheme.Danger;
                item.UseItemStyleForSubItems = true;
            }
            situationTable.Items.Add(item);
        }
        // Dettes d'autres applications (ex. Mes Exercices), regroupées par payeur — ligne
        // sans montants Mobile : il n'y a pas de compte client interne à rapprocher.
        var otherRows = OtherAppDues()
            .OrderByDescending(row => row.Amount)
            .ThenBy(row => row.Client, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // These rows have no Tag, so selecting one does not fill the form and the total-settlement
        // button ignores it. The recharge and payment columns show dashes and only the due is
        // filled.
        foreach (var (app, payer, client, phone, amount) in otherRows)
        {
            string label = SharedPayers.Label(app);
            // The application label is appended to the name, and a blank client becomes a
            // placeholder naming the application.
            var item = new ListViewItem((string.IsNullOrWhiteSpace(client) ? "(client " + label + ")" : client) + "  · " + label);
            item.SubItems.Add(ModernUi.Phone(phone));
            item.SubItems.Add(payer);
            item.SubItems.Add("—");
            item.SubItems.Add("—");
            item.SubItems.Add(ModernUi.Money(amount));
            item.SubItems.Add("Dû " + label);
            item.ForeColor = ModernTheme.Danger;
            situationTable.Items.Add(item);
        }
        situationTable.EndUpdate();
        ModernUi.AutoSizeColumns(situationTable, 0, 140);
        // The counts cover local clients only. Linked-application rows are reported as a separate
        // count when any exist.
        int debtors = rows.Count(row => row.Due > 0);
        situationFooter.Text = $"{rows.Count} client(s) avec mouvement · {debtors} débiteur(s)"
            + (otherRows.Count > 0 ? $" · {otherRows.Count} dette(s) autres applis" : string.Empty);
    }

    private void RefreshPayments()
    {
        // Lists payments from the period start that belong to in-scope clients, or that have no
        // client and were made by the payer filtered on (any payer under "Tous les payeurs").
        DateTime start = PeriodStart();
        string filter = payerFilter.SelectedItem as string ?? "Tous les payeurs";
        HashSet<string> clientNames = FilteredClients()
            .Select(client => client.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Newest first and capped at 300 rows, so older payments in a long period are not listed
        // even though RefreshKpis still sums them.
        var rows = payments
            .Where(payment => payment.Timestamp >= start)
            .Where(payment => string.IsNullOrWhiteSpace(payment.ClientName)
                ? filter == "Tous les payeurs" || string.Equals(payment.Payer, filter, StringComparison.OrdinalIgnoreCase)
                : clientNames.Contains(payment.ClientName))
            .OrderByDescending(payment => payment.Timestamp)
            .Take(300)
            .ToList();

        paymentsTable.BeginUpdate();
        paymentsTable.Items.Clear();
        foreach (var payment in rows)
        {
            var item = new ListViewItem(payment.Timestamp.ToString("dd/MM HH:mm", ModernUi.French))
            {
                Tag = payment,
            };
            // Payer-level payments have no client name, so the payer's name fills the client
            // column instead.
            item.SubItems.Add(string.IsNullOrWhiteSpace(payment.ClientName) ? payment.Payer : payment.ClientName);
            item.SubItems.Add(payment.PaymentType);
            item.SubItems.Add(ModernUi.Money(payment.Amount));
            paymentsTable.Items.Add(item);
        }
        paymentsTable.EndUpdate();
        ModernUi.AutoSizeColumns(paymentsTable, 1, 120);
    }

    private void RefreshKpis()
    {
        // Recharges and due cover all time for in-scope clients, while the collected figure is
        // limited to the period. Only the middle card changes when the period changes.
        DateTime start = PeriodStart();
        string filter = payerFilter.SelectedItem as string ?? "Tous les payeurs";
        var clientsInScope = FilteredClients().ToList();
        decimal recharges = clientsInScope.Sum(client => ModernUi.Recharges(client, operations));
        decimal due = clientsInScope.Sum(client => ModernUi.Outstanding(client, operations, payments));
        // Les règlements sans client (saisis au niveau du payeur) font aussi partie de l'« encaissé »
        // de leur payeur, comme dans RefreshPayments.
        HashSet<string> names = clientsInScope.Select(client => client.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only entries that PayerSettlement.IsCashIn accepts count as money received in this
        // total.
        decimal paid = payments
            .Where(PayerSettlement.IsCashIn)
            .Where(payment => payment.Timestamp >= start)
            .Where(payment => string.IsNullOrWhiteSpace(payment.ClientName)
                ? filter == "Tous les payeurs" || string.Equals(payment.Payer, filter, StringComparison.OrdinalIgnoreCase)
                : names.Contains(payment.ClientName))
            .Sum(payment => payment.Amount);

        rechargeKpi.Text = ModernUi.Money(recharges) + " DA";
        paidKpi.Text = ModernUi.Money(paid) + " DA";
        // Linked-application dues are added to the local due. 4,000 DA owed locally plus 1,500 DA
        // in linked ledgers shows 5,500 DA, and the caption notes the 1,500 part.
        decimal otherDues = OtherAppDues().Sum(row => row.Amount);
        dueKpi.Text = ModernUi.Money(due + otherDues) + " DA";
        // The caption counts local debtors only. It adds a warning mark whenever LoadData kept a
        // ledger warning.
        dueCaption.Text = $"Reste dû · {clientsInScope.Count(client => ModernUi.Outstanding(client, operations, payments) > 0)} client(s)"
            + (otherDues > 0 ? " · dont autres applis " + ModernUi.Money(otherDues) + " DA" : string.Empty)
            + (ledgerWarning is not null ? " · ⚠ téléphone ADSL non synchronisé" : string.Empty);
    }

    private void OnSituationSelectionChanged()
    {
        // Also fires when the selection is cleared or a linked-application row is chosen; both
        // cases return without touching the form.
        if (situationTable.SelectedItems.Count == 0
            || situationTable.SelectedItems[0].Tag is not PhonebookEntry client)
        {
            return;
        }
        // The name is selected in the form only if it is in the filtered combo. Otherwise the form
        // keeps its previous client while the amount refers to the clicked one.
        if (clientCombo.Items.Contains(client.Name))
        {
            clientCombo.SelectedItem = client.Name;
        }
        // Le reste dû se règle d'un coup : on le met à titre indicatif, l'utilisateur peut le changer.
        decimal due = ModernUi.Outstanding(client, operations, payments);
        // The due is truncated to whole dinars for the amount box, so 1250.75 becomes 1250. A zero
        // due or a credit leaves the box empty.
        amountBox.Text = due > 0 ? ((int)due).ToString() : string.Empty;
        StatusChanged?.Invoke(this, $"{client.Name} · reste {ModernUi.Money(due)} DA");
    }

    /// <summary>
    /// Records exactly the full outstanding amount after confirmation. A selected
    /// linked-application row is ignored silently, because its Tag is not a client.
    /// </summary>
    private void AddPaymentForSelectedSituation()
    {
        if (situationTable.SelectedItems.Count == 0)
        {
            AppMessage.Show("Sélectionnez d'abord un client dans la situation.", "Règlement total",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (situationTable.SelectedItems[0].Tag is not PhonebookEntry client)
        {
            return;
        }
        // Computed again rather than read from the row, so the amount matches the current payments
        // even if the table was drawn earlier.
        decimal due = ModernUi.Outstanding(client, operations, payments);
        if (due <= 0)
        {
            AppMessage.Show(client.Name + " n'a rien à régler.", "Règlement total",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (AppMessage.Show($"Enregistrer un règlement total de {ModernUi.Money(due)} DA pour {client.Name} ?",
            "Règlement total", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
        {
            return;
        }
        SavePayment(client, due, "REGLEMENT TOTAL", "Règlement total depuis la nouvelle interface");
    }

    /// <summary>
    /// Chooses a payer to preselect: the filter's payer if it is a declared one, otherwise the
    /// payer of the selected situation row. With the all-payers or direct filter and no selected
    /// client row, the filter text is passed as it is.
    /// </summary>
    private void AddPayerSettlement()
    {
        string? preselected = payerFilter.SelectedItem as string;
        if (!payers.Any(payer => string.Equals(payer.Name, preselected, StringComparison.OrdinalIgnoreCase))
            && situationTable.SelectedItems.Count > 0
            && situationTable.SelectedItems[0].Tag is PhonebookEntry selectedClient)
        {
            preselected = selectedClient.Payer;
        }
        // The lists are reloaded just before the dialog, so it works on current disk data,
        // including advances that LoadData applied.
        LoadData();
        // The dialog receives the lists and returns how many clients were settled. Zero leaves the
        // screen unchanged.
        int settled = PayerSettlement.ShowDialog(this, preselected, clients, payers, operations, payments);
        if (settled == 0)
        {
            return;
        }
        // Payments are reloaded from the store after the dialog, so the table shows what the
        // dialog saved.
        payments = PayerPaymentStore.Load();
        RefreshAll();
        StatusChanged?.Invoke(this, $"Règlement du payeur enregistré sur {settled} client(s)");
    }

    /// <summary>
    /// Validates the form, then delegates to SavePayment. The client is found by name ignoring
    /// case, so two clients sharing a name resolve to the first one in the list.
    /// </summary>
    private void AddPaymentFromForm()
    {
        string? clientName = clientCombo.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(clientName))
        {
            AppMessage.Show("Choisissez un client.", "Règlement", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var client = clients.FirstOrDefault(entry => string.Equals(entry.Name, clientName, StringComparison.OrdinalIgnoreCase));
        if (client is null)
        {
            return;
        }
        // Any text that ParseAmount reads as zero or less is rejected, and focus returns to the
        // amount box.
        decimal amount = ModernUi.ParseAmount(amountBox.Text);
        if (amount <= 0)
        {
            AppMessage.Show("Saisissez un montant supérieur à zéro.", "Règlement", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            amountBox.Focus();
            return;
        }
        // A missing type selection falls back to cash.
        SavePayment(client, amount, typeCombo.SelectedItem as string ?? "ESPECES", noteBox.Text);
    }

    /// <summary>
    /// Appends one payment for the client, saves and reloads the store, clears amount and note,
    /// refreshes and reports. Direct clients are recorded under the payer DIRECT. The phone is the
    /// client's first number, or empty if there is none.
    /// </summary>
    private void SavePayment(PhonebookEntry client, decimal amount, string type, string note)
    {
        payments.Add(new PayerPaymentEntry
        {
            Timestamp = DateTime.Now,
            Payer = string.IsNullOrWhiteSpace(client.Payer) ? "DIRECT" : client.Payer,
            ClientName = client.Name,
            PhoneNumber = ModernUi.ClientNumbers(client).FirstOrDefault() ?? string.Empty,
            PaymentType = type,
            Amount = amount,
            Note = note ?? string.Empty,
        });
        // Reloaded after saving, so the in-memory list matches what the store holds.
        PayerPaymentStore.Save(payments);
        payments = PayerPaymentStore.Load();
        amountBox.Clear();
        noteBox.Clear();
        RefreshAll();
        StatusChanged?.Invoke(this, "Règlement enregistré : " + ModernUi.Money(amount) + " DA pour " + client.Name);
        // The SMS is started only after the payment is saved and the screen refreshed. Its status
        // texts are forwarded to StatusChanged.
        if (smsOption?.Checked == true)
        {
            PayerThanksSms.NotifyAsync(this, client.Payer, amount,
                [(client.Name, amount)], DateTime.Now, status => StatusChanged?.Invoke(this, status));
        }
    }

    /// <summary>
    /// Removes the selected payment after a Yes confirmation, then saves, reloads and refreshes. It
    /// matches by Id, so every entry with that Id is removed.
    /// </summary>
    private void DeleteSelectedPayment()
    {
        if (paymentsTable.SelectedItems.Count == 0)
        {
            AppMessage.Show("Sélectionnez un règlement à supprimer.", "Supprimer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (paymentsTable.SelectedItems[0].Tag is not PayerPaymentEntry payment)
        {
            return;
        }
        if (AppMessage.Show(
            $"Supprimer le règlement de {ModernUi.Money(payment.Amount)} DA du {payment.Timestamp:dd/MM/yyyy HH:mm} ?",
            "Supprimer le règlement", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }
        payments.RemoveAll(entry => entry.Id == payment.Id);
        PayerPaymentStore.Save(payments);
        payments = PayerPaymentStore.Load();
        RefreshAll();
        StatusChanged?.Invoke(this, "Règlement supprimé");
    }

    // Gestion des payeurs (ajout, suppression), comme dans l'ancienne interface.
    private void ShowPayersDialog()
    {
        // Builds a modal payer manager on the fly. Its handlers change payers and clients in this
        // view's fields and save them at once. After the dialog closes, LoadData and RefreshAll
        // bring the main screen in line with those changes.
        using var form = new Form
        {
            Text = "Payeurs",
            ClientSize = new Size(900, 460),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            ShowIcon = false,
            BackColor = ModernTheme.PageBackground,
            Font = ModernTheme.Body,
        };
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            Title = "Payeurs déclarés",
            Padding = new Padding(16, 44, 16, 16),
        };
        var list = ModernUi.CreateTable(
            ("Nom du payeur", HorizontalAlignment.Left),
            ("Téléphone", HorizontalAlignment.Left),
            ("Clients", HorizontalAlignment.Center),
            ("Dû Mobile", HorizontalAlignment.Right),
            ("Dû ADSL", HorizontalAlignment.Right),
            ("Dû Mes Ex.", HorizontalAlignment.Right),
            ("Total cumulé", HorizontalAlignment.Right),
            ("Avance", HorizontalAlignment.Right));
        list.Location = new Point(16, 50);
        list.Size = new Size(836, 250);
        // Multiple selection serves the SMS button. History, edit and delete use only the first
        // selected row.
        list.MultiSelect = true;

        var nameInput = ModernUi.CreateField(out TextBox nameInputRef, 280, "Nom du payeur");
        nameInput.Location = new Point(16, 314);
        // Names are upper-cased as they are typed, matching the upper-case names that EditPayer
        // writes.
        nameInputRef.CharacterCasing = CharacterCasing.Upper;
        var phoneInput = ModernUi.CreateField(out TextBox phoneInputRef, 180, "Téléphone");
        phoneInput.Location = new Point(302, 314);
        var history = ModernUi.CreateButton("HISTORIQUE", 200, IconKind.List);
        history.Location = new Point(500, 314);
        history.Click += (_, _) => ShowHistory(form, list);
        // The issue count sets the button's label and warning colour when the dialog opens. It is
        // recomputed only after a successful check.
        int issueCount = PayerIdentity.IssueCount();
        var checkButton = ModernUi.CreateButton(issueCount > 0 ? $"VÉRIFIER ({issueCount})" : "VÉRIFIER", 142,
            IconKind.Check, color: issueCount > 0 ? ModernTheme.Warning : Color.Empty);
        checkButton.Location = new Point(710, 314);
        checkButton.Click += (_, _) =>
        {
            if (!PayerIdentity.ShowDialog(form))
            {
                return;
            }
            // A successful check can merge payers, so everything is reloaded before the list is
            // redrawn.
            LoadData();
            RefreshPayersDialog(list);
            // Badge d'anomalies sur le bouton, pour voir d'un coup qu'il reste des fusions à faire.
            int remaining = PayerIdentity.IssueCount();
            checkButton.Text = remaining > 0 ? $"VÉRIFIER ({remaining})" : "VÉRIFIER";
        };
        card.Controls.Add(checkButton);
        list.DoubleClick += (_, _) => ShowHistory(form, list);
        card.Controls.Add(history);
        // Selecting a payer copies its name and phone into the inputs, which MODIFIER then reads
        // as the new values.
        list.SelectedIndexChanged += (_, _) =>
        {
            if (list.SelectedItems.Count == 0 || list.SelectedItems[0].Tag is not PayerEntry selected)
            {
                return;
            }
            nameInputRef.Text = selected.Name;
            phoneInputRef.Text = selected.PhoneNumber ?? string.Empty;
        };

        var add = ModernUi.CreateButton("AJOUTER", 150, IconKind.Plus, primary: true);
        add.Location = new Point(16, 362);
        add.Click += (_, _) =>
        {
            // An empty name is ignored without a message. An existing name, compared without case,
            // is refused.
            string name = nameInputRef.Text.Trim();
            if (name.Length == 0)
            {
                return;
            }
            if (payers.Any(entry => string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                AppMessage.Show("Ce payeur existe déjà.", "Payeurs", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Garde-fou identité : un nom voisin d'un payeur existant (espaces, accents…) le rend
            // presque invisible ; on le signale avant de créer un doublon.
            if (!PayerIdentity.ConfirmNewName(form, name))
            {
                return;
            }
            // The new payer is saved at once and the list is reloaded from the store. No clients
            // are attached by this step.
            payers.Add(new PayerEntry { Name = name, PhoneNumber = phoneInputRef.Text.Trim() });
            PayerStore.Save(payers);
            payers = PayerStore.Load();
            nameInputRef.Clear();
            phoneInputRef.Clear();
            RefreshPayersDialog(list);
        };
        var edit = ModernUi.CreateButton("MODIFIER", 150, IconKind.Check);
        edit.Location = new Point(174, 362);
        edit.Click += (_, _) =>
        {
            if (list.SelectedItems.Count == 0 || list.SelectedItems[0].Tag is not PayerEntry selected)
            {
                AppMessage.Show("Sélectionnez le payeur à modifier dans la liste.", "Payeurs", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // EditPayer returns false when nothing changed, a check failed or the user cancelled.
            // The list is then left as it was.
            if (!EditPayer(selected, nameInputRef.Text, phoneInputRef.Text))
            {
                return;
            }
            // Après un renommage, on garde la sélection sur le payeur désormais correctement libellé.
            string newName = nameInputRef.Text.Trim();
            // EditPayer already reloaded the lists through LoadData, so the redraw shows the new
            // name. That name is then looked up to restore the selection.
            RefreshPayersDialog(list);
            foreach (ListViewItem item in list.Items)
            {
                if (item.Tag is PayerEntry row && string.Equals(row.Name, newName, StringComparison.OrdinalIgnoreCase))
                {
                    item.Selected = true;
                }
            }
        };
        var delete = ModernUi.CreateButton("SUPPRIMER", 150, color: ModernTheme.Danger);
        delete.Location = new Point(332, 362);
        delete.Click += (_, _) =>
        {
            if (list.SelectedItems.Count == 0 || list.SelectedItems[0].Tag is not PayerEntry selected)
            {
                return;
            }
            // Clients are detached, not deleted. Their Payer is cleared, which makes them direct
            // clients, before the payer itself is removed by Id.
            int attached = clients.Count(client => string.Equals(client.Payer, selected.Name, StringComparison.OrdinalIgnoreCase));
            string message = attached > 0
                ? $"{selected.Name} a {attached} client(s) attaché(s). Les supprimer du payeur et continuer ?"
                : "Supprimer le payeur " + selected.Name + " ?";
            if (AppMessage.Show(message, "Payeurs", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            foreach (var client in clients.Where(client => string.Equals(client.Payer, selected.Name, StringComparison.OrdinalIgnoreCase)))
            {
                client.Payer = string.Empty;
            }
            payers.RemoveAll(entry => entry.Id == selected.Id);
            // Both the payer store and the phonebook are written, because clearing Payer changed
            // client entries.
            PayerStore.Save(payers);
            PhonebookStore.Save(clients);
            payers = PayerStore.Load();
            RefreshPayersDialog(list);
        };
        var close = ModernUi.CreateButton("FERMER", 130);
        close.Location = new Point(722, 362);
        close.Click += (_, _) => form.Close();

        card.Controls.Add(list);
        card.Controls.Add(nameInput);
        card.Controls.Add(phoneInput);
        card.Controls.Add(add);
        card.Controls.Add(edit);
        card.Controls.Add(delete);
        // Envoi d'un SMS aux payeurs sélectionnés.
        var sendSms = ModernUi.CreateButton("ENVOYER UN SMS", 200, IconKind.ArrowRight);
        sendSms.Location = new Point(500, 362);
        sendSms.Click += (_, _) =>
        {
            // Collects the names of all selected rows. An empty selection passes an empty list to
            // the broadcast dialog.
            var selectedPayers = list.SelectedItems.Cast<ListViewItem>()
                .Select(item => (item.Tag as PayerEntry)?.Name)
                .Where(name => name is not null)
                .ToList();
            using var dialog = new PayerSmsBroadcastDialog(selectedPayers!);
            dialog.ShowDialog(form);
            if (dialog.SentCount > 0)
            {
                StatusChanged?.Invoke(this, $"{dialog.SentCount} SMS envoyé(s) aux payeurs");
            }
        };
        card.Controls.Add(sendSms);
        card.Controls.Add(close);
        var container = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = ModernTheme.PageBackground };
        container.Controls.Add(card);
        form.Controls.Add(container);

        // The list is filled before the dialog is shown. ShowDialog blocks until the dialog
        // closes, after which the main screen reloads.
        RefreshPayersDialog(list);
        form.ShowDialog(this);
        LoadData();
        RefreshAll();
    }

    // Renommer ou changer le téléphone d'un payeur déclaré. Le nouveau nom est répercuté sur tout
    // ce qui était rattaché à l'ancien : les clients du carnet, les règlements déjà saisis, les
    // transferts en attente et l'historique des noms.
    // ADSL&Recharge et Mes Exercices gardent l'ancien nom dans leurs ledgers, mais les dettes sont
    // désormais rattrapées sous le nouveau nom.
    private bool EditPayer(PayerEntry payer, string? newNameText, string? newPhoneText)
    {
        // The name is trimmed and upper-cased; the phone is only trimmed.
        string newName = (newNameText ?? string.Empty).Trim().ToUpperInvariant();
        string newPhone = (newPhoneText ?? string.Empty).Trim();
        string oldName = payer.Name;

        if (newName.Length == 0)
        {
            AppMessage.Show("Saisissez le nom du payeur.", "Payeurs", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Only digits are counted, so separators are allowed. '12 34 56 7' has 7 digits and is
        // refused, while an empty phone is accepted.
        string digits = new string(newPhone.Where(char.IsDigit).ToArray());
        if (newPhone.Length > 0 && digits.Length < 9)
        {
            AppMessage.Show("Le numéro de téléphone doit contenir au moins 9 chiffres (ou rester vide).", "Payeurs",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Renaming is detected without case, so a change of case alone is not a rename. With the
        // same phone it returns false; with a new phone it is saved as a phone update that also
        // stores the upper-cased name.
        bool renaming = !string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase);
        // A rename onto a name already used by another payer, compared without case and excluding
        // this payer's Id, is refused.
        if (renaming && payers.Any(entry => entry.Id != payer.Id
            && string.Equals(entry.Name, newName, StringComparison.OrdinalIgnoreCase)))
        {
            AppMessage.Show("Un autre payeur s'appelle déjà " + newName + ".", "Payeurs",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (!renaming && string.Equals(payer.PhoneNumber ?? string.Empty, newPhone, StringComparison.Ordinal))
        {
            return false;
        }
        // Un renommage peut viser un nom voisin d'un autre payeur — presque invisible à l'œil. On le
        // signale avant d'enregistrer ; la relecture (VÉRIFIER) propose ensuite la fusion des deux comptes.
        if (renaming && PayerIdentity.FindSimilar(newName).Any(entry => !entry.StartsWith(oldName + " (", StringComparison.OrdinalIgnoreCase))
            && !PayerIdentity.ConfirmNewName(this, newName))
        {
            return false;
        }
        if (renaming)
        {
            // Counts clients with SharedPayers.Same, the same test used below to rewrite them, so
            // the number in the question matches the clients that get changed.
            int attached = clients.Count(client => SharedPayers.Same(client.Payer, oldName));
            if (AppMessage.Show(
                $"Renommer le payeur {oldName} en {newName} ?" + Environment.NewLine + Environment.NewLine
                + $"Le nouveau nom sera reporté sur ses {attached} client(s), ses règlements et ses avances." + Environment.NewLine
                + "ADSL&Recharge et Mes Exercices gardent l'ancien nom : leurs dettes restent comptées sous le nouveau nom ici, mais renommez-le aussi dans ces applications.",
                "Renommer le payeur", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return false;
            }
        }

        try
        {
            // The steps run in order: clients saved, then payments and transfers saved together,
            // then the alias added, and finally the payer record saved.
            if (renaming)
            {
                foreach (var client in clients.Where(client => SharedPayers.Same(client.Payer, oldName)))
                {
                    client.Payer = newName;
                }
                PhonebookStore.Save(clients);

                // Payments and transfers are read fresh from disk rather than taken from the
                // in-memory lists. They are then written in one SaveWithTransfers call, with the
                // transfers serialized as indented JSON.
                var renamedPayments = PayerPaymentStore.Load();
                foreach (var entry in renamedPayments.Where(entry => SharedPayers.Same(entry.Payer, oldName)))
                {
                    entry.Payer = newName;
                }
                var renamedTransfers = SharedPayers.LoadTransfers();
                foreach (var transfer in renamedTransfers.Where(transfer => SharedPayers.Same(transfer.Payer, oldName)))
                {
                    transfer.Payer = newName;
                }
                PayerPaymentStore.SaveWithTransfers(renamedPayments,
                    JsonSerializer.Serialize(renamedTransfers, new JsonSerializerOptions { WriteIndented = true }));

                // Le vieux nom reste reconnu : le prochain démarrage ne le recrée pas en payeur fantôme.
                SharedPayers.AddAlias(oldName, newName);
            }

            // First throws if the payer Id is no longer in the list. That exception reaches the
            // catch below like any save failure.
            var declared = payers.First(entry => entry.Id == payer.Id);
            declared.Name = newName;
            declared.PhoneNumber = newPhone;
            PayerStore.Save(payers);
            // LoadData reloads every list, so callers see the renamed clients, payments and payer.
            LoadData();
            StatusChanged?.Invoke(this, renaming
                ? "Payeur renommé : " + oldName + " → " + newName
                : "Téléphone de " + newName + " mis à jour");
            return true;
        }
        catch (Exception exception)
        {
            AppMessage.Show("Modification impossible : " + exception.Message, "Payeurs",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Une sauvegarde peut avoir réussi avant une autre : on recharge depuis le disque pour
            // ne pas travailler sur des données à moitié modifiées en mémoire.
            LoadData();
            return false;
        }
    }

    // Une modification ou un règlement dans une autre interface se voit sans attendre
    // un aller-retour sur l'onglet Règlements.
    public void ReloadFromDisk()
    {
        LoadData();
        RefreshAll();
    }

    /// <summary>
    /// Rebuilds the payer list with one row per declared payer, sorted by name. A failed ledger
    /// load is swallowed here and shows zero linked dues; unlike LoadData, it is not reported.
    /// </summary>
    private void RefreshPayersDialog(ListView list)
    {
        // Dettes suivies dans les applis associées : ADSL&Recharge et Mes Exercices partagent le même ledger.
        List<SharedLedger> others;
        try
        {
            others = SharedPayers.LoadOthers();
        }
        catch (InvalidOperationException)
        {
            others = [];
        }
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var payer in payers.OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var item = new ListViewItem(payer.Name) { Tag = payer };
            item.SubItems.Add(string.IsNullOrWhiteSpace(payer.PhoneNumber) ? "—" : payer.PhoneNumber);
            // The client count uses an exact name match ignoring case, while the mobile due sums
            // over PayerSettlement.AttachedClients.
            item.SubItems.Add(clients.Count(client =>
                string.Equals(client.Payer, payer.Name, StringComparison.OrdinalIgnoreCase)).ToString());
            decimal mobile = PayerSettlement.AttachedClients(payer.Name, clients).Sum(client => ModernUi.Outstanding(client, operations, payments));
            var otherDues = SharedPayers.OtherDues(payer.Name, others);
            // Linked dues are split by their App key. Dues under any other key are counted in
            // neither column nor in the total.
            decimal adsl = otherDues.Where(due => due.App == "ADSL RECHARGE").Sum(due => due.Amount);
            decimal exercises = otherDues.Where(due => due.App == "MES EXERCICES").Sum(due => due.Amount);
            item.SubItems.Add(ModernUi.Money(mobile));
            item.SubItems.Add(ModernUi.Money(adsl));
            item.SubItems.Add(ModernUi.Money(exercises));
            // The total is the mobile column plus both linked columns: 2,000 + 500 + 300 = 2,800.
            item.SubItems.Add(ModernUi.Money(mobile + adsl + exercises));
            // Avance du payeur : versée mais pas encore prélevée, mise en couleur.
            decimal advance = PayerSettlement.AvailableAdvance(payer.Name, payments);
            item.SubItems.Add(advance > 0 ? ModernUi.Money(advance) : "—");
            if (advance > 0)
            {
                // Subitem styling is turned off so that only the advance cell takes the accent
                // colour instead of the whole row's style.
                item.UseItemStyleForSubItems = false;
                item.SubItems[^1].ForeColor = ModernTheme.Mobilis;
            }
            list.Items.Add(item);
        }
        list.EndUpdate();
        ModernUi.AutoSizeColumns(list, 0, 180);
    }

    // Historique complet d'un payeur (versements, règlements, renommages) en un seul lieu.
    private void ShowHistory(IWin32Window owner, ListView list)
    {
        // Shared by the button and by double-click. It needs a selected payer row and opens
        // PayerHistory for that one name; a cancelled or edited settlement redraws the list.
        if (list.SelectedItems.Count == 0 || list.SelectedItems[0].Tag is not PayerEntry payer)
        {
            AppMessage.Show("Sélectionnez un payeur dans la liste.", "Historique", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (PayerHistory.ShowDialog(owner, payer.Name))
        {
            LoadData();
            RefreshPayersDialog(list);
        }
    }
}
