/*
 * Builds a dashboard page from the phonebook, the client operations and the payer payments. The
 * constructor loads all three lists once. Build then lays out a header, a strip of four KPI cards,
 * and a content row with recent operations and quick actions. Every figure is computed during
 * Build and nothing shown here reloads it, so later store changes appear only in a newly created
 * view. The quick action buttons only raise NavigateRequested with a route key, and the host
 * decides what to show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;

namespace FlexyUSSDWindows.Modern;

internal sealed class DashboardView : UserControl
{
    private readonly List<PhonebookEntry> clients;
    private readonly List<ClientOperationEntry> operations;
    private readonly List<PayerPaymentEntry> payments;
    /// <summary>
    /// Carries one of four keys: "recharge", "clients", "reglements" or "historique". Raising it
    /// with no subscriber does nothing because of the null-conditional invoke.
    /// </summary>
    public event EventHandler<string>? NavigateRequested;

    public DashboardView()
    {
        // All three loads must finish before Build runs, because Build and its helpers read these
        // lists directly.
        clients = PhonebookStore.Load();
        operations = ClientOperationStore.Load();
        payments = PayerPaymentStore.Load();
        Dock = DockStyle.Fill;
        Padding = new Padding(28, 24, 28, 24);
        BackColor = ModernTheme.PageBackground;
        Font = ModernTheme.Body;
        Build();
    }

    private void Build()
    {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = ModernTheme.PageBackground };
        // The header row is fixed at 72 px and the KPI row at 142 px. The content row takes
        // whatever height remains.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 142));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var header = new Panel { Dock = DockStyle.Fill, BackColor = ModernTheme.PageBackground };
        header.Controls.Add(ModernUi.CreateText("Tableau de bord", 0, 2, 0, new Font(ModernTheme.ScreenTitle.FontFamily, 22, FontStyle.Bold)));
        header.Controls.Add(ModernUi.CreateText("Vue d’ensemble de votre activité aujourd’hui", 1, 38, 560, ModernTheme.Body, ModernTheme.TextSecondary));
        layout.Controls.Add(header, 0, 0);

        // Only the date part of Timestamp is compared with DateTime.Today, so an operation from
        // 23:59 yesterday is left out. The day's sales add the parsed SentAmount of every such
        // operation, whether or not it belongs to a phonebook client.
        var today = operations.Where(item => item.Timestamp.Date == DateTime.Today).ToList();
        var todaySales = today.Sum(item => ModernUi.ParseAmount(item.SentAmount));
        // Unlike the day figure, the total goes client by client through the phonebook and adds
        // each client's Recharges computed over all operations.
        var total = clients.Sum(item => ModernUi.Recharges(item, operations));
        // Outstanding runs twice for every client, once for the total and once for the debtor
        // count. Only clients with a positive balance count as debtors, and only their balances
        // make the total: a client's credit does not lower what the others owe.
        var debt = clients.Sum(item => Math.Max(0m, ModernUi.Outstanding(item, operations, payments)));
        var debtors = clients.Count(item => ModernUi.Outstanding(item, operations, payments) > 0);
        var kpis = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
        // Four equal 25 % columns, one per KPI card.
        for (var i = 0; i < 4; i++) kpis.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        kpis.Controls.Add(Kpi("VENTES DU JOUR", ModernUi.MoneyDa(todaySales), $"{today.Count} opération(s)", ModernTheme.AccentDark), 0, 0);
        kpis.Controls.Add(Kpi("VOLUME TOTAL", ModernUi.MoneyDa(total), "Toutes les recharges", ModernTheme.TextPrimary), 1, 0);
        // The N0 format with the French culture prints a whole number with French thousands
        // grouping and no decimals.
        kpis.Controls.Add(Kpi("CLIENTS ACTIFS", clients.Count.ToString("N0", ModernUi.French), "Carnet d’adresses", ModernTheme.TextPrimary), 2, 0);
        kpis.Controls.Add(Kpi("À RECOUVRER", ModernUi.MoneyDa(debt), $"{debtors} client(s)", ModernTheme.Danger), 3, 0);
        layout.Controls.Add(kpis, 0, 1);

        var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
        content.Controls.Add(RecentOperations(), 0, 0);
        content.Controls.Add(QuickActions(), 1, 0);
        layout.Controls.Add(content, 0, 2);
        Controls.Add(layout);
    }

    private static Control Kpi(string caption, string value, string hint, Color color)
    {
        // The right and bottom margins leave gaps between neighbouring cards and above the content
        // row.
        var card = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 14, 18), CornerRadius = 12 };
        card.Controls.Add(ModernUi.CreateText(caption, 18, 18, 0, ModernTheme.Tiny, ModernTheme.TextMuted));
        var amount = ModernUi.CreateText(value, 18, 44, 280, ModernTheme.Amount, color);
        amount.Height = 40;
        card.Controls.Add(amount);
        card.Controls.Add(ModernUi.CreateText(hint, 18, 84, 280, ModernTheme.Small, ModernTheme.TextSecondary));
        return card;
    }

    private Control RecentOperations()
    {
        var card = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 18, 0), Title = "Dernières opérations", Hint = "activité récente", CornerRadius = 12 };
        var table = ModernUi.CreateTable(new[]
        {
            ("Date / heure", HorizontalAlignment.Left), ("Client", HorizontalAlignment.Left),
            ("Numéro", HorizontalAlignment.Left), ("Opérateur", HorizontalAlignment.Left),
            ("Montant", HorizontalAlignment.Right)
        });
        table.Location = new Point(18, 52);
        // Shows the 14 newest operations, newest first, or fewer if the store holds fewer.
        foreach (var item in operations.OrderByDescending(row => row.Timestamp).Take(14))
        {
            var row = new ListViewItem(item.Timestamp.ToString("dd/MM HH:mm", ModernUi.French));
            // A blank or whitespace-only client name is shown as "Client comptoir", and a null
            // operator is shown as a dash.
            row.SubItems.Add(string.IsNullOrWhiteSpace(item.ClientName) ? "Client comptoir" : item.ClientName);
            row.SubItems.Add(ModernUi.Phone(item.PhoneNumber));
            row.SubItems.Add(item.Operator ?? "—");
            row.SubItems.Add(ModernUi.MoneyDa(ModernUi.ParseAmount(item.SentAmount)));
            table.Items.Add(row);
        }
        card.Controls.Add(table);
        // The table sits at a fixed point below the card title, so every resize recomputes its
        // size. Its width is the card width minus 36, leaving 18 px on each side. Its height is
        // the card height minus 70, but never less than 160. For example, a 600×400 card gives a
        // 564×330 table, and a 600×200 card still gives a height of 160.
        card.Resize += (_, _) =>
        {
            table.Size = new Size(card.Width - 36, Math.Max(160, card.Height - 70));
            ModernUi.AutoSizeColumns(table, 1, 170);
        };
        return card;
    }

    private Control QuickActions()
    {
        var card = new CardPanel { Dock = DockStyle.Fill, Title = "Actions rapides", CornerRadius = 12 };
        var recharge = ModernUi.CreateButton("NOUVELLE RECHARGE", 330, IconKind.Sim, true, height: 48);
        var customers = ModernUi.CreateButton("GÉRER LES CLIENTS", 330, IconKind.Users);
        var settlements = ModernUi.CreateButton("CLIENTS À RECOUVRER", 330, IconKind.Card);
        var history = ModernUi.CreateButton("VOIR L’HISTORIQUE", 330, IconKind.Clock);
        // The buttons are stacked at fixed heights. The first gap is larger because the recharge
        // button is 48 px tall.
        recharge.Location = new Point(18, 58);
        customers.Location = new Point(18, 118);
        settlements.Location = new Point(18, 174);
        history.Location = new Point(18, 230);
        recharge.Click += (_, _) => NavigateRequested?.Invoke(this, "recharge");
        customers.Click += (_, _) => NavigateRequested?.Invoke(this, "clients");
        settlements.Click += (_, _) => NavigateRequested?.Invoke(this, "reglements");
        history.Click += (_, _) => NavigateRequested?.Invoke(this, "historique");
        card.Controls.Add(recharge); card.Controls.Add(customers); card.Controls.Add(settlements); card.Controls.Add(history);
        card.Controls.Add(ModernUi.CreateText("SYSTÈME OPÉRATIONNEL", 20, 310, 290, ModernTheme.SmallStrong, ModernTheme.AccentDark));
        card.Controls.Add(ModernUi.CreateText("Connexion et licence vérifiées", 20, 338, 290, ModernTheme.Small, ModernTheme.TextMuted));
        // The chained assignment gives all four buttons the card width minus 36, matching the
        // table margins. Their starting width of 330 only lasts until the first resize.
        card.Resize += (_, _) => recharge.Width = customers.Width = settlements.Width = history.Width = card.Width - 36;
        return card;
    }
}
