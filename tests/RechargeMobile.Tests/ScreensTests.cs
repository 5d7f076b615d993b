namespace FlexyUSSDWindows.Tests;

using System.Reflection;
using System.Runtime.ExceptionServices;
using FlexyUSSDWindows.Modern;

/// <summary>
/// Runs the Modern screens as a clerk would: the screen lives in a shown form on a UI thread, its
/// buttons are clicked, and every dialog it opens is answered from a timer.
/// </summary>
internal static class Screens
{
    /// <summary>
    /// Runs test on a UI thread of its own (UiThread) with the screen made by create (a Form is
    /// shown itself, any other control is put in a form); each dialog that opens is recorded as
    /// "title: texts" and handed to answer, which returns false to leave it to the default: its
    /// accept button, else closing it.
    /// </summary>
    public static List<string> OnScreen<T>(Func<T> create, Action<T> test, Func<Form, bool>? answer = null) where T : Control
    {
        var dialogs = new List<string>();
        UiThread.Run(() =>
        {
            using var host = new Form { ClientSize = new Size(1400, 900) };
            host.Show();
            var view = create();
            if (view is Form window) window.Show();
            else host.Controls.Add(view);
            Exception? failure = null;
            var answered = new HashSet<Form> { host, view as Form ?? host };
            using var timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += (_, _) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.Visible && answered.Add(form)).ToList())
                {
                    dialogs.Add(form.Text + ": " + Texts(form));
                    host.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            if (answer?.Invoke(form) == true) return;
                            if (form.AcceptButton is { } accept) accept.PerformClick();
                            else form.Close();
                        }
                        catch (Exception exception)
                        {
                            failure ??= exception;
                            form.Close();
                        }
                    }));
                }
            };
            timer.Start();
            Application.DoEvents();
            test(view);
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        });
        return dialogs;
    }

    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    /// <summary>Labels and text boxes of a form (a Mono MessageBox draws its text itself), group spaces made plain.</summary>
    public static string Texts(Control root) => Plain(string.Join(" | ", All(root).Where(control => control is Label or TextBox).Select(control => control.Text)
        .Concat(new[] { root.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(root) as string ?? string.Empty })));

    public static string Plain(string text) => text.Replace('\u00A0', ' ').Replace('\u202F', ' ');

    /// <summary>The screen's own window named title, not a message with that caption.</summary>
    public static bool Window(Form form, string title) => form.Text == title && All(form).OfType<ListView>().Any();

    /// <summary>Clicks the button (kit or standard) named text; false when there is none.</summary>
    public static bool Press(Control root, string text)
    {
        var button = All(root).OfType<IButtonControl>().FirstOrDefault(button => ((Control)button).Text == text);
        button?.PerformClick();
        return button is not null;
    }

    /// <summary>A private field of a screen (its text boxes, combos and tables).</summary>
    public static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>Selects the row whose first cell starts with text.</summary>
    public static void Select(ListView table, string text)
    {
        foreach (ListViewItem item in table.Items) item.Selected = item.Text.StartsWith(text, StringComparison.Ordinal);
    }

    /// <summary>Picks the context menu item of table named text.</summary>
    public static void Menu(ListView table, string text) => table.ContextMenuStrip!.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == text).PerformClick();

    /// <summary>Lets the screen run (sends, timers) until done, at most 60 s.</summary>
    public static void WaitFor(Func<bool> done)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < 60000, "the screen did not finish its work");
            Application.DoEvents();
            Thread.Sleep(50);
        }
    }

    public static DateTime Ago(int days, int hour = 10) => DateTime.Today.AddDays(-days).AddHours(hour);

    /// <summary>
    /// A fresh data folder with a small shop: ALI (1 000 DA recharged 3 days ago) and SAMI (500 DA
    /// plus a 20 DA fee yesterday) paid by KARIM, NADIA (2 000 DA today) paying herself, and OMAR,
    /// a payer without clients.
    /// </summary>
    public static string Shop()
    {
        var data = DataFolder.Fresh();
        PhonebookStore.Save(new[]
        {
            new PhonebookEntry { Name = "ALI", PhoneNumber = "0661234567", Payer = "KARIM" },
            new PhonebookEntry { Name = "SAMI", PhoneNumber = "0770000001", Payer = "KARIM" },
            new PhonebookEntry { Name = "NADIA", PhoneNumber = "0555123456" }
        });
        PayerStore.Save(new[] { new PayerEntry { Name = "KARIM", PhoneNumber = "0660001122" }, new PayerEntry { Name = "OMAR" } });
        Recharge("ALI", "0661234567", "KARIM", 1000, Ago(3));
        Recharge("SAMI", "0770000001", "KARIM", 500, Ago(1), 20);
        Recharge("NADIA", "0555123456", "", 2000, Ago(0, 0));
        return data;
    }

    public static void Recharge(string client, string phone, string payer, decimal amount, DateTime when, decimal fee = 0) =>
        ClientOperationStore.Append(new ClientOperationEntry { Timestamp = when, ClientName = client, Payer = payer, PhoneNumber = phone, Operator = UssdGateway.OperatorFromPhoneNumber(phone), SentAmount = amount.ToString(), ServiceFeeDzd = fee, Response = "Transfert effectue avec succes" });

    /// <summary>Turns the shared payers folder on and writes into it the ledgers of the other applications (file name, JSON).</summary>
    public static string SharedFolder(params (string File, string Json)[] ledgers)
    {
        var folder = Path.Combine(ApplicationDataPaths.GetDataDirectory(), "payeurs-communs");
        Directory.CreateDirectory(folder);
        SharedPayers.SetFolder(folder);
        foreach (var (file, json) in ledgers) File.WriteAllText(Path.Combine(folder, file), json);
        return folder;
    }

    public static decimal Due(string client) =>
        ModernUi.Outstanding(PhonebookStore.Load().Single(entry => entry.Name == client), ClientOperationStore.Load(), PayerPaymentStore.Load());
}
