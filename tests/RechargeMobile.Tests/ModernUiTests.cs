/*
 * Tests ModernUi's reading and writing of amounts, its folding of phone numbers, and the
 * outstanding sum of a client, which must equal the total of PayerSettlement's unpaid recharges.
 */
using FlexyUSSDWindows.Modern;

namespace FlexyUSSDWindows.Tests;

public class ModernUiTests
{
    /// <summary>
    /// The group separators here are a no-break space and a narrow no-break space, with a comma as
    /// decimal mark; a text with no number gives 0.
    /// </summary>
    [Theory]
    [InlineData("1250.5", 1250.5)]
    [InlineData("2\u00A0000,00", 2000)]
    [InlineData("Transfert de 2\u202F500,50 DA", 2500.5)]
    [InlineData("Gold 1000 30j", 1000)]
    [InlineData("aucun montant", 0)]
    public void ParseAmountReadsPlainNumbersThenTheFirstNumberInTheText(string text, double expected)
    {
        Assert.Equal((decimal)expected, ModernUi.ParseAmount(text));
    }

    [Fact]
    public void StrictAmountMustBeTheWholeText()
    {
        Assert.True(ModernUi.TryParseStrictAmount("2 000,00", out var amount));
        Assert.Equal(2000m, amount);
        Assert.False(ModernUi.TryParseStrictAmount("Gold 1000", out _));
        Assert.False(ModernUi.TryParseStrictAmount("500 DA", out _));
    }

    [Theory]
    [InlineData(1234567.5)]
    [InlineData(-800)]
    public void MoneyDaReadsBackThroughParseAmount(double value)
    {
        // MoneyDa's text, negatives included, must parse back to the exact value.
        Assert.Equal((decimal)value, ModernUi.ParseAmount(ModernUi.MoneyDa((decimal)value)));
    }

    [Fact]
    public void ComparableFoldsTheCountryCodeAndKeepsDigitsOnly()
    {
        Assert.Equal("0661234567", ModernUi.Comparable("+213 661 23 45 67"));
        Assert.Equal("0661234567", ModernUi.Comparable("0661-23-45-67"));
        Assert.Equal(string.Empty, ModernUi.Comparable(null));
    }

    [Fact]
    public void OutstandingCountsFeesAndAgreesWithTheUnpaidRecharges()
    {
        var client = new PhonebookEntry { Name = "Ali", PhoneNumber = "0661234567", TotalSentAmount = 3000 };
        // The first two operations belong to the client only once Comparable folds +213 and the
        // spaces; the 0770 one is another number's.
        var operations = new List<ClientOperationEntry>
        {
            new() { PhoneNumber = "+213661234567", SentAmount = "1000", ServiceFeeDzd = 10, Timestamp = new DateTime(2024, 1, 1) },
            new() { PhoneNumber = "0661 23 45 67", SentAmount = "1 000,00", ServiceFeeDzd = 10, Timestamp = new DateTime(2024, 1, 2) },
            new() { PhoneNumber = "0770000000", SentAmount = "5000" }
        };
        // Only 1000 and 500 sum to the 1500 paid: the name-only payment counts despite ALI's case,
        // the 9999 one does not.
        var payments = new List<PayerPaymentEntry>
        {
            new() { PhoneNumber = "0661234567", Amount = 1000 },
            new() { PhoneNumber = "", ClientName = "ALI", Amount = 500 },
            new() { PhoneNumber = "0770000000", ClientName = "Ali", Amount = 9999 }
        };

        var outstanding = ModernUi.Outstanding(client, operations, payments);

        // Declared 3000 is above the 2000 of linked operations; their 20 of fees come on top.
        Assert.Equal(3020m - 1500m, outstanding);
        Assert.Equal(outstanding, PayerSettlement.UnpaidRecharges(client, operations, payments).Sum(debt => debt.Remaining));
    }
}
