/*
 * Shares payer data between this app and sibling apps through a common folder of JSON ledgers.
 * Sync reads every other app's ledger from the configured folder. It adds their payers that are
 * not yet known here and turns transfers aimed at this app into local payment entries. It then
 * writes this app's own ledger back: payers, unpaid recharge dues, locally recorded transfers and
 * the ids of imported payments. The folder setting lives in a per-user config file, and when it is
 * unset or blank, sharing is off and Sync does nothing.
 */
using System.Text;
using System.Text.Json;

namespace FlexyUSSDWindows.Modern;

internal static class SharedPayers
{
    public const string OwnApp = "RECHARGE MOBILE";
    public const string AdslApp = "ADSL RECHARGE";
    public const string MesExercicesApp = "MES EXERCICES";
    public const string ImportedPaymentPrefix = "VIA ";
    private const string OwnFileName = "recharge-mobile.json";
    private const string TransfersFileName = "shared-transfers.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalvoRio", "payeurs-communs.json");

    /// <summary>
    /// Gives the short label used in imported payment types and notes; an unknown app name passes
    /// through unchanged.
    /// </summary>
    public static string Label(string app) => app switch
    {
        AdslApp => "ADSL",
        MesExercicesApp => MesExercicesApp,
        OwnApp => "MOBILE",
        _ => app
    };
    /// <summary>
    /// Rereads the config file on every access. A missing file, unreadable JSON or a blank folder
    /// all yield null, so callers get either a usable path or null.
    /// </summary>
    public static string? Folder
    {
        get
        {
            try
            {
                return File.Exists(ConfigPath)
                    && JsonSerializer.Deserialize<SharedPayersConfig>(File.ReadAllText(ConfigPath, Encoding.UTF8)) is
                        { Folder: var folder }
                    && !string.IsNullOrWhiteSpace(folder)
                    ? folder : null;
            }
            catch
            {
                return null;
            }
        }
    }

    public static bool IsEnabled => !string.IsNullOrWhiteSpace(Folder);

    /// <summary>
    /// Null or blank input is stored as a null folder, which turns sharing off; any other path is
    /// trimmed. The directory is created first because WriteAllText does not create parent folders.
    /// </summary>
    public static void SetFolder(string? folder)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath,
            JsonSerializer.Serialize(new SharedPayersConfig { Folder = string.IsNullOrWhiteSpace(folder) ? null : folder.Trim() }, JsonOptions),
            Encoding.UTF8);
    }

    public static string SuggestedFolder()
    {
        var backup = ApplicationBackupService.GetBackupDirectory(new BackupSettings { UseDropbox = true });
        var suffix = Path.Combine(OwnApp, "backups");
        // For a backup folder such as X\RECHARGE MOBILE\backups, this suggests X\TALVORIO PAYEURS,
        // next to the app's synced folder. Any other layout falls back to Documents.
        return backup.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(backup[..^suffix.Length], "TALVORIO PAYEURS")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "TALVORIO PAYEURS");
    }

    /// <summary>
    /// Set per unreadable ledger in LoadOthers and on a failed Sync. Only Sync clears it, so a
    /// direct LoadOthers call can leave an older message in place.
    /// </summary>
    public static string? LastError { get; private set; }

    public static List<SharedLedger> LoadOthers()
    {
        var ledgers = new List<SharedLedger>();
        var folder = Folder;
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return ledgers;
        // Only top-level *.json files are read. This app's own file is skipped by name, and the
        // App check below also skips a copy of it saved under another file name.
        foreach (var path in Directory.EnumerateFiles(folder, "*.json"))
        {
            if (string.Equals(Path.GetFileName(path), OwnFileName, StringComparison.OrdinalIgnoreCase))
                continue;
            try
            {
                var data = JsonSerializer.Deserialize<SharedLedger>(File.ReadAllText(path, Encoding.UTF8));
                if (data == null || string.IsNullOrWhiteSpace(data.App)
                    || SharedLedgerAccounting.CanonicalApp(data.App) == OwnApp) continue;
                // Collections missing from the file are replaced with empty ones, so later code
                // can enumerate them without null checks.
                data.Payers ??= [];
                data.Dues ??= [];
                data.Transfers ??= [];
                data.ImportedTransferIds ??= [];
                // Each due is stamped with its ledger's App, overriding whatever App the file
                // stored for it.
                foreach (var due in data.Dues) due.App = data.App;
                ledgers.Add(data);
            }
            catch (Exception ex)
            {
                // A bad file is skipped and the remaining files still load; if several fail, only
                // the last message is kept.
                LastError = $"Registre {Path.GetFileName(path)} illisible : {ex.Message}";
            }
        }
        return SharedLedgerAccounting.Normalize(ledgers);
    }

    /// <summary>
    /// Collects one payer's positive dues from each other app's ledger, oldest first, with undated
    /// dues sorted earliest. The dues are copied into new objects so deducting does not alter the
    /// ledgers. Pending transfers are then deducted per ledger, and dues left at zero or below are
    /// dropped.
    /// </summary>
    public static List<SharedDue> OtherDues(string payer, IEnumerable<SharedLedger> others)
    {
        var ledgers = SharedLedgerAccounting.Normalize(others);
        var result = new List<SharedDue>();
        foreach (var ledger in ledgers.Where(l => l.App != OwnApp))
        {
            var dues = ledger.Dues.Where(d => Same(d.Payer, payer) && d.Amount > 0)
                .OrderBy(d => d.Date ?? DateTime.MinValue)
                .Select(d => new SharedDue
                {
                    Payer = d.Payer,
                    Client = d.Client,
                    Phone = d.Phone,
                    Date = d.Date,
                    Amount = d.Amount,
                    Key = d.Key,
                    Atomic = d.Atomic,
                    App = ledger.App
                }).ToList();
            // The local transfers file is read again for each ledger.
            DeductPending(dues, SharedLedgerAccounting.Pending(payer, ledger, ledgers, LoadTransfers(), OwnApp));
            result.AddRange(dues.Where(d => d.Amount > 0));
        }
        return result;
    }

    public static void DeductPending(List<SharedDue> dues, IEnumerable<SharedTransfer> pending)
    {
        SharedLedgerAccounting.DeductPending(dues, pending);
    }

    /// <summary>
    /// Import runs before Export, so payments created from incoming transfers already appear in the
    /// exported ImportedTransferIds. Any exception returns 0 with LastError set, but payers saved
    /// before the failure stay saved.
    /// </summary>
    public static int Sync()
    {
        if (!IsEnabled) return 0;
        try
        {
            LastError = null;
            var imported = Import(LoadOthers());
            Export();
            return imported;
        }
        catch (Exception ex)
        {
            LastError = $"Synchronisation des payeurs impossible : {ex.Message}";
            return 0;
        }
    }

    private static bool IsForMe(SharedTransfer transfer, SharedLedger from)
    {
        return SharedLedgerAccounting.Target(transfer, from.App) == OwnApp;
    }

    private static int Import(List<SharedLedger> others)
    {
        // With no other ledgers, none of the local stores is loaded or saved.
        if (others.Count == 0) return 0;
        var payers = PayerStore.Load();
        var changedPayers = false;
        // Names are compared with Same, so "Ali " and "ali" count as one payer and the first one
        // seen is added. The payer store is saved only if something was added.
        foreach (var shared in others.SelectMany(l => l.Payers).Where(p => !string.IsNullOrWhiteSpace(p.Name)))
        {
            if (payers.Any(p => Same(p.Name, shared.Name))) continue;
            payers.Add(new PayerEntry { Name = shared.Name, PhoneNumber = shared.Phone ?? "" });
            changedPayers = true;
        }
        if (changedPayers) PayerStore.Save(payers);

        var payments = PayerPaymentStore.Load();
        // The Id set stops a transfer from being imported twice, both on later syncs and when two
        // ledgers carry the same Id.
        var known = payments.Select(p => p.Id).ToHashSet();
        var clients = PhonebookStore.Load();
        var imported = 0;
        foreach (var ledger in others)
            foreach (var transfer in ledger.Transfers.Where(t =>
                t.Amount > 0 && IsForMe(t, ledger) && !known.Contains(t.Id)))
            {
                // Prefers the matching local client's name and first number, and falls back to the
                // names given in the transfer.
                var client = FindClient(clients, transfer.Client, transfer.Phone);
                // A transfer from the ADSL RECHARGE ledger gets PaymentType "VIA ADSL". Export
                // later recognizes that type by its prefix.
                payments.Add(new PayerPaymentEntry
                {
                    Id = transfer.Id,
                    Timestamp = transfer.Date,
                    Payer = transfer.Payer,
                    ClientName = client?.Name ?? transfer.Client,
                    PhoneNumber = client == null
                        ? transfer.Phone ?? ""
                        : ModernUi.ClientNumbers(client).FirstOrDefault() ?? "",
                    PaymentType = ImportedPaymentPrefix + Label(ledger.App),
                    Amount = transfer.Amount,
                    Note = string.IsNullOrWhiteSpace(transfer.Note) ? "Reçu via " + Label(ledger.App)
                        : transfer.Note
                });
                known.Add(transfer.Id);
                imported++;
            }
        if (imported > 0) PayerPaymentStore.Save(payments);
        return imported;
    }

    /// <summary>
    /// Builds a full snapshot from the local stores on each call. Each client with a non-blank
    /// payer contributes one due per unpaid recharge slice, with Amount set to that slice's
    /// remaining value.
    /// </summary>
    public static void Export()
    {
        var folder = Folder;
        if (string.IsNullOrWhiteSpace(folder)) return;
        var clients = PhonebookStore.Load();
        var operations = ClientOperationStore.Load();
        var ownPayments = PayerPaymentStore.Load();
        var data = new SharedLedger
        {
            App = OwnApp,
            UpdatedAt = DateTime.Now,
            Payers = PayerStore.Load().Select(p => new SharedPayer
            {
                Name = p.Name,
                Phone = p.PhoneNumber ?? ""
            }).ToList(),
            Dues = clients.Where(c => !string.IsNullOrWhiteSpace(c.Payer)).SelectMany(client =>
                PayerSettlement.UnpaidRecharges(client, operations, ownPayments).Select(slice =>
                    new SharedDue
                    {
                        Payer = client.Payer,
                        Client = client.Name,
                        Phone = ModernUi.ClientNumbers(client).FirstOrDefault() ?? "",
                        Date = slice.Date,
                        Amount = slice.Remaining
                    })).ToList(),
            Transfers = LoadTransfers(),
            ImportedTransferIds = ownPayments
                .Where(p => (p.PaymentType ?? "").StartsWith(ImportedPaymentPrefix, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Id)
                .ToList()
        };
        Directory.CreateDirectory(folder);
        // Written through a temporary file so apps reading the shared folder do not pick up a
        // half-written ledger.
        WriteAtomically(Path.Combine(folder, OwnFileName), JsonSerializer.Serialize(data, JsonOptions));
    }

    /// <summary>
    /// RecoverSettlement runs before every read of the transfers file. A missing file gives an
    /// empty list, but a file holding JSON null throws, unlike LoadOthers, which swallows read
    /// errors.
    /// </summary>
    public static List<SharedTransfer> LoadTransfers()
    {
        PayerPaymentStore.RecoverSettlement();
        var path = ApplicationDataPaths.GetFilePath(TransfersFileName);
        if (!File.Exists(path)) return [];
        var transfers = JsonSerializer.Deserialize<List<SharedTransfer>>(File.ReadAllText(path, Encoding.UTF8))
            ?? throw new InvalidDataException("Le fichier des règlements communs est invalide.");
        // Transfers with no target default to the ADSL app. This is done only in memory here and
        // is saved only when the list is written back.
        foreach (var transfer in transfers.Where(t => string.IsNullOrWhiteSpace(t.ToApp)))
            transfer.ToApp = AdslApp;
        return transfers;
    }

    /// <summary>
    /// Appends without checking for duplicate ids. Payments and the serialized transfers go to
    /// PayerPaymentStore in one call, whereas AddTransfers writes the transfers file directly.
    /// </summary>
    public static void SaveSettlement(IEnumerable<PayerPaymentEntry> payments,
        IEnumerable<SharedTransfer> added)
    {
        var transfers = LoadTransfers();
        transfers.AddRange(added);
        PayerPaymentStore.SaveWithTransfers(payments,
            JsonSerializer.Serialize(transfers, JsonOptions));
    }

    public static void AddTransfers(IEnumerable<SharedTransfer> added)
    {
        var transfers = LoadTransfers();
        transfers.AddRange(added);
        WriteAtomically(ApplicationDataPaths.GetFilePath(TransfersFileName),
            JsonSerializer.Serialize(transfers, JsonOptions));
    }

    /// <summary>
    /// Null counts as empty, so null, "" and "  " all compare equal.
    /// </summary>
    public static bool Same(string? first, string? second) =>
        string.Equals((first ?? "").Trim(), (second ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A phone match comes first, comparing the Comparable form of every number of each client. The
    /// name is used only when the phone is empty or matches no client.
    /// </summary>
    private static PhonebookEntry? FindClient(List<PhonebookEntry> clients, string name, string? phone)
    {
        var comparablePhone = ModernUi.Comparable(phone);
        if (comparablePhone.Length > 0)
        {
            var match = clients.FirstOrDefault(client =>
                ModernUi.ClientNumbers(client).Any(number => ModernUi.Comparable(number) == comparablePhone));
            if (match != null) return match;
        }
        return clients.FirstOrDefault(client => Same(client.Name, name));
    }

    /// <summary>
    /// The content goes to path.tmp first. File.Replace swaps it in when the target exists, with no
    /// backup kept, and File.Move is used when it does not.
    /// </summary>
    private static void WriteAtomically(string path, string content)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, content, Encoding.UTF8);
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }
}
