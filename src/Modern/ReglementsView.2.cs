/*
 * Builds a settlements page showing each client's cumulative recharges, payments received and
 * balance due, plus debts recorded in neighbouring shared applications, and lets the user record,
 * settle in full or delete payments and manage payers. LoadData syncs the shared ledgers, reloads
 * every store and applies payer advances. The Build* methods create the controls once and store
 * the ones needed later in fields. RefreshAll then repaints the filters, situation table, payment
 * list and KPI cards from the in-memory lists. Every write saves a whole list, reloads it from
 * disk and calls RefreshAll, and the updating flag stops the filter combos' change events from
 * re-entering that refresh.
 */
namespace FlexyUSSDWindows.Modern;

// ============================================================
// Vue Règlements (nouvelle interface)
//
// Situation des clients, saisie et liste des reglements, presentees sous
// forme de tableaux (ListView) et de fiches KPI claires.
// ============================================================
internal class ReglementsView : UserControl
{
    /// <summary>
    /// In-memory copies of the four stores, replaced as a whole by LoadData and after each save.
    /// Every table and KPI is computed from these lists, not read back from the controls.
    /// </summary>
    List<PhonebookEntry> clients = [];
    List<PayerEntry> payers = [];
    List<ClientOperationEntry> operations = [];
    List<PayerPaymentEntry> payments = [];

    /// <summary>
    /// payerFilter holds 'Tous les payeurs', 'Direct' or a payer name and decides which clients are
    /// in scope. periodFilter only limits payments by date, as computed in PeriodStart.
    /// </summary>
    ComboBox payerFilter;
    ComboBox periodFilter;
    Label rechargeKpi;
    Label paidKpi;
    Label dueKpi;
    /// <summary>
    /// Kept separately from dueKpi so RefreshKpis can rewrite the caption with the debtor count and
    /// the share owed in other applications.
    /// </summary>
    Label dueCaption;
    /// <summary>
    /// Situation rows carry their PhonebookEntry in Tag, except rows for other-application debts,
    /// which leave Tag null. Payment rows carry their PayerPaymentEntry.
    /// </summary>
    ListView situationTable;
    ListView paymentsTable;
    ComboBox clientCombo;
    TextBox amountBox;
    ComboBox typeCombo;
    TextBox noteBox;
    Label situationFooter;

    /// <summary>
    /// True while RefreshAll runs. Refilling payerFilter fires SelectedIndexChanged, and this flag
    /// makes those handlers, and any nested RefreshAll, return at once instead of looping.
    /// </summary>
    bool updating;

    // Reglements du payeur enregistres depuis l'autre application partagee
    // (ADSL & Recharge ou Mes Exercices) : leur dette est payee dans cette
    // autre application, pas encore ici.
    List<SharedLedger> others = [];

    /// <summary>
    /// Sends a short message to whatever hosts the view. Messages raised by the constructor's own
    /// LoadData reach no handler, because none can be attached before the constructor returns.
    /// </summary>
    public event EventHandler<string>? StatusChanged;

    public ReglementsView()
    {
        Dock = DockStyle.Fill;
        BackColor = ModernTheme.PageBackground;
        Padding = new Padding(24);
        Font = ModernTheme.Body;

        // The order matters: the lists must be loaded before building, and RefreshAll uses the
        // combos, tables and labels that the builders assign to fields, which are null until then.
        LoadData();
        BuildLayout();
        RefreshAll();
    }

    void LoadData()
    {
        // Sync runs before any store is read so the loads below see what it merged. A positive
        // count is reported; otherwise any error text left by the sync is passed on.
        var synced = SharedPayers.Sync();
        if (synced > 0)
        {
            StatusChanged?.Invoke(this, $"{synced} règlement(s) reçu(s) via ADSL&Recharge");
        }
        else if (SharedPayers.LastError is not null)
        {
            StatusChanged?.Invoke(this, SharedPayers.LastError);
        }

        // Each Load replaces the field's list, so objects already held in table Tags belong to the
        // previous load until the next refresh rebuilds the rows.
        clients = PhonebookStore.Load();
        payers = PayerStore.Load();
        operations = ClientOperationStore.Load();
        payments = PayerPaymentStore.Load();
        others = SharedPayers.LoadOthers();

        // ApplyAdvances works on these freshly loaded lists and returns how many settlements it
        // took from payer advances. Only when it created some is the payment list saved and Sync
        // called again after that save.
        var settled = PayerSettlement.ApplyAdvances(clients, operations, payments);
        if (settled > 0)
        {
            PayerPaymentStore.Save(payments);
            SharedPayers.Sync();
            StatusChanged?.Invoke(this, $"{settled} règlement(s) prélevé(s) sur les avances des payeurs");
        }
    }

    void BuildLayout()
    {
        var stack = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
        };
        // Fixed heights for the toolbar (62) and the KPI row (112); the body takes all remaining
        // height.
        stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
        stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        stack.Controls.Add(BuildToolbar(), 0, 0);
        stack.Controls.Add(BuildKpiRow(), 0, 1);
        stack.Controls.Add(BuildBody(), 0, 2);

        Controls.Add(stack);
    }

    Control BuildToolbar()
    {
        var panel = new Panel { Dock = DockStyle.Fill };

        panel.Controls.Add(ModernUi.CreateText("Payeur", 2, 12, 0, ModernTheme.SmallStrong, ModernTheme.TextSecondary));
        // CreateCombo returns the wrapping field used for layout and assigns the inner ComboBox to
        // payerFilter, which the handlers and refresh code read.
        var payerField = ModernUi.CreateCombo(out payerFilter, 240, 38);
        payerField.Location = new Point(58, 4);
        payerFilter.SelectedIndexChanged += (_, _) =>
        {
            if (!updating) RefreshAll();
        };

        panel.Controls.Add(ModernUi.CreateText("Période", 316, 12, 0, ModernTheme.SmallStrong, ModernTheme.TextSecondary));
        var periodField = ModernUi.CreateCombo(out periodFilter, 200, 38);
        periodField.Location = new Point(378, 4);
        periodFilter.Items.AddRange(["Ce mois", "30 derniers jours", "Tout l'historique"]);
        // SelectedIndex is set before the handler below is attached, so this first selection
        // triggers no refresh.
        periodFilter.SelectedIndex = 0;
        periodFilter.SelectedIndexChanged += (_, _) =>
        {
            if (!updating) RefreshAll();
        };

        var managePayers = ModernUi.CreateButton("GÉRER LES PAYEURS", 210, IconKind.Users, height: 38);
        managePayers.Location = new Point(594, 4);
        managePayers.Click += (_, _) => ShowPayersDialog();

        var refresh = ModernUi.CreateButton("ACTUALISER", 150, IconKind.Refresh, height: 38);
        refresh.Location = new Point(814, 4);
        refresh.Click += (_, _) =>
        {
            // Reloads from disk first, so changes written by other windows or the shared
            // applications show up.
            LoadData();
            RefreshAll();
        };

        panel.Controls.Add(payerField);
        panel.Controls.Add(periodField);
        panel.Controls.Add(managePayers);
        panel.Controls.Add(refresh);
        return panel;
    }

    Control BuildKpiRow()
    {
        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
        };
        for (var i = 0; i < 3; i++)
        {
            // Three equal-width KPI cards.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3));
        }

        // The first two cards discard their caption label; only the 'Reste dû' card keeps it in
        // dueCaption.
        row.Controls.Add(BuildKpiCard("Recharges cumulées", out rechargeKpi, ModernTheme.TextPrimary, false, out _), 0, 0);
        row.Controls.Add(BuildKpiCard("Encaissé sur la période", out paidKpi, ModernTheme.Mobilis, false, out _), 1, 0);
        row.Controls.Add(BuildKpiCard("Reste dû", out dueKpi, ModernTheme.Danger, true, out dueCaption), 2, 0);
        return row;
    }

    static Control BuildKpiCard(string caption, out Label value, Color valueColor, bool danger,
        out Label captionLabel)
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

        captionLabel = ModernUi.CreateText(caption, 18, 16, 0, ModernTheme.Small, danger ? ModernTheme.DangerText : ModernTheme.TextMuted);
        // Dash shown until RefreshKpis writes the first amounts.
        value = ModernUi.CreateText("—", 17, 38, 0, ModernTheme.Amount, valueColor);

        card.Controls.Add(captionLabel);
        card.Controls.Add(value);
        return card;
    }

    Control BuildBody()
    {
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // The situation card gets all width left after the fixed 420-pixel right column.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 420));

        body.Controls.Add(BuildSituationCard(), 0, 0);
        body.Controls.Add(BuildRightColumn(), 1, 0);
        return body;
    }

    Control BuildSituationCard()
    {
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 20, 0),
            Title = "Situation des clients",
            Hint = "clients débiteurs d'abord",
            Padding = new Padding(16, 44, 16, 16),
        };

        situationTable = ModernUi.CreateTable(
            ("Client", HorizontalAlignment.Left),
            ("Téléphone", HorizontalAlignment.Left),
            ("Payeur", HorizontalAlignment.Left),
            ("Recharges (DA)", HorizontalAlignment.Right),
            ("Règlements (DA)", HorizontalAlignment.Right),
            ("Reste (DA)", HorizontalAlignment.Right),
            ("État", HorizontalAlignment.Center));
        situationTable.Location = new Point(16, 50);
        // Selecting a client row prefills the payment form; see OnSituationSelectionChanged.
        situationTable.SelectedIndexChanged += (_, _) => OnSituationSelectionChanged();

        var settle = ModernUi.CreateButton("RÈGLEMENT TOTAL DU CLIENT", 280, accent: true, height: 40);
        settle.Click += (_, _) => AddPaymentForSelectedSituation();

        var settlePayer = ModernUi.CreateButton("RÈGLEMENT DU PAYEUR", 230, IconKind.Users, height: 40);
        settlePayer.Click += (_, _) => AddPayerSettlement();

        var footer = ModernUi.CreateText("—", 18, 0, 0, ModernTheme.Small, ModernTheme.TextMuted);

        card.Controls.Add(situationTable);
        card.Controls.Add(settle);
        card.Controls.Add(settlePayer);
        card.Controls.Add(footer);
        card.Resize += (_, _) =>
        {
            var inner = card.Width - 32;
            situationTable.Width = inner;
            // Leaves 50 pixels above the table and 66 below for the buttons. A 500-pixel card
            // gives 500 - 116 = 384; any card shorter than 256 pixels keeps the 140-pixel minimum
            // and pushes the buttons past its bottom edge.
            situationTable.Height = Math.Max(140, card.Height - 50 - 66);
            settle.Location = new Point(16, situationTable.Bottom + 12);
            settlePayer.Location = new Point(settle.Right + 10, settle.Top);
            // The footer sits to the right of both buttons, 12 pixels lower than their top so it
            // lines up with their text.
            footer.Location = new Point(settlePayer.Right + 16, situationTable.Bottom + 24);
            ModernUi.AutoSizeColumns(situationTable, 0, 140);
        };

        situationFooter = footer;
        return card;
    }

    Control BuildRightColumn()
    {
        var column = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
        };
        // Fixed 340-pixel height for the entry form; the payment list takes the rest.
        column.RowStyles.Add(new RowStyle(SizeType.Absolute, 340));
        column.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        column.Controls.Add(BuildPaymentFormCard(), 0, 0);
        column.Controls.Add(BuildPaymentsCard(), 0, 1);
        return column;
    }

    Control BuildPaymentFormCard()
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
        var amountField = ModernUi.CreateField(out amountBox, 180, placeholder: "0", height: 42, surface: ModernTheme.Input);
        amountField.Location = new Point(16, 144);
        card.Controls.Add(ModernUi.CreateCaption("Type", 206, 122));
        var typeField = ModernUi.CreateCombo(out typeCombo, 182, 42);
        typeField.Location = new Point(206, 144);
        // These strings become the PaymentType of payments entered here; 'REGLEMENT TOTAL' is also
        // the type the one-click settle button writes.
        typeCombo.Items.AddRange(["ESPECES", "VIREMENT", "REGLEMENT TOTAL", "AUTRE"]);
        typeCombo.SelectedIndex = 0;

        card.Controls.Add(ModernUi.CreateCaption("Note", 16, 196));
        var noteField = ModernUi.CreateField(out noteBox, 372, placeholder: "Facultatif — référence, remarque", height: 42);
        noteField.Location = new Point(16, 218);

        var validate = ModernUi.CreateButton("VALIDER LE RÈGLEMENT", 372, IconKind.Check, accent: true, height: 42);
        validate.Location = new Point(16, 270);
        validate.Click += (_, _) => AddPaymentFromForm();

        card.Controls.Add(clientField);
        card.Controls.Add(amountField);
        card.Controls.Add(typeField);
        card.Controls.Add(noteField);
        card.Controls.Add(validate);
        card.Resize += (_, _) =>
        {
            var inner = card.Width - 32;
            // Amount and type share one row. With a 420-pixel card, inner is 388, half is (388 -
            // 8) / 2 = 190 and the type field starts at 16 + 190 + 8 = 214.
            var half = (inner - 8) / 2;
            clientField.Width = inner;
            noteField.Width = inner;
            validate.Width = inner;
            amountField.Width = half;
            typeField.Width = half;
            typeField.Left = 16 + half + 8;
        };
        return card;
    }

    Control BuildPaymentsCard()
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

        // Supprime l'enregistrement de reglement selectionne. Permet de retirer
        // une erreur ou un doublon ; aucun effet sur le solde d'un autre client.
        var delete = ModernUi.CreateButton("SUPPRIMER LE RÈGLEMENT", 372, IconKind.None, false, ModernTheme.Danger, 40);
        // Removes the selected entry by Id and saves the full list; see DeleteSelectedPayment.
        delete.Click += (_, _) => DeleteSelectedPayment();

        card.Controls.Add(paymentsTable);
        card.Controls.Add(delete);
        card.Resize += (_, _) =>
        {
            var inner = card.Width - 32;
            paymentsTable.Width = inner;
            // Leaves 128 pixels for the top margin and the delete button below; the table never
            // gets shorter than 120 pixels.
            paymentsTable.Height = Math.Max(120, card.Height - 50 - 78);
            delete.Width = inner;
            delete.Location = new Point(16, paymentsTable.Bottom + 12);
            ModernUi.AutoSizeColumns(paymentsTable, 1, 120);
        };
        return card;
    }

    // --- Chargement -------------------------------------------------

    void RefreshAll()
    {
        // Filters are refreshed first because FilteredClients, and so the situation, payments and
        // KPIs, all read the payer selection that RefreshFilters restores. The finally block
        // clears the flag even if a step throws, so later filter changes still refresh.
        if (updating) return;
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

    void RefreshFilters()
    {
        // The payer list is rebuilt from scratch. The previous choice is restored by its text when
        // that entry still exists; otherwise it falls back to all payers, for example after the
        // selected payer was deleted.
        var previousFilter = payerFilter.SelectedItem as string;
        payerFilter.BeginUpdate();
        payerFilter.Items.Clear();
        payerFilter.Items.Add("Tous les payeurs");
        payerFilter.Items.Add("Direct");
        foreach (var payer in payers.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            payerFilter.Items.Add(payer.Name);
        }
        payerFilter.EndUpdate();
        payerFilter.SelectedItem = previousFilter is not null && payerFilter.Items.Contains(previousFilter)
            ? previousFilter
            : "Tous les payeurs";

        // The client combo is rebuilt after the payer filter is restored, so it lists only clients
        // in the current scope. With no clients it is left with no selection, and
        // AddPaymentFromForm then refuses to save.
        var previousClient = clientCombo.SelectedItem as string;
        clientCombo.BeginUpdate();
        clientCombo.Items.Clear();
        foreach (var client in FilteredClients().OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            clientCombo.Items.Add(client.Name);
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

    IEnumerable<PhonebookEntry> FilteredClients()
    {
        // All payers returns the client list itself; 'Direct' keeps clients whose Payer is blank;
        // any other text matches Payer without regard to case. The Where results are lazy and are
        // evaluated each time a caller enumerates them.
        var filter = payerFilter.SelectedItem as string ?? "Tous les payeurs";
        if (string.Equals(filter, "Tous les payeurs", StringComparison.OrdinalIgnoreCase))
            return clients;
        if (string.Equals(filter, "Direct", StringComparison.OrdinalIgnoreCase))
            return clients.Where(c => string.IsNullOrWhiteSpace(c.Payer));
        return clients.Where(c => string.Equals(c.Payer, filter, StringComparison.OrdinalIgnoreCase));
    }

    // Dettes envers un payeur saisies dans l'application partagee voisine
    // (ADSL & Recharge ou Mes Exercices). Leur reglement se fait la-bas, pas
    // ici, donc cette interface n'a pas de clients a qui les attribuer : on
    // les liste sous leur propre nom de payeur, sans toucher aux totaux
    // Recharge/Reglements du vrai payeur. Respecte le meme filtre de payeur
    // que le reste de la page.
    List<(string App, string Payer, string Client, string Phone, decimal Amount)> OtherAppDues()
    {
        // Returns nothing when no shared ledger was loaded or when the filter is 'Direct', since
        // these debts always belong to a named payer.
        if (others.Count == 0) return [];
        var filter = payerFilter.SelectedItem as string ?? "Tous les payeurs";
        if (string.Equals(filter, "Direct", StringComparison.OrdinalIgnoreCase)) return [];
        // With all payers selected, each distinct payer name found in any ledger's dues is queried
        // once; otherwise only the selected name is queried.
        IEnumerable<string> payerNames = string.Equals(filter, "Tous les payeurs", StringComparison.OrdinalIgnoreCase)
            ? others.SelectMany(l => l.Dues).Select(d => d.Payer).Distinct(StringComparer.OrdinalIgnoreCase)
            : [filter];
        return payerNames
            .SelectMany(payer => SharedPayers.OtherDues(payer, others))
            .GroupBy(due => (due.App, Payer: due.Payer.ToUpperInvariant(), Client: (due.Client ?? string.Empty).ToUpperInvariant()))
            .Select(group => (
                App: group.Key.App,
                Payer: group.Key.Payer,
                Client: group.Key.Client,
                Phone: group.First().Phone ?? string.Empty,
                Amount: group.Sum(due => due.Amount)))
            .Where(row => row.Amount > 0)
            .ToList();
    }

    DateTime PeriodStart()
    {
        // 'Ce mois' starts at midnight on the 1st of the current month, and '30 derniers jours' at
        // midnight 30 days before today. Any other choice returns DateTime.MinValue, which every
        // timestamp passes.
        var period = periodFilter.SelectedItem as string ?? "Ce mois";
        var now = DateTime.Now;
        return period switch
        {
            "Ce mois" => new DateTime(now.Year, now.Month, 1),
            "30 derniers jours" => now.Date.AddDays(-30),
            _ => DateTime.MinValue,
        };
    }

    void RefreshSituation()
    {
        // Recharges, payments and balance are lifetime totals per client, not limited by the
        // period. Clients with neither recharges nor payments are left out.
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
            // A blank name is shown as '(sans nom)', but Tag keeps the real entry for settling and
            // prefilling.
            var item = new ListViewItem(string.IsNullOrWhiteSpace(row.Client.Name) ? "(sans nom)" : row.Client.Name)
            {
                Tag = row.Client,
            };
            item.SubItems.Add(ModernUi.Phone(ModernUi.ClientNumbers(row.Client).FirstOrDefault()));
            item.SubItems.Add(string.IsNullOrWhiteSpace(row.Client.Payer) ? "Direct" : row.Client.Payer);
            item.SubItems.Add(ModernUi.Money(row.Recharges));
            item.SubItems.Add(ModernUi.Money(row.Paid));
            item.SubItems.Add(ModernUi.Money(row.Due));
            item.SubItems.Add(row.Due > 0 ? "Dû" : "Soldé");
            if (row.Due > 0)
            {
                item.ForeColor = ModernTheme.Danger;
                // With this flag the red colour applies to every column of the row, not just the
                // first.
                item.UseItemStyleForSubItems = true;
            }
            situationTable.Items.Add(item);
        }
        // Dettes des autres applis : la ligne marquee Tag == null pour que la
        // selection ne tente pas de regler/supprimer ici - ce n'est pas un de
        // ces clients, seulement leur dette affichee sous ce payeur.
        var otherAppDues = OtherAppDues();
        foreach (var entry in otherAppDues.OrderByDescending(row => row.Amount).ThenBy(row => row.Client, StringComparer.CurrentCultureIgnoreCase))
        {
            var label = SharedPayers.Label(entry.App);
            // The client column carries the application label, e.g. '(client X)  · X' when the due
            // has no client name; the two amount columns show dashes because only the debt is
            // known.
            var item = new ListViewItem((string.IsNullOrWhiteSpace(entry.Client) ? "(client " + label + ")" : entry.Client) + "  · " + label);
            item.SubItems.Add(ModernUi.Phone(entry.Phone));
            item.SubItems.Add(entry.Payer);
            item.SubItems.Add("—");
            item.SubItems.Add("—");
            item.SubItems.Add(ModernUi.Money(entry.Amount));
            item.SubItems.Add("Dû " + label);
            item.ForeColor = ModernTheme.Danger;
            situationTable.Items.Add(item);
        }
        situationTable.EndUpdate();
        ModernUi.AutoSizeColumns(situationTable, 0, 140);

        // The footer counts only this view's clients; other-application debts get their own count
        // appended.
        var indebted = rows.Count(row => row.Due > 0);
        situationFooter.Text = $"{rows.Count} client(s) avec mouvement · {indebted} débiteur(s)"
            + (otherAppDues.Count > 0 ? $" · {otherAppDues.Count} dette(s) autres applis" : string.Empty);
    }

    void RefreshPayments()
    {
        // Both the period start and the payer filter are read once and applied to every payment
        // below.
        var start = PeriodStart();
        var filter = payerFilter.SelectedItem as string ?? "Tous les payeurs";
        // This set holds client names. A payment with a blank ClientName was
        // made by a payer as a whole, so it is shown under that payer and "Tous les payeurs".
        var clientNames = FilteredClients().Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A payment with a client name is shown when that name is in scope. One without a name is
        // a payer-level payment, shown for all payers or when its Payer equals the filter. Direct
        // clients' payments are saved with Payer 'DIRECT', which matches the 'Direct' filter
        // without regard to case.
        var rows = payments
            .Where(p => p.Timestamp >= start
                     && (string.IsNullOrWhiteSpace(p.ClientName)
                         ? filter == "Tous les payeurs" || string.Equals(p.Payer, filter, StringComparison.OrdinalIgnoreCase)
                         : clientNames.Contains(p.ClientName)))
            .OrderByDescending(p => p.Timestamp)
            .Take(300)
            .ToList();

        paymentsTable.BeginUpdate();
        paymentsTable.Items.Clear();
        foreach (var row in rows)
        {
            // Tag keeps the entry so deletion can find it by Id after the list is reloaded.
            var item = new ListViewItem(row.Timestamp.ToString("dd/MM HH:mm", ModernUi.French))
            {
                Tag = row,
            };
            item.SubItems.Add(string.IsNullOrWhiteSpace(row.ClientName) ? row.Payer : row.ClientName);
            item.SubItems.Add(row.PaymentType);
            item.SubItems.Add(ModernUi.Money(row.Amount));
            paymentsTable.Items.Add(item);
        }
        paymentsTable.EndUpdate();
        ModernUi.AutoSizeColumns(paymentsTable, 1, 120);
    }

    void RefreshKpis()
    {
        var start = PeriodStart();
        var filter = payerFilter.SelectedItem as string ?? "Tous les payeurs";
        // Materialized once because the scope is enumerated several times below.
        var scope = FilteredClients().ToList();
        // Recharges and balance due are lifetime totals for the scope, while 'paid' below counts
        // only entries PayerSettlement.IsCashIn accepts, dated from PeriodStart on, using the same
        // client and payer-level rules as RefreshPayments.
        var recharges = scope.Sum(client => ModernUi.Recharges(client, operations));
        var due = scope.Sum(client => ModernUi.Outstanding(client, operations, payments));
        var names = scope.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Comme RefreshPayments : un reglement du payeur lui-meme (client vide)
        // n'est rattache a aucun client, il doit compter dans le total encaisse
        // de la periode, sinon le KPI ment par rapport a la liste en dessous.
        var paid = payments
            .Where(PayerSettlement.IsCashIn)
            .Where(p => p.Timestamp >= start
                     && (string.IsNullOrWhiteSpace(p.ClientName)
                         ? filter == "Tous les payeurs" || string.Equals(p.Payer, filter, StringComparison.OrdinalIgnoreCase)
                         : names.Contains(p.ClientName)))
            .Sum(p => p.Amount);

        rechargeKpi.Text = ModernUi.Money(recharges) + " DA";
        paidKpi.Text = ModernUi.Money(paid) + " DA";
        // Les dettes des autres applis viennent gonfler ce KPI comme les
        // autres lignes, sans modifier le calcul d'encours ci-dessus.
        var otherAppDue = OtherAppDues().Sum(row => row.Amount);
        // Other-application debts are added only to the displayed total; 'due' itself covers just
        // this view's clients.
        dueKpi.Text = ModernUi.Money(due + otherAppDue) + " DA";
        // The client count includes only this view's clients with a positive balance; the
        // other-application amount is appended separately when it is positive.
        dueCaption.Text = $"Reste dû · {scope.Count(client => ModernUi.Outstanding(client, operations, payments) > 0)} client(s)"
            + (otherAppDue > 0 ? " · dont autres applis " + ModernUi.Money(otherAppDue) + " DA" : string.Empty);
    }

    void OnSituationSelectionChanged()
    {
        if (situationTable.SelectedItems.Count == 0) return;
        // Other-application rows have a null Tag and stop here without touching the form.
        if (situationTable.SelectedItems[0].Tag is not PhonebookEntry client) return;

        // Aligne la saisie sur le client selectionne et pre-remplit le reste du
        // solde, pour un reglement total en deux clics.
        if (clientCombo.Items.Contains(client.Name))
        {
            clientCombo.SelectedItem = client.Name;
        }

        var outstanding = ModernUi.Outstanding(client, operations, payments);
        // The balance is cast to int, which drops the fraction: 1250.75 is prefilled as '1250'. A
        // zero or negative balance clears the box.
        amountBox.Text = outstanding > 0 ? ((int)outstanding).ToString() : string.Empty;
        StatusChanged?.Invoke(this, $"{client.Name} · reste {ModernUi.Money(outstanding)} DA");
    }

    void AddPaymentForSelectedSituation()
    {
        if (situationTable.SelectedItems.Count == 0)
        {
            MessageBox.Show("Sélectionnez d'abord un client dans la situation.", "Règlement total",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Rows without a client Tag (other-application debts) return silently.
        if (situationTable.SelectedItems[0].Tag is not PhonebookEntry client) return;

        // The balance is recomputed here rather than taken from the table, so it reflects the
        // current lists.
        var outstanding = ModernUi.Outstanding(client, operations, payments);
        if (outstanding <= 0)
        {
            MessageBox.Show($"{client.Name} n'a rien à régler.", "Règlement total",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (MessageBox.Show($"Enregistrer un règlement total de {ModernUi.Money(outstanding)} DA pour {client.Name} ?",
                "Règlement total", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
        {
            return;
        }

        // Saves the exact decimal balance, unlike the truncated prefill in
        // OnSituationSelectionChanged.
        SavePayment(client, outstanding, "REGLEMENT TOTAL", "Règlement total depuis la nouvelle interface");
    }

    // Ouvre la saisie d'un reglement encaisse aupres d'un payeur et reparti
    // sur ses clients.
    void AddPayerSettlement()
    {
        // Pre-coche le payeur du filtre courant, ou a defaut celui du client
        // selectionne dans la situation.
        var preferred = payerFilter.SelectedItem as string;
        // Filter values 'Tous les payeurs' and 'Direct' are not payer names, so the payer of the
        // selected client is used instead; that value may be empty for a direct client.
        if (preferred is null || !payers.Any(payer => string.Equals(payer.Name, preferred, StringComparison.OrdinalIgnoreCase)))
        {
            if (situationTable.SelectedItems.Count > 0 && situationTable.SelectedItems[0].Tag is PhonebookEntry client)
            {
                preferred = client.Payer;
            }
        }

        // Rechargement frais avant d'ouvrir cette boite de dialogue, pour
        // qu'elle parte des donnees a jour sur le disque.
        LoadData();

        // The preferred payer was chosen before LoadData replaced the lists; the dialog receives
        // the fresh lists and returns how many clients got a payment, zero meaning nothing to
        // refresh.
        var added = PayerSettlement.ShowDialog(this, preferred, clients, payers, operations, payments);
        if (added == 0)
        {
            return;
        }
        // Payments are reloaded from the store so the tables show the stored state rather than the
        // list handed to the dialog.
        payments = PayerPaymentStore.Load();
        RefreshAll();
        StatusChanged?.Invoke(this, $"Règlement du payeur enregistré sur {added} client(s)");
    }

    void AddPaymentFromForm()
    {
        var clientName = clientCombo.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(clientName))
        {
            MessageBox.Show("Choisissez un client.", "Règlement", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // The first client whose name matches without regard to case is used; if none is found the
        // method returns without a message.
        var client = clients.FirstOrDefault(entry => string.Equals(entry.Name, clientName, StringComparison.OrdinalIgnoreCase));
        if (client is null) return;

        // Any amount ModernUi.ParseAmount turns into zero or less is refused and focus returns to
        // the box.
        var amount = ModernUi.ParseAmount(amountBox.Text);
        if (amount <= 0)
        {
            MessageBox.Show("Saisissez un montant supérieur à zéro.", "Règlement", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            amountBox.Focus();
            return;
        }

        // With no type selected the payment is recorded as 'ESPECES'; the note is stored as typed.
        SavePayment(client, amount, typeCombo.SelectedItem as string ?? "ESPECES", noteBox.Text);
    }

    void SavePayment(PhonebookEntry client, decimal amount, string type, string note)
    {
        // Direct clients are stored under payer 'DIRECT', and the phone is the client's first
        // number or an empty string.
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
        // The full list is saved and then read back, so the in-memory list matches the file.
        PayerPaymentStore.Save(payments);
        // Recharge la liste depuis le disque apres chaque enregistrement au
        // lieu de la reutiliser en memoire.
        payments = PayerPaymentStore.Load();
        // Amount and note are cleared, but the client and type stay selected for the next entry.
        amountBox.Clear();
        noteBox.Clear();
        RefreshAll();
        StatusChanged?.Invoke(this, $"Règlement enregistré : {ModernUi.Money(amount)} DA pour {client.Name}");
    }

    void DeleteSelectedPayment()
    {
        if (paymentsTable.SelectedItems.Count == 0)
        {
            MessageBox.Show("Sélectionnez un règlement à supprimer.", "Supprimer",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Rows without a payment Tag do nothing.
        if (paymentsTable.SelectedItems[0].Tag is not PayerPaymentEntry payment) return;

        var answer = MessageBox.Show(
            $"Supprimer le règlement de {ModernUi.Money(payment.Amount)} DA du {payment.Timestamp:dd/MM/yyyy HH:mm} ?",
            "Supprimer le règlement", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (answer != DialogResult.Yes) return;

        // Matching by Id rather than by reference works even though the list was reloaded after
        // the row's Tag was set; every entry sharing that Id is removed.
        payments.RemoveAll(entry => entry.Id == payment.Id);
        PayerPaymentStore.Save(payments);
        // Recharge la liste depuis le disque, comme les autres ecritures.
        payments = PayerPaymentStore.Load();
        RefreshAll();
        StatusChanged?.Invoke(this, "Règlement supprimé");
    }

    void ShowPayersDialog()
    {
        // Modal window for listing, adding and deleting payers; the local functions below share
        // the list, the input fields and this view's lists.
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

        var inner = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0), Title = "Payeurs déclarés", Padding = new Padding(16, 44, 16, 16) };
        var list = ModernUi.CreateTable(
            ("Nom du payeur", HorizontalAlignment.Left),
            ("Téléphone", HorizontalAlignment.Left),
            ("Clients", HorizontalAlignment.Center),
            ("Dû Mobile", HorizontalAlignment.Right),
            ("Dû ADSL", HorizontalAlignment.Right),
            ("Dû Mes Ex.", HorizontalAlignment.Right),
            ("Total cumulé", HorizontalAlignment.Right));
        list.Location = new Point(16, 50);
        list.Size = new Size(836, 250);

        FieldBox nameField = ModernUi.CreateField(out var nameInput, 280, placeholder: "Nom du payeur");
        nameField.Location = new Point(16, 314);
        FieldBox phoneField = ModernUi.CreateField(out var phoneInput, 180, placeholder: "Téléphone");
        phoneField.Location = new Point(302, 314);

        void Refresh()
        {
            // Other-application ledgers are read again on each refresh, so the ADSL and 'Mes Ex.'
            // columns reflect the latest shared files.
            var otherLedgers = SharedPayers.LoadOthers();
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var payer in payers.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var item = new ListViewItem(payer.Name) { Tag = payer };
                item.SubItems.Add(string.IsNullOrWhiteSpace(payer.PhoneNumber) ? "—" : payer.PhoneNumber);
                // Client counts compare Payer with the payer name without regard to case.
                item.SubItems.Add(clients.Count(client => string.Equals(client.Payer, payer.Name, StringComparison.OrdinalIgnoreCase)).ToString());
                // The mobile debt sums the balances of the clients PayerSettlement attaches to
                // this payer.
                var mobile = PayerSettlement.AttachedClients(payer.Name, clients)
                    .Sum(client => ModernUi.Outstanding(client, operations, payments));
                // Dues are split by exact application name: 'ADSL RECHARGE' and 'MES EXERCICES'.
                // Dues from any other application count in neither column nor in the total.
                var adsl = SharedPayers.OtherDues(payer.Name, otherLedgers)
                    .Where(due => due.App == "ADSL RECHARGE").Sum(due => due.Amount);
                var exercices = SharedPayers.OtherDues(payer.Name, otherLedgers)
                    .Where(due => due.App == "MES EXERCICES").Sum(due => due.Amount);
                item.SubItems.Add(ModernUi.Money(mobile));
                item.SubItems.Add(ModernUi.Money(adsl));
                item.SubItems.Add(ModernUi.Money(exercices));
                item.SubItems.Add(ModernUi.Money(mobile + adsl + exercices));
                list.Items.Add(item);
            }
            list.EndUpdate();
            ModernUi.AutoSizeColumns(list, 0, 180);
        }

        void AddPayer(object? sender, EventArgs e)
        {
            // The name is trimmed and blank input is ignored without a message.
            var name = (nameInput.Text ?? string.Empty).Trim();
            if (name.Length == 0) return;
            // Duplicate names are refused without regard to case, matching how clients are linked
            // to payers.
            if (payers.Any(entry => string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                MessageBox.Show("Ce payeur existe déjà.", "Payeurs", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The phone is stored trimmed and may be empty; the table then shows a dash.
            payers.Add(new PayerEntry { Name = name, PhoneNumber = (phoneInput.Text ?? string.Empty).Trim() });
            PayerStore.Save(payers);
            // Recharge l'annuaire des payeurs depuis le disque apres chaque
            // enregistrement.
            payers = PayerStore.Load();
            nameInput.Clear();
            phoneInput.Clear();
            Refresh();
        }

        void DeletePayer(object? sender, EventArgs e)
        {
            if (list.SelectedItems.Count == 0) return;
            if (list.SelectedItems[0].Tag is not PayerEntry payer) return;
            // Counts attached clients so the confirmation warns that they will be detached.
            var attached = clients.Count(client => string.Equals(client.Payer, payer.Name, StringComparison.OrdinalIgnoreCase));
            var message = attached > 0
                ? $"{payer.Name} a {attached} client(s) attaché(s). Les supprimer du payeur et continuer ?"
                : $"Supprimer le payeur {payer.Name} ?";
            if (MessageBox.Show(message, "Payeurs", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }

            // Attached clients are detached by blanking Payer, which makes them direct clients in
            // this view.
            foreach (var client in clients.Where(client => string.Equals(client.Payer, payer.Name, StringComparison.OrdinalIgnoreCase)))
            {
                client.Payer = string.Empty;
            }
            // Both the payer list and the phonebook are saved, since detaching changed client
            // entries too; only the payer list is read back here.
            payers.RemoveAll(entry => entry.Id == payer.Id);
            PayerStore.Save(payers);
            PhonebookStore.Save(clients);
            // Recharge l'annuaire des payeurs depuis le disque apres chaque
            // enregistrement.
            payers = PayerStore.Load();
            Refresh();
        }

        var add = ModernUi.CreateButton("AJOUTER", 150, IconKind.Plus, accent: true, height: 38);
        add.Location = new Point(16, 362);
        add.Click += AddPayer;
        var delete = ModernUi.CreateButton("SUPPRIMER", 150, IconKind.None, false, ModernTheme.Danger, 38);
        delete.Location = new Point(174, 362);
        delete.Click += DeletePayer;
        var closeBtn = ModernUi.CreateButton("FERMER", 130, height: 38);
        closeBtn.Location = new Point(722, 362);
        closeBtn.Click += (_, _) => form.Close();

        inner.Controls.Add(list);
        inner.Controls.Add(nameField);
        inner.Controls.Add(phoneField);
        inner.Controls.Add(add);
        inner.Controls.Add(delete);
        inner.Controls.Add(closeBtn);

        var managePanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = ModernTheme.PageBackground };
        managePanel.Controls.Add(inner);
        form.Controls.Add(managePanel);

        Refresh();
        // Blocks until the window is closed; all edits are already saved by then.
        form.ShowDialog(this);

        // Recharge les donnees depuis le disque a la fermeture de la fenetre.
        LoadData();
        RefreshAll();
    }

    public void ReloadFromDisk()
    {
        // Public entry for the host to reload every store and repaint.
        LoadData();
        RefreshAll();
    }
}
