namespace FlexyUSSDWindows.Tests;

using System.Globalization;

/// <summary>One classic window, after its startup against the modem stand-in, for every job test.</summary>
[CollectionDefinition("classic window")]
public class ClassicWindowCollection : ICollectionFixture<ClassicWindow>
{
}

/// <summary>
/// What the classic job tests share: the window, the phonebook they seed and the boxes they fill.
/// Each test sets up the data it needs; balances are read from the stand-in before and after.
/// </summary>
[Collection("classic window")]
public abstract class ClassicJobs
{
    protected ClassicJobs(ClassicWindow window)
    {
        Window = window;
        window.Reset();
    }

    protected ClassicWindow Window { get; }

    protected static PhonebookEntry Client(string name, params string[] numbers) => new() { Name = name, Numbers = numbers.ToList() };

    protected static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    protected T Control<T>(string field) => Window.Get<T>(field);

    protected void Seed(params PhonebookEntry[] clients)
    {
        PhonebookStore.Save(clients);
        Window.Call("LoadPhonebook");
    }

    protected List<PhonebookEntry> Phonebook() => Window.Get<List<PhonebookEntry>>("phonebookEntries");

    protected void Select(string name) => Window.Ui(() =>
    {
        foreach (ListViewItem item in Control<ListView>("phonebookListBox").Items)
        {
            item.Selected = item.Text == name;
        }
    });

    /// <summary>Fills the phone (which picks the operator) and amount boxes, then waits for the refreshes.</summary>
    protected void Type(string phone, string amount = "")
    {
        Window.Ui(() =>
        {
            Control<TextBox>("phoneTextBox").Text = phone;
            Control<TextBox>("amountTextBox").Text = amount;
        });
        Window.Settle();
    }

    protected void Press(string button) => Window.Post(() => Control<Button>(button).PerformClick());

    protected void Menu(string item) => Window.Post(() => Control<ToolStripMenuItem>(item).PerformClick());

    /// <summary>Clicks an item of the Paramètres menu or of the phonebook's context menu, by its text.</summary>
    protected void Item(string text) => Window.Post(() => Control<ToolStripMenuItem>("parametersToolStripMenuItem").DropDownItems.Cast<ToolStripItem>()
        .Concat(Control<ListView>("phonebookListBox").ContextMenuStrip.Items.Cast<ToolStripItem>()).First(item => item.Text == text).PerformClick());

    protected void ConfirmUssd() => Window.Answer("Confirm USSD Send", dialog => ClassicWindow.Click(dialog, "1 = OK"));

    protected decimal Balance(string operatorName) => Window.Modem!.Sim(operatorName)["balance"]!.GetValue<decimal>();
}
