/*
 * Lets the user edit the shared USSD settings, the quick recharge amounts and the payer thank-you
 * SMS options, each kept by its own store. The constructor loads the settings and builds the
 * cards. Each card builder registers its text boxes in the bindings list as getter and setter
 * pairs, so LoadIntoFields and Save can copy every field in one loop. Save checks the quick
 * amounts first, writes all binding values into the same settings object, then saves the three
 * stores in turn. The reset button rereads all three from disk, and StatusChanged reports each
 * outcome to the host.
 */
namespace FlexyUSSDWindows.Modern;

/// Paramètres USSD. Lit et écrit la configuration via <see cref="UssdSettingsStore"/>,
/// partagée avec l'ancienne interface.
internal sealed class ParametresView : UserControl
{
    /// <summary>
    /// Raised with a short status text after a successful save or a reload from disk.
    /// </summary>
    public event EventHandler<string>? StatusChanged;

    /// <summary>
    /// The single settings object that Save edits in place and the reset button replaces;
    /// LoadIntoFields always reads from it.
    /// </summary>
    private UssdSettings settings;
    /// <summary>
    /// Filled by the card builders, so it must be complete before LoadIntoFields or Save walks it.
    /// </summary>
    private readonly List<Binding> bindings = new();
    private ComboBox fournisseurCombo = default!;
    private CheckBox adbCheck = default!;
    private TextBox adbSerialBox = default!;
    private TextBox quickAmountsBox = default!;
    private CheckBox payerSmsCheck = default!;
    private ComboBox payerSmsOperator = default!;
    private TextBox payerSmsSignature = default!;
    private Label payerSmsPreview = default!;

    public ParametresView()
    {
        Dock = DockStyle.Fill;
        BackColor = ModernTheme.PageBackground;
        Padding = new Padding(24);
        Font = ModernTheme.Body;
        AutoScroll = true;
        settings = UssdSettingsStore.Load();
        // Builders must run before LoadIntoFields, since they create the controls and fill the
        // bindings it iterates.
        BuildLayout();
        LoadIntoFields();
    }

    private void BuildLayout()
    {
        var notice = ModernUi.CreateNotice(
            "Ces paramètres sont partagés avec l'ancienne interface : une modification s'applique aux deux.",
            1100, ModernTheme.WarningSoft, ModernTheme.WarningSoftBorder, ModernTheme.Warning, IconKind.Alert);
        notice.Location = new Point(0, 0);
        notice.Width = 1100;

        var templates = BuildTemplatesCard();
        templates.Location = new Point(0, 60);

        var ports = BuildPortsCard();
        // The ports card sits 20 pixels below the templates card; with the 516-pixel templates
        // card it starts at y 596.
        ports.Location = new Point(0, 60 + templates.Height + 20);

        var quick = BuildQuickAmountsCard();
        quick.Location = new Point(0, ports.Bottom + 20);

        var sms = BuildPayerSmsCard();
        sms.Location = new Point(0, quick.Bottom + 20);

        var save = ModernUi.CreateButton("ENREGISTRER LES PARAMÈTRES", 300, IconKind.Check, primary: true, height: 42);
        save.Location = new Point(0, sms.Bottom + 20);
        save.Click += (_, _) => Save();

        var reset = ModernUi.CreateButton("ANNULER LES MODIFICATIONS", 260, IconKind.Refresh, height: 42);
        reset.Location = new Point(312, sms.Bottom + 20);
        reset.Click += (_, _) =>
        {
            // Replacing the object drops unsaved edits; quick amounts and SMS options live in
            // their own stores, so they are reloaded separately.
            settings = UssdSettingsStore.Load();
            LoadIntoFields();
            quickAmountsBox.Text = QuickAmountsStore.Format(QuickAmountsStore.Load());
            LoadPayerSmsFields();
            StatusChanged?.Invoke(this, "Paramètres rechargés depuis le disque");
        };

        Controls.Add(notice);
        Controls.Add(templates);
        Controls.Add(ports);
        Controls.Add(quick);
        Controls.Add(sms);
        Controls.Add(save);
        Controls.Add(reset);

        Resize += (_, _) =>
        {
            // Cards follow the client width minus the padding but never shrink below 760 pixels;
            // narrower windows scroll instead, since AutoScroll is on.
            int width = Math.Max(760, ClientSize.Width - 24);
            notice.Width = width;
            templates.Width = width;
            ports.Width = width;
            quick.Width = width;
            sms.Width = width;
        };
    }

    private CardPanel BuildTemplatesCard()
    {
        var card = new CardPanel
        {
            Size = new Size(1100, 516),
            Title = "Gabarits USSD",
            Hint = "{phone} {pin} {amount} {offer} {fournisseur} sont remplacés à l'envoi",
            Padding = new Padding(16, 44, 16, 16)
        };
        // Each entry pairs a caption with getter and setter lambdas on UssdSettings, so adding a
        // template needs only one more entry here.
        var items = new (string Label, Func<UssdSettings, string?> Get, Action<UssdSettings, string> Set)[]
        {
            ("Mobilis — recharge", s => s.MobilisRechargeTemplate, (s, v) => s.MobilisRechargeTemplate = v),
            ("Mobilis — solde", s => s.MobilisSoldTemplate, (s, v) => s.MobilisSoldTemplate = v),
            ("Mobilis — activation", s => s.MobilisActivTemplate, (s, v) => s.MobilisActivTemplate = v),
            ("Ooredoo — recharge", s => s.OoredooRechargeTemplate, (s, v) => s.OoredooRechargeTemplate = v),
            ("Ooredoo — solde", s => s.OoredooSoldTemplate, (s, v) => s.OoredooSoldTemplate = v),
            ("Ooredoo — offre", s => s.OoredooOfferTemplate, (s, v) => s.OoredooOfferTemplate = v),
            ("Ooredoo — 10 dernières transactions", s => s.OoredooTransactionsTemplate, (s, v) => s.OoredooTransactionsTemplate = v),
            ("Djezzy — recharge", s => s.OperatorCRechargeTemplate, (s, v) => s.OperatorCRechargeTemplate = v),
            ("Djezzy — facture", s => s.DjezzyFactureTemplate, (s, v) => s.DjezzyFactureTemplate = v),
            ("Djezzy — solde", s => s.DjezzySoldTemplate, (s, v) => s.DjezzySoldTemplate = v),
            ("Djezzy — bonus", s => s.DjezzyBonusTemplate, (s, v) => s.DjezzyBonusTemplate = v),
            ("Djezzy — vérification", s => s.DjezzyVerificationTemplate, (s, v) => s.DjezzyVerificationTemplate = v),
            ("Djezzy — activation", s => s.DjezzyActivTemplate, (s, v) => s.DjezzyActivTemplate = v)
        };
        var fields = new List<Control>();
        for (int i = 0; i < items.Length; i++)
        {
            var item = items[i];
            // Two-column grid: for i 5, col is 1 and row is 2, giving x 556 and y 180; the 13
            // entries fill seven rows, and the last box ends at y 494, inside the 516-pixel card.
            int col = i % 2;
            int row = i / 2;
            int x = 16 + col * 540;
            int y = 52 + row * 64;
            card.Controls.Add(ModernUi.CreateCaption(item.Label, x, y));
            var box = ModernUi.CreateField(out TextBox input, 520, string.Empty, 38, ModernTheme.Mono);
            box.Location = new Point(x, y + 20);
            card.Controls.Add(box);
            // Keeps the box containers in creation order so the resize handler can place each one
            // in its column by index.
            fields.Add(box);
            bindings.Add(new Binding { Box = input, Read = item.Get, Write = item.Set });
        }
        card.Resize += (_, _) =>
        {
            // Splits the width minus 32 pixels of padding and a 20-pixel gap into two columns; a
            // 1100-pixel card gives 524 per column, putting the right column at x 560.
            int width = (card.Width - 32 - 20) / 2;
            for (int i = 0; i < fields.Count; i++)
            {
                int col = i % 2;
                fields[i].Width = width;
                fields[i].Left = 16 + col * (width + 20);
                // Captions are matched by position among the card's labels, which relies on the
                // i-th label being the caption of the i-th field.
                if (card.Controls.OfType<Label>().ElementAtOrDefault(i) is Label label)
                {
                    label.Left = 16 + col * (width + 20);
                }
            }
        };
        return card;
    }

    private CardPanel BuildPayerSmsCard()
    {
        var card = new CardPanel
        {
            Size = new Size(1100, 214),
            Title = "SMS de remerciement au payeur",
            Hint = "envoyé automatiquement après chaque règlement d'un payeur ou de ses clients",
            Padding = new Padding(16, 44, 16, 16)
        };

        payerSmsCheck = ModernUi.CreateCheckBox(
            "Envoyer un SMS de remerciement au payeur (montant, date et heure, détail, reste dû)", 16, 50);

        card.Controls.Add(ModernUi.CreateCaption("Puce qui envoie le SMS", 16, 82));
        var operatorBox = ModernUi.CreateCombo(out payerSmsOperator, 240);
        operatorBox.Location = new Point(16, 102);
        // Index 0 is a placeholder that means no SIM; real operators start at index 1, which
        // LoadPayerSmsFields and Save rely on.
        payerSmsOperator.Items.Add("— Choisir la puce —");
        payerSmsOperator.Items.AddRange(PayerThanksSms.Operators);

        card.Controls.Add(ModernUi.CreateCaption("Signature en tête du SMS", 272, 82));
        var signatureBox = ModernUi.CreateField(out payerSmsSignature, 240, "TalvoRio");
        signatureBox.Location = new Point(272, 102);

        payerSmsPreview = ModernUi.CreateText("—", 16, 152, 1060, ModernTheme.Small, ModernTheme.TextSecondary);
        payerSmsPreview.Height = 40;

        // Aperçu du SMS : montants fixes, heure actuelle.
        void RefreshPreview()
        {
            // The port is read from the settings as saved on disk, so port edits on this screen
            // appear in the preview only after saving.
            string? port = payerSmsOperator.SelectedIndex > 0
                ? PayerThanksSms.PortFor(UssdSettingsStore.Load(), payerSmsOperator.SelectedItem as string)
                : null;
            // A selected index of 0 or -1 both give the no-SIM wording.
            payerSmsPreview.Text = (payerSmsOperator.SelectedIndex <= 0
                                       ? "Aucune puce choisie : aucun SMS n'est envoyé. Exemple :"
                                       : $"Envoyé par {payerSmsOperator.SelectedItem} ({port ?? "port non configuré"}) au numéro du payeur (Gérer les payeurs). Exemple :")
                                   + Environment.NewLine
                                   + PayerThanksSms.BuildMessage(
                                       payerSmsSignature.Text,
                                       "SAMIR HADDAD",
                                       3000m,
                                       new[] { ("KARIM MANSOURI", 1000m), ("YACINE BOUZID", 2000m) },
                                       DateTime.Now,
                                       1520m,
                                       0m);
        }

        payerSmsOperator.SelectedIndexChanged += (_, _) => RefreshPreview();
        payerSmsSignature.TextChanged += (_, _) => RefreshPreview();
        card.Controls.Add(payerSmsCheck);
        card.Controls.Add(operatorBox);
        card.Controls.Add(signatureBox);
        card.Controls.Add(payerSmsPreview);
        card.Resize += (_, _) => payerSmsPreview.Width = Math.Max(300, card.Width - 32);

        // Fields are filled before the first preview so it shows the stored SIM and signature; the
        // change handlers attached above also refresh it during loading.
        LoadPayerSmsFields();
        RefreshPreview();
        return card;
    }

    private void LoadPayerSmsFields()
    {
        var smsSettings = PayerThanksSms.LoadSettings();
        payerSmsCheck.Checked = smsSettings.Enabled;
        // FindIndex returns -1 for an unknown or null operator, so adding 1 selects the
        // placeholder at 0; a match at position 2 selects index 3.
        int index = Array.FindIndex(PayerThanksSms.Operators,
            name => string.Equals(name, smsSettings.Operator, StringComparison.OrdinalIgnoreCase));
        payerSmsOperator.SelectedIndex = index + 1;
        // A null stored signature shows the same default that Save writes for a blank one.
        payerSmsSignature.Text = smsSettings.Signature ?? "TalvoRio";
    }

    private CardPanel BuildQuickAmountsCard()
    {
        var card = new CardPanel
        {
            Size = new Size(1100, 150),
            Title = "Montants rapides",
            Hint = "boutons de l'écran Recharge · 8 montants au maximum, triés automatiquement",
            Padding = new Padding(16, 44, 16, 16),
            Controls =
            {
                ModernUi.CreateCaption("Montants en DA, séparés par des virgules", 16, 52)
            }
        };

        var box = ModernUi.CreateField(out quickAmountsBox, 520, "500, 650, 1000, 1200, 1500, 2000");
        box.Location = new Point(16, 72);
        // The box shows the stored amounts in the store's own format; Save rewrites it later with
        // the parsed list.
        quickAmountsBox.Text = QuickAmountsStore.Format(QuickAmountsStore.Load());

        var defaults = ModernUi.CreateButton("VALEURS PAR DÉFAUT", 200, IconKind.Refresh);
        defaults.Location = new Point(548, 72);
        // Fills only the box; nothing is stored until Save.
        defaults.Click += (_, _) => quickAmountsBox.Text = QuickAmountsStore.Format(QuickAmountsStore.Defaults);

        card.Controls.Add(box);
        card.Controls.Add(defaults);

        return card;
    }

    private CardPanel BuildPortsCard()
    {
        var card = new CardPanel
        {
            Size = new Size(1100, 216),
            Title = "Ports et SIM",
            Hint = "les ports sont vérifiés au lancement de l'écran Recharge",
            Padding = new Padding(16, 44, 16, 16)
        };

        card.Controls.Add(ModernUi.CreateCaption("Port Mobilis", 16, 52));
        var mobilisBox = ModernUi.CreateField(out TextBox mobilis, 200, "COM4"); mobilisBox.Location = new Point(16, 72);
        bindings.Add(new Binding { Box = mobilis, Read = s => s.MobilisPort, Write = (s, v) => s.MobilisPort = v });

        card.Controls.Add(ModernUi.CreateCaption("Port Ooredoo", 232, 52));
        var ooredooBox = ModernUi.CreateField(out TextBox ooredoo, 200, "COM12"); ooredooBox.Location = new Point(232, 72);
        bindings.Add(new Binding { Box = ooredoo, Read = s => s.OoredooPort, Write = (s, v) => s.OoredooPort = v });

        card.Controls.Add(ModernUi.CreateCaption("Port Djezzy", 448, 52));
        var djezzyBox = ModernUi.CreateField(out TextBox djezzy, 200, "COM…"); djezzyBox.Location = new Point(448, 72);
        bindings.Add(new Binding { Box = djezzy, Read = s => s.DjezzyPort, Write = (s, v) => s.DjezzyPort = v });

        card.Controls.Add(ModernUi.CreateCaption("Code fournisseur Mobilis", 664, 52));
        var fournisseurBox = ModernUi.CreateCombo(out fournisseurCombo, 220);
        fournisseurBox.Location = new Point(664, 72);
        foreach (var (label, code) in UssdSettingsStore.MobilisFournisseurs)
        {
            // Each item is the code, a space, a dash and the label; LoadIntoFields and Save
            // recover the code as the text before the first space.
            fournisseurCombo.Items.Add($"{code} — {label}");
        }

        adbCheck = ModernUi.CreateCheckBox("Djezzy passe par un téléphone Android (ADB)", 16, 128);
        // The serial box can be used only while the ADB option is checked.
        adbCheck.CheckedChanged += (_, _) => adbSerialBox.Enabled = adbCheck.Checked;

        card.Controls.Add(ModernUi.CreateCaption("Numéro de série ADB (facultatif)", 16, 152));
        var serialBox = ModernUi.CreateField(out adbSerialBox, 320, "laisser vide pour le premier appareil");
        serialBox.Location = new Point(16, 172);
        bindings.Add(new Binding { Box = adbSerialBox, Read = s => s.DjezzyAdbDeviceSerial, Write = (s, v) => s.DjezzyAdbDeviceSerial = v });

        card.Controls.Add(mobilisBox);
        card.Controls.Add(ooredooBox);
        card.Controls.Add(djezzyBox);
        card.Controls.Add(fournisseurBox);
        card.Controls.Add(adbCheck);
        card.Controls.Add(serialBox);

        return card;
    }

    private void LoadIntoFields()
    {
        foreach (var binding in bindings)
        {
            // Null settings values show as empty text.
            binding.Box.Text = binding.Read(settings) ?? string.Empty;
        }

        string code = settings.MobilisFournisseurCode ?? string.Empty;
        var item = fournisseurCombo.Items.Cast<string>()
            .FirstOrDefault(value => value.StartsWith(code + " ", StringComparison.OrdinalIgnoreCase));
        if (item != null)
        {
            fournisseurCombo.SelectedItem = item;
        }
        else if (fournisseurCombo.Items.Count > 0)
        {
            fournisseurCombo.SelectedIndex = 0;
        }

        adbCheck.Checked = settings.DjezzyUseAdb;
        // Set explicitly because CheckedChanged does not fire when Checked already held the loaded
        // value.
        adbSerialBox.Enabled = adbCheck.Checked;
    }

    private void Save()
    {
        // Quick amounts are checked before anything is written, so an invalid list leaves the
        // settings object and all stores unchanged.
        if (!QuickAmountsStore.TryParse(quickAmountsBox.Text, out List<int> amounts, out string quickError))
        {
            AppMessage.Show(quickError, "Montants rapides", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            quickAmountsBox.Focus();
            return;
        }

        foreach (var binding in bindings)
        {
            // Values are trimmed before they are stored; an empty box stores an empty string, not
            // null.
            binding.Write(settings, (binding.Box.Text ?? string.Empty).Trim());
        }

        if (fournisseurCombo.SelectedItem is string selected)
        {
            // Takes the text before the first space, which is the code part of the item built in
            // BuildPortsCard.
            settings.MobilisFournisseurCode = selected.Split(' ')[0];
        }

        settings.DjezzyUseAdb = adbCheck.Checked;

        try
        {
            // Stores are written one after another; if one throws, the later ones are skipped, the
            // earlier writes stay on disk, and the error is shown below.
            UssdSettingsStore.Save(settings);
            QuickAmountsStore.Save(amounts);
            // Choosing the placeholder saves a null operator, and a blank signature falls back to
            // the default.
            PayerThanksSms.SaveSettings(new PayerSmsSettings
            {
                Enabled = payerSmsCheck.Checked,
                Operator = payerSmsOperator.SelectedIndex > 0 ? payerSmsOperator.SelectedItem as string : null,
                Signature = string.IsNullOrWhiteSpace(payerSmsSignature.Text) ? "TalvoRio" : payerSmsSignature.Text.Trim()
            });
            // Shows the amounts as the store parsed and formatted them.
            quickAmountsBox.Text = QuickAmountsStore.Format(amounts);
            StatusChanged?.Invoke(this, "Paramètres enregistrés");
            AppMessage.Show(
                "Paramètres enregistrés. L'écran Recharge les relit à sa prochaine ouverture, l'ancienne interface au prochain démarrage.",
                "Paramètres USSD", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception exception)
        {
            AppMessage.Show($"Enregistrement impossible : {exception.Message}", "Paramètres USSD",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Links one text box to a UssdSettings property through a getter and a setter, so every field
    /// is loaded and saved by the same loop.
    /// </summary>
    private sealed class Binding
    {
        public TextBox Box = default!;
        public Func<UssdSettings, string?> Read = default!;
        public Action<UssdSettings, string> Write = default!;
    }
}
