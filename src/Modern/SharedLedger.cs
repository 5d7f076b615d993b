using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FlexyUSSDWindows.Modern;

/// <summary>
/// Shared payer ledger support for the two cooperating apps (ADSL Recharge /
/// Cards Recharge). Each app keeps its own backup/restore format, but both read
/// and update this small JSON file: one payer, one debt total per payer - no
/// matter how many clients or payments are inside.
/// </summary>

internal sealed class SharedPayer
{
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
}

internal sealed class SharedDue
{
    public string Payer { get; set; } = "";
    public string Client { get; set; } = "";
    public string Phone { get; set; } = "";
    public DateTime? Date { get; set; }
    public decimal Amount { get; set; }
    public string Key { get; set; } = "";
    public bool Atomic { get; set; }

    /// <summary>
    /// Source app of this comparison snapshot. Debts accumulate by payer across both
    /// business lines; this advisory marker is never persisted in the shared document.
    /// </summary>
    [JsonIgnore]
    public string App { get; set; } = "";
}

internal sealed class SharedTransfer
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string ToApp { get; set; } = "";
    public string Payer { get; set; } = "";
    public string Client { get; set; } = "";
    public string Phone { get; set; } = "";
    public DateTime Date { get; set; }
    public decimal Amount { get; set; }
    public string Note { get; set; } = "";

    /// <summary>
    /// Debt keys concerned by the transfer, so that a payment deducts the
    /// matching debts wherever they were recorded.
    /// </summary>
    public List<string> Items { get; set; } = new();
}

internal sealed class SharedLedger
{
    /// <summary>
    /// Per-app ledger wrapper format. v1 = bare legacy ledger (single app);
    /// v2 = wrapper keyed by app, so that ADSL Recharge and Cards Recharge no longer
    /// overwrite each other and both manage the same payers' debt.
    /// </summary>
    public int FormatVersion { get; set; } = 2;

    /// <summary>
    /// Stamps the logical application section of a v2 document. A physical ledger
    /// file, however, has exactly one durable owner: the application identified by
    /// its own document. A copied ledger must not make the other app's balances
    /// appear under a different section name.
    /// </summary>
    public string App { get; set; } = "";

    /// <summary>
    /// When the ledger was last written.
    /// </summary>
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Optional UTC instant of the logical backup that last synchronised this
    /// app/payer ledger between PC and phone. It lets bidirectional debt transfers
    /// survive arbitrary backup order without version numbers or hashes.
    /// </summary>
    public string? LastBackup { get; set; }

    /// <summary>
    /// Exact backup measured by the producing app during an online synchronisation.
    /// Inside the shared configuration this is an advisory comparison field.
    /// </summary>
    public string? BasedOnBackup { get; set; }

    /// <summary>
    /// Explicit cause for publishing this shared ledger snapshot. Timestamps taken
    /// when structured logs are opened must never be mistaken for ledger edits.
    /// Null is intentional for configurations written before this marker existed.
    /// </summary>
    public bool? HasUnpublishedChanges { get; set; }

    public List<SharedPayer> Payers { get; set; } = new();
    public List<SharedDue> Dues { get; set; } = new();
    public List<SharedTransfer> Transfers { get; set; } = new();

    /// <summary>
    /// Transfer identifiers whose debt deduction has been accepted by this ledger file. A pending
    /// transfer can repair a SharedDue snapshot that the producing app did not refresh before its
    /// backup request. This idempotent marker lets the beneficiary distinguish that repair from the
    /// same transfer after its own Pay applied it once.
    /// </summary>
    public List<Guid> ImportedTransferIds { get; set; } = new();

    /// <summary>
    /// Client↔payer links published by the app; null in ledgers written before links existed.
    /// </summary>
    public List<SharedClientLink>? ClientLinks { get; set; }
}

internal sealed class SharedPayersConfig
{
    public string? Folder { get; set; }
}

internal static class SharedLedgerAccounting
{
    /// <summary>
    /// Set by SelectSnapshot when copies of one app disagree but one of them could still be chosen;
    /// SharedPayers.LoadOthers clears it before each load.
    /// </summary>
    public static string? LastWarning { get; set; }

    /// <summary>
    /// Cards Recharge is the visible product name of the ADSL Recharge financial
    /// database. Accept both names, including an empty first equal snapshot, so that
    /// old installations do not create a second database or fail permanently on a
    /// "conflict" caused only by their two names.
    /// </summary>
    public static string CanonicalApp(string app) => app == "CARDS RECHARGE" ? "ADSL RECHARGE" : app;

    /// <summary>
    /// Two nulls, or a null and a blank, compare as equal here.
    /// </summary>
    private static bool Same(string? first, string? second) => string.Equals(first?.Trim(), second?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sections are grouped by canonical name, so ADSL and Cards Recharge copies collapse into one
    /// ledger keyed ADSL RECHARGE.
    /// </summary>
    public static List<SharedLedger> Normalize(IEnumerable<SharedLedger> source) => source
        .GroupBy(l => CanonicalApp(l.App))
        .Select(group =>
        {
            var snapshot = SelectSnapshot(group.ToList());
            return new SharedLedger
            {
                App = group.Key,
                UpdatedAt = snapshot.UpdatedAt,
                FormatVersion = snapshot.FormatVersion,
                LastBackup = snapshot.LastBackup,
                BasedOnBackup = snapshot.BasedOnBackup,
                HasUnpublishedChanges = snapshot.HasUnpublishedChanges,
                Payers = group.SelectMany(l => l.Payers).GroupBy(p => p.Name.Trim(), StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList(),
                Dues = snapshot.Dues,
                ImportedTransferIds = snapshot.ImportedTransferIds,
                ClientLinks = group.SelectMany(l => l.ClientLinks ?? []).GroupBy(link => ModernUi.Comparable(link.Phone)).Select(g => g.First()).ToList(),
                Transfers = MergeTransfers(group.SelectMany(l => l.Transfers.Select(t => CopyTransfer(t, l.App)))).ToList()
            };
        })
        .ToList();

    /// <summary>
    /// Debts of zero or less are left out, so fully paid entries do not create differences. Fields
    /// are joined with a unit separator and the lines are sorted, so list order does not matter.
    /// </summary>
    private static IEnumerable<string> DebtState(SharedLedger ledger) => ledger.Dues
        .Where(d => d.Amount > 0)
        .Select(d => string.Join("\u001F", d.Payer.Trim().ToUpperInvariant(), d.Client, d.Phone, d.Date?.ToString("s", System.Globalization.CultureInfo.InvariantCulture) ?? "", d.Amount.ToString("G29", System.Globalization.CultureInfo.InvariantCulture), d.Key, d.Atomic))
        .OrderBy(s => s, StringComparer.Ordinal);

    private static bool Equivalent(SharedLedger a, SharedLedger b) =>
        DebtState(a).SequenceEqual(DebtState(b)) && a.ImportedTransferIds.ToHashSet().SetEquals(b.ImportedTransferIds);

    /// <summary>
    /// Only an explicit false counts as published. A null marker, written by older configurations,
    /// never lets a peer be treated as included.
    /// </summary>
    private static bool Includes(SharedLedger candidate, SharedLedger peer) =>
        peer.HasUnpublishedChanges == false &&
        !string.IsNullOrWhiteSpace(peer.LastBackup) &&
        candidate.BasedOnBackup == peer.LastBackup;

    public static SharedLedger SelectSnapshot(IReadOnlyList<SharedLedger> snapshots)
    {
        // Newest UpdatedAt comes first. On a tie, the section whose App is already canonical is
        // preferred over its alias copy.
        var ordered = snapshots.OrderByDescending(l => l.UpdatedAt).ThenBy(l => l.App == CanonicalApp(l.App) ? 0 : 1).ToList();
        // Identical content is always safe: preserve the newest copy.
        if (ordered.Count == 1 || ordered.All(l => Equivalent(l, ordered[0]))) return ordered[0];

        // Advisory comparison must not turn ordinary cross-app debt into a fatal
        // conflict. A snapshot is kept only when every other section is equivalent
        // to it or explicitly records that its producing backup reconciled it.
        var reconciled = ordered.Where(l => ordered.All(peer => ReferenceEquals(l, peer) || Equivalent(l, peer) || Includes(l, peer))).ToList();
        // Zero or several surviving snapshots both mean the sections cannot be ordered, so an
        // exception is raised instead of guessing.
        if (reconciled.Count == 1)
        {
            LastWarning = "Les registres ADSL et Cards Recharge diffèrent : la copie qui reprend la dernière sauvegarde est utilisée. Synchronisez le téléphone ADSL.";
            return reconciled[0];
        }

        throw new InvalidOperationException("Les registres ADSL et Cards Recharge contiennent des états différents non synchronisés. Synchronisez le PC et le téléphone avant de régler ces dettes.");
    }

    /// <summary>
    /// A cancelled trial must have an amount of exactly zero as well as the note prefix. A note
    /// alone does not qualify.
    /// </summary>
    public static bool IsCancelledTrial(decimal amount, string? note) => amount == 0 && (note ?? "").StartsWith("Annulation d'un règlement d'essai", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Within one Id, a cancelled-trial entry wins over the original trial, so the pair acts as a
    /// single zero-amount event. Otherwise the first occurrence is kept.
    /// </summary>
    public static IEnumerable<SharedTransfer> MergeTransfers(IEnumerable<SharedTransfer> transfers) => transfers.GroupBy(t => t.Id)
        .Select(g => g.FirstOrDefault(t => IsCancelledTrial(t.Amount, t.Note)) ?? g.First());

    private static SharedTransfer CopyTransfer(SharedTransfer t, string from) => new()
    {
        Id = t.Id, ToApp = Target(t, from), Payer = t.Payer, Client = t.Client, Phone = t.Phone, Date = t.Date, Amount = t.Amount, Note = t.Note, Items = t.Items
    };

    /// <summary>
    /// A blank ToApp means the transfer goes to the other app than its source. The result is
    /// canonicalised, so a Cards Recharge target compares equal to ADSL Recharge.
    /// </summary>
    public static string Target(SharedTransfer transfer, string from) => CanonicalApp(string.IsNullOrWhiteSpace(transfer.ToApp) ? (CanonicalApp(from) == "RECHARGE MOBILE" ? "ADSL RECHARGE" : "RECHARGE MOBILE") : transfer.ToApp);

    /// <summary>
    /// Selects transfer entries for the payer which are not yet imported by the
    /// beneficiary application. A trial and any reduced cancellation that cover
    /// a transfer have the same Guid and cancel as one event; unrelated entries remain independent.
    /// </summary>
    public static IEnumerable<SharedTransfer> Pending(string payer, SharedLedger target, IEnumerable<SharedLedger> others, IEnumerable<SharedTransfer> local, string ownApp)
    {
        var imported = target.ImportedTransferIds.ToHashSet();
        return MergeTransfers(local.Select(t => CopyTransfer(t, ownApp))
                .Concat(others.SelectMany(l => l.Transfers.Select(t => CopyTransfer(t, l.App)))))
            .Where(t => t.ToApp == CanonicalApp(target.App) && Same(t.Payer, payer) && t.Amount > 0 && !imported.Contains(t.Id))
            .OrderBy(t => t.Date)
            .ThenBy(t => t.Id);
    }

    /// <summary>
    /// Each transfer first clears whole keyed debts, then spreads what is left over non-atomic
    /// debts, oldest first. Example: 100 paid with Items [A]; A owes 60 and an unkeyed debt owes
    /// 70, so A drops to 0 and the other debt drops to 30.
    /// </summary>
    public static void DeductPending(List<SharedDue> dues, IEnumerable<SharedTransfer> pending)
    {
        // Merging again means a repeated Id is deducted only once. Transfers with a zero or
        // negative amount, including cancelled trials, deduct nothing.
        foreach (var transfer in MergeTransfers(pending).Where(t => t.Amount > 0))
        {
            var remaining = transfer.Amount;
            // A blank client on the transfer matches every client of the payer. Debts without a
            // date sort first, so they are consumed before dated ones.
            var targetDues = dues.Where(d => Same(d.Payer, transfer.Payer) && d.Amount > 0 && (string.IsNullOrWhiteSpace(transfer.Client) || Same(d.Client, transfer.Client))).OrderBy(d => d.Date ?? DateTime.MinValue).ToList();
            foreach (var key in (transfer.Items ?? new List<string>()).Distinct())
                if (targetDues.FirstOrDefault(d => d.Key == key && d.Amount > 0) is {} matched && matched.Amount <= remaining) { remaining -= matched.Amount; matched.Amount = 0; }
            // Atomic debts are never partly reduced. They can only be cleared whole, through a
            // matching key above.
            foreach (var due in targetDues.Where(d => !d.Atomic && d.Amount > 0))
            {
                if (remaining <= 0) break;
                var value = Math.Min(remaining, due.Amount); due.Amount -= value; remaining -= value;
            }
        }
    }
}
