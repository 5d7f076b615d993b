/*
 * Shows and edits the shared USSD settings: one text box per template, port and device serial, a
 * supplier combo, a checkbox, and a quick-amounts field. The constructor loads settings from
 * UssdSettingsStore, builds the cards, then copies values into the controls. Each text box is tied
 * to one settings property through a Binding; LoadIntoFields reads through these and Save writes
 * through them. Quick amounts sit outside the bindings and go through QuickAmountsStore. Save
 * validates the amounts, writes the settings and then the amounts, and reports through
 * StatusChanged.
 */
using System.Drawing;
using System.Windows.Forms;
using FlexyUSSDWindows.Core;

namespace FlexyUSSDWindows.Modern;

internal class ParametresView : UserControl
{
    /// <summary>
    /// Filled by the Build*Card methods in layout order and walked by LoadIntoFields (settings to
    /// box) and Save (box to settings).
    /// </summary>
    private readonly List<Binding> bindings = [];
    /// <summary>
    /// Edited in place by Save; the reset button replaces it with a fresh load, which drops unsaved
    /// edits.
    /// </summary>
    private UssdSettings settings;
    private ComboBox fournisseurCombo;
    private CheckBox adbCheck;
    private TextBox adbSerialBox;
    private TextBox quickAmountsBox;

    /// <summary>Transmet un message d'état à la coque.</summary>
    public event EventHandler<string> StatusChanged;

    public ParametresView()
    {
        Dock = DockStyle.Fill;
        BackColor = ModernTheme.PageBackground;
        Padding = new Padding(24);
        Font = ModernTheme.Body;
        AutoScroll = true;

        // LoadIntoFields must follow BuildLayout, because the bindings, fournisseurCombo and
        // adbCheck only exist once the cards are built.
        settings = UssdSettingsStore.Load();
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
        // Cards stack vertically with 20 px gaps. Templates sit at 60, so ports land at 60 + 516 +
        // 20 = 596, quick amounts at 596 + 216 + 20 = 832, and the buttons at 832 + 150 + 20 =
        // 1002.
        templates.Location = new Point(0, 60);

        var ports = BuildPortsCard();
        ports.Location = new Point(0, 60 + templates.Height + 20);

        var quick = BuildQuickAmountsCard();
        quick.Location = new Point(0, ports.Bottom + 20);

        var save = ModernUi.CreateButton("ENREGISTRER LES PARAMÈTRES", 300, IconKind.Check, filled: true);
        save.Location = new Point(0, quick.Bottom + 20);
        save.Click += (_, _) => Save();

        var reset = ModernUi.CreateButton("ANNULER LES MODIFICATIONS", 260, IconKind.Refresh);
        // 312 is the 300 px save button plus a 12 px gap.
        reset.Location = new Point(312, quick.Bottom + 20);
        reset.Click += (_, _) =>
        {
            // LoadIntoFields leaves the quick-amounts box alone, so it is refilled separately on
            // the next line.
            settings = UssdSettingsStore.Load();
            LoadIntoFields();
            quickAmountsBox.Text = QuickAmountsStore.Format(QuickAmountsStore.Load());
            StatusChanged?.Invoke(this, "Paramètres rechargés depuis le disque");
        };

        Controls.Add(notice);
        Controls.Add(templates);
        Controls.Add(ports);
        Controls.Add(quick);
        Controls.Add(save);
        Controls.Add(reset);
        Resize += (_, _) =>
        {
            // Leaves 24 px for the right padding and keeps at least 760 px, so a 1000 px client
            // gives 976 and a 700 px client gives 760. AutoScroll then shows a horizontal
            // scrollbar.
            int width = Math.Max(760, ClientSize.Width - 24);
            notice.Width = width;
            templates.Width = width;
            ports.Width = width;
            quick.Width = width;
        };
    }

    private CardPanel BuildQuickAmountsCard()
    {
        var card = new CardPanel
        {
            Size = new Size(1100, 150),
            Title = "Montants rapides",
            Hint = "boutons de l'écran Recharge · 8 montants au maximum, triés automatiquement",
            Padding = new Padding(16, 44, 16, 16),
            Controls = { ModernUi.CreateCaption("Montants en DA, séparés par des virgules", 16, 52) },
        };
        // Not part of bindings. Its text is parsed by QuickAmountsStore only on Save.
        var field = ModernUi.CreateField(out quickAmountsBox, 520, "500, 650, 1000, 1200, 1500, 2000");
        field.Location = new Point(16, 72);
        quickAmountsBox.Text = QuickAmountsStore.Format(QuickAmountsStore.Load());
        var reset = ModernUi.CreateButton("VALEURS PAR DÉFAUT", 200, IconKind.Refresh, height: 38);
        reset.Location = new Point(548, 72);
        // Fills the box with the defaults without saving them; nothing is stored until Save runs.
        reset.Click += (_, _) => quickAmountsBox.Text = QuickAmountsStore.Format(QuickAmountsStore.Defaults);
        card.Controls.Add(field);
        card.Controls.Add(reset);
        return card;
    }

    private CardPanel BuildTemplatesCard()
    {
        var card = new CardPanel
        {
            Size = new Size(1100, 516),
            Title = "Gabarits USSD",
            Hint = "{phone} {pin} {amount} {offer} {fournisseur} sont remplacés à l'envoi",
            Padding = new Padding(16, 44, 16, 16),
        };

        // Each tuple pairs a caption with a getter and setter on UssdSettings, so the loop below
        // can build any number of fields without per-row code.
        var rows = new (string Caption, Func<UssdSettings, string> Read, Action<UssdSettings, string> Write)[]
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
            ("Djezzy — activation", s => s.DjezzyActivTemplate, (s, v) => s.DjezzyActivTemplate = v),
        };

        var fields = new List<Control>();
        for (int index = 0; index < rows.Length; index++)
        {
            var row = rows[index];
            int column = index % 2;
            int line = index / 2;
            int x = 16 + column * 540;
            int y = 52 + line * 64;
            card.Controls.Add(ModernUi.CreateCaption(row.Caption, x, y));
            var field = ModernUi.CreateField(out var box, 520, string.Empty, 38, ModernTheme.Mono);
            field.Location = new Point(x, y + 20);
            card.Controls.Add(field);
            fields.Add(field);
            bindings.Add(new Binding { Box = box, Read = row.Read, Write = row.Write });
        }

        // Ajuste la largeur des deux colonnes à chaque redimensionnement de la carte.
        card.Resize += (_, _) =>
        {
            // Removes the 16 px padding on each side and the 20 px gutter, then halves the rest. A
            // 1100 px card gives 524 px fields, with the second column at 560.
            int width = (card.Width - 32 - 20) / 2;
            for (int index = 0; index < fields.Count; index++)
            {
                int column = index % 2;
                fields[index].Width = width;
                fields[index].Left = 16 + column * (width + 20);
                // Pairs the index-th Label child with the index-th field in insertion order. When
                // there are fewer labels, this yields null and the caption stays where it was.
                var caption = card.Controls.OfType<Label>().ElementAtOrDefault(index);
                if (caption != null) caption.Left = 16 + column * (width + 20);
            }
        };
        return card;
    }

    private CardPanel BuildPortsCard()
    {
        var card = new CardPanel
        {
            Size = new Size(1100, 216),
            Title = "Ports et SIM",
            Hint = "les ports sont vérifiés au lancement de l'écran Recharge",
            Padding = new Padding(16, 44, 16, 16),
        };

        card.Controls.Add(ModernUi.CreateCaption("Port Mobilis", 16, 52));
        var mobilisField = ModernUi.CreateField(out var mobilis, 200, "COM4");
        mobilisField.Location = new Point(16, 72);
        bindings.Add(new Binding { Box = mobilis, Read = s => s.MobilisPort, Write = (s, v) => s.MobilisPort = v });

        card.Controls.Add(ModernUi.CreateCaption("Port Ooredoo", 232, 52));
        var ooredooField = ModernUi.CreateField(out var ooredoo, 200, "COM12");
        ooredooField.Location = new Point(232, 72);
        bindings.Add(new Binding { Box = ooredoo, Read = s => s.OoredooPort, Write = (s, v) => s.OoredooPort = v });

        card.Controls.Add(ModernUi.CreateCaption("Port Djezzy", 448, 52));
        var djezzyField = ModernUi.CreateField(out var djezzy, 200, "COM…");
        djezzyField.Location = new Point(448, 72);
        bindings.Add(new Binding { Box = djezzy, Read = s => s.DjezzyPort, Write = (s, v) => s.DjezzyPort = v });

        card.Controls.Add(ModernUi.CreateCaption("Code fournisseur Mobilis", 664, 52));
        var fournisseurField = ModernUi.CreateCombo(out fournisseurCombo, 220, 38);
        fournisseurField.Location = new Point(664, 72);
        foreach (var (label, code) in UssdSettingsStore.MobilisFournisseurs)
            fournisseurCombo.Items.Add($"{code} — {label}");

        adbCheck = ModernUi.CreateCheckBox("Djezzy passe par un téléphone Android (ADB)", 16, 128);
        // Only enabled while the checkbox is ticked.
        adbCheck.CheckedChanged += (_, _) => adbSerialBox.Enabled = adbCheck.Checked;
        card.Controls.Add(ModernUi.CreateCaption("Numéro de série ADB (facultatif)", 16, 152));
        var adbField = ModernUi.CreateField(out adbSerialBox, 320, "laisser vide pour le premier appareil");
        adbField.Location = new Point(16, 172);
        bindings.Add(new Binding { Box = adbSerialBox, Read = s => s.DjezzyAdbDeviceSerial, Write = (s, v) => s.DjezzyAdbDeviceSerial = v });

        card.Controls.Add(mobilisField);
        card.Controls.Add(ooredooField);
        card.Controls.Add(djezzyField);
        card.Controls.Add(fournisseurField);
        card.Controls.Add(adbCheck);
        card.Controls.Add(adbField);

        return card;
    }

    private void LoadIntoFields()
    {
        foreach (var binding in bindings)
            binding.Box.Text = binding.Read(settings) ?? string.Empty;

        var code = settings.MobilisFournisseurCode ?? string.Empty;
        var match = fournisseurCombo.Items.Cast<string>()
            .FirstOrDefault(item => item.StartsWith(code + " ", StringComparison.OrdinalIgnoreCase));
        if (match != null) fournisseurCombo.SelectedItem = match;
        else if (fournisseurCombo.Items.Count > 0) fournisseurCombo.SelectedIndex = 0;

        adbCheck.Checked = settings.DjezzyUseAdb;
        // Set directly because assigning Checked its current value raises no CheckedChanged, which
        // would leave Enabled out of step.
        adbSerialBox.Enabled = adbCheck.Checked;
    }

    private void Save()
    {
        // Validé avant toute écriture : un format invalide n'acquitte rien et ne touche pas
        // au disque.
        if (!QuickAmountsStore.TryParse(quickAmountsBox.Text, out var amounts, out string error))
        {
            MessageBox.Show(error, "Montants rapides", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            quickAmountsBox.Focus();
            return;
        }

        foreach (var binding in bindings)
            binding.Write(settings, (binding.Box.Text ?? string.Empty).Trim());

        if (fournisseurCombo.SelectedItem is string chosen)
        {
            // Takes the code back out of the "code — label" text. A combo with no selection leaves
            // the stored code unchanged.
            settings.MobilisFournisseurCode = chosen.Split(' ').FirstOrDefault() ?? settings.MobilisFournisseurCode;
        }

        settings.DjezzyUseAdb = adbCheck.Checked;

        try
        {
            // Settings are written before the amounts. If the amounts write throws, the settings
            // file has already been updated.
            UssdSettingsStore.Save(settings);
            QuickAmountsStore.Save(amounts);
            // Shows the amounts in the form Format produces, so the box matches what was stored.
            quickAmountsBox.Text = QuickAmountsStore.Format(amounts);
            StatusChanged?.Invoke(this, "Paramètres enregistrés");
            MessageBox.Show(
                "Paramètres enregistrés. L'écran Recharge les relit à sa prochaine ouverture, l'ancienne interface au prochain démarrage.",
                "Paramètres USSD", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Enregistrement impossible : " + ex.Message, "Paramètres USSD", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Holds one text box and the property it edits; read and written only through the shared
    /// settings instance.
    /// </summary>
    private sealed class Binding
    {
        public TextBox Box;
        public Func<UssdSettings, string> Read;
        public Action<UssdSettings, string> Write;
    }
}
