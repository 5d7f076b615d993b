/*
 * Keeps this app's side of the shared payer register. Sync reads every other app's JSON ledger
 * from the configured folder and applies local identity renames to it. It then imports unknown
 * payers and the transfers aimed at this app, drops imported payments whose transfer turned out to
 * be a cancelled trial, and rewrites this app's own ledger file. The folder setting is a small
 * JSON file under the user's application data and is reread on every access. Transfers sent to
 * other apps live in a separate local journal, which Export republishes and OtherDues uses to
 * subtract what was already sent.
 */
using System.Text;
using System.Text.Json;

namespace FlexyUSSDWindows.Modern;

internal static class SharedPayers
{
    public const string OwnApp = "RECHARGE MOBILE";
    public const string AdslApp = "ADSL RECHARGE";
    public const string MesExercicesApp = "MES EXERCICES";
    /// <summary>
    /// Marks a payment as imported: Import builds the payment type from this prefix plus Label, for
    /// example "VIA ADSL". The cancelled-trial cleanup and Export both look for it, so payments
    /// entered locally are never removed or republished as imported.
    /// </summary>
    public const string ImportedPaymentPrefix = "VIA ";

    /// <summary>
    /// This app's own ledger in the shared folder; LoadOthers skips it by this exact file name.
    /// </summary>
    private const string OwnFileName = "recharge-mobile.json";
    private const string TransfersFileName = "shared-transfers.json";
    private const string AliasesFileName = "payer-aliases-talvorio.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TalvoRio",
        "payeurs-communs.json");

    public static string? LastError { get; private set; }

    /// <summary>
    /// Short display name used in imported payment types and notes; an app outside the three known
    /// names is shown as it stands.
    /// </summary>
    public static string Label(string app) => app switch
    {
        AdslApp => "ADSL",
        MesExercicesApp => MesExercicesApp,
        OwnApp => "MOBILE",
        _ => app
    };

    /// <summary>
    /// Reread from disk on every call, so IsEnabled and Sync always see the latest setting. A
    /// missing file, unreadable JSON or a blank value all give null, which means syncing is off.
    /// </summary>
    public static string? Folder
    {
        get
        {
            try
            {
                if (!File.Exists(ConfigPath)) return null;
                var folder = JsonSerializer.Deserialize<SharedPayersConfig>(File.ReadAllText(ConfigPath))?.Folder;
                return string.IsNullOrWhiteSpace(folder) ? null : folder;
            }
            catch { return null; }
        }
    }

    public static bool IsEnabled => !string.IsNullOrWhiteSpace(Folder);

    public static void SetFolder(string? folder)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        // A blank or null folder is stored as null, which disables syncing; any other value is
        // trimmed before saving.
        var config = new SharedPayersConfig { Folder = string.IsNullOrWhiteSpace(folder) ? null : folder.Trim() };
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, JsonOptions), Encoding.UTF8);
    }

    // Réutilise le dossier des sauvegardes Dropbox existant lorsqu'il est reconnu.
    public static string SuggestedFolder()
    {
        // Example: a backup folder ending in RECHARGE MOBILE\backups has that tail cut off, and
        // TALVORIO PAYEURS is placed in the parent that remains. Any other backup path falls back
        // to the Documents folder.
        var backups = ApplicationBackupService.GetBackupDirectory(new BackupSettings { UseDropbox = true });
        var tail = Path.Combine(OwnApp, "backups");
        if (backups.EndsWith(tail, StringComparison.OrdinalIgnoreCase))
            return Path.Combine(backups[..^tail.Length], "TALVORIO PAYEURS");
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TALVORIO PAYEURS");
    }

    public static List<SharedLedger> LoadOthers()
    {
        var result = new List<SharedLedger>();
        var folder = Folder;
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return result;
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            // Skips this app's own file by name. The canonical-name check below also skips a file
            // under another name that claims to be this app.
            if (string.Equals(Path.GetFileName(file), OwnFileName, StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                var ledger = JsonSerializer.Deserialize<SharedLedger>(File.ReadAllText(file));
                if (ledger == null || string.IsNullOrWhiteSpace(ledger.App)) continue;
                if (SharedLedgerAccounting.CanonicalApp(ledger.App) == OwnApp) continue;
                // Missing collections become empty lists so the merging and import code can
                // enumerate them without null checks.
                ledger.Payers ??= [];
                ledger.Dues ??= [];
                ledger.Transfers ??= [];
                ledger.ImportedTransferIds ??= [];
                // Each due is stamped with its ledger's app, so it still carries its source after
                // ledgers are merged.
                foreach (var due in ledger.Dues) due.App = ledger.App;
                // Application locale des harmonisations d'identité envoyées par la
                // maison-mère.
                ApplyAliases(ledger);
                result.Add(ledger);
            }
            catch (Exception ex) { LastError = $"Registre {Path.GetFileName(file)} illisible : {ex.Message}"; }
        }
        // Cleared here so a warning from an earlier load does not linger after this one.
        SharedLedgerAccounting.LastWarning = null;
        // L'identité du payeur est son téléphone : un même numéro enregistré sous
        // deux orthographes ne doit pas faire apparaître le même dû deux fois.
        return SharedLedgerAccounting.Normalize(result);
    }

    // Harmonisations d'identité reçues de la maison-mère : nom transmis → nom
    // retenu par la maison-mère. Comparaisons insensibles à la casse.
    public static Dictionary<string, string> LoadAliases()
    {
        try
        {
            var path = ApplicationDataPaths.GetFilePath(AliasesFileName);
            if (File.Exists(path))
            {
                var map = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
                if (map != null) return new Dictionary<string, string>(map, StringComparer.OrdinalIgnoreCase);
            }
        }
        catch { }
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Renaming is transitive. With A→B stored, AddAlias(B, C) repoints A to C and then adds B→C.
    /// With X→Y stored, AddAlias(Y, X) first makes X→X, then Remove drops that self-mapping,
    /// leaving only Y→X. Keys and values are stored trimmed and upper-case.
    /// </summary>
    public static void AddAlias(string oldName, string newName)
    {
        var aliases = LoadAliases();
        // Déjà harmonisés d'éventuels sens inverses (X→Y puis Y→X).
        foreach (var key in aliases.Keys.ToList())
            if (Same(aliases[key], oldName)) aliases[key] = newName;
        aliases.Remove(newName);
        aliases[oldName.Trim().ToUpperInvariant()] = newName.Trim().ToUpperInvariant();
        WriteAtomically(ApplicationDataPaths.GetFilePath(AliasesFileName),
            JsonSerializer.Serialize(aliases, JsonOptions));
    }

    private static void ApplyAliases(SharedLedger ledger)
    {
        var aliases = LoadAliases();
        string Map(string? name) =>
            name != null && aliases.TryGetValue(name.Trim(), out var to) ? to : name!;
        if (aliases.Count == 0) return;
        // Renaming can give two payers the same name; only the first of each group is kept, along
        // with its phone number.
        foreach (var payer in ledger.Payers) payer.Name = Map(payer.Name);
        // Deux payeurs portant le même nom après renommage ne doivent figurer
        // qu'une fois au registre.
        ledger.Payers = ledger.Payers
            .GroupBy(payer => (payer.Name ?? string.Empty).Trim().ToUpperInvariant())
            .Select(group => group.First()).ToList();
        // Dues, transfers and client links are renamed the same way so they still point at the
        // payers that remain.
        foreach (var due in ledger.Dues) due.Payer = Map(due.Payer);
        foreach (var transfer in ledger.Transfers) transfer.Payer = Map(transfer.Payer);
        foreach (var link in ledger.ClientLinks ?? []) link.Payer = Map(link.Payer);
    }

    // Dus de l'application courante qui restent à régler auprès d'un payeur,
    // en tenant compte des règlements déjà reçus.
    public static List<SharedDue> OtherDues(string payer, IEnumerable<SharedLedger> others)
    {
        var sources = SharedLedgerAccounting.Normalize(others);
        var result = new List<SharedDue>();
        foreach (var ledger in sources.Where(ledger => ledger.App != OwnApp))
        {
            // Due amounts are copied rather than referenced, so DeductPending reduces the copies
            // and the loaded ledgers are left unchanged. Entries with no date sort first because
            // they count as DateTime.MinValue.
            var dues = ledger.Dues.Where(d => Same(d.Payer, payer) && d.Amount > 0)
                .OrderBy(d => d.Date ?? DateTime.MinValue)
                .Select(d => new SharedDue
                {
                    Payer = d.Payer, Client = d.Client, Phone = d.Phone,
                    Date = d.Date, Amount = d.Amount, Key = d.Key, Atomic = d.Atomic, App = ledger.App
                })
                .ToList();
            DeductPending(dues, SharedLedgerAccounting.Pending(payer, ledger, sources, LoadTransfers(), OwnApp));
            // A due that DeductPending has reduced to zero or below is dropped here, so only
            // amounts still owed are returned.
            result.AddRange(dues.Where(d => d.Amount > 0));
        }
        return result;
    }

    // Décompte tranche par tranche (la plus ancienne d'abord) des montants déjà
    // opérés mais pas encore comptabilisés.
    public static void DeductPending(List<SharedDue> dues, IEnumerable<SharedTransfer> pending)
    {
        SharedLedgerAccounting.DeductPending(dues, pending);
    }

    /// <summary>
    /// Returns how many transfers were imported, or 0 when syncing is off or any step throws; in
    /// that case LastError holds the message. Import runs before Export so the republished payer
    /// list and imported IDs already include this run's additions.
    /// </summary>
    public static int Sync()
    {
        if (!IsEnabled) return 0;
        try
        {
            LastError = null;
            var others = LoadOthers();
            var imported = Import(others);
            Export();
            return imported;
        }
        catch (Exception ex)
        {
            LastError = $"Synchronisation des payeurs impossible : {ex.Message}";
            return 0;
        }
    }

    /// <summary>
    /// A transfer counts for this app when its target, worked out relative to the sending ledger's
    /// app, is this app's canonical name.
    /// </summary>
    private static bool IsForMe(SharedTransfer transfer, SharedLedger from) =>
        SharedLedgerAccounting.Target(transfer, from.App) == OwnApp;

    // Crée les payeurs inconnus et comptabilise les règlements reçus.
    private static int Import(List<SharedLedger> others)
    {
        if (others.Count == 0) return 0;
        var payers = PayerStore.Load();
        var payerChanged = false;
        foreach (var shared in others.SelectMany(ledger => ledger.Payers).Where(shared => !string.IsNullOrWhiteSpace(shared.Name)))
        {
            // A shared payer is added only when no local payer has the same name, ignoring case
            // and surrounding spaces, and none is judged similar. New payers get an empty phone
            // number rather than null.
            if (payers.Any(payer => Same(payer.Name, shared.Name))) continue;
            if (payers.Any(payer => PayerIdentity.IsSimilar(payer.Name, shared.Name))) continue;
            payers.Add(new PayerEntry { Name = shared.Name, PhoneNumber = shared.Phone ?? string.Empty });
            payerChanged = true;
        }
        if (payerChanged) PayerStore.Save(payers);
        var clients = PhonebookStore.Load();
        if (PayerIdentity.AttachByNumber(clients, payers, others) > 0) PhonebookStore.Save(clients);

        var payments = PayerPaymentStore.Load();
        // Transfer IDs are the duplicate guard. Adding each newly imported ID to this set also
        // stops a transfer listed in two ledgers from being imported twice in one run.
        var known = payments.Select(payment => payment.Id).ToHashSet();
        // Read again after the possible phonebook save above, so this lookup uses the stored
        // state.
        var clientsForImport = PhonebookStore.Load();
        var count = 0;
        foreach (var ledger in others)
            foreach (var transfer in ledger.Transfers.Where(transfer => transfer.Amount > 0 && IsForMe(transfer, ledger) && !known.Contains(transfer.Id)))
            {
                // The client is matched by phone number first, then by name. When a match is
                // found, its stored name and first number replace the ones sent in the transfer.
                var client = FindClient(clientsForImport, transfer.Client, transfer.Phone);
                payments.Add(new PayerPaymentEntry
                {
                    Id = transfer.Id,
                    Timestamp = transfer.Date,
                    Payer = transfer.Payer,
                    ClientName = client?.Name ?? transfer.Client,
                    PhoneNumber = client == null ? transfer.Phone ?? string.Empty : ModernUi.ClientNumbers(client).FirstOrDefault() ?? string.Empty,
                    PaymentType = ImportedPaymentPrefix + Label(ledger.App),
                    Amount = transfer.Amount,
                    Note = string.IsNullOrWhiteSpace(transfer.Note) ? "Reçu via " + Label(ledger.App) : transfer.Note
                });
                known.Add(transfer.Id);
                count++;
            }
        // Un annulant Flexy est emis par erreur: le compte-rendu distant en
        // previent le payeur, mais l'operation n'a jamais eu lieu.
        var cancelled = others
            .SelectMany(ledger => ledger.Transfers.Where(transfer => IsForMe(transfer, ledger)))
            .Where(transfer => SharedLedgerAccounting.IsCancelledTrial(transfer.Amount, transfer.Note))
            .Select(transfer => transfer.Id).ToHashSet();
        // Only payments carrying the import prefix are removed, so a local payment can never be
        // deleted by a remote ID. This also withdraws transfers that were imported in an earlier
        // sync.
        var removed = payments.RemoveAll(payment => cancelled.Contains(payment.Id)
            && (payment.PaymentType ?? string.Empty).StartsWith(ImportedPaymentPrefix, StringComparison.OrdinalIgnoreCase));
        // The store is written only when something changed. The return value counts imports, not
        // removals.
        if (count > 0 || removed > 0) PayerPaymentStore.Save(payments);
        return count;
    }

    public static void Export()
    {
        var folder = Folder;
        // Export does not check that the folder exists; it is created just before the write.
        if (string.IsNullOrWhiteSpace(folder)) return;
        var phonebook = PhonebookStore.Load();
        var operations = ClientOperationStore.Load();
        var payments = PayerPaymentStore.Load();
        var ledger = new SharedLedger
        {
            App = OwnApp,
            UpdatedAt = DateTime.Now,
            Payers = PayerStore.Load().Select(payer => new SharedPayer { Name = payer.Name, Phone = payer.PhoneNumber ?? string.Empty }).ToList(),
            Dues = phonebook.Where(client => !string.IsNullOrWhiteSpace(client.Payer)).SelectMany(client =>
                    PayerSettlement.UnpaidRecharges(client, operations, payments)
                        .Select(slice => new SharedDue
                        {
                            Payer = client.Payer,
                            Client = client.Name,
                            Phone = ModernUi.ClientNumbers(client).FirstOrDefault() ?? string.Empty,
                            Date = slice.Date,
                            Amount = slice.Remaining
                        }))
                .ToList(),
            Transfers = LoadTransfers(),
            // Tout rapprochement client↔numéro fondé par l'un des applis est
            // consigné pour toujours : un lien isolé profite à tous sur ce PC.
            ClientLinks = PayerIdentity.OwnLinks(phonebook),
            ImportedTransferIds = payments.Where(payment => (payment.PaymentType ?? string.Empty).StartsWith(ImportedPaymentPrefix, StringComparison.OrdinalIgnoreCase)).Select(payment => payment.Id).ToList()
        };
        Directory.CreateDirectory(folder);
        WriteAtomically(Path.Combine(folder, OwnFileName), JsonSerializer.Serialize(ledger, JsonOptions));
    }

    // Journal partagé des règlements (maison-mère ↔ appli ADSL).
    public static List<SharedTransfer> LoadTransfers()
    {
        // Au préalable, un enregistrement de règlement interrompu est repris.
        PayerPaymentStore.RecoverSettlement();
        var path = ApplicationDataPaths.GetFilePath(TransfersFileName);
        if (!File.Exists(path)) return [];
        // A file that deserialises to null throws instead of being read as empty; Sync turns that
        // exception into LastError.
        var transfers = JsonSerializer.Deserialize<List<SharedTransfer>>(File.ReadAllText(path))
            ?? throw new InvalidDataException("Le fichier des règlements communs est invalide.");
        // Anciennement, le journal ne comptait que les imports ADSL.
        foreach (var transfer in transfers.Where(transfer => string.IsNullOrWhiteSpace(transfer.ToApp)))
            transfer.ToApp = AdslApp;
        return transfers;
    }

    /// <summary>
    /// The payments and the extended transfer journal are handed over together in one call, so both
    /// are written by the same save.
    /// </summary>
    public static void SaveSettlement(IEnumerable<PayerPaymentEntry> payments, IEnumerable<SharedTransfer> added)
    {
        var transfers = LoadTransfers();
        transfers.AddRange(added);
        PayerPaymentStore.SaveWithTransfers(payments, JsonSerializer.Serialize(transfers, JsonOptions));
    }

    // Règlements émis vers une autre application (réception adoptée).
    public static void AddTransfers(IEnumerable<SharedTransfer> added)
    {
        var transfers = LoadTransfers();
        transfers.AddRange(added);
        // Appends to the existing journal and writes it through a temp file, so an interrupted
        // write does not leave a partial journal.
        WriteAtomically(ApplicationDataPaths.GetFilePath(TransfersFileName), JsonSerializer.Serialize(transfers, JsonOptions));
    }

    /// <summary>
    /// Null, empty and all-space values compare as equal; otherwise the comparison is
    /// case-insensitive after trimming.
    /// </summary>
    public static bool Same(string? first, string? second) => string.Equals((first ?? string.Empty).Trim(), (second ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    // Un client enregistré sous un autre nom mais avec le même numéro est le même client.
    private static PhonebookEntry? FindClient(List<PhonebookEntry> clients, string? name, string? phone)
    {
        var number = ModernUi.Comparable(phone);
        // An empty or missing phone skips the number match, so the lookup falls back to the
        // client's name.
        if (number.Length > 0)
            if (clients.FirstOrDefault(client => ModernUi.ClientNumbers(client).Any(n => ModernUi.Comparable(n) == number)) is { } byNumber) return byNumber;
        return clients.FirstOrDefault(client => Same(client.Name, name));
    }

    private static void WriteAtomically(string path, string content)
    {
        // The temp file sits next to the target, so the replace or move stays within one folder.
        // File.Replace needs an existing destination, which is why the first write uses Move
        // instead.
        var temp = path + ".tmp";
        File.WriteAllText(temp, content, Encoding.UTF8);
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }
}
