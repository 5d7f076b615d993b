/*
 * Plain data holders for payers shared between applications: a published client–payer link, a pair
 * of payer names judged too close along with where each was found, and a client number tied to one
 * payer here and another elsewhere.
 */
namespace FlexyUSSDWindows.Modern;

/// <summary>
/// Lien client↔payeur publié sur le dossier partagé : un payeur peut avoir des
/// clients dans plusieurs applications, chaque application n'en connaissant
/// que les siens.
/// </summary>
internal sealed class SharedClientLink
{
    /// <summary>
    /// The empty-string initialisers leave a link read without these fields holding empty text
    /// rather than null.
    /// </summary>
    public string Payer { get; set; } = string.Empty;
    public string Client { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
}

/// <summary>
/// Paire de noms de payeurs trop proches.
/// </summary>
internal sealed class PayerSimilarity
{
    public string First;
    public string Second;
    public string FirstWhere;
    public string SecondWhere;
}

/// <summary>
/// Un même client (numéro) rattaché, ici ou dans une autre application, à un
/// autre payeur.
/// </summary>
internal sealed class ClientPayerConflict
{
    public string Client;
    public string Phone;
    public string LocalPayer;  // payeur proposé ici
    public string OtherPayer;  // payeur déclaré ailleurs
    public string OtherApp;    // ex. « Mobilis »
    public bool ByName = false;
}
