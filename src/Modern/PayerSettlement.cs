/*
 * Splits one payer's payment across the unpaid recharge debts of the clients attached to that
 * payer, and across debts reported by other applications, oldest debt first. UnpaidRecharges
 * rebuilds each client's remaining debts by applying that client's existing payments in date
 * order. Allocate merges those debts with other applications' dues into dated slices and fills the
 * slices from the oldest. ShowDialog previews that allocation live and, once confirmed, calls
 * Save, which builds the new entry list and transfers in memory before persisting them. Any part
 * of the payment left unallocated becomes an advance, and ApplyAdvances later spends it through
 * the same Allocate path, appending entries to the shared payments list.
 */
using System.Windows.Forms;

namespace FlexyUSSDWindows.Modern;

/// <summary>
/// Règlement d'un payeur par versement unique : le versement est réparti sur les dettes des
/// clients liés au payeur (et sur celles venant d'autres applications), de la plus ancienne à la
/// plus récente, jusqu'à épuisement du versement. Ce qui n'est pas affecté reste en
/// « AVANCE PAYEUR » du payeur ; cette avance est ensuite prélevée en « SUR AVANCE » sur les
/// dettes suivantes.
/// </summary>
internal static class PayerSettlement
{
    /// <summary>
    /// Payment type that adds to a payer's advance balance; IsType matches it ignoring case.
    /// </summary>
    public const string AdvanceType = "AVANCE PAYEUR";
    /// <summary>
    /// Payment type recorded each time part of the advance is drawn; AvailableAdvance subtracts
    /// these from the advance total.
    /// </summary>
    public const string FromAdvanceType = "SUR AVANCE";

    private static bool IsType(PayerPaymentEntry payment, string type)
    {
        return string.Equals(payment.PaymentType, type, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Nets the payer's advance entries against draw entries and never returns a negative value.
    /// Example: advances of 5000 and draws of 3200 give 1800; draws of 6000 would give 0.
    /// </summary>
    public static decimal AvailableAdvance(string payer, IEnumerable<PayerPaymentEntry> payments)
    {
        var mine = payments.Where(payment => SharedPayers.Same(payment.Payer, payer)).ToList();
        return Math.Max(0m,
            mine.Where(payment => IsType(payment, AdvanceType)).Sum(payment => payment.Amount)
            - mine.Where(payment => IsType(payment, FromAdvanceType)).Sum(payment => payment.Amount));
    }

    // Les prélèvements ne doublent pas un espèces : ils sont sortis du versement déjà saisi.
    public static bool IsCashIn(PayerPaymentEntry payment)
    {
        // Any other type, including advance and payer settlement entries, counts as cash received.
        return !IsType(payment, FromAdvanceType) && !IsType(payment, "REGULARISATION");
    }

    /// <summary>
    /// Prélève l'avance disponible de chaque payeur sur les dettes de ses clients (et, si les
    /// registres des autres applications sont fournis, sur leurs dettes), des plus anciennes aux
    /// plus récentes. Renvoie le nombre de prélèvements enregistrés.
    /// </summary>
    public static int ApplyAdvances(
        IReadOnlyList<PhonebookEntry> clients,
        IReadOnlyList<ClientOperationEntry> operations,
        List<PayerPaymentEntry> payments,
        IReadOnlyList<SharedLedger>? others = null,
        List<SharedTransfer>? outgoing = null)
    {
        var recorded = 0;
        // Only payers with at least one advance entry are visited, deduplicated ignoring case.
        // ToList is required because payments gets new entries inside this loop, and adding to a
        // List while it is being enumerated throws.
        foreach (var payer in payments.Where(payment => IsType(payment, AdvanceType)).Select(payment => payment.Payer).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            // Recomputed per payer from the current list, so it reflects draws recorded for
            // earlier payers in this same call.
            var available = AvailableAdvance(payer, payments);
            if (available <= 0m)
            {
                continue;
            }

            var now = DateTime.Now;
            // Other applications' dues are only considered when both others and outgoing are
            // supplied. Otherwise only own clients receive allocations, which is what lets
            // outgoing be dereferenced below without a null check.
            var otherDues = others != null && outgoing != null ? SharedPayers.OtherDues(payer, others) : null;
            // Allocate also returns owners that received nothing, so those are filtered out here.
            foreach (var allocation in Allocate(payer, available, clients, operations, payments, otherDues).Where(allocation => allocation.Allocated > 0m))
            {
                string note = "Prélevé sur l'avance du payeur " + payer;
                if (!allocation.IsOwn)
                {
                    // A debt held by another application becomes a transfer addressed to that
                    // application, carrying the keys of the indivisible dues it covers.
                    outgoing!.Add(new SharedTransfer
                    {
                        ToApp = allocation.App,
                        Payer = payer,
                        Client = allocation.ClientName,
                        Phone = allocation.Phone,
                        Date = now,
                        Amount = allocation.Allocated,
                        Items = [.. allocation.Items],
                        Note = "Reçu via Recharge Mobile — " + note
                    });
                }

                // Every draw, own or foreign, also gets a local SUR AVANCE entry, so the payer's
                // available advance goes down by exactly what was allocated. Foreign draws get the
                // service appended to the client name and an empty phone.
                payments.Add(new PayerPaymentEntry
                {
                    Timestamp = now,
                    Payer = payer,
                    ClientName = allocation.IsOwn ? allocation.ClientName : allocation.ClientName + " · " + allocation.Service,
                    PhoneNumber = allocation.IsOwn ? allocation.Phone : string.Empty,
                    PaymentType = FromAdvanceType,
                    Amount = allocation.Allocated,
                    Note = allocation.IsOwn ? note : note + " → " + allocation.Service
                });
                recorded++;
            }
        }

        return recorded;
    }

    /// <summary>
    /// One dated piece of debt. Allocate adds what it covers to Owner.Allocated. An Atomic slice is
    /// covered only in full, and when it is, its Key is added to the owner's Items.
    /// </summary>
    private sealed class DueSlice
    {
        public PayerAllocation Owner = null!;
        public DateTime? Date;
        public decimal Remaining;
        public bool Atomic;
        public string? Key;
    }
    /// <summary>
    /// Matches the client's payer name exactly, ignoring case. A blank payer always yields an empty
    /// list, so clients with no payer are never picked up.
    /// </summary>
    public static List<PhonebookEntry> AttachedClients(string payer, IEnumerable<PhonebookEntry> clients)
    {
        return clients.Where(client => !string.IsNullOrWhiteSpace(payer)
            && string.Equals(client.Payer, payer, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Répartit le versement : les dettes de tous les clients du payeur et celles venant des
    /// autres applications sont couvertes de la plus ancienne à la plus récente, jusqu'à
    /// épuisement du versement. Une dette indivisible n'est couverte qu'en entier.
    /// </summary>
    public static List<PayerAllocation> Allocate(string payer, decimal amount, IEnumerable<PhonebookEntry> clients, IReadOnlyList<ClientOperationEntry> operations, IReadOnlyList<PayerPaymentEntry> payments, IReadOnlyList<SharedDue>? otherDues = null)
    {
        // Slices from every owner are gathered into one list so the payment can be spread by date
        // across all clients and applications together.
        var slices = new List<DueSlice>();
        var owners = new List<PayerAllocation>();
        foreach (var client in AttachedClients(payer, clients))
        {
            // Clients with nothing left to pay are skipped and do not appear in the result at all.
            var recharges = UnpaidRecharges(client, operations, payments);
            if (recharges.Count == 0)
            {
                continue;
            }

            // OldestDueDate is null when the client's first debt is the undated remainder from
            // before the history.
            var owner = new PayerAllocation
            {
                Client = client,
                ClientName = client.Name,
                Phone = ModernUi.ClientNumbers(client).FirstOrDefault() ?? string.Empty,
                OldestDueDate = recharges[0].Date,
                Due = recharges.Sum(recharge => recharge.Remaining)
            };
            owners.Add(owner);
            // Own recharge debts are always divisible slices.
            slices.AddRange(recharges.Select(recharge => new DueSlice { Owner = owner, Date = recharge.Date, Remaining = recharge.Remaining }));
        }

        // Dettes venant d'autres applications : groupées par application et par client.
        foreach (var group in (otherDues ?? []).GroupBy(due => (due.App, Client: (due.Client ?? string.Empty).ToUpperInvariant())))
        {
            // Dues with no date sort first. The first due supplies the name, phone and date shown
            // for the whole group.
            var ordered = group.OrderBy(due => due.Date ?? DateTime.MinValue).ToList();
            var visible = ordered[0];
            var owner = new PayerAllocation
            {
                App = group.Key.App,
                ClientName = string.IsNullOrWhiteSpace(visible.Client) ? $"(client {SharedPayers.Label(group.Key.App)})" : visible.Client,
                Phone = visible.Phone ?? string.Empty,
                OldestDueDate = visible.Date,
                Due = ordered.Sum(due => due.Amount)
            };
            owners.Add(owner);
            slices.AddRange(ordered.Select(due => new DueSlice { Owner = owner, Date = due.Date, Remaining = due.Amount, Atomic = due.Atomic, Key = due.Key }));
        }

        // A negative amount is treated as zero, so nothing is allocated.
        decimal remainingTransfer = Math.Max(0m, amount);
        // Order is global across owners: undated first, then by date, ties by client name. One
        // owner can therefore be partly covered while another owner's later debt gets nothing.
        foreach (var slice in slices.OrderBy(slice => slice.Date ?? DateTime.MinValue).ThenBy(slice => slice.Owner.ClientName, StringComparer.CurrentCultureIgnoreCase))
        {
            if (remainingTransfer <= 0m)
            {
                break;
            }

            // An indivisible slice is skipped when it does not fit, but the loop goes on. Example:
            // with 1500 left, an indivisible 2000 is skipped and a following 800 slice is still
            // covered, leaving 700.
            if (slice.Atomic)
            {
                if (remainingTransfer >= slice.Remaining)
                {
                    slice.Owner.Allocated += slice.Remaining;
                    slice.Owner.Items.Add(slice.Key!);
                    remainingTransfer -= slice.Remaining;
                }
                continue;
            }

            // Divisible slices take whatever is left. Example: 1500 left against a 2000 slice
            // takes 1500, and the next pass breaks.
            decimal take = Math.Min(remainingTransfer, slice.Remaining);
            slice.Owner.Allocated += take;
            remainingTransfer -= take;
        }

        // All owners are returned, including those with Allocated at zero, so callers can show the
        // full debt list.
        return owners.OrderBy(allocation => allocation.OldestDueDate ?? DateTime.MinValue)
            .ThenBy(allocation => allocation.ClientName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Dettes non réglées d'un client : ses recharges encore dues après imputation de ses
    /// versements, de la plus ancienne à la plus récente.
    /// </summary>
    public static List<(DateTime? Date, decimal Remaining)> UnpaidRecharges(PhonebookEntry client, IReadOnlyList<ClientOperationEntry> operations, IReadOnlyList<PayerPaymentEntry> payments)
    {
        // Phone numbers are normalised through Comparable, and empty results are dropped so they
        // cannot match operations that have no number.
        var phones = ModernUi.ClientNumbers(client).Select(ModernUi.Comparable).Where(number => number.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each operation on one of the client's numbers counts as a debt of its sent amount plus
        // its service fee; zero or negative totals are dropped.
        var recharges = operations
            .Where(operation => phones.Contains(ModernUi.Comparable(operation.PhoneNumber)))
            .OrderBy(operation => operation.Timestamp)
            .Select(operation => (Date: (DateTime?)operation.Timestamp, Amount: ModernUi.ParseAmount(operation.SentAmount) + operation.ServiceFeeDzd))
            .Where(recharge => recharge.Amount > 0m)
            .ToList();

        // Le restant avant la première recharge est daté d'avant l'historique.
        decimal beforeHistory = client.TotalSentAmount - operations
            .Where(operation => phones.Contains(ModernUi.Comparable(operation.PhoneNumber)))
            .Sum(operation => ModernUi.ParseAmount(operation.SentAmount));
        // The gap compares the client's total sent against sent amounts in the history only,
        // without fees. Example: total 10000 and history 7000 put an undated 3000 debt in front of
        // the dated ones.
        if (beforeHistory > 0m)
        {
            recharges.Insert(0, (null, beforeHistory));
        }

        // Les versements remboursent chronologiquement : les plus anciennes dettes d'abord.
        decimal toCover = ModernUi.Payments(client, payments);
        // Filled in the same order as recharges, so the result stays oldest first.
        var unpaid = new List<(DateTime?, decimal)>();
        // Existing payments wipe out debts from the oldest onward. Example: debts of 3000 undated,
        // 2000 and 1500 with 4000 paid give 1000 left on the 2000 debt and the 1500 debt
        // untouched.
        foreach (var (date, recharge) in recharges)
        {
            decimal used = Math.Min(toCover, recharge);
            toCover -= used;
            // Fully covered debts are dropped, so an empty list means the client owes nothing.
            if (recharge - used > 0m)
            {
                unpaid.Add((date, recharge - used));
            }
        }

        return unpaid;
    }

    /// <summary>Fenêtre de règlement d'un payeur.</summary>
    public static int ShowDialog(IWin32Window owner, string? preferredPayer, List<PhonebookEntry> clients, List<PayerEntry> payers, IReadOnlyList<ClientOperationEntry> operations, List<PayerPaymentEntry> payments, decimal? presetAmount = null, string? presetNote = null)
    {
        List<SharedLedger> others;
        try
        {
            // An InvalidOperationException here is shown as an information message and the dialog
            // never opens; other exceptions propagate to the caller.
            others = SharedPayers.LoadOthers();
        }
        catch (InvalidOperationException ex)
        {
            AppMessage.Show(owner, ex.Message, "Synchronisation nécessaire", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        // A payer is offered if any client is attached, even one who owes nothing, or if another
        // application holds a due for them.
        var candidates = payers.Select(payer => payer.Name).Where(name => AttachedClients(name, clients).Count > 0 || SharedPayers.OtherDues(name, others).Count > 0).OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (candidates.Count == 0)
        {
            // Nothing is recorded when no payer qualifies, and zero is returned.
            AppMessage.Show(owner, "Aucun payeur n'a de client attaché ni de dette ADSL.", "Règlement du payeur", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        using var form = new Form
        {
            Text = "Règlement du payeur",
            ClientSize = new Size(760, 600),
            MinimumSize = new Size(640, 520),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            ShowIcon = false,
            BackColor = ModernTheme.PageBackground,
            Font = ModernTheme.Body
        };

        var card = new CardPanel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(0),
            Title = "Règlement du payeur",
            Hint = others.Count > 0 ? "tous services, recharges les plus anciennes d'abord" : "réparti sur les recharges les plus anciennes d'abord",
            Padding = new Padding(16, 44, 16, 16)
        };

        card.Controls.Add(ModernUi.CreateCaption("Payeur", 16, 48));
        var payerField = ModernUi.CreateCombo(out var payerCombo, 300, 42);
        payerField.Location = new Point(16, 70);
        payerCombo.Items.AddRange([.. candidates.Cast<object>()]);
        // When the preferred payer is missing, FindIndex gives -1 and the first candidate is
        // selected. No handler is attached yet, so the first preview comes from the explicit call
        // before the form is shown.
        int preferred = candidates.FindIndex(name => string.Equals(name, preferredPayer, StringComparison.OrdinalIgnoreCase));
        payerCombo.SelectedIndex = Math.Max(0, preferred);

        card.Controls.Add(ModernUi.CreateCaption("Montant (DA)", 332, 48));
        var amountField = ModernUi.CreateField(out var amountBox, 200, "0", 42, ModernTheme.Input);
        amountField.Location = new Point(332, 70);
        var settleAll = ModernUi.CreateButton("TOUT RÉGLER", 170, IconKind.None, false, default, 42);
        settleAll.Location = new Point(542, 70);

        card.Controls.Add(ModernUi.CreateCaption("Note", 16, 122));
        var noteField = ModernUi.CreateField(out var noteBox, 696, "Facultatif — espèces, virement, référence", 42);
        noteField.Location = new Point(16, 144);

        var preview = ModernUi.CreateTable(("Recharge due depuis", HorizontalAlignment.Left), ("Client", HorizontalAlignment.Left), ("Service", HorizontalAlignment.Left), ("Reste dû (DA)", HorizontalAlignment.Right), ("Affecté (DA)", HorizontalAlignment.Right), ("Reste après (DA)", HorizontalAlignment.Right));
        preview.Location = new Point(16, 196);

        var summary = ModernUi.CreateText("—", 16, 0, 0, ModernTheme.SmallStrong, ModernTheme.TextSecondary);
        var validate = ModernUi.CreateButton("VALIDER LE RÈGLEMENT", 260, IconKind.Check, true, default, 42);
        var smsOption = PayerThanksSms.CreateSendOption(16, 0);
        var cancel = ModernUi.CreateButton("ANNULER", 130, IconKind.None, false, default, 42);
        cancel.Click += (_, _) => form.Close();

        // Shared by the preview, TOUT RÉGLER and validation handlers. Validation uses the
        // allocation from the last redraw and does not recompute it.
        var current = new List<PayerAllocation>();
        decimal totalDue = 0m;

        void RedrawPreview()
        {
            string? payer = payerCombo.SelectedItem as string;
            decimal amount = ModernUi.ParseAmount(amountBox.Text);
            // The combo always has a selection, because candidates is never empty here and an
            // index was set.
            current = Allocate(payer!, amount, clients, operations, payments, SharedPayers.OtherDues(payer!, others));
            totalDue = current.Sum(allocation => allocation.Due);
            preview.BeginUpdate();
            preview.Items.Clear();
            foreach (var allocation in current)
            {
                // Each row carries its allocation in Tag. A null oldest date means the debt
                // predates the history.
                var item = new ListViewItem(allocation.OldestDueDate?.ToString("dd/MM/yyyy HH:mm", ModernUi.French) ?? "Avant l'historique") { Tag = allocation };
                item.SubItems.Add(allocation.ClientName);
                item.SubItems.Add(allocation.Service);
                item.SubItems.Add(ModernUi.Money(allocation.Due));
                item.SubItems.Add(allocation.Allocated > 0m ? ModernUi.Money(allocation.Allocated) : "—");
                item.SubItems.Add(ModernUi.Money(allocation.Due - allocation.Allocated));
                if (allocation.Allocated > 0m)
                {
                    // Fully covered rows use the Mobilis colour, partly covered rows the primary
                    // text colour, and untouched rows a muted colour.
                    item.ForeColor = allocation.Allocated >= allocation.Due ? ModernTheme.Mobilis : ModernTheme.TextPrimary;
                }
                else
                {
                    item.ForeColor = ModernTheme.TextMuted;
                }

                preview.Items.Add(item);
            }
            preview.EndUpdate();
            ModernUi.AutoSizeColumns(preview, 1, 160);

            decimal allocated = current.Sum(allocation => allocation.Allocated);
            // The share of the typed amount that no debt absorbs. It is what would be kept as
            // advance, and its colour flags it.
            decimal unallocated = SettlementAmounts.Unallocated(amount, current.Select(allocation => allocation.Allocated));
            summary.ForeColor = unallocated > 0m ? ModernTheme.Mobilis : ModernTheme.TextSecondary;
            // With no debts, the summary says either that the whole amount stays as advance or
            // that nothing is owed. The existing advance is appended only when it is positive.
            summary.Text = current.Count == 0
                ? (amount > 0m ? $"Rien à régler : {ModernUi.MoneyDa(amount)} gardés en avance du payeur." : "Aucun client de ce payeur n'a de reste dû.")
                : $"Total dû : {ModernUi.MoneyDa(totalDue)}   ·   Affecté : {ModernUi.MoneyDa(allocated)}" +
                  $"   ·   Clients couverts : {current.Count(allocation => allocation.Allocated > 0m)}/{current.Count}" +
                  (unallocated > 0m ? $"   ·   Avance gardée : {ModernUi.MoneyDa(unallocated)}" : "") +
                  (AvailableAdvance(payer!, payments) is var cumul && cumul > 0m ? $"   ·   Avance déjà disponible : {ModernUi.MoneyDa(cumul)}" : "");
        }

        payerCombo.SelectedIndexChanged += (_, _) => RedrawPreview();
        amountBox.TextChanged += (_, _) => RedrawPreview();
        // Set after the TextChanged handler is attached, so the preset immediately redraws the
        // preview. The invariant format with "0.##" turns 1250.5 into "1250.5".
        if (presetAmount is decimal preset && preset > 0m)
        {
            amountBox.Text = preset.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        if (!string.IsNullOrWhiteSpace(presetNote))
        {
            noteBox.Text = presetNote;
        }

        // Copies the total due of the current preview into the amount box, which in turn triggers
        // a redraw.
        settleAll.Click += (_, _) => amountBox.Text = totalDue.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

        // Returned to the caller as the number of entries the settlement created; it stays 0 if
        // the dialog is cancelled.
        int saved = 0;
        validate.Click += (_, _) =>
        {
            string? payer = payerCombo.SelectedItem as string;
            decimal amount = ModernUi.ParseAmount(amountBox.Text);
            // Only a positive amount can be settled; otherwise focus returns to the amount field.
            if (amount <= 0m)
            {
                AppMessage.Show(form, "Saisissez un montant supérieur à zéro.", "Règlement du payeur", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                amountBox.Focus();
                return;
            }

            // Uses the allocation from the last preview, so the advance matches what the user saw
            // in the table.
            decimal advance = SettlementAmounts.Unallocated(amount, current.Select(allocation => allocation.Allocated));
            var covered = current.Where(allocation => allocation.Allocated > 0m).ToList();
            var otherServices = covered.Where(allocation => !allocation.IsOwn)
                .GroupBy(allocation => allocation.Service)
                .Select(group => group.Key + " : " + ModernUi.MoneyDa(group.Sum(allocation => allocation.Allocated)))
                .ToList();
            // The confirmation lists totals per foreign service and explains any advance before
            // anything is written.
            if (AppMessage.Show(form,
                    $"Enregistrer un règlement de {ModernUi.MoneyDa(amount)} pour {payer}, " +
                    $"réparti sur {covered.Count} client(s) ?" +
                    (otherServices.Count > 0 ? "\n\nTransmis aux autres applications — " + string.Join(" · ", otherServices) : "") +
                    (advance > 0m
                        ? $"\n\nUne part ne couvre pas une dette entière ou dépasse le total dû ({ModernUi.MoneyDa(totalDue)}).\n" +
                          $"Avance gardée : {ModernUi.MoneyDa(advance)}, " +
                          "utilisée automatiquement pour les prochaines recharges Mobile de ses clients."
                        : ""),
                    "Règlement du payeur", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }

            // When Save fails, the error is shown and the dialog stays open, with payments
            // unchanged.
            try
            {
                Save(payer!, amount, noteBox.Text, covered, advance, payments);
            }
            catch (Exception ex)
            {
                AppMessage.Show(form, "Enregistrement impossible : " + ex.Message, "Règlement du payeur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // One per covered owner, plus one when an advance entry is written.
            saved = covered.Count + (advance > 0m ? 1 : 0);
            form.Close();

            // The thank-you SMS is sent only after the form closes; any advance is listed as its
            // own line.
            if (smsOption.Checked)
            {
                var received = covered.Select(allocation => (allocation.ClientName, allocation.Allocated)).ToList();
                if (advance > 0m)
                {
                    received.Add(("avance", advance));
                }

                PayerThanksSms.NotifyAsync(owner, payer!, amount, received, DateTime.Now);
            }
        };

        card.Controls.Add(payerField);
        card.Controls.Add(amountField);
        card.Controls.Add(settleAll);
        card.Controls.Add(noteField);
        card.Controls.Add(preview);
        card.Controls.Add(summary);
        card.Controls.Add(validate);
        card.Controls.Add(cancel);
        card.Controls.Add(smsOption);
        // Keeps TOUT RÉGLER right-aligned and the buttons at the bottom. The table's height leaves
        // room for the summary, the SMS option and the buttons, and never drops below 120.
        card.Resize += (_, _) =>
        {
            int indent = 16;
            int width = card.Width - (indent * 2);
            settleAll.Left = indent + width - settleAll.Width;
            amountField.Width = Math.Max(140, settleAll.Left - 10 - amountField.Left);
            noteField.Width = width;
            preview.Width = width;
            preview.Height = Math.Max(120, card.Height - preview.Top - 16 - 42 - 44 - 30);
            summary.Location = new Point(16, preview.Bottom + 12);
            validate.Location = new Point(16 + width - validate.Width, card.Height - 16 - 42);
            cancel.Location = new Point(validate.Left - 10 - cancel.Width, validate.Top);
            smsOption.Location = new Point(16, validate.Top - 34);
            ModernUi.AutoSizeColumns(preview, 1, 160);
        };

        var host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16), BackColor = ModernTheme.PageBackground };
        host.Controls.Add(card);
        form.Controls.Add(host);
        // Fills the table and summary before the modal loop starts.
        RedrawPreview();
        form.ShowDialog(owner);
        return saved;
    }

    private static void Save(string payer, decimal amount, string noteText, List<PayerAllocation> covered, decimal advance, List<PayerPaymentEntry> payments)
    {
        // The covered amounts plus the advance must equal the payment exactly, or nothing is
        // written. The exception message is shown by ShowDialog.
        if (amount <= 0m || advance < 0m || covered.Any(a => a.Allocated < 0m) || covered.Sum(a => a.Allocated) + advance != amount)
        {
            throw new InvalidOperationException("Le versement ne correspond pas à sa répartition. Actualisez le compte.");
        }

        var now = DateTime.Now;
        // The tag with payer, time and amount heads the note of every entry and transfer of this
        // settlement.
        var tag = $"Règlement payeur {payer} du {now:dd/MM/yyyy HH:mm} ({ModernUi.MoneyDa(amount)})";
        string note = string.IsNullOrWhiteSpace(noteText) ? tag : $"{tag} — {noteText.Trim()}";

        // Tout d'abord : modèle complet en mémoire ; rien n'est écrit avant la réussite.
        var transfers = covered.Where(allocation => !allocation.IsOwn).Select(allocation =>
            new SharedTransfer { ToApp = allocation.App, Payer = payer, Client = allocation.ClientName, Phone = allocation.Phone, Date = now, Amount = allocation.Allocated, Items = [.. allocation.Items], Note = "Reçu via Recharge Mobile — " + note }).ToList();
        // Works on a copy, so the shared payments list is untouched if building or saving fails.
        var entries = payments.ToList();
        foreach (var allocation in covered.Where(allocation => allocation.IsOwn))
        {
            // Own clients get one payer settlement entry each for the share they received.
            entries.Add(new PayerPaymentEntry { Timestamp = now, Payer = payer, ClientName = allocation.ClientName, PhoneNumber = allocation.Phone, PaymentType = "REGLEMENT PAYEUR", Amount = allocation.Allocated, Note = note });
        }

        if (advance > 0m)
        {
            // The advance entry has no client or phone; AvailableAdvance counts it for the payer
            // alone.
            entries.Add(new PayerPaymentEntry { Timestamp = now, Payer = payer, PaymentType = AdvanceType, Amount = advance, Note = "Avance — " + note });
        }

        // Entries are replaced in place only after persistence succeeds, so callers holding the
        // same list see the new entries. Synchronisation runs last.
        SharedPayers.SaveSettlement(entries, transfers);
        payments.Clear();
        payments.AddRange(entries);
        SharedPayers.Sync();
    }
}
