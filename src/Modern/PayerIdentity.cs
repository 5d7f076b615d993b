/*
 * Finds and resolves payer naming mismatches between this application's own stores and the ledgers
 * loaded from other installed applications. Names are reduced to upper-case letters and digits and
 * compared by edit distance, and KnownPayers merges local and other payer names into one map that
 * Similarities scans pair by pair. Client numbers are looked up in links read from other ledgers,
 * either to report conflicts or, in AttachByNumber, to fill empty payers. NameSuggestions proposes
 * a payer whose word form starts a client's name. ShowDialog lists all three kinds of issue and
 * rebuilds both lists after each merge, reattachment or dismissal.
 */
using System.IO;
using System.Linq;

namespace FlexyUSSDWindows.Modern
{
    // Noms de payeurs proches et rattachements des clients à un payeur, d'une application à l'autre.
    static class PayerIdentity
    {
        /// <summary>
        /// The file holds the client names whose name-based suggestion was dismissed. LoadIgnored
        /// reads it and IgnoreSuggestion rewrites it as a sorted JSON list.
        /// </summary>
        const string IgnoredFileName = "payer-suggestions-ignored-talvorio.json";

        // Nom comparable: ni accents, ni espaces superflus, ni casse.
        public static string Key(string name)
        {
            // FormD splits an accented letter into its base letter plus a combining mark, so the
            // mark can be dropped below; "Café" ends as "CAFE". A null name gives an empty key.
            string source = (name ?? string.Empty).Normalize(System.Text.NormalizationForm.FormD);
            var builder = new System.Text.StringBuilder();
            foreach (char character in source)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character)
                    == System.Globalization.UnicodeCategory.NonSpacingMark)
                    continue;
                // Spaces, hyphens and punctuation are dropped entirely, so "Café-Bar" and "cafe
                // bar" both give "CAFEBAR".
                if (char.IsLetterOrDigit(character)) builder.Append(char.ToUpperInvariant(character));
            }
            return builder.ToString();
        }

        // Distance de Levenshtein (DP à deux lignes).
        static int Distance(string a, string b)
        {
            // Only two rows of the table are kept, so memory grows with b's length alone.
            // previous[j] is the cost of turning the first i-1 characters of a into the first j of
            // b, and row zero is 0..b.Length (j insertions).
            int[] previous = new int[b.Length + 1];
            int[] current = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) previous[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                    // The cell takes the cheapest of an insertion (left + 1), a deletion (above +
                    // 1) or a match or substitution (diagonal + cost). For "ALI" against "ALY",
                    // the last cell is diagonal 0 + cost 1 = 1.
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }
                // After the swap, previous holds the row just computed, which is why the result is
                // read from previous. If a is empty the loop never runs and the result is
                // b.Length.
                var swap = previous; previous = current; current = swap;
            }
            return previous[b.Length];
        }

        // Deux noms sont voisins s'ils ne diffèrent que d'un caractère, ou de deux quand le plus court
        // en compte 8 ou plus. Deux noms déjà tenus pour le même payeur ne sont pas voisins.
        public static bool IsSimilar(string first, string second)
        {
            // This is checked before the keys, so names that Same treats as one payer are never
            // reported, even when their keys are equal.
            if (SharedPayers.Same(first, second)) return false;
            string a = Key(first), b = Key(second);
            // A name with no letters or digits never matches anything, not even another such name.
            if (a.Length == 0 || b.Length == 0) return false;
            if (a == b) return true;
            // For "MOHAMED" (7) against "MOHAMMED" (8), the shorter has 7 characters, so the
            // budget is 1; the length gap is 1 and the distance is 1, so the names are similar.
            // The length test is a cheap filter, because the distance is never smaller than the
            // length gap.
            int budget = Math.Min(a.Length, b.Length) >= 8 ? 2 : 1;
            return Math.Abs(a.Length - b.Length) <= budget && Distance(a, b) <= budget;
        }

        // Pour chaque payeur, là où il figure sous son orthographe exacte.
        public static Dictionary<string, string> KnownPayers()
        {
            // Keys are trimmed names compared case-insensitively, so "Ali" and "ALI" share one
            // entry. The value lists where the name appears, and local payers go in first with a
            // fixed label.
            var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var own in PayerStore.Load())
                seen[own.Name.Trim()] = "Recharge Mobile";
            foreach (var other in SafeOthers())
                foreach (var shared in other.Payers.Where(s => !string.IsNullOrWhiteSpace(s.Name)))
                {
                    string name = shared.Name.Trim();
                    // The other application's label is appended only if the string does not
                    // already contain it, so "X" becomes "X, Y" and a ledger that lists the name
                    // twice does not repeat the label. The test is a plain substring match.
                    seen[name] = seen.TryGetValue(name, out var where) ? where.Contains(SharedPayers.Label(other.App), StringComparison.Ordinal) ? where : where + ", " + SharedPayers.Label(other.App) : SharedPayers.Label(other.App);
                }
            return seen;
        }

        // Payeurs connus dont le nom ressemble à celui-ci, pour le message de confirmation.
        public static List<string> FindSimilar(string name)
            => KnownPayers().Where(pair => IsSimilar(pair.Key, name)).Select(pair => pair.Key + " (" + pair.Value + ")").ToList();

        /// <summary>
        /// Returns true without asking when no known payer is similar. Otherwise it returns the
        /// operator's answer to a confirmation that lists each similar name with where it appears.
        /// </summary>
        public static bool ConfirmNewName(IWin32Window owner, string name)
        {
            var similar = FindSimilar(name);
            if (similar.Count == 0) return true;
            return OperatorDialogs.Confirm(owner, "Nom proche d'un payeur existant",
                "« " + name.Trim().ToUpperInvariant() + " » ressemble à un payeur déjà enregistré :"
                + System.Environment.NewLine + System.Environment.NewLine
                + string.Join(System.Environment.NewLine, similar.Select(entry => "  • " + entry))
                + System.Environment.NewLine + System.Environment.NewLine
                + "Un même payeur doit avoir exactement le même nom dans toutes les applications. "
                + "Créer quand même ce nouveau payeur ? "
                + "(Sinon, annulez et choisissez le payeur existant.)");
        }

        // Tout le parc: payeurs voisins deux par deux.
        public static List<PayerSimilarity> Similarities()
        {
            // The list snapshot allows indexing. Starting j at i + 1 compares each unordered pair
            // once and never a name with itself, so the work grows with the square of the number
            // of names.
            var payers = KnownPayers().ToList();
            var found = new List<PayerSimilarity>();
            for (int i = 0; i < payers.Count; i++)
                for (int j = i + 1; j < payers.Count; j++)
                    if (IsSimilar(payers[i].Key, payers[j].Key))
                        found.Add(new PayerSimilarity { First = payers[i].Key, FirstWhere = payers[i].Value, Second = payers[j].Key, SecondWhere = payers[j].Value });
            return found;
        }

        // Liens client → payeur de cette application, un par numéro du client; les clients sans
        // payeur n'en ont pas.
        public static List<SharedClientLink> OwnLinks(IEnumerable<PhonebookEntry> clients)
            => clients.Where(client => !string.IsNullOrWhiteSpace(client.Payer))
                .SelectMany(client => ModernUi.ClientNumbers(client).Select(number => new SharedClientLink { Payer = client.Payer, Client = client.Name, Phone = number })).ToList();

        // Par numéro comparable: payeur et application des autres logiciels; le premier lien trouvé l'emporte.
        static Dictionary<string, (string Payer, string App)> OtherLinks(IEnumerable<SharedLedger> others)
        {
            // Keys are client numbers already passed through ModernUi.Comparable, compared
            // ordinally.
            var links = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
            foreach (var other in others)
                foreach (var (phone, payer) in (other.ClientLinks ?? new List<SharedClientLink>()).Select(link => (link.Phone, link.Payer)).Concat(other.Dues.Select(due => (due.Phone, due.Payer))))
                {
                    // Ledgers are read in the order given, and each ledger's explicit client links
                    // come before its dues. Because the first link wins, an earlier ledger or an
                    // explicit link takes precedence over a later due for the same number.
                    string key = ModernUi.Comparable(phone);
                    // Normalized numbers shorter than nine characters are skipped, as are entries
                    // whose payer is blank.
                    if (key.Length >= 9 && !string.IsNullOrWhiteSpace(payer) && !links.ContainsKey(key))
                        links[key] = (payer.Trim(), other.App);
                }
            return links;
        }

        // Rattache les clients sans payeur dont un numéro figure déjà, sous un payeur, dans un autre
        // logiciel. Un client déjà rattaché n'est jamais modifié ici.
        public static int AttachByNumber(List<PhonebookEntry> clients, List<PayerEntry> payers, IEnumerable<SharedLedger> others)
        {
            // The lookup is built once, so each client number afterwards costs a single dictionary
            // lookup.
            var links = OtherLinks(others);
            int attached = 0;
            // Clients are changed in place and nothing is saved here, so the caller must persist
            // the list.
            foreach (var client in clients.Where(client => string.IsNullOrWhiteSpace(client.Payer)))
                foreach (var number in ModernUi.ClientNumbers(client))
                {
                    if (!links.TryGetValue(ModernUi.Comparable(number), out var link)) continue;
                    // Ne rattache que vers un payeur qui existe: un lien imparfait ne doit pas fabriquer un payeur.
                    var payer = payers.FirstOrDefault(entry => SharedPayers.Same(entry.Name, link.Payer));
                    // If the first matching number points to a payer that is unknown here, the
                    // client's remaining numbers are not tried and the client stays unattached.
                    if (payer == null) break;
                    client.Payer = payer.Name;
                    attached++;
                    // At most one attachment is made per client, so the return value counts
                    // clients, not numbers.
                    break;
                }
            return attached;
        }

        // Clients rattachés ici à un payeur, alors qu'un numéro qui leur appartient figure sous un
        // autre payeur dans un autre logiciel.
        public static List<ClientPayerConflict> Conflicts()
        {
            // If the other ledgers cannot be loaded there are no links, so the list comes back
            // empty.
            var links = OtherLinks(SafeOthers());
            var conflicts = new List<ClientPayerConflict>();
            foreach (var client in PhonebookStore.Load().Where(client => !string.IsNullOrWhiteSpace(client.Payer)))
                foreach (var number in ModernUi.ClientNumbers(client))
                {
                    if (!links.TryGetValue(ModernUi.Comparable(number), out var link)) continue;
                    // A payer with the same spelling, or one that Same treats as equal, is not a
                    // conflict.
                    if (SharedPayers.Same(link.Payer, client.Payer)) continue;
                    conflicts.Add(new ClientPayerConflict { Client = client.Name, Phone = number, LocalPayer = client.Payer, OtherPayer = link.Payer, OtherApp = SharedPayers.Label(link.App) });
                    // Only the first conflicting number is reported, so each client appears at
                    // most once.
                    break;
                }
            return conflicts;
        }

        // Noms indexés: majuscules, accents ôtés, espaces repliés (tirets, virgules...).
        static string Words(string name)
        {
            // Unlike Key, this keeps word boundaries: every character that is not a letter or
            // digit becomes a space. "Café  du-Port," becomes "CAFE DU PORT".
            string source = (name ?? string.Empty).Normalize(System.Text.NormalizationForm.FormD);
            var builder = new System.Text.StringBuilder();
            foreach (char character in source)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character)
                    == System.Globalization.UnicodeCategory.NonSpacingMark)
                    continue;
                builder.Append(char.IsLetterOrDigit(character) ? char.ToUpperInvariant(character) : ' ');
            }
            // Splitting with RemoveEmptyEntries trims both ends and collapses runs of spaces into
            // one.
            return string.Join(" ", builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }

        static HashSet<string> LoadIgnored()
        {
            try
            {
                // Any failure (path, read or invalid JSON) gives an empty set, and so does a JSON
                // null. In that case every suggestion is shown again.
                var path = ApplicationDataPaths.GetFilePath(IgnoredFileName);
                if (File.Exists(path)
                    && System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path, System.Text.Encoding.UTF8)) is { } names)
                    return new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            }
            catch { }
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // N'est plus jamais proposé: le client paie lui-même ses recharges.
        public static void IgnoreSuggestion(string client)
        {
            // The whole file is read, changed and rewritten. The set absorbs a name that is
            // already dismissed, ignoring case.
            var ignored = LoadIgnored();
            ignored.Add(client.Trim());
            // The names are sorted so the file content stays stable. Unlike loading, write errors
            // reach the caller.
            File.WriteAllText(ApplicationDataPaths.GetFilePath(IgnoredFileName),
                System.Text.Json.JsonSerializer.Serialize(ignored.OrderBy(name => name).ToList(), new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
                System.Text.Encoding.UTF8);
        }

        // Clients sans payeur, hors clients écartés, dont le nom commence par le nom d'un payeur
        // enregistré; le nom de payeur le plus long l'emporte.
        public static List<ClientPayerConflict> NameSuggestions()
        {
            // Each payer keeps its trimmed display name next to its word form. Names without
            // letters or digits are dropped.
            var payers = PayerStore.Load().Select(payer => (Name: payer.Name.Trim(), Words: Words(payer.Name))).Where(payer => payer.Words.Length > 0).ToList();
            var ignored = LoadIgnored();
            var suggestions = new List<ClientPayerConflict>();
            // Excluded are clients that already have a payer, clients flagged as payers, and names
            // in the dismissed set, matched after trimming and ignoring case.
            foreach (var client in PhonebookStore.Load().Where(client => string.IsNullOrWhiteSpace(client.Payer) && !client.IsPayer && !ignored.Contains((client.Name ?? string.Empty).Trim())))
            {
                string words = Words(client.Name);
                // The trailing space requires a whole-word prefix followed by more text. Payer
                // "CAFE" matches "CAFE DU PORT" but not "CAFETERIA" or plain "CAFE". The longest
                // payer wins, so "CAFE DU" beats "CAFE".
                var payer = payers.Where(payer => words.StartsWith(payer.Words + " ", StringComparison.Ordinal)).OrderByDescending(payer => payer.Words.Length).FirstOrDefault();
                // When nothing matches, FirstOrDefault on a tuple returns the default tuple, whose
                // Name is null.
                if (payer.Name == null) continue;
                // ByName lets the dialog offer dismissal for this row. The phone falls back to
                // PhoneNumber when ClientNumbers yields nothing.
                suggestions.Add(new ClientPayerConflict { Client = client.Name, Phone = ModernUi.ClientNumbers(client).FirstOrDefault() ?? client.PhoneNumber, LocalPayer = "—", OtherPayer = payer.Name, OtherApp = "d'après le nom", ByName = true });
            }
            return suggestions;
        }

        // Un parc sans registre du tout (première utilisation avant l'initialisation) est un état
        // normal, pas une erreur: la liste est simplement vide.
        static List<SharedLedger> SafeOthers()
        {
            // Only InvalidOperationException is absorbed; any other exception reaches the caller.
            try { return SharedPayers.LoadOthers(); }
            catch (InvalidOperationException) { return new List<SharedLedger>(); }
        }

        // Bascule un payeur sous un autre nom — ou les fusionne, si les deux existent — dans Recharge
        // Mobile: clients rattachés, règlements, avances. Le dû est par nom dans chaque application:
        // les autres applications qui écrivent encore l'ancien nom sont lues sous le nouveau (l'alias
        // est gardé), mais il faut les renommer dans leur propre interface.
        public static void Unify(string from, string to)
        {
            // Stores are saved one after another (phonebook, then payments with transfers, then
            // payers, then alias, then sync). A failure midway leaves the earlier saves in place.
            var payers = PayerStore.Load();
            var source = payers.FirstOrDefault(entry => SharedPayers.Same(entry.Name, from));
            var target = payers.FirstOrDefault(entry => SharedPayers.Same(entry.Name, to));

            var phonebook = PhonebookStore.Load();
            // Clients take the target name exactly as it was passed.
            foreach (var client in phonebook.Where(client => SharedPayers.Same(client.Payer, from))) client.Payer = to;
            PhonebookStore.Save(phonebook);

            var payments = PayerPaymentStore.Load();
            foreach (var payment in payments.Where(payment => SharedPayers.Same(payment.Payer, from))) payment.Payer = to;
            var transfers = SharedPayers.LoadTransfers();
            foreach (var transfer in transfers.Where(transfer => SharedPayers.Same(transfer.Payer, from))) transfer.Payer = to;
            // Transfers are handed over as indented JSON together with the payments, in one save
            // call.
            PayerPaymentStore.SaveWithTransfers(payments, System.Text.Json.JsonSerializer.Serialize(transfers, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

            // If both payers exist, the target is kept, takes the source's phone if its own is
            // blank, and the source is removed. If only the source exists, it is renamed. If
            // neither exists, the target is created so that the moved clients have a payer. If
            // only the target exists, the list is unchanged.
            if (source != null && target != null)
            {
                if (string.IsNullOrWhiteSpace(target.PhoneNumber)) target.PhoneNumber = source.PhoneNumber;
                payers.Remove(source);
            }
            else if (source != null) source.Name = to;
            else if (target == null) payers.Add(new PayerEntry { Name = to });
            PayerStore.Save(payers);
            SharedPayers.AddAlias(from, to);
            // Runs last, after every store and the alias are written.
            SharedPayers.Sync();
        }

        /// <summary>
        /// Each list is recomputed from freshly loaded data. Conflicts needs a client with a payer
        /// and NameSuggestions a client without one, so no client is counted in both.
        /// </summary>
        public static int IssueCount()
            => Similarities().Count + Conflicts().Count + NameSuggestions().Count;

        // Ressemblances et rattachements; renvoie true si quelque chose a été modifié.
        public static bool ShowDialog(IWin32Window owner)
        {
            // Set by any action that changes data and returned when the dialog closes, so the
            // caller knows to reload.
            bool changed = false;
            using Form form = new() { Text = "Payeurs : ressemblances et rattachements", ClientSize = new Size(900, 600), MinimumSize = new Size(760, 480), StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, ShowIcon = false, ShowInTaskbar = false, BackColor = ModernTheme.PageBackground, Font = ModernTheme.Body };

            TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(16) };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // The two cards split the remaining height equally, and the button row keeps a fixed
            // 52 pixels.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));

            var namesCard = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12), Title = "Noms de payeurs proches", Hint = "un même payeur doit avoir exactement le même nom partout", Padding = new Padding(16, 44, 16, 16) };
            ListView names = ModernUi.CreateTable(("Nom", HorizontalAlignment.Left), ("Où", HorizontalAlignment.Left), ("Nom proche", HorizontalAlignment.Left), ("Où", HorizontalAlignment.Left));
            names.Location = new Point(16, 50);
            FlatActionButton keepFirst = ModernUi.CreateButton("GARDER LE 1ER NOM", 210, IconKind.Check);
            FlatActionButton keepSecond = ModernUi.CreateButton("GARDER LE 2E NOM", 210, IconKind.Check);
            namesCard.Controls.Add(names); namesCard.Controls.Add(keepFirst); namesCard.Controls.Add(keepSecond);
            // Layout is manual: the list spans the width minus 16 pixels on each side, the buttons
            // sit 16 pixels above the bottom, and the list fills down to 10 pixels above them but
            // never drops below 40 pixels.
            namesCard.Resize += (_, __) => { names.Width = namesCard.Width - 32; keepFirst.Location = new Point(16, namesCard.Height - 16 - keepFirst.Height); keepSecond.Location = new Point(keepFirst.Right + 10, keepFirst.Top); names.Height = Math.Max(40, keepFirst.Top - 10 - names.Top); ModernUi.AutoSizeColumns(names, 0, 160); };

            var linksCard = new CardPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 12), Title = "Clients à rattacher", Hint = "même numéro rattaché à un autre payeur ailleurs, ou client sans payeur portant le nom d'un payeur", Padding = new Padding(16, 44, 16, 16) };
            ListView conflicts = ModernUi.CreateTable(("Client", HorizontalAlignment.Left), ("Numéro", HorizontalAlignment.Left), ("Payeur ici", HorizontalAlignment.Left), ("Payeur proposé", HorizontalAlignment.Left), ("Source", HorizontalAlignment.Left));
            conflicts.Location = new Point(16, 50);
            FlatActionButton takeOther = ModernUi.CreateButton("RATTACHER AU PAYEUR PROPOSÉ", 290, IconKind.Check);
            FlatActionButton ignore = ModernUi.CreateButton("LAISSER SANS PAYEUR", 220, IconKind.None);
            linksCard.Controls.Add(conflicts); linksCard.Controls.Add(takeOther); linksCard.Controls.Add(ignore);
            linksCard.Resize += (_, __) => { conflicts.Width = linksCard.Width - 32; takeOther.Location = new Point(16, linksCard.Height - 16 - takeOther.Height); ignore.Location = new Point(takeOther.Right + 10, takeOther.Top); conflicts.Height = Math.Max(40, takeOther.Top - 10 - conflicts.Top); ModernUi.AutoSizeColumns(conflicts, 0, 160); };

            var close = ModernUi.CreateButton("FERMER", 130, IconKind.None, true, default, 38);
            // CancelButton is set to this button later, so Escape closes the dialog as well.
            close.Anchor = AnchorStyles.Right; close.Click += (_, __) => form.Close();
            Panel bottom = new() { Dock = DockStyle.Fill };
            bottom.Controls.Add(close);
            bottom.Resize += (_, __) => close.Location = new Point(bottom.Width - close.Width, 8);

            // Rebuilds both lists from fresh data, at opening and after every action. Placeholder
            // rows carry no Tag, so selecting one triggers the handlers' selection warning.
            void Refresh()
            {
                names.BeginUpdate(); names.Items.Clear();
                foreach (var similar in Similarities())
                {
                    var item = new ListViewItem(similar.First) { Tag = similar };
                    item.SubItems.Add(similar.FirstWhere); item.SubItems.Add(similar.Second); item.SubItems.Add(similar.SecondWhere);
                    names.Items.Add(item);
                }
                names.EndUpdate();
                if (names.Items.Count == 0) names.Items.Add(new ListViewItem("Aucune ressemblance.") { ForeColor = ModernTheme.TextMuted });
                conflicts.BeginUpdate(); conflicts.Items.Clear();
                // Number conflicts are listed before name suggestions.
                foreach (var conflict in Conflicts().Concat(NameSuggestions()))
                {
                    var item = new ListViewItem(conflict.Client) { Tag = conflict };
                    item.SubItems.Add(ModernUi.Phone(conflict.Phone)); item.SubItems.Add(conflict.LocalPayer); item.SubItems.Add(conflict.OtherPayer); item.SubItems.Add(conflict.OtherApp);
                    conflicts.Items.Add(item);
                }
                conflicts.EndUpdate();
                if (conflicts.Items.Count == 0) conflicts.Items.Add(new ListViewItem("Aucun conflit.") { ForeColor = ModernTheme.TextMuted });
                ModernUi.AutoSizeColumns(names, 0, 160); ModernUi.AutoSizeColumns(conflicts, 0, 160);
            }

            // This local function shadows the static Unify, which is why the call below qualifies
            // it with PayerIdentity. Passing true keeps First and drops Second.
            void Unify(bool first)
            {
                if (names.SelectedItems.Count == 0 || names.SelectedItems[0].Tag is not PayerSimilarity similarity)
                { OperatorDialogs.ShowWarning(form, "Ressemblances", "Sélectionnez une ligne."); return; }
                string keep = first ? similarity.First : similarity.Second;
                string drop = first ? similarity.Second : similarity.First;
                if (!OperatorDialogs.Confirm(form, "Unifier le payeur", $"Garder « {keep} » et remplacer « {drop} » ?" + Environment.NewLine + Environment.NewLine
                    + $"Dans Recharge Mobile, les clients, règlements et avances de « {drop} » passent à « {keep} » " + "(les deux payeurs sont fusionnés s'ils existent tous les deux). " + $"Les autres applications qui écrivent encore « {drop} » sont lues sous « {keep} » ; " + "renommez-le aussi dans ces applications.")) return;
                // The dropped name is passed as from and the kept name as to, so the kept spelling
                // is the one stored.
                PayerIdentity.Unify(drop, keep); changed = true; Refresh();
            }
            keepFirst.Click += (_, __) => Unify(true);
            keepSecond.Click += (_, __) => Unify(false);

            takeOther.Click += (_, __) =>
            {
                if (conflicts.SelectedItems.Count == 0 || conflicts.SelectedItems[0].Tag is not ClientPayerConflict conflict)
                { OperatorDialogs.ShowWarning(form, "Rattachements", "Sélectionnez un client."); return; }
                var payers = PayerStore.Load();
                // A client is reattached only to a payer that exists locally; otherwise the
                // operator is told to unify the near names first.
                if (!payers.Any(entry => SharedPayers.Same(entry.Name, conflict.OtherPayer)))
                { OperatorDialogs.ShowWarning(form, "Rattachements", "Le payeur « " + conflict.OtherPayer + " » n'existe pas dans Recharge Mobile. Unifiez d'abord les noms proches."); return; }
                string question = conflict.ByName
                    ? $"Rattacher {conflict.Client} ({ModernUi.Phone(conflict.Phone)}) au payeur « {conflict.OtherPayer} » ?" + Environment.NewLine + Environment.NewLine + "Ses recharges non payées seront ajoutées au dû de ce payeur, dans toutes les applications."
                    : $"Rattacher {conflict.Client} ({ModernUi.Phone(conflict.Phone)}) à « {conflict.OtherPayer} », " + $"comme dans {conflict.OtherApp}, au lieu de « {conflict.LocalPayer} » ?";
                if (!OperatorDialogs.Confirm(form, "Rattacher le client", question)) return;
                var clients = PhonebookStore.Load();
                // Every phonebook entry whose name is exactly equal is reattached, not only the
                // one with the listed number, and each gets the local payer's spelling.
                foreach (var client in clients.Where(client => client.Name == conflict.Client))
                    client.Payer = payers.First(entry => SharedPayers.Same(entry.Name, conflict.OtherPayer)).Name;
                // Saved before Sync, so the sync sees the new attachment.
                PhonebookStore.Save(clients); SharedPayers.Sync(); changed = true; Refresh();
            };
            ignore.Click += (_, __) =>
            {
                // Only name-based suggestions can be dismissed; a number conflict has to be
                // settled by reattaching.
                if (conflicts.SelectedItems.Count == 0 || conflicts.SelectedItems[0].Tag is not ClientPayerConflict conflict || !conflict.ByName)
                { OperatorDialogs.ShowWarning(form, "Rattachements", "Sélectionnez un client proposé « d'après le nom ». Un conflit de numéro se règle en rattachant le client."); return; }
                if (!OperatorDialogs.Confirm(form, "Laisser sans payeur", conflict.Client + " paie lui-même ses recharges et ne sera plus proposé pour « " + conflict.OtherPayer + " » ?")) return;
                // The dismissal is stored by client name, so any later entry with the same name is
                // hidden too.
                PayerIdentity.IgnoreSuggestion(conflict.Client); changed = true; Refresh();
            };

            layout.Controls.Add(namesCard, 0, 0); layout.Controls.Add(linksCard, 0, 1); layout.Controls.Add(bottom, 0, 2);
            // Refresh runs before ShowDialog so the dialog opens with current data. ShowDialog
            // blocks until the form is closed.
            form.Controls.Add(layout); form.CancelButton = close; Refresh();
            form.ShowDialog(owner);
            return changed;
        }
    }
}
