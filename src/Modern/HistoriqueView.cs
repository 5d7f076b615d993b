/*
 * Shows three in-memory histories (USSD operations, retained received SMS and sent SMS) in one
 * card with three tabs, filtered together by search text, operator and period. The constructor
 * loads the data, builds the controls, then refreshes, and that order matters because RefreshAll
 * reads both the lists and the controls. RefreshTables filters each list, keeps the newest 600
 * rows, and recomputes the KPIs from the operations rows alone. ShowActiveTab chooses which table
 * is visible and raises StatusChanged. Export reads the rows currently in the operations table, so
 * it follows the filters and the 600-row cap.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace FlexyUSSDWindows.Modern;

/// <summary>
/// Historique consolide, filtrable et exportable : operations USSD realisees, SMS recus conserves
/// et SMS envoyes. Filtres : recherche libre, operateur, periode.
/// </summary>
class HistoriqueView : UserControl
{
    /// <summary>
    /// These lists are replaced wholesale by LoadData and only read afterwards; filtering never
    /// changes them, so the footer can report their full counts.
    /// </summary>
    private List<ClientOperationEntry> operations = new();
    private List<ArchivedSmsMessage> receivedSms = new();
    private List<SentSmsMessage> sentSms = new();

    /// <summary>
    /// All controls are assigned during BuildLayout, which the constructor runs before RefreshAll
    /// first reads them.
    /// </summary>
    private SegmentedSelector tabs = default!;
    private TextBox searchBox = default!;
    private ComboBox operatorFilter = default!;
    private ComboBox periodFilter = default!;
    private ListView operationsTable = default!;
    private ListView receivedTable = default!;
    private ListView sentTable = default!;
    private Label footer = default!;
    private Label sentKpi = default!;
    private Label countKpi = default!;
    private Label failureKpi = default!;
    private CardPanel tableCard = default!;

    /// <summary>
    /// Carries either the caption of the active tab or an export summary.
    /// </summary>
    public event EventHandler<string>? StatusChanged;

    public HistoriqueView()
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
        // Only the two SMS loads fall back to an empty list on an exception; an exception from the
        // operations load is not caught here.
        operations = ClientOperationStore.Load();
        try { receivedSms = SmsArchiveStore.LoadRetained(); } catch { receivedSms = new List<ArchivedSmsMessage>(); }
        try { sentSms = SentSmsStore.Load(); } catch { sentSms = new List<SentSmsMessage>(); }
    }

    private void BuildLayout()
    {
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        // The toolbar gets a fixed 62 px, the KPI row 112 px, and the table card takes all
        // remaining height.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 112));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        root.Controls.Add(BuildToolbar(), 0, 0);
        root.Controls.Add(BuildKpiRow(), 0, 1);
        root.Controls.Add(BuildTableCard(), 0, 2);
        Controls.Add(root);
    }

    private Control BuildToolbar()
    {
        var bar = new Panel { Dock = DockStyle.Fill };

        var search = ModernUi.CreateField(out searchBox, 280, "Client, numéro, texte");
        search.Location = new Point(2, 4);
        // Typing only refilters; the active tab is unchanged, and RefreshTables updates the footer
        // itself.
        searchBox.TextChanged += (_, _) => RefreshTables();

        var op = ModernUi.CreateCombo(out operatorFilter, 180);
        op.Location = new Point(290, 4);
        // The first item is the sentinel that OperatorFilter turns into null; the others are
        // compared case-insensitively with each record's Operator.
        operatorFilter.Items.AddRange(new object[] { "Tous opérateurs", "MOBILIS", "OOREDOO", "DJEZZY" });
        // SelectedIndex is set before the handler is attached, so no refresh runs while the tables
        // are still unbuilt.
        operatorFilter.SelectedIndex = 0;
        operatorFilter.SelectedIndexChanged += (_, _) => RefreshAll();

        var period = ModernUi.CreateCombo(out periodFilter, 200);
        period.Location = new Point(478, 4);
        periodFilter.Items.AddRange(new object[] { "Aujourd'hui", "7 derniers jours", "30 derniers jours", "Tout" });
        // Index 1 selects the last 7 days as the default period; it is also set before
        // subscribing, for the same reason as the operator combo.
        periodFilter.SelectedIndex = 1;
        periodFilter.SelectedIndexChanged += (_, _) => RefreshAll();

        var csv = ModernUi.CreateButton("EXPORT CSV", 150, IconKind.Archive);
        csv.Location = new Point(686, 4);
        csv.Click += (_, _) => ExportOperations(csv: true);

        var json = ModernUi.CreateButton("EXPORT JSON", 150, IconKind.Archive);
        json.Location = new Point(844, 4);
        json.Click += (_, _) => ExportOperations(csv: false);

        var refresh = ModernUi.CreateButton("ACTUALISER", 150, IconKind.Refresh, height: 38);
        refresh.Location = new Point(1002, 4);
        // Rereads all three stores from disk, the same as ReloadFromDisk, instead of just
        // refiltering the current lists.
        refresh.Click += (_, _) => { LoadData(); RefreshAll(); };

        bar.Controls.Add(search);
        bar.Controls.Add(op);
        bar.Controls.Add(period);
        bar.Controls.Add(csv);
        bar.Controls.Add(json);
        bar.Controls.Add(refresh);
        return bar;
    }

    private Control BuildKpiRow()
    {
        var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        for (var i = 0; i < 3; i++) row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        row.Controls.Add(BuildKpiCard("Montant envoyé", out sentKpi, ModernTheme.TextPrimary), 0, 0);
        row.Controls.Add(BuildKpiCard("Opérations", out countKpi, ModernTheme.TextPrimary), 1, 0);
        row.Controls.Add(BuildKpiCard("Échecs", out failureKpi, ModernTheme.Danger, danger: true), 2, 0);
        return row;
    }

    /// <summary>
    /// Hands back the value label through out so RefreshTables can write into it; it shows a dash
    /// until the first refresh, and danger switches the card to the danger palette.
    /// </summary>
    private static Control BuildKpiCard(string caption, out Label value, Color valueColor, bool danger = false)
    {
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 20, 20),
            Padding = new Padding(18, 14, 18, 14)
        };
        if (danger)
        {
            card.CardColor = ModernTheme.DangerSurface;
            card.BorderColor = ModernTheme.DangerSoftBorder;
        }

        card.Controls.Add(ModernUi.CreateText(caption, 18, 16, 0,
            ModernTheme.Small, danger ? ModernTheme.DangerText : ModernTheme.TextMuted));
        value = ModernUi.CreateText("—", 17, 38, 0, ModernTheme.Amount, valueColor);
        card.Controls.Add(value);
        return card;
    }

    private Control BuildTableCard()
    {
        tableCard = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = new Padding(16, 16, 16, 16)
        };

        // Segment indexes 0, 1 and 2 match the operations, received and sent tables in
        // ShowActiveTab and UpdateFooter.
        tabs = new SegmentedSelector { Location = new Point(16, 16), Size = new Size(460, 40) };
        tabs.AddSegment("OPÉRATIONS", ModernTheme.Accent);
        tabs.AddSegment("SMS REÇUS", ModernTheme.Accent);
        tabs.AddSegment("SMS ENVOYÉS", ModernTheme.Accent);
        tabs.SelectionChanged += (_, _) => ShowActiveTab();

        operationsTable = ModernUi.CreateTable(
            ("Date", HorizontalAlignment.Left), ("Client", HorizontalAlignment.Left), ("Numéro", HorizontalAlignment.Left),
            ("Opérateur", HorizontalAlignment.Left), ("Offre", HorizontalAlignment.Left), ("Montant", HorizontalAlignment.Right),
            ("Frais", HorizontalAlignment.Right), ("À payer", HorizontalAlignment.Right), ("Résultat", HorizontalAlignment.Left));
        // All three tables share this spot; ShowActiveTab makes exactly one of them visible.
        operationsTable.Location = new Point(16, 68);

        receivedTable = ModernUi.CreateTable(
            ("Date archive", HorizontalAlignment.Left), ("Opérateur", HorizontalAlignment.Left), ("Catégorie", HorizontalAlignment.Left),
            ("Crédit", HorizontalAlignment.Right), ("Message", HorizontalAlignment.Left));
        receivedTable.Location = new Point(16, 68);
        receivedTable.Visible = false;

        sentTable = ModernUi.CreateTable(
            ("Date", HorizontalAlignment.Left), ("SIM", HorizontalAlignment.Left), ("Destinataire", HorizontalAlignment.Left),
            ("Type", HorizontalAlignment.Left), ("Message", HorizontalAlignment.Left));
        sentTable.Location = new Point(16, 68);
        sentTable.Visible = false;

        footer = ModernUi.CreateText("—", 18, 0, 0, ModernTheme.Small, ModernTheme.TextMuted);

        tableCard.Controls.Add(tabs);
        tableCard.Controls.Add(operationsTable);
        tableCard.Controls.Add(receivedTable);
        tableCard.Controls.Add(sentTable);
        tableCard.Controls.Add(footer);
        tableCard.Resize += (_, _) =>
        {
            // Width leaves 16 px of padding on each side. Height removes the 68 px top offset and
            // 44 px for the footer, with a minimum of 160: a 600 px card gives 488 and a footer at
            // y 568, while a 250 px card would give 138 and is raised to 160.
            var tableWidth = tableCard.Width - 32;
            var tableHeight = Math.Max(160, tableCard.Height - 68 - 44);
            foreach (var table in new[] { operationsTable, receivedTable, sentTable })
            {
                table.Width = tableWidth;
                table.Height = tableHeight;
            }

            footer.Location = new Point(18, 68 + tableHeight + 12);
            // The column index passed for each table (8 or 4) is the index of its last column.
            ModernUi.AutoSizeColumns(operationsTable, 8, 160);
            ModernUi.AutoSizeColumns(receivedTable, 4, 200);
            ModernUi.AutoSizeColumns(sentTable, 4, 200);
        };

        return tableCard;
    }

    private DateTime PeriodStart()
    {
        // Falls back to the 7-day label when nothing is selected.
        var label = periodFilter.SelectedItem as string ?? "7 derniers jours";
        var now = DateTime.Now;
        // Start times are aligned to midnight, so at 14:00 on the 15th the 7-day choice starts at
        // 00:00 on the 8th and also covers today. Tout uses DateTime.MinValue so every timestamp
        // passes.
        return label switch
        {
            "Aujourd'hui" => now.Date,
            "7 derniers jours" => now.Date.AddDays(-7),
            "30 derniers jours" => now.Date.AddDays(-30),
            _ => DateTime.MinValue
        };
    }

    private string? OperatorFilter()
    {
        var value = operatorFilter.SelectedItem as string ?? "Tous opérateurs";
        // Null means no operator filter is applied.
        return string.Equals(value, "Tous opérateurs", StringComparison.OrdinalIgnoreCase) ? null : value;
    }

    private void RefreshAll()
    {
        RefreshTables();
        ShowActiveTab();
    }

    private void RefreshTables()
    {
        var start = PeriodStart();
        var op = OperatorFilter();
        // The text is trimmed, and an empty search matches every row.
        var search = (searchBox.Text ?? string.Empty).Trim();

        // Null text fields count as empty strings. Sorting comes before Take, so the 600 rows kept
        // are the newest ones that match.
        var visibleOps = operations
            .Where(entry => entry.Timestamp >= start)
            .Where(entry => op is null || string.Equals(entry.Operator, op, StringComparison.OrdinalIgnoreCase))
            .Where(entry =>
                search.Length == 0
                || (entry.ClientName ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase)
                || (entry.PhoneNumber ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase)
                || (entry.Response ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase)
                || (entry.Ussd ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(entry => entry.Timestamp)
            .Take(600)
            .ToList();

        // BeginUpdate and EndUpdate stop the list from repainting while it is cleared and
        // refilled.
        operationsTable.BeginUpdate();
        operationsTable.Items.Clear();
        foreach (var entry in visibleOps)
        {
            var failed = UssdGateway.LooksLikeFailure(entry.Response);
            // The entry is stored in Tag because ExportOperations reads the records back from the
            // table items.
            var item = new ListViewItem(entry.Timestamp.ToString("dd/MM HH:mm", ModernUi.French)) { Tag = entry };
            item.SubItems.Add(string.IsNullOrWhiteSpace(entry.ClientName) ? "—" : entry.ClientName);
            item.SubItems.Add(string.IsNullOrWhiteSpace(entry.PhoneNumber) ? "—" : entry.PhoneNumber);
            item.SubItems.Add(entry.Operator ?? "—");
            item.SubItems.Add(PhonebookActions.HistoricalOfferLabel(entry));
            item.SubItems.Add(string.IsNullOrWhiteSpace(entry.SentAmount) ? "—" : entry.SentAmount);
            item.SubItems.Add(ModernUi.MoneyDa(entry.ServiceFeeDzd));
            // The amount to pay is ParseAmount of the sent-amount text plus the service fee, the
            // same sum the CSV export writes as TotalClient.
            item.SubItems.Add(ModernUi.MoneyDa(ModernUi.ParseAmount(entry.SentAmount) + entry.ServiceFeeDzd));
            item.SubItems.Add(OneLine(UssdGateway.CleanResponse(entry.Response)));
            if (failed)
            {
                item.ForeColor = ModernTheme.Danger;
                // With this flag set, every sub-item takes the red item colour, so the whole row
                // is marked and not just the date cell.
                item.UseItemStyleForSubItems = true;
            }

            operationsTable.Items.Add(item);
        }
        operationsTable.EndUpdate();
        ModernUi.AutoSizeColumns(operationsTable, 8, 160);

        // Received SMS are filtered on their archive time, not their receive time, and the search
        // covers only Body and Header.
        var visibleReceived = receivedSms
            .Where(sms => sms.ArchivedAt >= start)
            .Where(sms => op is null || string.Equals(sms.Operator, op, StringComparison.OrdinalIgnoreCase))
            .Where(sms =>
                search.Length == 0
                || (sms.Body ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase)
                || (sms.Header ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(sms => sms.ArchivedAt)
            .Take(600)
            .ToList();

        receivedTable.BeginUpdate();
        receivedTable.Items.Clear();
        foreach (var sms in visibleReceived)
        {
            var item = new ListViewItem(sms.ArchivedAt.ToString("dd/MM HH:mm", ModernUi.French)) { Tag = sms };
            item.SubItems.Add(sms.Operator ?? "—");
            item.SubItems.Add(sms.Category ?? "Autre");
            item.SubItems.Add(sms.CreditAmountDzd.HasValue ? ModernUi.Money(sms.CreditAmountDzd.Value) : "—");
            // The body goes through DecodeIfHex before it is flattened to one line.
            item.SubItems.Add(OneLine(UssdGateway.DecodeIfHex(sms.Body)));
            receivedTable.Items.Add(item);
        }
        receivedTable.EndUpdate();
        ModernUi.AutoSizeColumns(receivedTable, 4, 200);

        // Sent SMS are filtered on SentAt, and the search covers only Recipient and Body.
        var visibleSent = sentSms
            .Where(sms => sms.SentAt >= start)
            .Where(sms => op is null || string.Equals(sms.Operator, op, StringComparison.OrdinalIgnoreCase))
            .Where(sms =>
                search.Length == 0
                || (sms.Recipient ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase)
                || (sms.Body ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(sms => sms.SentAt)
            .Take(600)
            .ToList();

        sentTable.BeginUpdate();
        sentTable.Items.Clear();
        foreach (var sms in visibleSent)
        {
            var item = new ListViewItem(sms.SentAt.ToString("dd/MM HH:mm", ModernUi.French)) { Tag = sms };
            item.SubItems.Add(sms.Operator ?? "—");
            item.SubItems.Add(string.IsNullOrWhiteSpace(sms.Recipient) ? "—" : sms.Recipient);
            item.SubItems.Add(sms.Type ?? "—");
            item.SubItems.Add(OneLine(sms.Body));
            sentTable.Items.Add(item);
        }
        sentTable.EndUpdate();
        ModernUi.AutoSizeColumns(sentTable, 4, 200);

        // The KPIs use only the filtered and capped operations, so SMS rows and the active tab
        // never affect them.
        var totalSent = visibleOps.Sum(entry => ModernUi.ParseAmount(entry.SentAmount));
        var failures = visibleOps.Count(entry => UssdGateway.LooksLikeFailure(entry.Response));
        sentKpi.Text = ModernUi.Money(totalSent) + " DA";
        countKpi.Text = visibleOps.Count.ToString();
        failureKpi.Text = failures.ToString();

        UpdateFooter(visibleOps.Count, visibleReceived.Count, visibleSent.Count);
    }

    private void UpdateFooter(int operationCount, int receivedCount, int sentCount)
    {
        // Shows the visible count against the unfiltered total for the active tab; any index other
        // than 1 or 2 falls back to operations.
        footer.Text = tabs.SelectedIndex switch
        {
            1 => $"{receivedCount} SMS reçu(s) affiché(s) · {receivedSms.Count} archivé(s) au total",
            2 => $"{sentCount} SMS envoyé(s) affiché(s) · {sentSms.Count} au total",
            _ => $"{operationCount} opération(s) affichée(s) · {operations.Count} dans l'historique"
        };
    }

    private void ShowActiveTab()
    {
        operationsTable.Visible = tabs.SelectedIndex == 0;
        receivedTable.Visible = tabs.SelectedIndex == 1;
        sentTable.Visible = tabs.SelectedIndex == 2;
        // The tables' item counts equal the last RefreshTables result, so the footer matches what
        // that refresh produced.
        UpdateFooter(operationsTable.Items.Count, receivedTable.Items.Count, sentTable.Items.Count);
        StatusChanged?.Invoke(this, tabs.SelectedIndex switch
        {
            1 => "SMS reçus archivés",
            2 => "SMS envoyés",
            _ => "Historique des opérations"
        });
    }

    /// <summary>
    /// Null or blank text becomes a dash. CR and LF become spaces, runs of spaces are collapsed,
    /// and the result is cut to 160 characters plus an ellipsis. For example, "A\r\n\r\nB" becomes
    /// "A    B" and then "A B".
    /// </summary>
    private static string OneLine(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "—";
        var collapsed = value.Replace("\r", " ").Replace("\n", " ").Trim();
        while (collapsed.Contains("  ", StringComparison.Ordinal)) collapsed = collapsed.Replace("  ", " ");
        return collapsed.Length <= 160 ? collapsed : collapsed[..160] + "…";
    }

    private void ExportOperations(bool csv)
    {
        // Rows come from the table's Tags, not from the operations list, so the export matches the
        // current filters and cap even when another tab is showing.
        var rows = operationsTable.Items.Cast<ListViewItem>()
            .Select(item => item.Tag as ClientOperationEntry)
            .Where(entry => entry is not null)
            .Select(entry => entry!)
            .ToList();

        if (rows.Count == 0)
        {
            MessageBox.Show("Aucune opération à exporter avec ces filtres.", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Title = csv ? "Exporter en CSV" : "Exporter en JSON",
            Filter = csv ? "Fichier CSV|*.csv" : "Fichier JSON|*.json",
            FileName = $"operations-{DateTime.Now:yyyyMMdd-HHmm}.{(csv ? "csv" : "json")}"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        try
        {
            if (csv)
            {
                var sb = new System.Text.StringBuilder();
                // Eleven semicolon-separated columns, including Payeur, which the table does not
                // show. Dates, fees and totals use the invariant culture so they are written the
                // same way on every machine.
                sb.AppendLine("Date;Client;Payeur;Numero;Operateur;Offre;Montant;Frais;TotalClient;Commande;Reponse");
                foreach (var entry in rows)
                {
                    sb.AppendLine(string.Join(';',
                        entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        Escape(entry.ClientName), Escape(entry.Payer), Escape(entry.PhoneNumber), Escape(entry.Operator),
                        Escape(PhonebookActions.HistoricalOfferLabel(entry)), Escape(entry.SentAmount),
                        entry.ServiceFeeDzd.ToString(CultureInfo.InvariantCulture),
                        (ModernUi.ParseAmount(entry.SentAmount) + entry.ServiceFeeDzd).ToString(CultureInfo.InvariantCulture),
                        Escape(entry.Ussd), Escape(OneLine(entry.Response))));
                }
                // Encoding.UTF8 writes a byte order mark at the start of the file.
                File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
            }
            else
            {
                // Each full entry is serialized with default property names, not the table's
                // columns.
                var json = JsonSerializer.Serialize(rows, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(dialog.FileName, json, Encoding.UTF8);
            }

            // The success status and message are reached only when the write did not throw.
            StatusChanged?.Invoke(this, $"Export terminé : {rows.Count} opération(s)");
            MessageBox.Show($"{rows.Count} opération(s) exportée(s) vers :\r\n{dialog.FileName}", "Export", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Any exception from writing the file is shown in a dialog, and no StatusChanged event
            // is raised.
            MessageBox.Show("Export impossible : " + ex.Message, "Export", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Turns semicolons into commas so a value cannot split into extra CSV columns, and turns line
    /// breaks into spaces so one record stays on one line. Fields are not quoted, and null or empty
    /// input gives an empty field.
    /// </summary>
    private static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.Replace(';', ',').Replace("\r", " ").Replace("\n", " ");
    }

    /// <summary>
    /// Public entry point that rereads all three stores and then redraws the tables, KPIs and
    /// footer.
    /// </summary>
    public void ReloadFromDisk()
    {
        LoadData();
        RefreshAll();
    }
}
