/*
 * Builds a payer's history from local payments and transfers made in other apps, cancels a
 * settlement, and can put a cancelled one back. Build merges every line whose note carries the
 * same settlement reference into one summary entry that lists its parts. Every other payment
 * becomes its own labelled entry. TryCancel loads both stores, gathers the lines by reference or
 * by payment id, and refuses if the advance they created is already spent. Otherwise it removes
 * the payments, zeroes the transfers, saves both in one call and syncs. It returns a snapshot that
 * Restore writes back. ShowDialog renders the result, and its edit path chains TryCancel, the
 * settlement form and Restore.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FlexyUSSDWindows.Modern;

/// <summary>
/// Le « livret de compte » d'un payeur : chaque versement à sa date — les
/// règlements parts incluses, avec leur détail.
/// </summary>
internal static class PayerHistory
{
    /// <summary>
    /// Captures the payer name, a "dd/MM/yyyy HH:mm" stamp and the amount text before "DA". The
    /// whole matched text serves as the settlement's key in Build and as the search string in
    /// TryCancel.
    /// </summary>
    private static readonly Regex Reference = new(
        @"Règlement payeur (?<payer>.+?) du (?<date>\d{2}/\d{2}/\d{4} \d{2}:\d{2}) \((?<amount>[^)]*?)\s*DA\)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Prepended to a cancelled transfer's note. The transfer is kept with amount zero, so the
    /// Amount &gt; 0 filters in Build and TryCancel skip it afterwards.
    /// </summary>
    public const string CancelPrefix = "Annulation d'un règlement d'essai — ";

    /// <summary>
    /// A null PaymentType never matches, because string.Equals with one null side returns false.
    /// </summary>
    private static bool Is(PayerPaymentEntry payment, string type) =>
        string.Equals(payment.PaymentType, type, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the entries newest first. Payments and transfers that carry the same reference text
    /// share a single summary entry.
    /// </summary>
    public static List<PayerHistoryEntry> Build(
        string payer, IReadOnlyList<PhonebookEntry> clients, IReadOnlyList<PayerPaymentEntry> payments,
        IReadOnlyList<SharedTransfer> transfers)
    {
        var entries = new List<PayerHistoryEntry>();
        // Ordinal keys: two references that differ only in case or spacing give two separate
        // summary blocks.
        var settlements = new Dictionary<string, (PayerHistoryEntry Entry, List<string> Parts)>(StringComparer.Ordinal);

        foreach (var payment in payments)
        {
            if (!SharedPayers.Same(payment.Payer, payer)) continue;
            var match = Reference.Match(payment.Note ?? string.Empty);
            // The reference must name this payer too; a note that cites another payer's settlement
            // falls through to an ordinary entry.
            if (match.Success && SharedPayers.Same(match.Groups["payer"].Value, payer))
            {
                // The first line with a given reference creates the summary entry and adds it to
                // entries; later lines reuse it.
                var settlement = Settlement(settlements, match, entries, payment.Timestamp);
                settlement.Parts.Add(Is(payment, "AVANCE PAYEUR")
                    ? $"avance {ModernUi.MoneyDa(payment.Amount)}"
                    : $"Mobile {payment.ClientName} {ModernUi.MoneyDa(payment.Amount)}");
                // Text after the reference becomes the summary note, and the first non-empty one
                // wins. For example, the note "<reference> — reste" splits into "" and " — reste",
                // which trims to "reste".
                var note = (payment.Note ?? string.Empty).Split(match.Value, 2, StringSplitOptions.None);
                var extra = note.Length == 2 ? note[1].TrimStart(' ', '—').Trim() : string.Empty;
                if (extra.Length > 0 && string.IsNullOrEmpty(settlement.Entry.Note))
                    settlement.Entry.Note = extra;
                continue;
            }
            // An ordinary line keeps its PaymentId, which lets TryCancel find it again by id.
            var entry = new PayerHistoryEntry
            {
                Date = payment.Timestamp,
                PaymentId = payment.Id,
                PaymentType = payment.PaymentType,
                Amount = payment.Amount,
                Detail = payment.ClientName ?? string.Empty,
                Note = payment.Note ?? string.Empty,
            };
            // The order of the checks matters: the two advance types come first, then "VIA "
            // payments, then IsCashIn. Only the advance-used and non-cash-in branches clear
            // CashIn.
            if (Is(payment, "AVANCE PAYEUR")) entry.Operation = "Avance reçue";
            else if (Is(payment, "SUR AVANCE")) { entry.Operation = "Avance utilisée"; entry.CashIn = false; }
            else if ((payment.PaymentType ?? string.Empty).StartsWith("VIA ", StringComparison.OrdinalIgnoreCase))
                entry.Operation = "Reçu " + payment.PaymentType!.ToLowerInvariant();
            else if (!PayerSettlement.IsCashIn(payment))
            {
                entry.Operation = payment.PaymentType;
                entry.CashIn = false;
            }
            else entry.Operation = "Règlement client · " + (payment.PaymentType ?? string.Empty).ToLowerInvariant();
            entries.Add(entry);
        }
        // Règlements faits dans une autre application.
        foreach (var transfer in transfers.Where(transfer =>
            SharedPayers.Same(transfer.Payer, payer) && transfer.Amount > 0))
        {
            var match = Reference.Match(transfer.Note ?? string.Empty);
            if (!match.Success) continue;
            Settlement(settlements, match, entries, transfer.Date).Parts.Add(
                $"{SharedPayers.Label(transfer.ToApp)} {ModernUi.MoneyDa(transfer.Amount)}");
        }

        // Detail is joined only after both loops, so parts from local payments and from other apps
        // land in the same summary.
        foreach (var pair in settlements.Values)
        {
            pair.Entry.Detail = string.Join(" · ", pair.Parts);
        }
        // A summary is dated by the stamp in its reference, so it can sort apart from the
        // timestamps of its own parts.
        return entries.OrderByDescending(entry => entry.Date).ToList();
    }

    /// <summary>
    /// Returns the existing block for this reference, or creates one, registers it and adds its
    /// entry to the list exactly once.
    /// </summary>
    private static (PayerHistoryEntry Entry, List<string> Parts) Settlement(
        Dictionary<string, (PayerHistoryEntry Entry, List<string> Parts)> settlements,
        Match match, List<PayerHistoryEntry> entries, DateTime fallback)
    {
        var reference = match.Value;
        if (settlements.TryGetValue(reference, out var existing)) return existing;
        // An unparseable stamp falls back to the timestamp of the line being processed.
        var date = DateTime.TryParseExact(match.Groups["date"].Value, "dd/MM/yyyy HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : fallback;
        var settlement = (Entry: new PayerHistoryEntry
        {
            Date = date,
            Reference = reference,
            Operation = "Règlement du payeur",
            Amount = ModernUi.ParseAmount(match.Groups["amount"].Value),
        }, Parts: new List<string>());
        settlements[reference] = settlement;
        entries.Add(settlement.Entry);
        return settlement;
    }

    /// <summary>
    /// The transfers travel as JSON so that SaveWithTransfers can write them together with the
    /// payments.
    /// </summary>
    private static string TransfersJson(List<SharedTransfer> transfers) =>
        JsonSerializer.Serialize(transfers, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>
    /// Annule le règlement visé (une ligne, ou un bloc de lignes dérivées par la
    /// référence). Refus si l'avance qu'il a créée a déjà servi à une recharge :
    /// annuler laisserait des dettes orphelines. Retourne null + motif sinon.
    /// </summary>
    public static Removed? TryCancel(string payer, PayerHistoryEntry entry, out string? refusal)
    {
        refusal = null;
        var payments = PayerPaymentStore.Load();
        var transfers = SharedPayers.LoadTransfers();
        // Amount is carried so the edit form can be prefilled with the cancelled settlement's
        // total.
        var removed = new Removed { Amount = entry.Amount };
        if (entry.Reference is not null)
        {
            // Bloc : les lignes dérivées (avance + clients) portent la référence
            // dans leur note.
            removed.Payments = payments.Where(payment =>
                (payment.Note ?? string.Empty).Contains(entry.Reference, StringComparison.Ordinal) &&
                SharedPayers.Same(payment.Payer, payer)).ToList();
            // The clones keep the original amount and note. The loop further down mutates the
            // loaded objects, and without the clones Restore would write back zeroed transfers.
            removed.Transfers = transfers.Where(transfer =>
                (transfer.Note ?? string.Empty).Contains(entry.Reference, StringComparison.Ordinal) &&
                SharedPayers.Same(transfer.Payer, payer) && transfer.Amount > 0)
                .Select(Clone).ToList();
            // on remet la note d'origine dans le formulaire
            var original = (removed.Payments.FirstOrDefault()?.Note ?? string.Empty).Split(" — ", 2);
            removed.Note = original.Length == 2 && !original[1].StartsWith("Règlement payeur", StringComparison.Ordinal)
                ? original[1] : null;
        }
        else if (entry.PaymentId is { } id)
        {
            // "VIA " lines belong to another app, and "SUR AVANCE" lines are generated. Both are
            // refused before anything is touched.
            if ((entry.PaymentType ?? string.Empty).StartsWith("VIA ", StringComparison.OrdinalIgnoreCase))
            {
                refusal = "Ce versement a été saisi dans une autre application : annulez-le dans celle-ci.";
                return null;
            }
            if (string.Equals(entry.PaymentType, "SUR AVANCE", StringComparison.OrdinalIgnoreCase))
            {
                refusal = "Ligne automatique (avance utilisée) : annulez plutôt le versement qui a créé l'avance.";
                return null;
            }
            // An entry with neither a reference nor an id leaves both lists empty and ends in the
            // not-found refusal below.
            removed.Payments = payments.Where(payment => payment.Id == id).ToList();
        }
        if (removed.Payments.Count == 0 && removed.Transfers.Count == 0)
        {
            refusal = "Ce règlement est introuvable (déjà annulé ?).";
            return null;
        }
        // Only advance lines count here, because cancelling them takes that advance back from the
        // payer.
        var createdAdvance = removed.Payments.Where(payment =>
            string.Equals(payment.PaymentType, "AVANCE PAYEUR", StringComparison.OrdinalIgnoreCase))
                .Sum(payment => payment.Amount);
        // The 0.005 margin absorbs rounding. If created is 1000 and available is 999.996, then
        // 999.996 + 0.005 = 1000.001, which is not below 1000, so the cancel proceeds. If
        // available is 900, it is refused.
        if (createdAdvance > 0 && PayerSettlement.AvailableAdvance(payer, payments) + 0.005m < createdAdvance)
        {
            refusal = $"Annulation impossible : l'avance de ce règlement ({ModernUi.MoneyDa(createdAdvance)}) " +
                "a déjà été utilisée sur des recharges.";
            return null;
        }
        // Payments are removed by id, so duplicated lines with the same id all disappear together.
        var ids = removed.Payments.Select(payment => payment.Id).ToHashSet();
        payments.RemoveAll(payment => ids.Contains(payment.Id));
        var transferIds = removed.Transfers.Select(transfer => transfer.Id).ToHashSet();
        // Trace au lieu d'une suppression sèche : montant nul + note préfixée —
        // la ligne n'est plus un « règlement effectif ».
        foreach (var transfer in transfers.Where(transfer => transferIds.Contains(transfer.Id)))
        {
            // The transfer is kept as a trace rather than deleted. With amount zero it no longer
            // counts as a settlement and cannot be matched by a second cancel.
            transfer.Amount = 0;
            transfer.Note = CancelPrefix + transfer.Note;
        }
        // Both stores are written before Sync runs, so the sync sees the cancellation as a whole.
        PayerPaymentStore.SaveWithTransfers(payments, TransfersJson(transfers));
        SharedPayers.Sync();
        return removed;
    }

    /// <summary>
    /// Items is copied into a new list so the snapshot does not share it with the loaded transfer.
    /// </summary>
    private static SharedTransfer Clone(SharedTransfer transfer) => new()
    {
        Id = transfer.Id, ToApp = transfer.ToApp, Payer = transfer.Payer, Client = transfer.Client,
        Phone = transfer.Phone, Date = transfer.Date, Amount = transfer.Amount, Note = transfer.Note,
        Items = transfer.Items?.ToList() ?? [],
    };

    /// <summary>
    /// Payments whose id is already in the store are skipped to avoid duplicates. Transfers are
    /// swapped by id for the snapshot copies, which restores their original amount and note.
    /// </summary>
    public static void Restore(Removed removed)
    {
        var payments = PayerPaymentStore.Load();
        var transfers = SharedPayers.LoadTransfers();
        var known = payments.Select(payment => payment.Id).ToHashSet();
        var originals = removed.Transfers.ToDictionary(transfer => transfer.Id);
        payments.AddRange(removed.Payments.Where(payment => !known.Contains(payment.Id)));
        transfers.RemoveAll(transfer => originals.ContainsKey(transfer.Id));
        transfers.AddRange(originals.Values);
        PayerPaymentStore.SaveWithTransfers(payments, TransfersJson(transfers));
        SharedPayers.Sync();
    }

    /// <summary>
    /// Snapshot of what one cancellation took out: the removed payments, clones of the transfers as
    /// they were before zeroing, and the amount and note used to refill the edit form.
    /// </summary>
    internal sealed class Removed
    {
        public List<PayerPaymentEntry> Payments = [];
        public List<SharedTransfer> Transfers = [];
        public decimal Amount;
        public string? Note;
    }

    // Orchestrateur — le cœur testable est Build/TryCancel/Restore.
    public static bool ShowDialog(IWin32Window owner, string payer)
    {
        var clients = PhonebookStore.Load();
        var payments = PayerPaymentStore.Load();
        var transfers = SharedPayers.LoadTransfers();
        var entries = Build(payer, clients, payments, transfers);
        var advance = PayerSettlement.AvailableAdvance(payer, payments);
        // If RemainingDue throws, due stays null and the card reads "Indisponible".
        decimal? due = null;
        try { due = PayerThanksSms.RemainingDue(payer); }
        catch { }
        // Received advances and non-cash lines are excluded. For example, a 500 received advance
        // plus a 300 "Avance utilisée" line adds nothing to the total.
        var paid = entries.Where(entry => entry.CashIn && entry.Operation != "Avance reçue").Sum(entry => entry.Amount);
        using var form = new Form
        {
            Text = "Historique des règlements — " + payer,
            ClientSize = new Size(980, 560),
            MinimumSize = new Size(760, 420),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            ShowIcon = false,
            ShowInTaskbar = false,
            BackColor = ModernTheme.PageBackground,
            Font = ModernTheme.Body,
        };
        var summary = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 104,
            ColumnCount = 3, Padding = new Padding(16, 16, 0, 0)
        };
        // Three equal columns of 33.3 % each, one per figure card.
        for (var index = 0; index < 3; index++)
            summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3));
        summary.Controls.Add(Stat("Total versé (historique)", ModernUi.MoneyDa(paid), ModernTheme.TextPrimary), 0, 0);
        summary.Controls.Add(Stat("Avance disponible", ModernUi.MoneyDa(advance),
            ModernTheme.Mobilis, advance > 0 ? ModernTheme.AccentSoft : null), 1, 0);
        summary.Controls.Add(due > 0
            ? Stat("Reste dû (toutes applications)", ModernUi.MoneyDa(due.Value), ModernTheme.Danger, ModernTheme.DangerSurface)
            : due is null
                ? Stat("Reste dû (toutes applications)", "Indisponible", ModernTheme.TextMuted)
                : Stat("Reste dû (toutes applications)", "Compte soldé", ModernTheme.Mobilis), 2, 0);

        var card = new CardPanel { Dock = DockStyle.Fill,
                Title = "Règlements", Hint = "le plus récent en premier · survol : détail complet",
                Padding = new Padding(16, 44, 16, 16) };
        var table = ModernUi.CreateTable(
            ("Date", HorizontalAlignment.Left), ("Opération", HorizontalAlignment.Left),
                ("Montant (DA)", HorizontalAlignment.Right), ("Répartition / client", HorizontalAlignment.Left),
                ("Note", HorizontalAlignment.Left));
        table.Location = new Point(16, 50);
        table.ShowItemToolTips = true;
        foreach (var entry in entries)
        {
            // Tag holds the entry so SelectedEntry can recover it from the selected row.
            var item = new ListViewItem(entry.Date.ToString("dd/MM/yyyy HH:mm", ModernUi.French))
            {
                Tag = entry
            };
            item.SubItems.Add(entry.Operation);
            // Non-cash amounts are shown in parentheses, matching the footer's legend.
            item.SubItems.Add((entry.CashIn ? string.Empty : "(") + ModernUi.Money(entry.Amount) + (entry.CashIn ? string.Empty : ")"));
            item.SubItems.Add(entry.Detail ?? string.Empty);
            item.SubItems.Add(entry.Note ?? string.Empty);
            item.ToolTipText = $"{entry.Operation} · {ModernUi.MoneyDa(entry.Amount)}"
                + (string.IsNullOrWhiteSpace(entry.Detail) ? string.Empty : Environment.NewLine + entry.Detail.Replace(" · ", Environment.NewLine))
                + (string.IsNullOrWhiteSpace(entry.Note) ? string.Empty : Environment.NewLine + entry.Note);
            if (entry.Operation == "Règlement du payeur") item.Font = ModernTheme.BodyStrong;
            if (!entry.CashIn) item.ForeColor = ModernTheme.TextMuted;
            table.Items.Add(item);
        }
        var footer = ModernUi.CreateText(entries.Count == 0
            ? "Aucun règlement enregistré pour ce payeur."
            : $"{entries.Count} ligne(s) · entre parenthèses : avance utilisée (pas un nouvel encaissement)",
            16, 0, 0, ModernTheme.Small, ModernTheme.TextMuted);
        var close = ModernUi.CreateButton("FERMER", 130, IconKind.None, true, height: 38);
        close.Click += (_, _) => form.Close();
        var editPayment = ModernUi.CreateButton("MODIFIER", 140, IconKind.Check, false, height: 38);
        var cancelPayment = ModernUi.CreateButton("ANNULER LE RÈGLEMENT", 230, IconKind.None, false, ModernTheme.Danger, 38);
        // Becomes true only after a successful cancel or a saved edit; it is what the dialog
        // returns to its caller.
        var changed = false;
        PayerHistoryEntry? SelectedEntry() =>
            table.SelectedItems.Count > 0 ? table.SelectedItems[0].Tag as PayerHistoryEntry : null;
        cancelPayment.Click += (_, _) =>
        {
            var entry = SelectedEntry();
            if (entry is null)
            {
                OperatorDialogs.ShowWarning(form, "Annuler un règlement", "Sélectionnez un règlement dans la liste.");
                return;
            }
            if (!OperatorDialogs.Confirm(form, "Annuler le règlement",
                $"Annuler « {entry.Operation} » de {ModernUi.MoneyDa(entry.Amount)} du {entry.Date:dd/MM/yyyy HH:mm} ?"
                + Environment.NewLine + Environment.NewLine
                + (string.IsNullOrWhiteSpace(entry.Detail) ? string.Empty : "Parts annulées : " + entry.Detail + Environment.NewLine)
                + "Les dettes couvertes redeviennent dues.")) return;
            // On success the form closes at once, so the caller can reload instead of showing a
            // stale list.
            if (TryCancel(payer, entry, out var refusal) is null)
            {
                OperatorDialogs.ShowWarning(form, "Annuler un règlement", refusal!);
                return;
            }
            changed = true;
            form.Close();
        };

        editPayment.Click += (_, _) =>
        {
            var entry = SelectedEntry();
            // Only summary entries (those with a Reference) can be edited.
            if (entry is null || entry.Reference is null)
            {
                OperatorDialogs.ShowWarning(form, "Modifier un règlement",
                    "Sélectionnez un « Règlement du payeur ». Pour un règlement client, annulez-le puis saisissez-le à nouveau.");
                return;
            }
            // Editing means cancelling first and then reopening the settlement form with the old
            // amount and note. A result of 0 from that form triggers Restore, which puts the
            // original back.
            var removed = TryCancel(payer, entry, out var refusal);
            if (removed is null)
            {
                OperatorDialogs.ShowWarning(form, "Modifier un règlement", refusal!);
                return;
            }
            // Saisie PRÉ-REMPLIE avec le montant et la note d'origine ; si
            // l'opérateur abandonne, l'original est rétabli à l'identique.
            var saved = PayerSettlement.ShowDialog(form, payer, PhonebookStore.Load(), PayerStore.Load(),
                ClientOperationStore.Load(), PayerPaymentStore.Load(), removed.Amount, removed.Note);
            if (saved == 0)
            {
                Restore(removed);
                OperatorDialogs.ShowWarning(form, "Modifier un règlement",
                    "Modification abandonnée : le règlement d'origine a été rétabli.");
                return;
            }
            changed = true;
            form.Close();
        };
        card.Controls.Add(table);
        card.Controls.Add(footer);
        card.Controls.Add(close);
        card.Controls.Add(cancelPayment);
        card.Controls.Add(editPayment);
        // Buttons are laid out right to left from the bottom-right corner, the footer sits 30
        // pixels above them, and the table fills the remaining height with at least 80 pixels.
        card.Resize += (_, _) =>
        {
            table.Width = card.Width - 32;
            close.Location = new Point(card.Width - 16 - close.Width, card.Height - 16 - close.Height);
            editPayment.Location = new Point(close.Left - 10 - editPayment.Width, close.Top);
            cancelPayment.Location = new Point(editPayment.Left - 10 - cancelPayment.Width, close.Top);
            footer.Location = new Point(16, close.Top - 30);
            table.Height = Math.Max(80, footer.Top - 8 - table.Top);
            ModernUi.AutoSizeColumns(table, 3, 220);
        };
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = ModernTheme.PageBackground };
        body.Controls.Add(card);
        form.Controls.Add(body);
        form.Controls.Add(summary);
        // Escape triggers Close, so it leaves changed untouched.
        form.CancelButton = close;
        form.ShowDialog(owner);
        return changed;
    }

    /// <summary>
    /// Builds one summary figure: a muted caption above a large value, on an optional tinted
    /// surface.
    /// </summary>
    internal static CardPanel Stat(string caption, string value, Color color, Color? surface = null)
    {
        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 16, 0),
            OuterColor = ModernTheme.PageBackground,
            Padding = new Padding(0),
        };
        if (surface is not null) card.CardColor = surface.Value;
        var label = ModernUi.CreateText(caption, 16, 12, 260, ModernTheme.Small, ModernTheme.TextMuted);
        var amount = ModernUi.CreateText(value, 14, 34, 280, ModernTheme.CompactAmount, color);
        amount.Height = 30;
        // The labels take the card's colour, so they blend with a tinted surface.
        label.BackColor = amount.BackColor = card.CardColor;
        card.Controls.Add(label);
        card.Controls.Add(amount);
        return card;
    }
}
