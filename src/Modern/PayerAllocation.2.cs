/*
 * Holds one payer's share of an allocation: its app and service label, client, phone, items,
 * oldest due date, and the amounts due and allocated.
 */
using System.Net.Http;
using System.Text.Json;
using OdoaNativeHost;

namespace FlexyUSSDWindows.Modern;

internal sealed class PayerAllocation
{
    public string App { get; init; } = "RECHARGE MOBILE";
    public string Service => SharedPayers.Label(App);
    /// <summary>
    /// True only when App is exactly the default "RECHARGE MOBILE", compared case-sensitively.
    /// </summary>
    public bool IsOwn => App == "RECHARGE MOBILE";
    public List<string> Items { get; } = new();
    public DateTime? OldestDueDate { get; init; }
    public PhonebookEntry? Client { get; init; }
    public string ClientName { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public decimal Due { get; set; }
    public decimal Allocated { get; set; }
}
