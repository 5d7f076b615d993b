/*
 * Sends text messages to payers through the SIM modem port that the saved settings assign to the
 * chosen operator. PayerThanksSms loads the JSON settings and checks the payer, settings, phone
 * number and port in turn. It then builds an ASCII message capped at 160 characters and sends it
 * through UssdGateway with one delayed retry, followed by a failure dialog or a toast.
 * PayerSmsBroadcastDialog reuses the same settings, port lookup, remaining-due sum, ASCII filter
 * and send routine to text every checked payer from a template. Each successful send is recorded
 * in SentSmsStore with a type that keeps thank-you messages apart from broadcast ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FlexyUSSDWindows.Modern;

// Envoi de recharge avec payeur : la case propose d'envoyer le SMS de remerciement (Paramètres → SMS), ou
// d'ignorer juste pour cette recharge.
internal static class PayerThanksSms
{
    /// <summary>string.Replace with a comparison, which net48 lacks (used by the broadcast message).</summary>
    internal static string Replace(this string text, string oldValue, string newValue, StringComparison comparison) =>
        Regex.Replace(text, Regex.Escape(oldValue), _ => newValue, comparison == StringComparison.OrdinalIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);

    /// <summary>
    /// The file is resolved under the application data folder by GetPath. It is read or written
    /// whole on every call, with nothing cached in memory.
    /// </summary>
    private const string FileName = "payer-sms-talvorio.json";
    /// <summary>
    /// Hard cap applied by BuildMessage. The broadcast dialog checks the same limit.
    /// </summary>
    internal const int SmsLength = 160;
    public const string SmsType = "Remerciement payeur";

    private static string GetPath() => ApplicationDataPaths.GetFilePath(FileName);

    /// <summary>
    /// The box is ticked and enabled only when sending is enabled and an operator is chosen.
    /// Otherwise it is unticked and disabled, and its label points to the settings.
    /// </summary>
    public static CheckBox CreateSendOption(int x, int y)
    {
        var settings = LoadSettings();
        var ready = settings.Enabled && !string.IsNullOrWhiteSpace(settings.Operator);
        var checkBox = ModernUi.CreateCheckBox(ready ? $"Envoyer le SMS de remerciement au payeur ({settings.Operator})" : "SMS au payeur désactivé (Paramètres)", x, y);
        checkBox.Checked = ready;
        checkBox.Enabled = ready;
        return checkBox;
    }

    /// <summary>
    /// Settings are reread from disk on every call. A missing file, a read error, invalid JSON or a
    /// JSON null all yield a fresh default object, so callers never get null.
    /// </summary>
    public static PayerSmsSettings LoadSettings()
    {
        try
        {
            var path = GetPath();
            if (File.Exists(path))
            {
                return JsonSerializer.Deserialize<PayerSmsSettings>(File.ReadAllText(path, Encoding.UTF8)) ?? new PayerSmsSettings();
            }
        }
        catch
        {
        }
        return new PayerSmsSettings();
    }

    /// <summary>
    /// Overwrites the whole file. Unlike LoadSettings, this lets IO and serialization errors reach
    /// the caller.
    /// </summary>
    public static void SaveSettings(PayerSmsSettings settings)
    {
        File.WriteAllText(GetPath(), JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
    }

    public static async System.Threading.Tasks.Task NotifyAsync(IWin32Window? owner, string payerName, decimal amount, IEnumerable<(string Line, decimal Amount)> lines, DateTime paidAt, Action<string>? status = null)
    {
        // Returns silently when there is no payer, for the DIRECT pseudo-payer or for a
        // non-positive amount. Status text is only given for the later cases, which the operator
        // can correct.
        if (string.IsNullOrWhiteSpace(payerName) || SharedPayers.Same(payerName, "DIRECT") || amount <= 0)
        {
            return;
        }

        var settings = LoadSettings();
        if (!settings.Enabled)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(settings.Operator))
        {
            status?.Invoke("SMS au payeur non envoyé : choisissez la puce dans Paramètres.");
            return;
        }

        // The payer is matched with SharedPayers.Same and only the digits are kept. For example,
        // "0555 12-34-56" becomes "0555123456" (10 digits, accepted). Fewer than 9 digits, or no
        // matching payer at all, stops the send.
        var payer = PayerStore.Load().FirstOrDefault(entry => SharedPayers.Same(entry.Name, payerName));
        var phone = new string((payer?.PhoneNumber ?? string.Empty).Where(char.IsDigit).ToArray());
        if (phone.Length < 9)
        {
            status?.Invoke($"SMS au payeur non envoyé : aucun numéro pour {payerName} (Gérer les payeurs).");
            return;
        }

        var ussd = UssdSettingsStore.Load();
        // When this operator is set to go through the DjezzyUseAdb route instead of a modem port,
        // no SMS can be sent here. The method therefore stops before the port lookup.
        if (string.Equals(settings.Operator, "DJEZZY", StringComparison.OrdinalIgnoreCase) && ussd.DjezzyUseAdb)
        {
            status?.Invoke("SMS au payeur non envoyé : la puce Djezzy passe par un téléphone Android.");
            return;
        }

        var port = PortFor(ussd, settings.Operator);
        if (string.IsNullOrWhiteSpace(port))
        {
            status?.Invoke($"SMS au payeur non envoyé : aucun port configuré pour {settings.Operator}.");
            return;
        }

        // If computing the remaining due or the advance throws, the message is rebuilt with
        // remaining null and advance 0. The payer is still thanked, but the balance part is left
        // out instead of the send being aborted.
        string message;
        try
        {
            message = BuildMessage(settings.Signature, payerName, amount, lines, paidAt, RemainingDue(payerName), PayerSettlement.AvailableAdvance(payerName, PayerPaymentStore.Load()));
        }
        catch
        {
            message = BuildMessage(settings.Signature, payerName, amount, lines, paidAt, null);
        }
        status?.Invoke($"Envoi du SMS de remerciement à {payerName}…");
        // On failure, the code waits 4 seconds and tries exactly once more. The failure text that
        // is kept comes from the second attempt.
        var failure = await TrySendAsync(settings.Operator, port, phone, message);
        if (failure != null)
        {
            // On retente une fois après une pause avant d'abandonner.
            await System.Threading.Tasks.Task.Delay(4000);
            failure = await TrySendAsync(settings.Operator, port, phone, message);
        }
        if (failure != null)
        {
            status?.Invoke("SMS au payeur non envoyé");
            // The dialog's retry delegate calls TrySendAsync with the same operator, port, number
            // and message, so a later success is also logged. Success is only reported in the
            // status when the dialog's Sent is true.
            using var dialog = new PayerSmsFailureDialog(payerName, phone, settings.Operator, port, message, failure, () => TrySendAsync(settings.Operator, port, phone, message));
            dialog.ShowDialog(owner);
            if (dialog.Sent)
            {
                status?.Invoke($"SMS de remerciement envoyé à {payerName} ({phone})");
            }
        }
        else
        {
            status?.Invoke($"SMS de remerciement envoyé à {payerName} ({phone})");
            SmsSentToast.Show(owner, payerName, phone, settings.Operator, message);
        }
    }

    /// <summary>
    /// Wraps a single send: null means sent, and anything else is the exception's message. The SMS
    /// is logged only after SendSmsAsync completes, so failed sends are never recorded. The type
    /// defaults to the thank-you type.
    /// </summary>
    internal static async System.Threading.Tasks.Task<string?> TrySendAsync(string operatorName, string port, string phone, string message, string type = SmsType)
    {
        try
        {
            await UssdGateway.SendSmsAsync(port, phone, message);
            SentSmsStore.Add(operatorName, port, phone, message, type);
            return null;
        }
        catch (Exception exc)
        {
            return exc.Message;
        }
    }

    // Texte en clair du motif d'échec, pour les SMS au payeur (le caissier ne connaît pas « AT »).
    public static string Explain(string? error, string operatorName, string port)
    {
        // Checks the raw error for case-insensitive substrings in a fixed order, and the first
        // match wins. A null error falls through to the generic text. For example, "CMS ERROR:
        // 500" matches none of the earlier tests and gets the network-refusal text.
        var detail = error ?? string.Empty;
        if (detail.Contains("commande AT", StringComparison.OrdinalIgnoreCase))
        {
            return $"Le modem {operatorName} ({port}) n'a pas répondu. Il est peut-être occupé par une autre " +
                   "opération (recharge, lecture du solde) ou débranché. Réessayez dans quelques secondes.";
        }
        // Port-opening failures, such as denied access or a port that does not exist, in English
        // or French wording.
        if (detail.Contains("Access", StringComparison.OrdinalIgnoreCase) || detail.Contains("refus", StringComparison.OrdinalIgnoreCase) || detail.Contains("does not exist", StringComparison.OrdinalIgnoreCase) || detail.Contains("n'existe pas", StringComparison.OrdinalIgnoreCase))
        {
            return $"Le port {port} est indisponible (déjà utilisé ou modem débranché). Vérifiez le port de la puce {operatorName} dans Paramètres → Ports et SIM.";
        }
        if (detail.Contains("réseau", StringComparison.OrdinalIgnoreCase) || detail.Contains("CMS ERROR", StringComparison.OrdinalIgnoreCase))
        {
            return $"Le réseau {operatorName} a refusé le SMS (crédit SMS, couverture ou numéro). Vérifiez le numéro du payeur.";
        }
        return $"La puce {operatorName} ({port}) n'a pas pu envoyer le SMS.";
    }

    /// <summary>
    /// The names PortFor recognises, spelled exactly as it matches them.
    /// </summary>
    public static readonly string[] Operators = { "MOBILIS", "OOREDOO", "DJEZZY" };

    /// <summary>
    /// The match is exact and case-sensitive. Any other name, including an empty one, gives null.
    /// NotifyAsync reports null as no configured port, and the broadcast dialog treats it as no SIM
    /// chosen.
    /// </summary>
    public static string? PortFor(UssdSettings ussd, string operatorName) => operatorName switch
    {
        "MOBILIS" => ussd.MobilisPort,
        "OOREDOO" => ussd.OoredooPort,
        "DJEZZY" => ussd.DjezzyPort,
        _ => null,
    };

    // Somme des soldes impayés du payeur sur ses clients rattachés et sur ses dettes partagées. L'avoir
    // n'intervient pas ici.
    internal static decimal RemainingDue(string payerName)
    {
        // All three stores are loaded fresh on every call. The broadcast dialog calls this once
        // per payer, so every row reloads them.
        var phonebook = PhonebookStore.Load();
        var operations = ClientOperationStore.Load();
        var payments = PayerPaymentStore.Load();
        // Outstanding amounts of the attached clients are summed, then shared debts are added. For
        // example, clients owing 500 and 1 200 plus a shared debt of 300 give 2 000.
        decimal due = PayerSettlement.AttachedClients(payerName, phonebook).Sum(client => ModernUi.Outstanding(client, operations, payments));
        due += SharedPayers.OtherDues(payerName, SharedPayers.LoadOthers()).Sum(shared => shared.Amount);
        return due;
    }

    /// <summary>
    /// The text is the signature, then thanks with amount, date and time, then one of three balance
    /// parts. It shows the remaining due when positive, "Compte solde" when zero or negative, and
    /// nothing when remaining is null. The advance is appended only when positive.
    /// </summary>
    public static string BuildMessage(string? signature, string payerName, decimal amount, IEnumerable<(string Line, decimal Amount)> lines, DateTime paidAt, decimal? remaining, decimal advance = 0)
    {
        // A blank signature falls back to the same default as PayerSmsSettings.Signature.
        var brand = string.IsNullOrWhiteSpace(signature) ? "TalvoRio" : signature.Trim();
        var body = $"Merci {payerName.Trim()}. Reglement de {Money(amount)} DA recu le {paidAt:dd/MM/yyyy} a {paidAt:HH:mm}." +
                   (remaining.HasValue ? (remaining.Value > 0 ? $" Reste du: {Money(remaining.Value)} DA." : " Compte solde.") : string.Empty) +
                   (advance > 0 ? $" Avance: {Money(advance)} DA." : string.Empty);
        // Ascii runs before the cut to 160 characters. The cut counts characters, not words, so a
        // long payer name can push the balance part out of the message.
        var ascii = Ascii($"{brand}: {body}");
        return ascii.Length <= SmsLength ? ascii : ascii[..SmsLength];
    }

    /// <summary>
    /// Whole amounts get no decimals and others get two: 1500 gives "1 500" and 1500.5 gives "1
    /// 500,50". The French group separators are no-break spaces, and Ascii would drop them and fuse
    /// the digits into "1500". They are therefore turned into plain spaces first.
    /// </summary>
    private static string Money(decimal value) => value.ToString(value == decimal.Truncate(value) ? "#,0" : "#,0.00", CultureInfo.GetCultureInfo("fr-FR")).Replace('\u202F', ' ').Replace('\u00A0', ' ');

    // Accents retirés : seule la partie imprimable de l'ASCII est renvoyée.
    public static string Ascii(string? text)
    {
        // FormD splits an accented letter into its base letter plus a combining mark, and the
        // marks are skipped, so "Réglé" becomes "Regle". Anything else outside space through tilde
        // is removed outright, not replaced: line breaks, tabs, "€" and non-Latin letters.
        var normalized = (text ?? string.Empty).Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.NonSpacingMark &&
                character >= ' ' && character <= '~')
            {
                builder.Append(character);
            }
        }
        return builder.ToString();
    }
}

/// <summary>
/// Stored as JSON by PayerThanksSms with the property names as keys. Renaming a property makes a
/// saved value fall back to its default on the next load.
/// </summary>
internal sealed class PayerSmsSettings
{
    /// <summary>
    /// Sending is on by default, but nothing goes out until Operator is set.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string? Operator { get; set; }
    public string Signature { get; set; } = "TalvoRio";
}

// Envoi groupé des restes dus, par les mêmes puces que le remerciement : chaque payeur a son message,
// on coche qui reçoit et l'on voit un exemple avant d'envoyer.
internal sealed class PayerSmsBroadcastDialog : Form
{
    // Type des SMS envoyés ici, distinct de celui des remerciements.
    public const string SmsType = "Message payeur";

    /// <summary>
    /// MessageFor replaces the placeholders ignoring case. Any other braces are sent as typed.
    /// </summary>
    private const string DefaultTemplate = "{signature}: Bonjour {payeur}. Votre reste du au {date} est de {reste} DA. Merci.";
    private readonly List<Row> rows;
    private readonly PayerSmsSettings smsSettings;
    /// <summary>
    /// Null when no operator is chosen, its SIM goes through the Android phone, or PortFor finds no
    /// port for it. Sending stays disabled while it is null.
    /// </summary>
    private readonly string? port;
    private readonly CheckedListBox list = new() { Location = new Point(16, 70), Size = new Size(656, 168), CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle, BackColor = ModernTheme.Surface, ForeColor = ModernTheme.TextPrimary, Font = ModernTheme.Body };
    private readonly TextBox template;
    private readonly Label preview;
    private readonly Label counter;
    private readonly Label status;
    private readonly FlatActionButton send;
    private readonly FlatActionButton close;
    /// <summary>
    /// True while a batch runs. It blocks the close button and FormClosing, and keeps the send
    /// button disabled in UpdatePreview.
    /// </summary>
    private bool sending;

    /// <summary>
    /// Counts successes over every batch sent while this dialog stays open. SendAsync never resets
    /// it, so the final status includes earlier batches.
    /// </summary>
    public int SentCount { get; private set; }

    // Les payeurs nommés dans preselected sont pré-cochés.
    public PayerSmsBroadcastDialog(IEnumerable<string>? preselected)
    {
        // Settings and port are read once here. Changes made in the settings screen apply only to
        // a dialog opened afterwards.
        smsSettings = PayerThanksSms.LoadSettings();
        // As in NotifyAsync, a SIM routed through the Android phone cannot send from a modem port.
        var ussd = UssdSettingsStore.Load();
        port = string.IsNullOrWhiteSpace(smsSettings.Operator) || UssdGateway.UsesAdb(ussd, smsSettings.Operator) ? null : PayerThanksSms.PortFor(ussd, smsSettings.Operator);
        var payers = PayerStore.Load();
        rows = new List<Row>();
        int withoutPhone = 0;
        // Payers are listed by name, ignoring case. Those with fewer than 9 digits are only
        // counted for the caption. A payer whose due cannot be computed is shown with 0 instead of
        // failing the dialog.
        foreach (var payer in payers.OrderBy(entry => entry.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var phone = new string((payer.PhoneNumber ?? string.Empty).Where(char.IsDigit).ToArray());
            if (phone.Length < 9)
            {
                withoutPhone++;
                continue;
            }
            decimal due;
            try
            {
                due = PayerThanksSms.RemainingDue(payer.Name);
            }
            catch
            {
                due = 0;
            }
            rows.Add(new Row { Payer = payer, Phone = phone, Due = due });
        }

        Text = "SMS aux payeurs";
        ClientSize = new Size(720, 600);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowIcon = false;
        ShowInTaskbar = false;
        BackColor = ModernTheme.PageBackground;
        Font = ModernTheme.Body;

        var settingsCard = new CardPanel { Location = new Point(16, 16), Size = new Size(688, 510), Title = "SMS aux payeurs", Hint = port == null ? "aucune puce choisie : Paramètres → SMS de remerciement au payeur" : $"envoyé par {smsSettings.Operator} ({port})", Padding = new Padding(16, 44, 16, 16) };
        settingsCard.Controls.Add(ModernUi.CreateCaption($"Payeurs avec un numéro ({rows.Count})" + (withoutPhone > 0 ? $" · {withoutPhone} sans numéro (Gérer les payeurs → Modifier)" : string.Empty), 16, 48));

        // Preselected names match payer names exactly, ignoring only letter case.
        var pre = new HashSet<string>(preselected ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            list.Items.Add(row, pre.Contains(row.Payer.Name));
        }
        var checkAll = ModernUi.CreateButton("TOUT COCHER", 150);
        checkAll.Location = new Point(16, 246);
        checkAll.Click += (_, _) => CheckWhere(_ => true);
        var checkDebtors = ModernUi.CreateButton("DÉBITEURS SEULEMENT", 200);
        checkDebtors.Location = new Point(174, 246);
        checkDebtors.Click += (_, _) => CheckWhere(row => row.Due > 0);
        var checkNone = ModernUi.CreateButton("AUCUN", 110);
        checkNone.Location = new Point(382, 246);
        checkNone.Click += (_, _) => CheckWhere(_ => false);

        settingsCard.Controls.Add(ModernUi.CreateCaption("Message — {payeur}, {reste}, {date}, {heure} et {signature} sont remplacés pour chaque payeur", 16, 292));
        // CreateField returns the container control and hands out the TextBox itself through
        // template.
        var templateField = ModernUi.CreateField(out template, 656, string.Empty, 60);
        templateField.Location = new Point(16, 314);
        template.Multiline = true;
        template.Height = 46;
        template.Text = DefaultTemplate;
        var defaultButton = ModernUi.CreateButton("MESSAGE PAR DÉFAUT", 190, IconKind.Refresh);
        defaultButton.Location = new Point(482, 382);
        defaultButton.Click += (_, _) => template.Text = DefaultTemplate;
        counter = ModernUi.CreateText("—", 16, 386, 450, ModernTheme.Small, ModernTheme.TextMuted);
        // L'aperçu affiche le message du premier payeur coché (à défaut le premier de la liste).
        var previewCard = new CardPanel { Location = new Point(16, 422), Size = new Size(656, 72), OuterColor = ModernTheme.Surface, CardColor = ModernTheme.SurfaceMuted, Padding = new Padding(0) };
        previewCard.Controls.Add(ModernUi.CreateText("Aperçu", 12, 6, 200, ModernTheme.Tiny, ModernTheme.TextMuted));
        preview = new Label { Location = new Point(12, 26), Size = new Size(632, 42), Font = ModernTheme.Small, ForeColor = ModernTheme.TextSecondary, BackColor = ModernTheme.SurfaceMuted, UseMnemonic = false };
        previewCard.Controls.Add(preview);

        settingsCard.Controls.Add(list);
        settingsCard.Controls.Add(checkAll);
        settingsCard.Controls.Add(checkDebtors);
        settingsCard.Controls.Add(checkNone);
        settingsCard.Controls.Add(templateField);
        settingsCard.Controls.Add(defaultButton);
        settingsCard.Controls.Add(counter);
        settingsCard.Controls.Add(previewCard);
        Controls.Add(settingsCard);

        status = ModernUi.CreateText(string.Empty, 16, 542, 340, ModernTheme.SmallStrong, ModernTheme.AccentDark);
        close = ModernUi.CreateButton("FERMER", 130, IconKind.None, false, default, 40);
        close.Location = new Point(574, 538);
        close.Click += (_, _) => { if (!sending) Close(); };
        send = ModernUi.CreateButton("ENVOYER LES SMS", 200, IconKind.ArrowRight, true, default, 40);
        send.Location = new Point(364, 538);
        send.Click += async (_, _) => await SendAsync();
        Controls.Add(status);
        Controls.Add(send);
        Controls.Add(close);
        CancelButton = close;

        // ItemCheck fires before the checked state changes. BeginInvoke therefore posts
        // UpdatePreview so it runs after CheckedItems includes the new state.
        list.ItemCheck += (_, _) => BeginInvoke(new Action(UpdatePreview));
        template.TextChanged += (_, _) => UpdatePreview();
        // While a batch is sending, closing is refused by every route, including the title bar and
        // Escape through CancelButton.
        FormClosing += (_, e) => e.Cancel = sending;
        UpdatePreview();
    }

    private IEnumerable<Row> CheckedRows() => list.CheckedItems.Cast<Row>();

    /// <summary>
    /// Every SetItemChecked raises ItemCheck and queues a deferred preview update. The direct call
    /// at the end also refreshes at once.
    /// </summary>
    private void CheckWhere(Func<Row, bool> predicate)
    {
        for (int i = 0; i < list.Items.Count; i++)
        {
            list.SetItemChecked(i, predicate((Row)list.Items[i]));
        }
        UpdatePreview();
    }

    /// <summary>
    /// Line breaks become spaces before the ASCII filter, which would otherwise delete them and
    /// join the neighbouring words. With the default template and a due of 2500, the middle reads
    /// "est de 2 500 DA".
    /// </summary>
    private string MessageFor(Row row, DateTime now)
    {
        var text = (template.Text ?? string.Empty)
            .Replace("{signature}", string.IsNullOrWhiteSpace(smsSettings.Signature) ? "TalvoRio" : smsSettings.Signature.Trim(), StringComparison.OrdinalIgnoreCase)
            .Replace("{payeur}", row.Payer.Name, StringComparison.OrdinalIgnoreCase)
            .Replace("{reste}", Money(row.Due), StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", now.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("{heure}", now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
            .Replace("\r", " ").Replace("\n", " ");
        return PayerThanksSms.Ascii(text).Trim();
    }

    /// <summary>
    /// Same formatting as PayerThanksSms.Money, so the plain group space survives Ascii.
    /// </summary>
    private static string Money(decimal value) => value.ToString(value == decimal.Truncate(value) ? "#,0" : "#,0.00", System.Globalization.CultureInfo.GetCultureInfo("fr-FR")).Replace('\u202F', ' ').Replace('\u00A0', ' ');

    private void UpdatePreview()
    {
        var chosen = CheckedRows().ToList();
        // The sample is the first checked row, or the first listed row when none is checked. With
        // no rows at all, a notice replaces the preview and the counted length is 0.
        var sample = chosen.FirstOrDefault() ?? rows.FirstOrDefault();
        var message = sample == null ? string.Empty : MessageFor(sample, DateTime.Now);
        preview.Text = sample == null ? "Aucun payeur avec un numéro." : message;
        // Every listed row is measured, checked or not, each with its own name and due. One row
        // over 160 characters turns the counter red and disables sending, while the counter shows
        // only the sample's length.
        var tooLong = rows.Any(row => MessageFor(row, DateTime.Now).Length > PayerThanksSms.SmsLength);
        counter.ForeColor = tooLong ? ModernTheme.Danger : ModernTheme.TextMuted;
        counter.Text = $"{chosen.Count} payeur(s) coché(s) · {message.Length}/160 caractères" + (tooLong ? " · trop long pour un SMS" : string.Empty);
        // Sending needs no batch running, at least one checked payer, a port, no over-long message
        // and a non-blank template.
        send.Enabled = !sending && chosen.Count > 0 && port != null && !tooLong && !string.IsNullOrWhiteSpace(template.Text);
    }

    private async Task SendAsync()
    {
        // The checked rows are copied once. The list and template are disabled below, so the batch
        // sends exactly what was confirmed.
        var chosen = CheckedRows().ToList();
        if (chosen.Count == 0 || port == null)
        {
            return;
        }
        if (!OperatorDialogs.Confirm(this, "SMS aux payeurs", $"Envoyer un SMS à {chosen.Count} payeur(s) par la puce {smsSettings.Operator} ({port}) ?" + Environment.NewLine + Environment.NewLine +
                "Exemple :" + Environment.NewLine + MessageFor(chosen[0], DateTime.Now)))
        {
            return;
        }

        // The controls are locked before the first await. This way a second click or a change to
        // the selection cannot interleave with the running batch.
        sending = true;
        send.Enabled = false;
        close.Enabled = list.Enabled = template.Enabled = false;
        UseWaitCursor = true;
        var failures = new List<string>();
        int done = 0;
        try
        {
            // Sends one payer at a time. A failure waits 3 seconds and retries once. The result is
            // recorded as a success or as an explained failure, then there is a 1.5 second pause,
            // even after the last payer.
            foreach (var row in chosen)
            {
                status.ForeColor = ModernTheme.AccentDark;
                status.Text = $"Envoi {done + 1}/{chosen.Count} : {row.Payer.Name}…";
                var message = MessageFor(row, DateTime.Now);
                // Operator cannot be null here, because port is only non-null when the constructor
                // found an operator.
                var error = await PayerThanksSms.TrySendAsync(smsSettings.Operator!, port, row.Phone, message, SmsType);
                if (error != null)
                {
                    await System.Threading.Tasks.Task.Delay(3000);
                    error = await PayerThanksSms.TrySendAsync(smsSettings.Operator!, port, row.Phone, message, SmsType);
                }
                if (error == null)
                {
                    SentCount++;
                }
                else
                {
                    failures.Add($"{row.Payer.Name} : {PayerThanksSms.Explain(error, smsSettings.Operator!, port)}");
                }
                done++;
                await System.Threading.Tasks.Task.Delay(1500);
            }
        }
        finally
        {
            // Runs even if a send path throws. UpdatePreview then recomputes send.Enabled now that
            // sending is false.
            sending = false;
            UseWaitCursor = false;
            close.Enabled = list.Enabled = template.Enabled = true;
            UpdatePreview();
        }

        // Green text only when every payer in this batch succeeded. Otherwise each failure is
        // listed in a warning with the plain-language reason from Explain.
        status.ForeColor = failures.Count == 0 ? ModernTheme.Mobilis : ModernTheme.DangerText;
        status.Text = failures.Count == 0 ? $"{SentCount} SMS envoyé(s) à {DateTime.Now:HH:mm}." : $"{SentCount} envoyé(s), {failures.Count} échec(s).";
        if (failures.Count > 0)
        {
            OperatorDialogs.ShowWarning(this, "SMS aux payeurs", $"{SentCount} SMS envoyé(s), {failures.Count} non envoyé(s) :" + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, failures));
        }
    }

    /// <summary>
    /// ToString gives the line shown in the CheckedListBox. The constructor always sets Payer
    /// before the row is listed.
    /// </summary>
    private sealed class Row
    {
        public PayerEntry Payer = null!;
        public string Phone = string.Empty;
        public decimal Due;

        public override string ToString() => $"{Payer.Name}   ·   {ModernUi.Phone(Phone)}   ·   reste dû {ModernUi.MoneyDa(Due)}";
    }
}
