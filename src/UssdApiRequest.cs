namespace FlexyUSSDWindows;

/// <summary>
/// The order record of an OOREDOO *585# offer, filled from the ApiOrder* settings and the offer
/// chosen; MainForm.SaveUssdApiLogAsync keeps it with the operator's reply in the data folder.
/// </summary>
public class UssdApiRequest
{
    public string Pays { get; set; }
    public string Wilaya { get; set; }
    public string Partner_Code { get; set; }
    public string Epay_username { get; set; }
    public string Epay_password { get; set; }
    public string Phone_Number { get; set; }
    public string Montant { get; set; }
    public string Type { get; set; }
    public string NomProduit { get; set; }
    public string Commande { get; set; }
}
