/*
 * Settles money received from a payer against the unpaid recharges of the clients attached to that
 * payer, and against debts that other applications report for the same payer. UnpaidRecharges
 * turns each client's operations and payments into dated remaining amounts. Allocate merges those
 * with foreign dues and spends an amount oldest first. ApplyAdvances reuses Allocate to draw
 * unpaid recharges from a payer's stored advance. ShowDialog lets the user preview an allocation
 * and confirm it, then Save writes the local payment lines and advance and passes the foreign
 * shares to SharedPayers before syncing.
 */
using System.Windows.Forms;

namespace FlexyUSSDWindows.Modern;

/// <summary>
/// Règlement d'argent du payeur. Tout le rechargement porte le numéro du payeur ; ce module
/// raccorde ensuite l'argent aux recharges déjà envoyées, de la plus ancienne à la plus
/// récente.
/// </summary>
internal static class PayerSettlement
{
    /// <summary>
    /// Payment types compared case-insensitively by IsType; an advance line adds to a payer's
    /// credit and a from-advance line consumes it.
    /// </summary>
    public const string AdvanceType = "AVANCE PAYEUR";
    public const string FromAdvanceType = "SUR AVANCE";

    /// <summary>
    /// The static string.Equals accepts null, so an entry with no PaymentType matches no type and
    /// is never treated as an advance or a draw.
    /// </summary>
    private static bool IsType(PayerPaymentEntry payment, string type) =>
        string.Equals(payment.PaymentType, type, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Une écriture appartient-elle aux espèces du comptage ? L'emprunt (SUR AVANCE) ne
    /// produit PAS de ligne d'espèces : le payeur vit sur son avance et le paiement de la
    /// recharge suivante n'entre qu'une fois. Les ajustements sont du papier pur.
    /// </summary>
    public static bool IsCashIn(PayerPaymentEntry payment) =>
        !IsType(payment, FromAdvanceType) && !IsType(payment, "REGULARISATION");

    /// <summary>Avance encore disponible chez ce payeur : AVANCE PAYEUR moins SUR AVANCE.</summary>
    public static decimal AvailableAdvance(
        string payer, IEnumerable<PayerPaymentEntry> payments)
    {
        // Materialised once so both sums below read the same filtered entries instead of
        // enumerating the source twice.
        List<PayerPaymentEntry> forPayer = payments
            .Where(payment => SharedPayers.Same(payment.Payer, payer))
            .ToList();
        // Example: advances of 5,000 and 2,000 against draws of 6,000 leave 1,000. Draws above the
        // advances clamp to 0 rather than going negative.
        return Math.Max(
            0,
            forPayer.Where(payment => IsType(payment, AdvanceType)).Sum(payment => payment.Amount)
                - forPayer.Where(payment => IsType(payment, FromAdvanceType)).Sum(payment => payment.Amount));
    }

    /// <summary>
    /// Applique l'avance : l'avance disponible de chaque payeur couvre les recharges impayées
    /// de ses clients, les plus anciennes d'abord (l'argent est déjà encaissé : pas d'espèces,
    /// on écrit SUR AVANCE).
    /// Retourne le nombre de lignes SUR AVANCE créées.
    /// </summary>
    public static int ApplyAdvances(
        IReadOnlyList<PhonebookEntry> clients,
        IReadOnlyList<ClientOperationEntry> operations,
        List<PayerPaymentEntry> payments)
    {
        int created = 0;
        // Only payers with at least one advance line are visited, deduplicated without regard to
        // case; their current balance is checked next.
        List<string> payers = payments
            .Where(payment => IsType(payment, AdvanceType))
            .Select(payment => payment.Payer).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (string payer in payers)
        {
            decimal available = AvailableAdvance(payer, payments);
            if (available <= 0) continue;
            // One timestamp is shared by all draw lines written for this payer in this pass.
            DateTime stamp = DateTime.Now;
            // Foreign dues are not passed, so an advance only covers this application's own
            // recharges. Allocate only reads the lists, and the draw lines are appended after it
            // returns.
            List<PayerAllocation> covered = Allocate(
                payer, available, clients, operations, payments);
            // Allocate also returns clients it could not reach; those carry Allocated 0 and
            // produce no line.
            foreach (PayerAllocation allocation in covered.Where(a => a.Allocated > 0))
            {
                // Each new draw line is in payments when the next payer's balance is read, and
                // when UnpaidRecharges reads payments for later calls.
                payments.Add(new PayerPaymentEntry
                {
                    Timestamp = stamp,
                    Payer = payer,
                    ClientName = allocation.ClientName,
                    PhoneNumber = allocation.Phone,
                    PaymentType = FromAdvanceType,
                    Amount = allocation.Allocated,
                    Note = "Prélevé sur l'avance du payeur " + payer,
                });
                created++;
            }
        }
        return created;
    }

    /// <summary>
    /// A blank payer name yields an empty list even if clients have blank payer fields. The
    /// comparison here is a plain case-insensitive equality.
    /// </summary>
    public static List<PhonebookEntry> AttachedClients(
        string payer, IEnumerable<PhonebookEntry> clients) =>
        clients.Where(client =>
            !string.IsNullOrWhiteSpace(payer) &&
            string.Equals(client.Payer, payer, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// Répartit un montant sur les recharges impayées des clients du payeur, de la plus
    /// ancienne à la plus récente, en mêlant tous les clients.
    /// Une tranche atomique ne se règle qu'entière.
    /// </summary>
    public static List<PayerAllocation> Allocate(
        string payer,
        decimal amount,
        IEnumerable<PhonebookEntry> clients,
        IReadOnlyList<ClientOperationEntry> operations,
        IReadOnlyList<PayerPaymentEntry> payments,
        IReadOnlyList<SharedDue>? otherDues = null)
    {
        // Each slice is one unpaid amount pointing back to its client's allocation row. Several
        // slices can share one row, so the row's Allocated accumulates across them.
        var slices = new List<DueSlice>();
        var covered = new List<PayerAllocation>();
        foreach (PhonebookEntry client in AttachedClients(payer, clients))
        {
            // Already net of the client's recorded payments and ordered oldest first, with any
            // undated remainder at index 0.
            List<(DateTime? Date, decimal Remaining)> unpaid = UnpaidRecharges(client, operations, payments);
            if (unpaid.Count == 0) continue;
            // Due is the client's total remaining before this settlement. OldestDueDate comes from
            // the first unpaid slice and is null when that slice predates the history.
            var allocation = new PayerAllocation
            {
                Client = client,
                ClientName = client.Name,
                Phone = ModernUi.ClientNumbers(client).FirstOrDefault() ?? string.Empty,
                OldestDueDate = unpaid[0].Date,
                Due = unpaid.Sum(recharge => recharge.Remaining),
            };
            covered.Add(allocation);
            // Une tranche sans date (reliquat d'avant l'historique) passe devant les autres.
            slices.AddRange(unpaid.Select(recharge => new DueSlice
            {
                Owner = allocation, Date = recharge.Date, Remaining = recharge.Remaining,
            }));
        }

        // Les dettes des autres applications : chaque tranche garde sa date et, si elle est
        // atomique, ne se règle qu'entière.
        IReadOnlyList<SharedDue> others = otherDues ?? Array.Empty<SharedDue>();
        // Dues are grouped per application and per client name in upper case, so different casings
        // of one name share one row. A missing client name groups under the empty string.
        foreach (var group in others.GroupBy(
                     due => (due.App, Client: (due.Client ?? string.Empty).ToUpperInvariant())))
        {
            // After this ordering, dues[0] is the oldest due; its name, phone and date describe
            // the whole row.
            List<SharedDue> dues = group.OrderBy(due => due.Date ?? DateTime.MinValue).ToList();
            // un client sans nom reçoit un libellé lisible
            string name = string.IsNullOrWhiteSpace(dues[0].Client)
                ? "(client " + SharedPayers.Label(group.Key.App) + ")"
                : dues[0].Client!;
            // These rows have App set and no Client. Their Due is the sum of the group's amounts.
            var foreign = new PayerAllocation
            {
                App = group.Key.App,
                ClientName = name,
                Phone = dues[0].Phone ?? string.Empty,
                OldestDueDate = dues[0].Date,
                Due = dues.Sum(due => due.Amount),
            };
            covered.Add(foreign);
            slices.AddRange(dues.Select(due => new DueSlice
            {
                Owner = foreign, Date = due.Date, Remaining = due.Amount,
                Atomic = due.Atomic, Key = due.Key,
            }));
        }

        // A negative amount is treated as zero, so nothing is allocated.
        decimal remaining = Math.Max(0, amount);
        // A null date sorts as DateTime.MinValue, so undated slices go first. Equal dates are
        // ordered by client name, which makes the outcome repeatable when clients compete for the
        // same money.
        foreach (DueSlice slice in slices.OrderBy(slice => slice.Date ?? DateTime.MinValue)
                                         .ThenBy(slice => slice.Owner.ClientName,
                                                 StringComparer.CurrentCultureIgnoreCase))
        {
            if (remaining <= 0) break;
            // An atomic slice is paid in full or skipped. Example: with 300 left, an atomic 500 is
            // skipped, but a later ordinary 200 still takes 200 and leaves 100. Only atomic slices
            // add their Key to the row's Items, and own slices are never atomic.
            if (slice.Atomic)
            {
                if (remaining >= slice.Remaining)
                {
                    slice.Owner.Allocated += slice.Remaining;
                    slice.Owner.Items.Add(slice.Key);
                    remaining -= slice.Remaining;
                }
                continue;
            }

            // An ordinary slice takes what is left up to its remaining amount, so at most one
            // ordinary slice ends up partly paid.
            decimal part = Math.Min(remaining, slice.Remaining);
            slice.Owner.Allocated += part;
            remaining -= part;
        }
        // The rows are sorted for display, oldest debt first. Rows that received nothing are kept
        // so the preview can show them.
        return covered.OrderBy(allocation => allocation.OldestDueDate ?? DateTime.MinValue)
            .ThenBy(allocation => allocation.ClientName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Recharges d'un client encore non payées, les plus anciennes d'abord.</summary>
    public static List<(DateTime? Date, decimal Remaining)> UnpaidRecharges(
        PhonebookEntry client, IReadOnlyList<ClientOperationEntry> operations,
        IReadOnlyList<PayerPaymentEntry> payments)
    {
        // Phone numbers are normalised with Comparable and empties are dropped, so an operation
        // with a blank number never matches.
        HashSet<string> phones = ModernUi.ClientNumbers(client)
            .Select(ModernUi.Comparable).Where(number => number.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A charge is the sent amount plus the service fee. Lines totalling zero or less are
        // dropped. Every date here is non-null, so the sort is by timestamp.
        var charges = operations
            .Where(operation => phones.Contains(ModernUi.Comparable(operation.PhoneNumber)))
            .Select(operation => (
                Date: (DateTime?)operation.Timestamp,
                Amount: ModernUi.ParseAmount(operation.SentAmount) + operation.ServiceFeeDzd))
            .Where(recharge => recharge.Amount > 0)
            .OrderBy(recharge => recharge.Date)
            .ToList();
        // Ce que le total de l'annuaire compte en plus des opérations connues devient une
        // recharge sans date, placée en tête.
        decimal operationTotal = operations
            .Where(operation => phones.Contains(ModernUi.Comparable(operation.PhoneNumber)))
            .Sum(operation => ModernUi.ParseAmount(operation.SentAmount));
        // This gap sums SentAmount only, without fees. Example: a directory total of 10,000
        // against 7,000 in known operations adds an undated 3,000 charge ahead of the rest.
        decimal beforeHistory = client.TotalSentAmount - operationTotal;
        if (beforeHistory > 0)
            charges.Insert(0, ((DateTime?)null, beforeHistory));

        // Credit is spent oldest charge first. Example: 4,000 of credit fully covers the undated
        // 3,000, and a later 2,500 charge keeps 1,500 unpaid.
        decimal credit = ModernUi.Payments(client, payments);
        var unpaid = new List<(DateTime? Date, decimal Remaining)>();
        foreach ((DateTime? date, decimal total) in charges)
        {
            decimal covered = Math.Min(credit, total);
            credit -= covered;
            // Charges that are fully covered are left out, so an empty list means the client owes
            // nothing.
            if (total - covered > 0) unpaid.Add((date, total - covered));
        }
        return unpaid;
    }

    /// <summary>Boîte de dialogue de règlement pour un payeur.</summary>
    public static int ShowDialog(
        IWin32Window owner, string? preferredPayer, List<PhonebookEntry> clients, List<PayerEntry> payers,
        IReadOnlyList<ClientOperationEntry> operations, List<PayerPaymentEntry> payments)
    {
        // les autres applications : lues AVANT d'ouvrir la fenêtre, pour pouvoir proposer un payeur
        // qui n'a que des dettes reçues d'ailleurs. Un échec de lecture est seulement signalé.
        List<SharedLedger> others;
        // Only InvalidOperationException is turned into a message here; any other exception from
        // loading reaches the caller.
        try { others = SharedPayers.LoadOthers(); }
        catch (InvalidOperationException e)
        {
            MessageBox.Show(owner, e.Message, "Synchronisation nécessaire",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        // tout payeur qui a quelque chose à régler « ici » : un client à lui, ou une dette reçue
        // d'une autre application chez lui.
        List<string> payerNames = payers.Select(payer => payer.Name)
            .Where(name => AttachedClients(name, clients).Count > 0
                        || SharedPayers.OtherDues(name, others).Count > 0)
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The rest of the dialog relies on this check: the combo always has at least one item, so
        // a payer is always selected.
        if (payerNames.Count == 0)
        {
            MessageBox.Show(owner, "Aucun payeur n'a de client attaché ni de dette ADSL.",
                            "Règlement du payeur", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        using Form form = new()
        {
            Text = "Règlement du payeur",
            ClientSize = new Size(760, 600),
            MinimumSize = new Size(640, 520),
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
            Title = "Règlement du payeur",
            Hint = others.Count > 0
                ? "tous services, recharges les plus anciennes d'abord"
                : "réparti sur les recharges les plus anciennes d'abord",
            Padding = new Padding(16, 44, 16, 16),
        };
        card.Controls.Add(ModernUi.CreateCaption("Payeur", 16, 48));
        FieldBox payerShell = ModernUi.CreateCombo(out ComboBox payerCombo, 300, 42);
        payerShell.Location = new Point(16, 70);
        payerCombo.Items.AddRange(payerNames.Cast<object>().ToArray());
        // If the preferred payer is missing or null, FindIndex returns -1 and the first payer is
        // selected. The change handler is attached later, so no preview is computed here.
        int selectedPayer = payerNames.FindIndex(name =>
            string.Equals(name, preferredPayer, StringComparison.OrdinalIgnoreCase));
        payerCombo.SelectedIndex = Math.Max(0, selectedPayer);

        card.Controls.Add(ModernUi.CreateCaption("Montant (DA)", 332, 48));
        var amountField = ModernUi.CreateField(out TextBox amountBox, 200, "0", 42, ModernTheme.Input);
        amountField.Location = new Point(332, 70);
        var settleAll = ModernUi.CreateButton("TOUT RÉGLER", 170, IconKind.None, false, default, 42);
        settleAll.Location = new Point(542, 70);
        card.Controls.Add(ModernUi.CreateCaption("Note", 16, 122));
        var noteField = ModernUi.CreateField(out TextBox noteBox, 696, "Facultatif — espèces, virement, référence", 42);
        noteField.Location = new Point(16, 144);

        var preview = ModernUi.CreateTable(
            ("Recharge due depuis", HorizontalAlignment.Left), ("Client", HorizontalAlignment.Left),
            ("Service", HorizontalAlignment.Left),
            ("Reste dû (DA)", HorizontalAlignment.Right), ("Affecté (DA)", HorizontalAlignment.Right),
            ("Reste après (DA)", HorizontalAlignment.Right));
        preview.Location = new Point(16, 196);
        var summary = ModernUi.CreateText("—", 16, 0, 0, ModernTheme.SmallStrong, ModernTheme.TextSecondary);
        var validate = ModernUi.CreateButton("VALIDER LE RÈGLEMENT", 260, IconKind.Check, true, default, 42);
        var cancel = ModernUi.CreateButton("ANNULER", 130, IconKind.None, false, default, 42);
        cancel.Click += (_, _) => form.Close();

        // Shared by CalculatePreview, the settle-all button and validation. Validation saves
        // exactly the last computed preview.
        List<PayerAllocation> current = new();
        decimal totalDue = 0;

        void CalculatePreview()
        {
            // The non-null assertions rely on the combo always having a selected payer string.
            string? payer = payerCombo.SelectedItem as string;
            decimal amount = ModernUi.ParseAmount(amountBox.Text);
            // Reruns the whole allocation from the unchanged lists on each payer or amount edit,
            // including this payer's foreign dues.
            current = Allocate(payer!, amount, clients, operations, payments,
                               SharedPayers.OtherDues(payer!, others));
            totalDue = current.Sum(allocation => allocation.Due);
            preview.BeginUpdate();
            preview.Items.Clear();
            foreach (PayerAllocation allocation in current)
            {
                var item = new ListViewItem(allocation.OldestDueDate is DateTime date
                    ? date.ToString("dd/MM/yyyy HH:mm", ModernUi.French)
                    : "Avant l'historique")
                { Tag = allocation };
                item.SubItems.Add(allocation.ClientName);
                item.SubItems.Add(allocation.Service);
                item.SubItems.Add(ModernUi.Money(allocation.Due));
                item.SubItems.Add(allocation.Allocated > 0 ? ModernUi.Money(allocation.Allocated) : "—");
                item.SubItems.Add(ModernUi.Money(allocation.Due - allocation.Allocated));
                // Green marks a row fully paid, normal text a partly paid row, and muted text a
                // row that received nothing.
                if (allocation.Allocated > 0)
                    // payé entièrement = mis en évidence, sinon normal
                    item.ForeColor = allocation.Allocated >= allocation.Due
                        ? ModernTheme.Mobilis : ModernTheme.TextPrimary;
                else item.ForeColor = ModernTheme.TextMuted;
                preview.Items.Add(item);
            }
            preview.EndUpdate();
            ModernUi.AutoSizeColumns(preview, 1, 160);

            decimal distributed = current.Sum(allocation => allocation.Allocated);
            // Save requires the allocated total plus this value to equal the amount exactly, so
            // the preview and the save use the same helper.
            decimal advance = SettlementAmounts.Unallocated(
                amount, current.Select(allocation => allocation.Allocated));
            summary.ForeColor = advance > 0 ? ModernTheme.Mobilis : ModernTheme.TextSecondary;
            // With no rows, a positive amount is reported as kept entirely as advance.
            summary.Text = current.Count == 0
                ? (amount > 0
                    ? "Rien à régler : " + ModernUi.MoneyDa(amount) + " gardés en avance du payeur."
                    : "Aucun client de ce payeur n'a de reste dû.")
                : $"Total dû : {ModernUi.MoneyDa(totalDue)}   ·   Affecté : {ModernUi.MoneyDa(distributed)}" +
                  $"   ·   Clients couverts : {current.Count(a => a.Allocated > 0)}/{current.Count}" +
                  (advance > 0 ? "   ·   Avance gardée : " + ModernUi.MoneyDa(advance) : string.Empty);
        }

        payerCombo.SelectedIndexChanged += (_, _) => CalculatePreview();
        amountBox.TextChanged += (_, _) => CalculatePreview();
        // Setting the text raises TextChanged, which recomputes the preview for the full total
        // due. The invariant format keeps the decimal point independent of the user's culture.
        settleAll.Click += (_, _) => amountBox.Text = totalDue.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        int saved = 0;
        // Validation does not recompute the allocation. It relies on TextChanged having already
        // brought current into line with the amount box.
        validate.Click += (_, _) =>
        {
            string? payer = payerCombo.SelectedItem as string;
            decimal amount = ModernUi.ParseAmount(amountBox.Text);
            // A zero or unparsable amount is refused before the confirmation is shown.
            if (amount <= 0)
            {
                MessageBox.Show(form, "Saisissez un montant supérieur à zéro.", "Règlement du payeur",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                amountBox.Focus();
                return;
            }
            decimal advance = SettlementAmounts.Unallocated(
                amount, current.Select(allocation => allocation.Allocated));
            List<PayerAllocation> covered = current.Where(allocation => allocation.Allocated > 0).ToList();
            // Foreign shares are totalled per service so the confirmation shows what each other
            // application will receive.
            List<string> otherSummary = covered.Where(allocation => !allocation.IsOwn)
                .GroupBy(allocation => allocation.Service)
                .Select(group => group.Key + " : " +
                    ModernUi.MoneyDa(group.Sum(allocation => allocation.Allocated))).ToList();
            if (MessageBox.Show(form,
                    $"Enregistrer un règlement de {ModernUi.MoneyDa(amount)} pour {payer}, " +
                    $"réparti sur {covered.Count} client(s) ?" +
                    (otherSummary.Count > 0
                        ? "\n\nTransmis aux autres applications — " + string.Join(" · ", otherSummary)
                        : string.Empty) +
                    (advance > 0
                        ? $"\n\nUne part ne couvre pas une dette entière ou dépasse le total dû ({ModernUi.MoneyDa(totalDue)}).\n" +
                          $"Avance gardée : {ModernUi.MoneyDa(advance)}, " +
                          "utilisée automatiquement pour les prochaines recharges Mobile de ses clients."
                        : string.Empty),
                    "Règlement du payeur", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            // If saving fails, the error is shown and the dialog stays open. saved stays 0, so
            // closing afterwards reports nothing written.
            try
            {
                Save(payer!, amount, noteBox.Text, covered, advance, payments);
            }
            catch (Exception failure)
            {
                MessageBox.Show(form, "Enregistrement impossible : " + failure.Message,
                                "Règlement du payeur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // One line per covered row plus the advance line matches what Save writes.
            saved = covered.Count + (advance > 0 ? 1 : 0);
            form.Close();
        };

        card.Controls.Add(payerShell);
        card.Controls.Add(amountField);
        card.Controls.Add(settleAll);
        card.Controls.Add(noteField);
        card.Controls.Add(preview);
        card.Controls.Add(summary);
        card.Controls.Add(validate);
        card.Controls.Add(cancel);
        // Layout runs on every resize; width is the card width less 16 px padding on each side.
        // The preview height leaves room for the bottom margin, the 42 px buttons and the summary.
        // Example: a card 560 px high with the preview at 196 gives 560 − 196 − 102 = 262 px,
        // never less than 120.
        card.Resize += (_, _) =>
        {
            int width = card.Width - 32;
            settleAll.Left = 16 + width - settleAll.Width;
            amountField.Width = Math.Max(140, settleAll.Left - 10 - amountField.Left);
            noteField.Width = width;
            preview.Width = width;
            preview.Height = Math.Max(120, card.Height - preview.Top - 16 - 42 - 44);
            summary.Location = new Point(16, preview.Bottom + 12);
            validate.Location = new Point(16 + width - validate.Width, card.Height - 16 - 42);
            cancel.Location = new Point(validate.Left - 10 - cancel.Width, validate.Top);
            ModernUi.AutoSizeColumns(preview, 1, 160);
        };
        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = ModernTheme.PageBackground };
        content.Controls.Add(card);
        form.Controls.Add(content);
        // The first preview is computed explicitly because assigning SelectedIndex earlier
        // happened before the handler existed.
        CalculatePreview();
        form.ShowDialog(owner);
        return saved;
    }

    /// <summary>
    /// Own shares become REGLEMENT PAYEUR lines, foreign shares become transfers, and any
    /// unallocated part becomes an advance line. Everything shares one timestamp and note.
    /// </summary>
    private static void Save(
        string payer, decimal amount, string noteText, List<PayerAllocation> covered,
        decimal advance, List<PayerPaymentEntry> payments)
    {
        // les sommes passées par la boîte de dialogue et l'avance gardée DOIVENT
        // redonner le montant reçu : un écart créerait de l'argent à l'écran
        if (amount <= 0 || advance < 0
            || covered.Any(allocation => allocation.Allocated < 0)
            || covered.Sum(allocation => allocation.Allocated) + advance != amount)
            throw new InvalidOperationException("Le versement ne correspond pas à sa répartition. Actualisez le compte.");
        DateTime stamp = DateTime.Now;
        string summary = $"Règlement payeur {payer} du {stamp:dd/MM/yyyy HH:mm} ({ModernUi.MoneyDa(amount)})";
        string note = string.IsNullOrWhiteSpace(noteText) ? summary : summary + " — " + noteText.Trim();
        // Les parts revenant aux autres applications leur sont transmises.
        List<SharedTransfer> transfers = covered.Where(allocation => !allocation.IsOwn)
            .Select(allocation => new SharedTransfer
            {
                ToApp = allocation.App, Payer = payer, Client = allocation.ClientName,
                Phone = allocation.Phone, Date = stamp, Amount = allocation.Allocated,
                Items = allocation.Items.ToList(), Note = "Reçu via Recharge Mobile — " + note,
            }).ToList();
        // Changes are built on a copy and persisted first, so if SaveSettlement throws, the
        // caller's payments list is unchanged.
        var entries = payments.ToList();
        foreach (PayerAllocation allocation in covered.Where(allocation => allocation.IsOwn))
            entries.Add(new PayerPaymentEntry
            {
                Timestamp = stamp, Payer = payer, ClientName = allocation.ClientName,
                PhoneNumber = allocation.Phone, PaymentType = "REGLEMENT PAYEUR",
                Amount = allocation.Allocated, Note = note,
            });
        // The advance line has no client or phone; ApplyAdvances and AvailableAdvance read it by
        // payer and type only.
        if (advance > 0)
            entries.Add(new PayerPaymentEntry
            {
                Timestamp = stamp, Payer = payer, PaymentType = AdvanceType,
                Amount = advance, Note = "Avance — " + note,
            });
        SharedPayers.SaveSettlement(entries, transfers);
        // The in-memory list is replaced only after the save succeeded, keeping it equal to what
        // was written. Sync runs last.
        payments.Clear();
        payments.AddRange(entries);
        SharedPayers.Sync();
    }

    /// <summary>Une tranche de dette rendue par un payeur : nôtre, ou d'une autre application.</summary>
    private sealed class DueSlice
    {
        /// <summary>
        /// The shared row this slice pays into; Allocate always sets it before use.
        /// </summary>
        public PayerAllocation Owner = null!;
        /// <summary>
        /// Null marks a remainder from before the history; it sorts first.
        /// </summary>
        public DateTime? Date;
        public decimal Remaining;
        /// <summary>
        /// Only foreign dues can set this. Own slices keep the default false and may be partly
        /// paid.
        /// </summary>
        public bool Atomic;
        /// <summary>
        /// Identifies a foreign due; it is copied into the row's Items only when an atomic slice is
        /// paid in full, and stays null for own slices.
        /// </summary>
        public string? Key;
    }
}
