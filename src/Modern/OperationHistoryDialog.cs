/*
 * Shows a modal window listing the newest client operations returned by ClientOperationStore.Load,
 * sorted newest first and capped at 500 rows. A header with a status line, a padded card holding a
 * nine-column details list, and a footer with a close button are docked into one form. Entries are
 * loaded and turned into rows before the form is shown. Any exception raised while loading is
 * caught, and its message appears in the status line instead. Response text is flattened to one
 * trimmed line by OneLine before display.
 */
using System.Globalization;

namespace FlexyUSSDWindows.Modern;

internal static class OperationHistoryDialog
{
    public static void ShowDialog(IWin32Window owner)
    {
        using var form = new Form
        {
            Text = "Journal des opérations",
            ClientSize = new Size(1_040, 600),
            MinimumSize = new Size(820, 460),
            StartPosition = FormStartPosition.CenterParent,
            BackColor = ModernTheme.PageBackground,
            Font = ModernTheme.Body,
            MinimizeBox = false,
            ShowIcon = false
        };

        // The status label below is filled in only after loading, so it shows either the row count
        // or the load error.
        var header = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = ModernTheme.Surface };
        header.Controls.Add(new Label
        {
            Text = "Journal des opérations",
            Font = ModernTheme.ScreenTitle,
            ForeColor = ModernTheme.TextPrimary,
            AutoSize = true,
            Location = new Point(20, 10),
            BackColor = Color.Transparent
        });
        var status = new Label
        {
            Font = ModernTheme.Small,
            ForeColor = ModernTheme.TextMuted,
            AutoSize = true,
            Location = new Point(20, 38),
            BackColor = Color.Transparent
        };
        header.Controls.Add(status);
        header.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = ModernTheme.Border });

        var list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = false,
            BorderStyle = BorderStyle.None,
            BackColor = ModernTheme.Surface,
            Font = ModernTheme.Body,
            HeaderStyle = ColumnHeaderStyle.Nonclickable
        };
        // Column order must match the order in which SubItems are added for each entry below; the
        // first column is the item's own text.
        list.Columns.Add("Date", 140);
        list.Columns.Add("Client", 170);
        list.Columns.Add("Numéro", 120);
        list.Columns.Add("Opérateur", 95);
        list.Columns.Add("Montant", 95, HorizontalAlignment.Right);
        list.Columns.Add("Frais", 85, HorizontalAlignment.Right);
        list.Columns.Add("À payer", 95, HorizontalAlignment.Right);
        list.Columns.Add("Commande", 170);
        list.Columns.Add("Réponse", 240);

        var listShell = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = ModernTheme.PageBackground };
        var card = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(1) };
        card.Controls.Add(list);
        listShell.Controls.Add(card);

        var footer = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = ModernTheme.Surface };
        footer.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = ModernTheme.Border });
        var close = new FlatActionButton
        {
            Text = "Fermer",
            Primary = true,
            Size = new Size(120, 36),
            Location = new Point(footer.Width - 140, 10),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        close.Click += (_, _) => form.Close();
        footer.Controls.Add(close);
        footer.Resize += (_, _) => close.Location = new Point(footer.Width - close.Width - 20, 10);

        // Docking is laid out in reverse of collection order, so the header and footer, added
        // later, claim their edges first, and the Fill shell added first gets the space left
        // between them.
        form.Controls.Add(listShell);
        form.Controls.Add(footer);
        form.Controls.Add(header);

        try
        {
            // A fixed fr-FR culture keeps the date column format independent of the machine's
            // regional settings.
            var culture = CultureInfo.GetCultureInfo("fr-FR");
            // Sorting before Take keeps the 500 most recent entries rather than the first 500
            // stored.
            var entries = ClientOperationStore.Load().OrderByDescending(entry => entry.Timestamp).Take(500).ToList();
            foreach (var entry in entries)
            {
                var item = new ListViewItem(entry.Timestamp.ToString("dd/MM/yyyy HH:mm:ss", culture));
                // Blank or whitespace-only fields show an em dash so cells are never empty.
                item.SubItems.Add(string.IsNullOrWhiteSpace(entry.ClientName) ? "—" : entry.ClientName);
                item.SubItems.Add(string.IsNullOrWhiteSpace(entry.PhoneNumber) ? "—" : entry.PhoneNumber);
                item.SubItems.Add(entry.Operator ?? "—");
                item.SubItems.Add(string.IsNullOrWhiteSpace(entry.SentAmount) ? "—" : entry.SentAmount);
                item.SubItems.Add(ModernUi.MoneyDa(entry.ServiceFeeDzd));
                // The amount due is the parsed sent amount plus the service fee, so a sent amount
                // of "1000" with a fee of 50 shows 1050 through MoneyDa.
                item.SubItems.Add(ModernUi.MoneyDa(ModernUi.ParseAmount(entry.SentAmount) + entry.ServiceFeeDzd));
                item.SubItems.Add(entry.Ussd ?? "—");
                item.SubItems.Add(OneLine(entry.Response));
                list.Items.Add(item);
            }
            // The count reflects the rows shown, which can be fewer than the stored entries
            // because of the 500 cap.
            status.Text = entries.Count == 0
                ? "Aucune opération enregistrée pour le moment."
                : $"{entries.Count} dernière(s) opération(s) · fichier partagé avec l'ancienne interface";
        }
        catch (Exception error)
        {
            // The dialog still opens after a failure, keeping any rows added before the exception.
            status.Text = "Historique illisible : " + error.Message;
        }

        // Blocks until the window closes, after which the using declaration disposes the form.
        form.ShowDialog(owner);
    }

    private static string OneLine(string value)
    {
        // OneLine turns CR and LF into spaces, collapses runs of spaces, trims, and cuts the
        // result to 220 characters plus an ellipsis.
        if (string.IsNullOrWhiteSpace(value))
        {
            return "—";
        }

        var normalized = value.Replace("\r", " ").Replace("\n", " ").Trim();
        // One Replace pass is not enough for long runs: three spaces become two, so the loop
        // repeats until no double space remains.
        while (normalized.Contains("  ", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("  ", " ");
        }

        return normalized.Length > 220 ? normalized[..220] + "…" : normalized;
    }
}
