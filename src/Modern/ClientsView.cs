/*
 * Builds a two-column client book screen: a searchable table with four totals cards on the left,
 * and on the right a detail card, a balance card and an action buttons card for the client
 * selected in the table. The constructor loads the client, payer, operation and payment lists,
 * builds the controls, then fills them through RefreshTable. Every edit updates the in-memory
 * client list, hands it to PhonebookStore.Save, rebuilds the table and selects the same client
 * again. The screen passes work out through two events: RechargeRequested carries a phone number
 * to recharge, and StatusChanged carries a message to display.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FlexyUSSDWindows.Modern;

internal class ClientsView : UserControl
{
    /// <summary>
    /// Filled by LoadData. Only clients and payments are changed and saved back here; payers and
    /// operations are only read, to fill the payer combo and compute the totals.
    /// </summary>
    private List<PhonebookEntry> clients = new();
    private List<PayerEntry> payers = new();
    private List<ClientOperationEntry> operations = new();
    private List<PayerPaymentEntry> payments = new();

    private TextBox searchBox = null!;
    private ListView table = null!;
    private TextBox nameBox = null!;
    private ComboBox payerCombo = null!;
    private ComboBox feeCombo = null!;
    private ListBox numbersList = null!;
    private TextBox newNumberBox = null!;
    private Label rechargeTotalLabel = null!;
    private Label paymentTotalLabel = null!;
    private Label outstandingLabel = null!;
    private Label selectionLabel = null!;
    /// <summary>
    /// Value labels of the four totals cards, in the order clients, recharges, payments, amount
    /// still owed, as wired up in BuildClientKpis.
    /// </summary>
    private readonly Label[] kpiValues = new Label[4];
    private FlatActionButton saveButton = null!;
    private FlatActionButton deleteButton = null!;
    private FlatActionButton rechargeButton = null!;
    private FlatActionButton settleButton = null!;
    private FlatActionButton depositButton = null!;

    /// <summary>
    /// Client whose record fills the right-hand column; it is the Tag of the selected table row.
    /// Null disables the action buttons and makes every action method return without doing
    /// anything.
    /// </summary>
    private PhonebookEntry? selected;

    /// <summary>
    /// Carries the phone number to recharge, taken unchanged from the client's stored numbers.
    /// </summary>
    public event EventHandler<string>? RechargeRequested;
    public event EventHandler<string>? StatusChanged;

    public ClientsView()
    {
        Dock = DockStyle.Fill;
        BackColor = ModernTheme.PageBackground;
        Padding = new Padding(24);
        Font = ModernTheme.Body;
        // RefreshTable needs searchBox, table, payerCombo and the KPI cards, so it has to come
        // last.
        LoadData();
        BuildLayout();
        RefreshTable();
    }

    private void LoadData()
    {
        clients = PhonebookStore.Load();
        payers = PayerStore.Load();
        operations = ClientOperationStore.Load();
        payments = PayerPaymentStore.Load();
    }

    private void BuildLayout()
    {
        var columns = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1
        };
        // The right-hand detail column stays 420 wide and the table side takes whatever width is
        // left.
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 420));
        columns.Controls.Add(BuildClientMainColumn(), 0, 0);
        columns.Controls.Add(BuildDetailColumn(), 1, 0);
        Controls.Add(columns);
    }

    private Control BuildClientMainColumn()
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 126));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(BuildClientKpis(), 0, 0);
        layout.Controls.Add(BuildTableCard(), 0, 1);
        return layout;
    }

    private Control BuildClientKpis()
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 1
        };
        for (var i = 0; i < 4; i++)
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        // The four figures are written by RefreshTable, after every save, payment and reload.
        grid.Controls.Add(ClientKpi("CLIENTS ACTIFS", out kpiValues[0], ModernTheme.TextPrimary), 0, 0);
        grid.Controls.Add(ClientKpi("RECHARGES", out kpiValues[1], ModernTheme.TextPrimary), 1, 0);
        grid.Controls.Add(ClientKpi("RÈGLEMENTS", out kpiValues[2], ModernTheme.AccentDark), 2, 0);
        grid.Controls.Add(ClientKpi("À RECOUVRER", out kpiValues[3], ModernTheme.Danger), 3, 0);
        return grid;
    }

    /// <summary>
    /// The value label is passed back through out so RefreshTable can write the figure later. On
    /// each resize the card keeps the label 18 px from both sides, with a floor of 40 px.
    /// </summary>
    private static Control ClientKpi(string caption, out Label valueLabel, Color color)
    {
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 14, 18),
            CornerRadius = 12
        };
        card.Controls.Add(ModernUi.CreateText(
            caption,
            18,
            18,
            0,
            ModernTheme.Tiny,
            ModernTheme.TextMuted));
        valueLabel = ModernUi.CreateText(
            string.Empty,
            18,
            50,
            136,
            ModernTheme.CompactAmount,
            color);
        valueLabel.Height = 38;
        valueLabel.AutoEllipsis = true;
        valueLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // C# does not let a lambda capture an out parameter, so the resize handler uses this local
        // copy of it.
        var label = valueLabel;
        card.Resize += (_, _) =>
        {
            label.Width = Math.Max(40, card.ClientSize.Width - 36);
        };
        card.Controls.Add(valueLabel);
        return card;
    }

    private Control BuildTableCard()
    {
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 20, 0),
            Title = "Carnet d'adresses",
            Hint = "déjà rechargés d'abord, puis par nom",
            Padding = new Padding(16, 44, 16, 16)
        };
        // Every keystroke in the search box filters and rebuilds the table again.
        var searchField = ModernUi.CreateField(out searchBox, 360, "Rechercher un nom ou un numéro");
        searchField.Location = new Point(16, 48);
        searchBox.TextChanged += (_, _) => RefreshTable();
        var newButton = ModernUi.CreateButton("NOUVEAU CLIENT", 190, IconKind.Plus, true, height: 38);
        newButton.Location = new Point(390, 48);
        newButton.Height = 42;
        newButton.Click += (_, _) => CreateClient();
        table = ModernUi.CreateTable(
            ("Client", HorizontalAlignment.Left),
            ("Numéros", HorizontalAlignment.Left),
            ("Payeur", HorizontalAlignment.Left),
            ("Recharges", HorizontalAlignment.Right),
            ("Règlements", HorizontalAlignment.Right),
            ("Reste", HorizontalAlignment.Right));
        table.Location = new Point(16, 104);
        table.Size = new Size(600, 400);
        table.SelectedIndexChanged += (_, _) => OnSelectionChanged();
        // A double-click on a row recharges that client through the same path as the recharge
        // button.
        table.DoubleClick += (_, _) => RequestRecharge();
        ConfigureContextMenu();
        var footer = new Label
        {
            Font = ModernTheme.Small,
            ForeColor = ModernTheme.TextMuted,
            AutoSize = true,
            BackColor = Color.Transparent,
            UseMnemonic = false
        };
        selectionLabel = footer;
        card.Controls.Add(searchField);
        card.Controls.Add(newButton);
        card.Controls.Add(table);
        card.Controls.Add(footer);
        // Right-aligns the new-client button, stretches the search field up to it with a 220 px
        // minimum, and gives the table whatever height is left below its 104 px top offset,
        // keeping 44 px for the footer. For a 700-wide card the table becomes 668 wide.
        card.Resize += (_, _) =>
        {
            var tableWidth = card.Width - 32;
            newButton.Left = card.Width - 16 - newButton.Width;
            searchField.Width = Math.Max(220, newButton.Left - 26);
            table.Width = tableWidth;
            table.Height = Math.Max(
                160,
                card.Height - 104 - 44);
            footer.Location = new Point(18, table.Bottom + 14);
            ModernUi.AutoSizeColumns(table, 0, 150);
        };
        return card;
    }

    private Control BuildDetailColumn()
    {
        var detail = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3
        };
        // The record and balance cards have fixed heights. The actions card takes the rest.
        detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 352));
        detail.RowStyles.Add(new RowStyle(SizeType.Absolute, 206));
        detail.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        detail.Controls.Add(BuildFicheCard(), 0, 0);
        detail.Controls.Add(BuildSituationCard(), 0, 1);
        detail.Controls.Add(BuildActionsCard(), 0, 2);
        return detail;
    }

    private Control BuildFicheCard()
    {
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 20),
            Title = "Fiche client",
            Padding = new Padding(16, 44, 16, 16)
        };
        card.Controls.Add(ModernUi.CreateCaption("Nom du client", 16, 48));
        var nameField = ModernUi.CreateField(out nameBox, 372, "");
        // Names are forced to upper case as they are typed, which matches the upper-case
        // placeholder given to new clients.
        nameBox.CharacterCasing = CharacterCasing.Upper;
        nameField.Location = new Point(16, 70);
        card.Controls.Add(ModernUi.CreateCaption("Payeur / Frais de recharge", 16, 122));
        var payerField = ModernUi.CreateCombo(out payerCombo, 180);
        payerField.Location = new Point(16, 144);
        var feeField = ModernUi.CreateCombo(out feeCombo, 184);
        feeField.Location = new Point(204, 144);
        // The order of these items matters. OnSelectionChanged and SaveClient map index 0 to a
        // null RechargeFeeExempt, 1 to false and 2 to true.
        feeCombo.Items.AddRange(new object[] { "Frais : à définir", "Frais standard", "Exempté de frais" });
        feeCombo.SelectedIndex = 0;
        card.Controls.Add(ModernUi.CreateCaption("Numéros", 16, 196));
        numbersList = new ListBox
        {
            Location = new Point(16, 218),
            Size = new Size(372, 52),
            BorderStyle = BorderStyle.FixedSingle,
            Font = ModernTheme.Body,
            BackColor = ModernTheme.Surface,
            ForeColor = ModernTheme.TextPrimary,
            IntegralHeight = false
        };
        var numberField = ModernUi.CreateField(out newNumberBox, 200, "Nouveau numéro", 36);
        numberField.Location = new Point(16, 278);
        var addNumber = ModernUi.CreateButton("AJOUTER", 90, height: 36);
        addNumber.Location = new Point(222, 278);
        addNumber.Click += (_, _) => AddNumber();
        var removeNumber = ModernUi.CreateButton("RETIRER", 90, height: 36);
        removeNumber.Location = new Point(318, 278);
        removeNumber.Click += (_, _) => RemoveNumber();
        card.Controls.Add(nameField);
        card.Controls.Add(payerField);
        card.Controls.Add(feeField);
        card.Controls.Add(numbersList);
        card.Controls.Add(numberField);
        card.Controls.Add(addNumber);
        card.Controls.Add(removeNumber);
        // Splits the inner width between the payer and fee combos with an 8 px gap. With a
        // 420-wide card the inner width is 388, so each combo is 190 wide and the fee combo starts
        // at 214. The add and remove buttons are pinned to the right edge.
        card.Resize += (_, _) =>
        {
            var inner = card.Width - 32;
            nameField.Width = inner;
            payerField.Width = (inner - 8) / 2;
            feeField.Left = payerField.Right + 8;
            feeField.Width = inner - payerField.Width - 8;
            numbersList.Width = inner;
            removeNumber.Left = card.Width - 16 - removeNumber.Width;
            addNumber.Left = removeNumber.Left - addNumber.Width - 6;
            numberField.Width = Math.Max(120, addNumber.Left - 22);
        };
        return card;
    }

    private Control BuildSituationCard()
    {
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 20),
            Title = "Situation",
            Padding = new Padding(16, 44, 16, 16)
        };
        card.Controls.Add(ModernUi.CreateText("Recharges", 16, 52, 0, ModernTheme.Small, ModernTheme.TextSecondary));
        rechargeTotalLabel = ModernUi.CreateText("—", 200, 50, 180, ModernTheme.BodyStrong);
        rechargeTotalLabel.TextAlign = ContentAlignment.MiddleRight;
        card.Controls.Add(ModernUi.CreateText("Règlements", 16, 80, 0, ModernTheme.Small, ModernTheme.TextSecondary));
        paymentTotalLabel = ModernUi.CreateText("—", 200, 78, 180, ModernTheme.BodyStrong);
        paymentTotalLabel.TextAlign = ContentAlignment.MiddleRight;
        var divider = new Panel
        {
            Location = new Point(16, 108),
            Size = new Size(372, 1),
            BackColor = ModernTheme.Border
        };
        card.Controls.Add(ModernUi.CreateText("Reste à payer", 16, 122, 0, ModernTheme.BodyStrong));
        outstandingLabel = ModernUi.CreateText("—", 180, 114, 200, ModernTheme.Amount, ModernTheme.Danger);
        outstandingLabel.TextAlign = ContentAlignment.MiddleRight;
        outstandingLabel.Height = 44;
        card.Controls.Add(rechargeTotalLabel);
        card.Controls.Add(paymentTotalLabel);
        card.Controls.Add(divider);
        card.Controls.Add(outstandingLabel);
        // Keeps the three amounts right-aligned 16 px from the card edge at every width.
        card.Resize += (_, _) =>
        {
            var right = card.Width - 16;
            divider.Width = card.Width - 32;
            rechargeTotalLabel.Left = right - rechargeTotalLabel.Width;
            paymentTotalLabel.Left = right - paymentTotalLabel.Width;
            outstandingLabel.Left = right - outstandingLabel.Width;
        };
        return card;
    }

    private Control BuildActionsCard()
    {
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            Title = "Actions",
            Padding = new Padding(16, 44, 16, 16)
        };
        rechargeButton = ModernUi.CreateButton("RECHARGER CE CLIENT", 372, IconKind.ArrowRight, true, height: 42);
        rechargeButton.Location = new Point(16, 50);
        rechargeButton.Click += (_, _) => RequestRecharge();
        settleButton = ModernUi.CreateButton("RÈGLEMENT TOTAL", 182, height: 40);
        settleButton.Location = new Point(16, 100);
        settleButton.Click += (_, _) => AddPayment(full: true);
        depositButton = ModernUi.CreateButton("VERSEMENT LIBRE", 182, height: 40);
        depositButton.Location = new Point(206, 100);
        depositButton.Click += (_, _) => AddPayment(full: false);
        saveButton = ModernUi.CreateButton("ENREGISTRER LA FICHE", 182, height: 40);
        saveButton.Location = new Point(16, 148);
        saveButton.Click += (_, _) => SaveClient();
        deleteButton = ModernUi.CreateButton("SUPPRIMER", 182, height: 40, color: ModernTheme.Danger);
        deleteButton.Location = new Point(206, 148);
        deleteButton.Click += (_, _) => DeleteClient();
        card.Controls.Add(rechargeButton);
        card.Controls.Add(settleButton);
        card.Controls.Add(depositButton);
        card.Controls.Add(saveButton);
        card.Controls.Add(deleteButton);
        // Each lower button takes half of the inner width minus an 8 px gap. With an inner width
        // of 388 that is 190 each, and the right-hand buttons start at 214.
        card.Resize += (_, _) =>
        {
            var inner = card.Width - 32;
            var half = (inner - 8) / 2;
            rechargeButton.Width = inner;
            settleButton.Width = half;
            saveButton.Width = half;
            depositButton.Width = half;
            deleteButton.Width = half;
            depositButton.Left = 16 + half + 8;
            deleteButton.Left = 16 + half + 8;
        };
        return card;
    }

    /// <summary>
    /// A row is kept when the trimmed search text is empty, when it appears in the name ignoring
    /// case, or when its digits appear in the digits of any of the client's numbers. For example,
    /// "0550 12" matches a number containing "055012". Rows are sorted by ModernUi.HasRecharged
    /// descending, then by name. The totals cards always cover every client, not just the filtered
    /// rows.
    /// </summary>
    private void RefreshTable()
    {
        var filter = (searchBox.Text ?? string.Empty).Trim();
        var filterDigits = ModernUi.Digits(filter);
        var filtered = clients
            .Where(client =>
            {
                if (filter.Length == 0) return true;
                if (!string.IsNullOrWhiteSpace(client.Name)
                    && client.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)) return true;
                // A search with no digits in it never matches on numbers, which stops an empty
                // digit string from matching every client.
                return filterDigits.Length > 0
                    && ModernUi.ClientNumbers(client).Any(number =>
                        ModernUi.Digits(number).Contains(filterDigits, StringComparison.Ordinal));
            })
            .OrderByDescending(ModernUi.HasRecharged)
            .ThenBy(client => client.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        table.BeginUpdate();
        table.Items.Clear();
        foreach (var client in filtered)
        {
            var numbers = ModernUi.ClientNumbers(client);
            var outstanding = ModernUi.Outstanding(client, operations, payments);
            var item = new ListViewItem(string.IsNullOrWhiteSpace(client.Name) ? "(sans nom)" : client.Name)
            {
                Tag = client
            };
            // Shows the first number only, with a count of the others. Three numbers become the
            // first number followed by "(+2)".
            item.SubItems.Add(numbers.Count == 0
                ? "—"
                : numbers.Count == 1
                    ? ModernUi.Phone(numbers[0])
                    : $"{ModernUi.Phone(numbers[0])}  (+{numbers.Count - 1})");
            item.SubItems.Add(string.IsNullOrWhiteSpace(client.Payer) ? "Direct" : client.Payer);
            item.SubItems.Add(ModernUi.MoneyDa(ModernUi.Recharges(client, operations)));
            item.SubItems.Add(ModernUi.MoneyDa(ModernUi.Payments(client, payments)));
            item.SubItems.Add(outstanding > 0 ? ModernUi.MoneyDa(outstanding) : "—");
            // Any client who still owes money has the whole row drawn in the danger colour.
            if (outstanding > 0)
            {
                item.ForeColor = ModernTheme.Danger;
                item.UseItemStyleForSubItems = true;
            }
            table.Items.Add(item);
        }
        table.EndUpdate();
        ModernUi.AutoSizeColumns(table, 0, 150);
        var withBalance = filtered.Count(client => ModernUi.Outstanding(client, operations, payments) > 0);
        selectionLabel.Text = $"{filtered.Count} client(s) affiché(s) sur {clients.Count} · {withBalance} avec reste à payer";
        kpiValues[0].Text = clients.Count.ToString("N0", ModernUi.French);
        kpiValues[1].Text = ModernUi.MoneyDa(clients.Sum(client => ModernUi.Recharges(client, operations)));
        kpiValues[2].Text = ModernUi.MoneyDa(clients.Sum(client => ModernUi.Payments(client, payments)));
        kpiValues[3].Text = ModernUi.MoneyDa(clients.Sum(client => ModernUi.Outstanding(client, operations, payments)));
        // The payer list is rebuilt on every refresh, and UpdateButtons runs after it so the
        // buttons follow whatever is selected at this point.
        RefreshPayerCombo();
        UpdateButtons();
    }

    /// <summary>
    /// Refills the combo with "Direct" followed by the payers sorted by name. The previously chosen
    /// payer is put back only if it is still in the list; otherwise the combo is left with no
    /// selection.
    /// </summary>
    private void RefreshPayerCombo()
    {
        var current = payerCombo.SelectedItem as string;
        payerCombo.BeginUpdate();
        payerCombo.Items.Clear();
        payerCombo.Items.Add("Direct");
        foreach (var entry in payers.OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase))
            payerCombo.Items.Add(entry.Name);
        payerCombo.EndUpdate();
        if (current != null && payerCombo.Items.Contains(current))
            payerCombo.SelectedItem = current;
    }

    private void OnSelectionChanged()
    {
        // The client shown again after a number is added or removed keeps the record being typed.
        var reselected = ReferenceEquals(selected, table.SelectedItems.Count > 0 ? table.SelectedItems[0].Tag : null);
        // Cleared to null when no row is selected, and in that case the record fields are reset
        // and the fee combo is disabled.
        selected = table.SelectedItems.Count > 0 ? table.SelectedItems[0].Tag as PhonebookEntry : null;
        if (selected is null)
        {
            nameBox.Text = string.Empty;
            feeCombo.SelectedIndex = 0;
            feeCombo.Enabled = false;
            numbersList.Items.Clear();
            rechargeTotalLabel.Text = "—";
            paymentTotalLabel.Text = "—";
            outstandingLabel.Text = "—";
            UpdateButtons();
            return;
        }
        if (!reselected) nameBox.Text = selected.Name;
        feeCombo.Enabled = true;
        // Converts the stored three-state fee flag into an index: null gives 0, true gives 2
        // (exempt) and false gives 1 (standard).
        if (!reselected) feeCombo.SelectedIndex = !selected.RechargeFeeExempt.HasValue
            ? 0
            : selected.RechargeFeeExempt.Value ? 2 : 1;
        var payerLabel = string.IsNullOrWhiteSpace(selected.Payer) ? "Direct" : selected.Payer;
        // A client may name a payer that is missing from the payer list, so that name is added to
        // the combo and can still be shown and saved.
        if (!payerCombo.Items.Contains(payerLabel))
            payerCombo.Items.Add(payerLabel);
        if (!reselected) payerCombo.SelectedItem = payerLabel;
        // The numbers list is rebuilt in the same order as ModernUi.ClientNumbers, and
        // RemoveNumber depends on that order to map a list index back to a number.
        numbersList.Items.Clear();
        foreach (var number in ModernUi.ClientNumbers(selected))
            numbersList.Items.Add(ModernUi.Phone(number) + "      " + ModernUi.DescribeOperator(number));
        var recharges = ModernUi.Recharges(selected, operations);
        var totalPayments = ModernUi.Payments(selected, payments);
        var outstanding = ModernUi.Outstanding(selected, operations, payments);
        rechargeTotalLabel.Text = ModernUi.Money(recharges) + " DA";
        paymentTotalLabel.Text = ModernUi.Money(totalPayments) + " DA";
        outstandingLabel.Text = ModernUi.Money(outstanding) + " DA";
        // An amount of zero or less is shown in the Mobilis colour instead of the danger colour.
        outstandingLabel.ForeColor = outstanding > 0 ? ModernTheme.Danger : ModernTheme.Mobilis;
        UpdateButtons();
        StatusChanged?.Invoke(this, "Client : " + selected.Name);
    }

    private void ConfigureContextMenu()
    {
        var chooseItem = new ToolStripMenuItem("Choisir un numéro...");
        var settleItem = new ToolStripMenuItem("Règlement total du client...");
        var depositItem = new ToolStripMenuItem("Ajouter un versement client...");
        var attachItem = new ToolStripMenuItem("Attacher à un payeur...");
        var detachItem = new ToolStripMenuItem("Détacher du payeur");
        var deleteItem = new ToolStripMenuItem("Supprimer le client");
        var rechargeItem = new ToolStripMenuItem("Recharger ce client");
        var pastItem = new ToolStripMenuItem("Recharge déjà effectuée...");
        rechargeItem.Click += (_, _) => RequestRecharge();
        chooseItem.Click += (_, _) =>
        {
            if (selected is null) return;
            var number = PhonebookActions.ChooseNumber(this, selected);
            if (number is not null)
                RechargeRequested?.Invoke(this, number);
        };
        settleItem.Click += (_, _) => RunAction(client => PhonebookActions.AddSettlement(this, client, "REGLEMENT"));
        depositItem.Click += (_, _) => RunAction(client => PhonebookActions.AddSettlement(this, client, "VERSEMENT"));
        pastItem.Click += (_, _) => RunAction(client => PhonebookActions.AddPastRecharge(this, client, clients));
        attachItem.Click += (_, _) => RunAction(client => PhonebookActions.AttachToPayer(this, client, clients));
        detachItem.Click += (_, _) => RunAction(client => PhonebookActions.DetachPayer(this, client, clients));
        deleteItem.Click += (_, _) => DeleteClient();
        var menu = new ContextMenuStrip { Font = ModernTheme.Body };
        menu.Opening += (_, _) =>
        {
            var hasSelection = selected is not null;
            rechargeItem.Enabled = hasSelection;
            pastItem.Enabled = hasSelection;
            // Choosing a number only makes sense when the client has more than one. With a single
            // number the plain recharge item already uses it.
            chooseItem.Enabled = hasSelection && ModernUi.ClientNumbers(selected!).Count > 1;
            settleItem.Enabled = hasSelection;
            depositItem.Enabled = hasSelection;
            attachItem.Enabled = hasSelection;
            detachItem.Enabled = hasSelection && !string.IsNullOrWhiteSpace(selected!.Payer);
            deleteItem.Enabled = hasSelection;
        };
        menu.Items.Add(rechargeItem);
        menu.Items.Add(chooseItem);
        menu.Items.Add(pastItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(settleItem);
        menu.Items.Add(depositItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(attachItem);
        menu.Items.Add(detachItem);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(deleteItem);
        table.ContextMenuStrip = menu;
        // A right-click first selects the row under the pointer, so `selected` and the menu
        // actions apply to that row and not to one selected earlier.
        table.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            var hit = table.HitTest(e.Location);
            if (hit.Item is not null) hit.Item.Selected = true;
        };
    }

    /// <summary>
    /// The action returns true only when it changed something, and only then is everything reloaded
    /// from disk. The name is read before the reload because ReloadFromDisk replaces the lists and
    /// the selection.
    /// </summary>
    private void RunAction(Func<PhonebookEntry, bool> action)
    {
        if (selected is null) return;
        if (!action(selected)) return;
        var name = selected.Name;
        ReloadFromDisk();
        StatusChanged?.Invoke(this, name + " — mis à jour");
    }

    private void UpdateButtons()
    {
        var enabled = selected is not null;
        rechargeButton.Enabled = enabled;
        settleButton.Enabled = enabled;
        depositButton.Enabled = enabled;
        saveButton.Enabled = enabled;
        deleteButton.Enabled = enabled;
    }

    /// <summary>
    /// Adds and saves a placeholder client right away, selects its row, then highlights the name
    /// box so the placeholder name is replaced as soon as the user types.
    /// </summary>
    private void CreateClient()
    {
        var client = new PhonebookEntry
        {
            Name = "NOUVEAU CLIENT",
            PhoneNumber = string.Empty,
            PhoneNumbers = new List<string>()
        };
        clients.Add(client);
        PhonebookStore.Save(clients);
        RefreshTable();
        foreach (ListViewItem item in table.Items)
        {
            if (ReferenceEquals(item.Tag, client))
            {
                item.Selected = true;
                item.EnsureVisible();
                break;
            }
        }
        nameBox.Focus();
        nameBox.SelectAll();
        StatusChanged?.Invoke(this, "Nouveau client créé — renseignez son nom et son numéro");
    }

    private void AddNumber()
    {
        if (selected is null) return;
        // Only the digits are kept, so spaces and separators don't count toward the 9-digit
        // minimum or toward the duplicate check.
        var number = ModernUi.Digits(newNumberBox.Text);
        if (number.Length < 9)
        {
            MessageBox.Show("Saisissez un numéro d'au moins 9 chiffres.", "Numéro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (ModernUi.ClientNumbers(selected).Any(candidate => ModernUi.Digits(candidate) == number))
        {
            MessageBox.Show("Ce numéro est déjà enregistré pour ce client.", "Numéro", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The first number fills PhoneNumber. Any later number is appended to PhoneNumbers, which
        // is created if it is null.
        if (string.IsNullOrWhiteSpace(selected.PhoneNumber))
            selected.PhoneNumber = number;
        else
            (selected.PhoneNumbers ??= new List<string>()).Add(number);
        newNumberBox.Clear();
        PhonebookStore.Save(clients);
        RefreshTable();
        // RefreshTable clears the rows, so the same client is selected again to keep its record on
        // screen.
        ReselectCurrent();
    }

    private void RemoveNumber()
    {
        if (selected is null || numbersList.SelectedIndex < 0) return;
        // numbersList was filled from ClientNumbers in this same order, so the selected index
        // points to the same number here. The bounds check covers a list that no longer matches.
        var numbers = ModernUi.ClientNumbers(selected);
        if (numbersList.SelectedIndex >= numbers.Count) return;
        var target = ModernUi.Digits(numbers[numbersList.SelectedIndex]);
        // Every stored number with the same digits is dropped. The first one left becomes the main
        // number and the others become the extra list. Removing B from [A, B, C] gives A as
        // PhoneNumber and [C] as PhoneNumbers.
        var remaining = numbers.Where(number => ModernUi.Digits(number) != target).ToList();
        selected.PhoneNumber = remaining.FirstOrDefault() ?? string.Empty;
        selected.PhoneNumbers = remaining.Skip(1).ToList();
        PhonebookStore.Save(clients);
        RefreshTable();
        ReselectCurrent();
    }

    private void SaveClient()
    {
        if (selected is null) return;
        var name = (nameBox.Text ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            MessageBox.Show("Le nom du client est obligatoire.", "Fiche client", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            nameBox.Focus();
            return;
        }
        selected.Name = name;
        // Reverses the mapping used in OnSelectionChanged: index 1 means standard fees, 2 means
        // exempt, and anything else means not yet set.
        selected.RechargeFeeExempt = feeCombo.SelectedIndex switch
        {
            1 => false,
            2 => true,
            _ => null
        };
        var payerLabel = (payerCombo.SelectedItem as string) ?? "Direct";
        // "Direct", in any letter case, is stored as an empty payer, which is also how the table
        // and the record card recognise a client with no payer.
        selected.Payer = string.Equals(payerLabel, "Direct", StringComparison.OrdinalIgnoreCase) ? string.Empty : payerLabel;
        PhonebookStore.Save(clients);
        RefreshTable();
        ReselectCurrent();
        StatusChanged?.Invoke(this, "Fiche enregistrée : " + selected.Name);
    }

    private void DeleteClient()
    {
        if (selected is null) return;
        if (MessageBox.Show("Supprimer définitivement « " + selected.Name + " » du carnet ?", "Supprimer le client", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        clients.Remove(selected);
        // Cleared before the refresh so UpdateButtons disables the actions and no deleted client
        // is kept selected.
        selected = null;
        PhonebookStore.Save(clients);
        RefreshTable();
        StatusChanged?.Invoke(this, "Client supprimé");
    }

    private void AddPayment(bool full)
    {
        if (selected is null) return;
        var outstanding = ModernUi.Outstanding(selected, operations, payments);
        // A full settlement needs a positive balance. A free deposit is allowed even when nothing
        // is owed.
        if (full && outstanding <= 0)
        {
            MessageBox.Show("Ce client n'a rien à régler.", "Règlement", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A full settlement records exactly the current balance. A free deposit takes the amount
        // typed in the prompt, which is not capped at the balance.
        var amount = outstanding;
        if (!full)
        {
            var entered = PromptAmount(outstanding);
            if (entered is null) return;
            amount = entered.Value;
        }
        payments.Add(new PayerPaymentEntry
        {
            Timestamp = DateTime.Now,
            Payer = string.IsNullOrWhiteSpace(selected.Payer) ? "DIRECT" : selected.Payer,
            ClientName = selected.Name,
            PhoneNumber = ModernUi.ClientNumbers(selected).FirstOrDefault() ?? string.Empty,
            PaymentType = full ? "REGLEMENT TOTAL" : "VERSEMENT",
            Amount = amount,
            Note = full ? "Règlement total depuis la nouvelle interface" : string.Empty
        });
        PayerPaymentStore.Save(payments);
        // The payment list is read back from the store after saving, so the totals are computed
        // from what the store returns.
        payments = PayerPaymentStore.Load();
        RefreshTable();
        ReselectCurrent();
        StatusChanged?.Invoke(this, "Règlement enregistré : " + ModernUi.Money(amount) + " DA");
    }

    /// <summary>
    /// Returns the amount entered, or null if the dialog is cancelled or closed. Confirming with an
    /// amount that does not parse to more than zero shows a warning and leaves the dialog open.
    /// </summary>
    private decimal? PromptAmount(decimal suggestion)
    {
        using var form = new Form
        {
            Text = "Versement libre",
            ClientSize = new Size(380, 190),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
            BackColor = ModernTheme.Surface,
            Font = ModernTheme.Body
        };
        form.Controls.Add(ModernUi.CreateCaption("Montant reçu (DA)", 20, 20));
        var field = ModernUi.CreateField(out var box, 340, string.Empty, 42, ModernTheme.Input);
        field.Location = new Point(20, 44);
        // The suggestion is pre-filled with its fractional part dropped, so 1250.75 appears as
        // "1250".
        box.Text = suggestion > 0 ? ((int)suggestion).ToString() : string.Empty;
        form.Controls.Add(field);
        form.Controls.Add(ModernUi.CreateText(
            suggestion > 0 ? "Reste à payer : " + ModernUi.Money(suggestion) + " DA" : "Aucun reste à payer",
            20, 96, 0, ModernTheme.Small, ModernTheme.TextMuted));
        var confirm = ModernUi.CreateButton("VALIDER", 150, IconKind.None, true, height: 40);
        confirm.Location = new Point(210, 128);
        var cancel = ModernUi.CreateButton("ANNULER", 120, height: 40);
        cancel.Location = new Point(20, 128);
        decimal? result = null;
        confirm.Click += (_, _) =>
        {
            var amount = ModernUi.ParseAmount(box.Text);
            if (amount <= 0)
            {
                MessageBox.Show("Saisissez un montant supérieur à zéro.", "Versement", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            result = amount;
            form.DialogResult = DialogResult.OK;
            form.Close();
        };
        cancel.Click += (_, _) =>
        {
            form.DialogResult = DialogResult.Cancel;
            form.Close();
        };
        form.Controls.Add(confirm);
        form.Controls.Add(cancel);
        // Enter triggers the confirm button and Escape triggers cancel.
        form.AcceptButton = confirm;
        form.CancelButton = cancel;
        return form.ShowDialog(this) == DialogResult.OK ? result : null;
    }

    private void RequestRecharge()
    {
        if (selected is null) return;
        var numbers = ModernUi.ClientNumbers(selected);
        if (numbers.Count == 0)
        {
            MessageBox.Show("Ce client n'a aucun numéro enregistré.", "Recharge", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Asks for a recharge of the first number only. The context menu's "choose a number" item
        // is the route to the other numbers.
        RechargeRequested?.Invoke(this, numbers[0]);
    }

    /// <summary>
    /// Finds the row by object identity, which only works while `selected` still belongs to the
    /// current clients list.
    /// </summary>
    private void ReselectCurrent()
    {
        if (selected is null) return;
        foreach (ListViewItem item in table.Items)
        {
            if (ReferenceEquals(item.Tag, selected))
            {
                item.Selected = true;
                item.EnsureVisible();
                return;
            }
        }
    }

    /// <summary>
    /// After the lists are loaded again, the previous client is found by its name, ignoring case,
    /// instead of by reference. The first row with that name is selected. If no row matches,
    /// nothing is selected.
    /// </summary>
    public void ReloadFromDisk()
    {
        var name = selected?.Name;
        LoadData();
        RefreshTable();
        if (name is null) return;
        foreach (ListViewItem item in table.Items)
        {
            if (item.Tag is PhonebookEntry candidate
                && string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                item.Selected = true;
                item.EnsureVisible();
                break;
            }
        }
    }
}
