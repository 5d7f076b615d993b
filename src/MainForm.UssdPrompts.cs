/*
 * Builds and runs three modal dialogs in code: a free-text prompt, a yes/no check before a USSD
 * string is sent, and an editor for USSD templates, COM ports and ADB settings. Each one creates a
 * Form inside a using block, adds its controls, and wires AcceptButton and CancelButton so Enter
 * and Escape end the dialog. Each then calls ShowDialog and reads its controls only after it
 * returns. The form is still alive at that point and is disposed only when the method exits. The
 * partial class also releases the designer components container in its Dispose override.
 */
using System;
using System.Windows.Forms;

namespace FlexyUSSDWindows;

public partial class MainForm : Form
{
    /// <summary>
    /// Shows a modal text box and returns its trimmed text on OK, or null if the dialog is
    /// cancelled or closed. If OK is pressed on a blank box the result is an empty string, not
    /// null, so callers can tell a cancel apart from an empty answer.
    /// </summary>
    private static string? PromptForText(string title, string prompt, string defaultValue)
    {
        using var box = new Form
        {
            Width = 420,
            Height = 240,
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false
        };

        var label = new Label
        {
            Left = 12,
            Top = 12,
            Width = 380,
            Text = prompt
        };

        // AcceptsReturn keeps its default, so Enter in this multiline box clicks OK instead of
        // starting a new line.
        var input = new TextBox
        {
            Left = 12,
            Top = 34,
            Width = 380,
            Height = 120,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            Text = defaultValue
        };

        // Setting DialogResult on the button makes a click close the form with that result, so no
        // Click handler is needed.
        var ok = new Button { Text = "OK", Left = 236, Width = 75, Top = 164, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 317, Width = 75, Top = 164, DialogResult = DialogResult.Cancel };

        box.Controls.Add(label);
        box.Controls.Add(input);
        box.Controls.Add(ok);
        box.Controls.Add(cancel);
        box.AcceptButton = ok;
        box.CancelButton = cancel;

        return box.ShowDialog() == DialogResult.OK ? input.Text.Trim() : null;
    }

    /// <summary>
    /// Returns true only when the dialog ends with OK. Pressing Escape, clicking 2 = NO or closing
    /// the window all give false.
    /// </summary>
    private static bool ConfirmUssdSend(string ussd)
    {
        using var box = new Form
        {
            Width = 520,
            Height = 220,
            Text = "Confirm USSD Send",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false
        };

        var label = new Label
        {
            Left = 12,
            Top = 16,
            Width = 480,
            Height = 80,
            Text = $"USSD to send:\r\n{ussd}\r\n\r\nPress 1 = OK to continue, or 2 = NO to cancel."
        };

        // Because this button is the AcceptButton, pressing Enter confirms the send.
        var yes = new Button { Text = "1 = OK", Left = 320, Width = 80, Top = 120, DialogResult = DialogResult.OK };
        var no = new Button { Text = "2 = NO", Left = 410, Width = 80, Top = 120, DialogResult = DialogResult.Cancel };

        box.Controls.Add(label);
        box.Controls.Add(yes);
        box.Controls.Add(no);
        box.AcceptButton = yes;
        box.CancelButton = no;

        return box.ShowDialog() == DialogResult.OK;
    }

    /// <summary>
    /// Builds the settings dialog and, on Save, returns a new UssdSettings built from every field
    /// and from the current settings it does not show; the current object is only read.
    /// </summary>
    private static UssdSettings? PromptForUssdSettings(UssdSettings current)
    {
        using var box = new Form
        {
            Width = 760,
            Height = 900,
            Text = "Configure USSD Commands and COM Ports",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false
        };

        var prompt = new Label
        {
            Left = 12,
            Top = 12,
            Width = 720,
            Text = "Use placeholders: {phone}, {pin}, {amount}, {offer}, {fournisseur}"
        };

        // These labels must stay in the same order as the values array and as the boxes indices
        // read back at the end of the method. Index i of each array belongs to the same setting,
        // so swapping two entries would store a template under the wrong property.
        var labels = new[]
        {
            "Mobilis recharge",
            "Ooredoo recharge",
            "Djezzy recharge",
            "Djezzy facture",
            "Djezzy bonus",
            "Djezzy verification",
            "Djezzy activ",
            "Ooredoo offer",
            "Mobilis sold check",
            "Ooredoo sold check",
            "Djezzy sold check",
            "Mobilis activ"
        };
        var values = new[]
        {
            current.MobilisRechargeTemplate,
            current.OoredooRechargeTemplate,
            current.OperatorCRechargeTemplate,
            current.DjezzyFactureTemplate,
            current.DjezzyBonusTemplate,
            current.DjezzyVerificationTemplate,
            current.DjezzyActivTemplate,
            current.OoredooOfferTemplate,
            current.MobilisSoldTemplate,
            current.OoredooSoldTemplate,
            current.DjezzySoldTemplate,
            current.MobilisActivTemplate
        };

        // Each row moves down by 40 pixels. The twelve template rows take top from 40 up to 520,
        // so the fournisseur row sits at 520.
        var boxes = new TextBox[labels.Length];
        var top = 40;
        for (var i = 0; i < labels.Length; i++)
        {
            var label = new Label { Left = 12, Top = top + 3, Width = 160, Text = labels[i] };
            // A null template is shown as empty and is saved back as an empty string.
            var input = new TextBox { Left = 176, Top = top, Width = 556, Text = values[i] ?? string.Empty };
            box.Controls.Add(label);
            box.Controls.Add(input);
            boxes[i] = input;
            top += 40;
        }

        var fournisseurLabel = new Label { Left = 12, Top = top + 3, Width = 160, Text = "Mobilis fournisseur" };
        var fournisseurCombo = new ComboBox
        {
            Left = 176,
            Top = top,
            Width = 300,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // The combo entries are added in the same order as MobilisFournisseurs, so a combo index
        // is also an index into that array.
        foreach (var fournisseur in UssdSettingsStore.MobilisFournisseurs)
        {
            fournisseurCombo.Items.Add($"{fournisseur.Label} (Code {fournisseur.Value})");
        }

        // Matches the saved code against each entry's Value, ignoring case. FindIndex returns -1
        // when nothing matches, and that includes a null saved code.
        var selectedFournisseurIndex = Array.FindIndex(
            UssdSettingsStore.MobilisFournisseurs,
            f => string.Equals(f.Value, current.MobilisFournisseurCode, StringComparison.OrdinalIgnoreCase));
        // When no entry matches, the fourth entry is selected. The list therefore needs at least
        // four entries, or setting SelectedIndex throws.
        fournisseurCombo.SelectedIndex = selectedFournisseurIndex >= 0 ? selectedFournisseurIndex : 3;

        box.Controls.Add(fournisseurLabel);
        box.Controls.Add(fournisseurCombo);
        top += 40;

        var portLabels = new[] { "Mobilis COM port", "Ooredoo COM port", "Djezzy COM port" };
        var portValues = new[] { current.MobilisPort, current.OoredooPort, current.DjezzyPort };
        var portBoxes = new TextBox[portLabels.Length];
        for (var i = 0; i < portLabels.Length; i++)
        {
            var label = new Label { Left = 12, Top = top + 3, Width = 160, Text = portLabels[i] };
            // Upper casing makes typed port names come back upper case, so "com3" is saved as
            // "COM3"; a Linux port is a path such as /dev/ttyUSB0, whose case is kept.
            var input = new TextBox
            {
                Left = 176,
                Top = top,
                Width = 180,
                CharacterCasing = Environment.OSVersion.Platform == PlatformID.Unix ? CharacterCasing.Normal : CharacterCasing.Upper,
                Text = portValues[i] ?? string.Empty
            };
            box.Controls.Add(label);
            box.Controls.Add(input);
            portBoxes[i] = input;
            top += 40;
        }

        // Continuing the layout, the port rows take top from 560 to 680, the checkbox sits at 680,
        // and the next row starts 32 pixels lower at 712.
        var adbCheckBox = new CheckBox
        {
            Left = 176,
            Top = top,
            Width = 320,
            Text = "Use Android phone via ADB for DJEZZY",
            Checked = current.DjezzyUseAdb
        };
        box.Controls.Add(adbCheckBox);
        top += 32;

        var adbLabel = new Label { Left = 12, Top = top + 3, Width = 160, Text = "Djezzy ADB device ID" };
        var adbSerialBox = new TextBox
        {
            Left = 176,
            Top = top,
            Width = 300,
            Text = current.DjezzyAdbDeviceSerial ?? string.Empty
        };
        var detectAdbButton = new Button
        {
            Left = 486,
            Top = top - 1,
            Width = 110,
            Text = "Detect ADB"
        };
        // Passes the trimmed text already in the box to the lookup. On success it writes the
        // detected serial into the box and ticks the ADB checkbox. On failure it only shows the
        // returned message and leaves both fields unchanged. In either case nothing is stored
        // unless the dialog is later closed with Save.
        detectAdbButton.Click += (_, _) =>
        {
            if (AndroidAdbService.TryGetConnectedDevice(adbSerialBox.Text.Trim(), out var serial, out var message))
            {
                adbSerialBox.Text = serial;
                adbCheckBox.Checked = true;
                MessageBox.Show($"ADB phone detected: {serial}", "ADB", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show(message, "ADB", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        box.Controls.Add(adbLabel);
        box.Controls.Add(adbSerialBox);
        box.Controls.Add(detectAdbButton);
        top += 40;

        // After the ADB row, top is 752, which puts Save and Cancel well inside the fixed
        // 900-pixel form.
        var ok = new Button { Text = "Save", Left = 576, Width = 75, Top = top, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", Left = 657, Width = 75, Top = top, DialogResult = DialogResult.Cancel };

        box.Controls.Add(prompt);
        box.Controls.Add(ok);
        box.Controls.Add(cancel);
        box.AcceptButton = ok;
        box.CancelButton = cancel;

        // Cancel, Escape or closing the window returns null, and the caller's settings object is
        // left untouched.
        if (box.ShowDialog() != DialogResult.OK)
        {
            return null;
        }

        // The index is always valid here: it was set before the dialog opened, and a DropDownList
        // does not let the user clear the selection.
        var selectedFournisseurCode = UssdSettingsStore.MobilisFournisseurs[fournisseurCombo.SelectedIndex].Value;

        return new UssdSettings
        {
            MobilisRechargeTemplate = boxes[0].Text.Trim(),
            OoredooRechargeTemplate = boxes[1].Text.Trim(),
            OperatorCRechargeTemplate = boxes[2].Text.Trim(),
            DjezzyFactureTemplate = boxes[3].Text.Trim(),
            DjezzyBonusTemplate = boxes[4].Text.Trim(),
            DjezzyVerificationTemplate = boxes[5].Text.Trim(),
            DjezzyActivTemplate = boxes[6].Text.Trim(),
            OoredooOfferTemplate = boxes[7].Text.Trim(),
            MobilisSoldTemplate = boxes[8].Text.Trim(),
            OoredooSoldTemplate = boxes[9].Text.Trim(),
            DjezzySoldTemplate = boxes[10].Text.Trim(),
            MobilisActivTemplate = boxes[11].Text.Trim(),
            MobilisFournisseurCode = selectedFournisseurCode,
            MobilisPort = portBoxes[0].Text.Trim(),
            OoredooPort = portBoxes[1].Text.Trim(),
            DjezzyPort = portBoxes[2].Text.Trim(),
            DjezzyUseAdb = adbCheckBox.Checked,
            DjezzyAdbDeviceSerial = adbSerialBox.Text.Trim(),
            // Settings this dialog does not show are kept as they are.
            OoredooTransactionsTemplate = current.OoredooTransactionsTemplate,
            MobilisSupplierCredit = current.MobilisSupplierCredit,
            OoredooSupplierCredit = current.OoredooSupplierCredit,
            DjezzySupplierCredit = current.DjezzySupplierCredit,
            ApiOrderPays = current.ApiOrderPays,
            ApiOrderWilaya = current.ApiOrderWilaya,
            ApiOrderPartnerCode = current.ApiOrderPartnerCode,
            ApiOrderUsername = current.ApiOrderUsername,
            ApiOrderPassword = current.ApiOrderPassword
        };
    }

    /// <summary>
    /// The components container is disposed only on an explicit Dispose call (disposing is true)
    /// and only when it exists. The base class cleanup runs in every case.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }
}
