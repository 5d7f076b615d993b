/*
 * Reads a multi-page USSD offer menu through UssdGateway on a named port and builds two Windows
 * Forms dialogs for choosing an offer. FetchMenusAsync dials the root code and keeps sending "0"
 * to collect pages. HasMorePages and ParseOptions turn each page into numbered options, and each
 * option becomes a button in the menus dialog. A click replays a fresh session through
 * SendOfferFromMenuAsync: root code, one "0" per earlier page, the option number, then "1". The
 * activation dialog instead shows the fixed Categories catalogue and passes the chosen number and
 * label to a caller callback. Both dialogs disable every offer button while a send is running and
 * restore them in a finally block.
 */
using System.Text.RegularExpressions;

namespace FlexyUSSDWindows.Modern;

/// <summary>
/// Offres opérateur Ooredoo : pagination du menu *585# (règle « 0 = Plus »)
/// et activation d'offres par numéro.
/// </summary>
internal static class OoredooOffers
{
    /// <summary>
    /// Cap on the total number of pages FetchMenusAsync keeps, counting the three it always
    /// fetches.
    /// </summary>
    private const int MaxPages = 5;

    /// <summary>
    /// The phone number and PIN are inserted as given, with no check, so phone 123 and PIN 99 give
    /// "*585*123*99#".
    /// </summary>
    public static string BuildRootUssd(string phoneNumber, string pin) => $"*585*{phoneNumber}*{pin}#";

    public static async Task<List<string>> FetchMenusAsync(string portName, string rootUssd)
    {
        // The root reply and two "0" replies are always requested, whatever the pages say, so the
        // list has at least three entries. The awaits run in order because each reply continues
        // the same USSD session.
        var menus = new List<string>
        {
            await UssdGateway.SendMenuCommandAsync(portName, rootUssd),
            await UssdGateway.SendMenuCommandAsync(portName, "0"),
            await UssdGateway.SendMenuCommandAsync(portName, "0")
        };

        // Only the newest page is tested. With MaxPages at 5, this loop adds at most two more "0"
        // requests.
        while (menus.Count < MaxPages && HasMorePages(menus[^1]))
        {
            menus.Add(await UssdGateway.SendMenuCommandAsync(portName, "0"));
        }

        return menus;
    }

    /// <summary>
    /// This is a loose text test: it is true when the cleaned reply contains "plus" in any case and
    /// a '0' anywhere. The 0 need not sit next to "plus", so a price such as 1000 also satisfies
    /// it.
    /// </summary>
    public static bool HasMorePages(string response)
    {
        // A null cleaned reply becomes empty, so the result is false.
        var cleaned = UssdGateway.CleanResponse(response) ?? string.Empty;

        return cleaned.Contains("plus", StringComparison.OrdinalIgnoreCase)
               && cleaned.Contains("0", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the recognised options in the order they appear on the page. Lines that do not match
    /// are dropped quietly.
    /// </summary>
    public static List<(string Code, string Label)> ParseOptions(string response)
    {
        var options = new List<(string Code, string Label)>();
        var cleaned = UssdGateway.CleanResponse(response) ?? string.Empty;

        foreach (var line in cleaned.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // The code is one to three digits followed by '-', '.' or ':'. For example, "12 -
            // Classic 1000" gives code "12" and label "Classic 1000", while a line starting with
            // four digits does not match.
            var match = Regex.Match(line.Trim(), @"^(?<code>\d{1,3})\s*[-.:]\s*(?<label>.+)$");

            if (!match.Success)
            {
                continue;
            }

            var code = match.Groups["code"].Value;
            var label = match.Groups["label"].Value.Trim();

            // Codes made only of zeros ("0", "00", "000") are navigation, so they never become
            // buttons.
            if (code.All(c => c == '0'))
            {
                continue; // "0 = Plus" : navigation, ce n'est pas une offre
            }

            if (!string.IsNullOrWhiteSpace(label))
            {
                options.Add((code, label));
            }
        }

        return options;
    }

    /// <summary>
    /// Ramène une ligne du menu Ooredoo au montant réellement transaction.
    /// Exemple : « 1-Classic 1000 8DA fr durée 4J pour 3G 4G 5G » devient « 8 ».
    /// </summary>
    public static string ExtractTransactionAmount(string offerLabel)
    {
        // Null, empty and blank labels are returned unchanged.
        if (string.IsNullOrWhiteSpace(offerLabel))
        {
            return offerLabel;
        }

        // Montant retenu : dernière valeur suivie de DA ou DZD.
        var matches = Regex.Matches(
            offerLabel,
            @"(?<amount>\d+(?:[.,]\d+)?)\s*(?:DA|DZD)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // When there are several DA amounts, the last one wins: "500 x6 — 2500 DA" gives "2500".
        // In the summary example, "1000 8DA" yields only 8, because 1000 is followed by a digit,
        // not DA.
        if (matches.Count > 0)
        {
            // A decimal comma becomes a dot, so "1,5 DA" gives "1.5".
            return matches[matches.Count - 1].Groups["amount"].Value.Replace(',', '.');
        }

        // Used only when no DA/DZD amount exists. It takes the first number after a range keyword,
        // and \D* skips non-digits in between. So "Classic 1000 4J" gives "1000"; with no keyword,
        // the whole label comes back.
        var fallback = Regex.Match(offerLabel, @"(?:CLASSIC|OOREDOO|DIMA|GOLD|HADRA|MAXY|SMART|FORFAIT)\D*(?<amount>\d+(?:[.,]\d+)?)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        return fallback.Success ? fallback.Groups["amount"].Value.Replace(',', '.') : offerLabel;
    }

    /// <summary>
    /// Relance le menu, valide une option d'une page, puis confirme par « 1 ».
    /// </summary>
    public static async Task<string> SendOfferFromMenuAsync(string portName, string rootUssd, int pageIndex, string optionCode)
    {
        // Every activation starts a new session from the root code, because the menu position
        // cannot be reused. pageIndex is zero-based: pageIndex 2 with option "5" sends the root
        // code, "0", "0", "5", "1".
        var replies = new List<string>
        {
            await UssdGateway.SendMenuCommandAsync(portName, rootUssd)
        };

        for (var page = 0; page < pageIndex; page++)
        {
            replies.Add(await UssdGateway.SendMenuCommandAsync(portName, "0"));
        }

        replies.Add(await UssdGateway.SendMenuCommandAsync(portName, optionCode));
        replies.Add(await UssdGateway.SendMenuCommandAsync(portName, "1"));

        // Replies are joined in send order, separated by blank lines, so the caller sees the whole
        // exchange.
        return string.Join(Environment.NewLine + Environment.NewLine, replies);
    }

    /// <summary>
    /// Passed to the onOffer callback: the offer label, a readable path of the steps sent, and the
    /// combined reply text.
    /// </summary>
    public sealed class OfferRequest
    {
        public string Label;
        public string Ussd;
        public string Response;
    }

    /// <summary>
    /// Modal; the using declaration disposes the form once ShowDialog returns.
    /// </summary>
    public static void ShowMenusDialog(
        IWin32Window owner,
        string portName,
        string rootUssd,
        IReadOnlyList<string> menus,
        Func<OfferRequest, Task> onOffer,
        Func<string, Task<bool>>? beforeSend = null)
    {
        using var form = CreateMenusForm(
            portName,
            rootUssd,
            menus,
            onOffer,
            beforeSend);

        form.ShowDialog(owner);
    }

    /// <summary>
    /// Builds the form without showing it, so disposal belongs to the caller. Each menu page
    /// becomes a card in a three-column grid.
    /// </summary>
    internal static Form CreateMenusForm(
        string portName,
        string rootUssd,
        IReadOnlyList<string> menus,
        Func<OfferRequest, Task> onOffer,
        Func<string, Task<bool>>? beforeSend = null)
    {
        var form = new Form
        {
            Text = "OOREDOO *585# — offres de l'opérateur",
            ClientSize = new Size(1180, 700),
            MinimumSize = new Size(940, 600),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            ShowIcon = false,
            BackColor = ModernTheme.PageBackground,
            Font = ModernTheme.Body
        };

        var status = ModernUi.CreateNotice(
            "Choisissez une offre : l'application relance le menu, sélectionne son numéro puis confirme par 1.",
            1140,
            ModernTheme.AccentSoft,
            ModernTheme.AccentSoftBorder,
            ModernTheme.AccentDark,
            IconKind.Alert);
        status.Location = new Point(16, 14);

        // One row for up to three pages and two rows otherwise; with MaxPages at 5, fetched pages
        // fit a 3 × 2 grid.
        var pagesHost = new TableLayoutPanel
        {
            Location = new Point(16, 70),
            Size = new Size(1148, 612),
            ColumnCount = 3,
            RowCount = menus.Count > 3 ? 2 : 1
        };
        for (var column = 0; column < 3; column++)
        {
            pagesHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3));
        }
        for (var row = 0; row < pagesHost.RowCount; row++)
        {
            pagesHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / pagesHost.RowCount));
        }

        var offerButtons = new List<FlatActionButton>();

        for (var pageIndex = 0; pageIndex < menus.Count; pageIndex++)
        {
            // A per-iteration copy, so each button's closure keeps its own page index.
            var page = pageIndex;
            var options = ParseOptions(menus[pageIndex]);
            var card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 16, 16),
                Title = $"Menu {pageIndex + 1}",
                Hint = HasMorePages(menus[pageIndex]) ? "0 = Plus" : $"{options.Count} offre(s)",
                Padding = new Padding(12, 44, 12, 12)
            };

            // When nothing parses, the cleaned raw reply is shown so the user can still read the
            // page.
            if (options.Count == 0)
            {
                var raw = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    BorderStyle = BorderStyle.None,
                    Font = ModernTheme.Small,
                    BackColor = ModernTheme.Surface,
                    ForeColor = ModernTheme.TextSecondary,
                    Text = "Aucune offre détectée sur cette page." + Environment.NewLine + Environment.NewLine + (UssdGateway.CleanResponse(menus[pageIndex]) ?? string.Empty)
                };
                card.Controls.Add(raw);
            }
            else
            {
                // One fixed 40 px row per option plus a final percentage row that takes up the
                // leftover height and keeps the buttons packed at the top.
                var container = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = options.Count + 1,
                    AutoScroll = true
                };
                container.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

                foreach (var option in options)
                {
                    container.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));

                    var button = new FlatActionButton
                    {
                        Text = option.Code + " · " + option.Label,
                        Dock = DockStyle.Fill,
                        Margin = new Padding(0, 0, 0, 6),
                        Height = 34,
                        Accented = ModernTheme.Ooredoo,
                        Uppercase = false,
                        Font = ModernTheme.Small
                    };
                    // The lambda captures the page copy and this option, so the click replays
                    // exactly that page and code.
                    button.Click += async (_, _) => await SendAndReportAsync(page, option.Code, option.Label);
                    offerButtons.Add(button);
                    container.Controls.Add(button);
                }

                container.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                card.Controls.Add(container);
            }

            // Cards fill left to right: page index 4 lands in column 1, row 1.
            pagesHost.Controls.Add(card, pageIndex % 3, pageIndex / 3);
        }

        // This local function is declared after the loop but can still be called from the click
        // lambdas; it shares form and offerButtons with them. If beforeSend returns false, nothing
        // is sent and no button is disabled.
        async Task SendAndReportAsync(int pageIndex, string code, string label)
        {
            if (beforeSend != null && !await beforeSend(label))
            {
                return;
            }

            // All buttons on every page are disabled, so a second click cannot start an
            // overlapping session on the same port.
            foreach (var button in offerButtons)
            {
                button.Enabled = false;
            }

            try
            {
                form.Cursor = Cursors.AppStarting;
                var response = await SendOfferFromMenuAsync(portName, rootUssd, pageIndex, code);

                if (onOffer != null)
                {
                    // Ussd here is a readable path, not a dialable code: page index 1 and code 4
                    // give "root → menu 2 → 4 → 1".
                    await onOffer(new OfferRequest
                    {
                        Label = label,
                        Ussd = $"{rootUssd} → menu {pageIndex + 1} → {code} → 1",
                        Response = response
                    });
                }
            }
            catch (Exception exception)
            {
                // Failures from the send or from onOffer show a message box, and the dialog stays
                // open for another try.
                MessageBox.Show("Échec de l'offre " + code + " : " + exception.Message, "OOREDOO", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after both success and failure, so the buttons always come back.
                form.Cursor = Cursors.Default;

                foreach (var button in offerButtons)
                {
                    button.Enabled = true;
                }
            }
        }

        var close = ModernUi.CreateButton("FERMER", 140, height: 38);
        close.Click += (_, _) => form.Close();

        form.Controls.Add(status);
        form.Controls.Add(pagesHost);
        form.Controls.Add(close);

        // Keeps 70 px at the top for the notice and 60 px at the bottom, with the close button 10
        // px below the grid.
        form.Resize += (_, _) =>
        {
            status.Width = form.ClientSize.Width - 32;
            pagesHost.Width = form.ClientSize.Width - 32;
            pagesHost.Height = form.ClientSize.Height - 70 - 60;
            close.Location = new Point(form.ClientSize.Width - close.Width - 16, pagesHost.Bottom + 10);
        };

        // Initial placement; Resize only fires when the size later changes.
        close.Location = new Point(form.ClientSize.Width - close.Width - 16, pagesHost.Bottom + 10);

        return form;
    }

    /// <summary>
    /// Catalogue des offres d'activation, rangées par gamme : classic, 500, dima, gold.
    /// </summary>
    private static readonly (string Title, (string Label, int? Code)[] Offers)[] Categories =
    {
        ("OOREDOO CLASSIC", new (string, int?)[]
        {
            ("Classic 1000", 18), ("Classic 2000", 19),
            ("Maxy Hadra 1000", 15)
        }),
        ("OOREDOO 500", new (string, int?)[]
        {
            ("Ooredoo 500", 39), ("Ooredoo 1000", 8), ("Ooredoo 1500", 10),
            ("Ooredoo 2000", 9), ("Ooredoo 2500", 32),
            ("500 x6 — 2500 DA", 40), ("500 x9 — 3500 DA", 41), ("500 x12 — 4500 DA", 42),
            ("Offre libre", null)
        }),
        ("OOREDOO DIMA", new (string, int?)[]
        {
            ("Dima 1200", 8), ("Dima 1500", 10), ("Dima 2000", 9), ("Dima 2500", 17),
            ("Dima 500 (15J)", 27), ("Dima 750 (14J)", 1)
        }),
        ("OOREDOO GOLD", new (string, int?)[]
        {
            ("Gold 1000", 8), ("Gold 1500", 10), ("Gold 2000", 9), ("Gold 2500", 32)
        })
    };

    /// <summary>
    /// The callback receives the offer number and label. Returning true closes the dialog with OK;
    /// false leaves it open.
    /// </summary>
    public static void ShowActivDialog(IWin32Window owner, Func<string, string, Task<bool>> onOffer)
    {
        using var form = CreateActivForm(onOffer);
        form.ShowDialog(owner);
    }

    /// <summary>
    /// The four catalogue categories are laid out in a 2 × 2 grid of cards.
    /// </summary>
    internal static Form CreateActivForm(Func<string, string, Task<bool>> onOffer)
    {
        var form = new Form
        {
            Text = "OOREDOO ACTIV",
            ClientSize = new Size(940, 700),
            MinimumSize = new Size(860, 640),
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            ShowIcon = false,
            BackColor = ModernTheme.PageBackground,
            Font = ModernTheme.Body
        };

        var header = ModernUi.CreateText("OOREDOO ACTIV", 0, 16, 940, ModernTheme.ScreenTitle, ModernTheme.Ooredoo);
        header.TextAlign = ContentAlignment.MiddleCenter;
        header.Height = 34;

        var hint = ModernUi.CreateText(
            "Le numéro d'offre est envoyé avec le gabarit Ooredoo, sur le numéro saisi dans l'écran Recharge.",
            0, 50, 940, ModernTheme.Small, ModernTheme.TextSecondary);
        hint.TextAlign = ContentAlignment.MiddleCenter;

        var host = new TableLayoutPanel
        {
            Location = new Point(16, 80),
            Size = new Size(908, 520),
            ColumnCount = 2,
            RowCount = 2
        };
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        host.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        host.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

        var allButtons = new List<FlatActionButton>();

        for (var index = 0; index < Categories.Length; index++)
        {
            var category = Categories[index];
            // More than six offers use three columns, and rows use ceiling division. For example,
            // 9 offers give 3 × 3, 6 give 2 × 3 and 3 give 2 × 2.
            var columns = category.Offers.Length > 6 ? 3 : 2;
            var rows = (category.Offers.Length + columns - 1) / columns;

            var card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 16, 16),
                Title = category.Title,
                Hint = $"{category.Offers.Length} offre(s)",
                Padding = new Padding(12, 44, 12, 12)
            };

            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = columns,
                RowCount = rows
            };
            for (var column = 0; column < columns; column++)
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            }
            for (var row = 0; row < rows; row++)
            {
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            }
            // A trailing percentage row absorbs the spare height, so the 46 px button rows stay at
            // the top.
            grid.RowCount = rows + 1;
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            for (var position = 0; position < category.Offers.Length; position++)
            {
                var offer = category.Offers[position];
                // A null code marks the free-entry offer; it gets a different accent, and a click
                // asks for the number.
                var free = !offer.Code.HasValue;

                var button = new FlatActionButton
                {
                    Text = offer.Label,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(3),
                    Accented = free ? ModernTheme.Accent : ModernTheme.Ooredoo,
                    Uppercase = false,
                    Font = ModernTheme.SmallStrong
                };

                button.Click += async (_, _) =>
                {
                    // For the free entry, the typed number replaces the null code and the label
                    // becomes, for example, "Offre libre 27".
                    var code = offer.Code?.ToString();
                    var label = offer.Label;

                    if (code is null)
                    {
                        code = PromptFreeOffer(form);

                        // Cancelling the prompt returns before any button is disabled or any
                        // callback runs.
                        if (code is null)
                        {
                            return;
                        }

                        label = "Offre libre " + code;
                    }

                    foreach (var other in allButtons)
                    {
                        other.Enabled = false;
                    }

                    try
                    {
                        form.Cursor = Cursors.AppStarting;

                        // Unlike the menus dialog, exceptions are not caught here; the finally
                        // block still restores the cursor and the buttons.
                        if (onOffer != null && await onOffer(code, label))
                        {
                            form.DialogResult = DialogResult.OK;
                            form.Close();
                        }
                    }
                    finally
                    {
                        form.Cursor = Cursors.Default;

                        foreach (var other in allButtons)
                        {
                            other.Enabled = true;
                        }
                    }
                };

                allButtons.Add(button);
                grid.Controls.Add(button, position % columns, position / columns);
            }

            card.Controls.Add(grid);
            // Categories 0 to 3 go to (0,0), (1,0), (0,1), (1,1) in column, row order.
            host.Controls.Add(card, index % 2, index / 2);
        }

        var close = ModernUi.CreateButton("FERMER", 140, height: 38);
        close.Click += (_, _) => form.Close();

        form.Controls.Add(header);
        form.Controls.Add(hint);
        form.Controls.Add(host);
        form.Controls.Add(close);

        form.Resize += (_, _) =>
        {
            header.Width = form.ClientSize.Width;
            hint.Width = form.ClientSize.Width;
            host.Width = form.ClientSize.Width - 32;
            // Same scheme as the menus form, but with 80 px reserved above for the header and
            // hint.
            host.Height = form.ClientSize.Height - 80 - 60;
            close.Location = new Point(form.ClientSize.Width - close.Width - 16, host.Bottom + 10);
        };

        close.Location = new Point(form.ClientSize.Width - close.Width - 16, host.Bottom + 10);

        return form;
    }

    /// <summary>
    /// Returns the trimmed digits, or null when the prompt is cancelled or closed.
    /// </summary>
    private static string? PromptFreeOffer(IWin32Window owner)
    {
        using var form = new Form
        {
            Text = "Offre libre",
            ClientSize = new Size(360, 180),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
            BackColor = ModernTheme.Surface,
            Font = ModernTheme.Body
        };

        form.Controls.Add(ModernUi.CreateCaption("Numéro de l'offre à activer", 20, 20));

        // CreateField hands back the editable control through box, while fieldBox is what gets
        // positioned and added to the form.
        var fieldBox = ModernUi.CreateField(out var box, 320, "ex. 27", 42, ModernTheme.Input);
        fieldBox.Location = new Point(20, 44);

        form.Controls.Add(fieldBox);

        var ok = ModernUi.CreateButton("CONTINUER", 160, height: 40);
        ok.Location = new Point(180, 114);

        var cancel = ModernUi.CreateButton("ANNULER", 130, IconKind.None, false, height: 40);
        cancel.Location = new Point(20, 114);

        ok.Click += (_, _) =>
        {
            // The trimmed text must be all digits: " 27 " passes, while "27a" or an empty field
            // shows a warning and keeps the prompt open.
            if (!Regex.IsMatch((box.Text ?? string.Empty).Trim(), @"^\d+$"))
            {
                MessageBox.Show("Le numéro de l'offre doit contenir uniquement des chiffres.", "Offre libre", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            form.DialogResult = DialogResult.OK;
            form.Close();
        };

        cancel.Click += (_, _) =>
        {
            form.DialogResult = DialogResult.Cancel;
            form.Close();
        };

        form.Controls.Add(ok);
        form.Controls.Add(cancel);
        // Enter runs the same validation as the button, and Escape cancels.
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        // The text is read after ShowDialog returns, while the using form is still alive, and
        // trimmed again to match the validated value.
        return form.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim() : null;
    }
}
