/*
 * Holds one payer cash movement as shown in the log: date, operation, amount, direction, detail,
 * note, reference, and an optional payment identifier and type.
 */
namespace FlexyUSSDWindows.Modern;

/// Un mouvement de caisse du payeur, tel qu'il apparaît dans le journal.
internal sealed class PayerHistoryEntry
{
    public DateTime Date;
    public string Operation = default!;
    public decimal Amount;
    public bool CashIn = true;
    public string Detail = default!;
    public string Note = default!;
    public string Reference = default!;
    public Guid? PaymentId;
    public string PaymentType = default!;
}
