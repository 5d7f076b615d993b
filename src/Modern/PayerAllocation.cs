/*
 * Holds one payer's share of a payment: identity fields are fixed at creation, while Due and
 * Allocated can still be changed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FlexyUSSDWindows.Modern;

// ── One client/identity's portion of a payment ─────────────────────
internal sealed class PayerAllocation
{
    public string App { get; init; } = "RECHARGE MOBILE";
    public PhonebookEntry? Client { get; init; }
    public string ClientName { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public List<string> Items { get; } = new();
    public decimal Due { get; set; }
    public decimal Allocated { get; set; }
    public DateTime? OldestDueDate { get; init; }
    public string Service => SharedPayers.Label(App);
    /// <summary>
    /// True only on an exact, case-sensitive match with App's default, so a share created without
    /// setting App counts as own.
    /// </summary>
    public bool IsOwn => App == "RECHARGE MOBILE";
}
