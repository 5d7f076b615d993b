/*
 * Calls the private static rules of MainForm by reflection and checks their results on fixed
 * strings and lists, without opening any window.
 */
namespace FlexyUSSDWindows.Tests;

using System.Reflection;

/// <summary>The rules the classic jobs rest on, called as the jobs call them.</summary>
public class ClassicRulesTests
{
    /// <summary>
    /// Finds the single non-public static MainForm method with this name and argument count and
    /// invokes it, returning the boxed result. Single throws if no method or more than one method
    /// matches.
    /// </summary>
    private static object? Rule(string name, params object?[] args)
        => typeof(MainForm).GetMethods(BindingFlags.NonPublic | BindingFlags.Static).Single(method => method.Name == name && method.GetParameters().Length == args.Length).Invoke(null, args);

    [Fact]
    public void MobilisConfirmationMustNameTheAmountAndTheNumber()
    {
        const string sms = "Vous avez recharge le 0661234567 d'un montant de 500.00 DZD.";
        // The SMS says 500.00 and the rule is given "500", so the amounts compare as numbers. A
        // different amount or a different number gives false.
        Assert.Equal(true, Rule("IsExpectedMobilisTransferConfirmation", sms, "0661234567", "500"));
        Assert.Equal(false, Rule("IsExpectedMobilisTransferConfirmation", sms, "0661234567", "1000"));
        Assert.Equal(false, Rule("IsExpectedMobilisTransferConfirmation", sms, "0667654321", "500"));
    }

    [Fact]
    public void MobilisBalanceAfterATransferIsTheCachedGtsLessTheAmountNeverBelowZero()
    {
        const string cached = "POSTE: 10.00 DZD\r\nGTS: 1200.00 DZD";
        // The GTS line is lowered and the POSTE line is kept: 1200 - 300 = 900.00. For 1500, 1200
        // - 1500 is held at 0.00.
        Assert.Equal("POSTE: 10.00 DZD\r\nGTS: 900.00 DZD", Rule("CalculateMobilisSoldAfterTransfer", cached, "300"));
        Assert.Equal("POSTE: 10.00 DZD\r\nGTS: 0.00 DZD", Rule("CalculateMobilisSoldAfterTransfer", cached, "1500"));
    }

    [Fact]
    public void OfferMenuButtonsComeFromTheOperatorText()
    {
        // The numbered lines of the +CUSD text become (code, label) pairs, and "0-Plus" is left
        // out.
        var options = (List<(string code, string label)>)Rule("ParseOoredoo585Options", "OK\r\n+CUSD: 1,\"Choisissez:\r\n1-Classic 1000 1000DA\r\n2-Dima 1500 1500DA\r\n0-Plus\",15")!;
        Assert.Equal(new[] { ("1", "Classic 1000 1000DA"), ("2", "Dima 1500 1500DA") }, options);
    }

    [Fact]
    public void FailureIsReadInTheOperatorReplyNotInTheModemEcho()
    {
        // Failure is found in the quoted +CUSD text ("Solde insuffisant"), not in the command
        // echo.
        Assert.True((bool)Rule("HasExplicitTransferFailure", "AT+CUSD=1,\"*580#\",15\r\nOK\r\n+CUSD: 0,\"Solde insuffisant pour transferer 500 DA.\",15")!);
        // "ERROR" in the modem echo is not a failure when the operator reply reports success.
        Assert.False((bool)Rule("HasExplicitTransferFailure", "AT+CMEE=2 ERROR\r\n+CUSD: 0,\"Transfert de 500 DA vers 0551234567 effectue avec succes.\",15")!);
    }

    [Fact]
    public void OutstandingIsTheLargerSalesFigureLessThePaymentsOfTheClient()
    {
        var client = new PhonebookEntry { Name = "ALI", Numbers = new List<string> { "0661112233" }, TotalSentAmount = 500 };
        var operations = new List<ClientOperationEntry> { new() { PhoneNumber = "+213661112233", SentAmount = "300" }, new() { PhoneNumber = "0661112233", SentAmount = "450" } };
        var payments = new List<PayerPaymentEntry> { new() { PhoneNumber = "0661112233", Amount = 200 }, new() { ClientName = "ALI", Amount = 100 }, new() { ClientName = "ALI", PhoneNumber = "0550000000", Amount = 999 } };
        // Operations 300 (the +213 form counts as the same number) and 450 total 750, more than
        // the 500 total. Payments counted are 200 by number and 100 by name with no number; the
        // 999 paid to another number is ignored. 750 - 300 = 450.
        Assert.Equal(450m, Rule("CalculateClientOutstandingBalance", client, operations, payments));
        payments.Add(new PayerPaymentEntry { PhoneNumber = "0661112233", Amount = 1000 });
        // Paying 1000 more gives 750 - 1300, which is held at 0.
        Assert.Equal(0m, Rule("CalculateClientOutstandingBalance", client, operations, payments));
    }
}
