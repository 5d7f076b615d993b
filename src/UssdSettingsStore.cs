/*
 * Holds the operator settings: USSD code templates, modem port names, supplier credit options and
 * partner order values. They are stored as one indented JSON file. Load fills null templates,
 * ports and supplier blocks from the class defaults, upgrades a few recognised older templates,
 * and resets some blank ones. It returns plain defaults when the file is missing, holds JSON null,
 * or cannot be read or parsed. Save writes the object back exactly as given.
 */
namespace FlexyUSSDWindows;

using System.Text.Json;

public class UssdSettings
{
    /// <summary>
    /// Braces mark placeholders inside each template. These initial values are what Load falls back
    /// on for null values, and for some blank ones.
    /// </summary>
    public string MobilisRechargeTemplate { get; set; } = "*633*{phone}*{fournisseur}*{amount}*{pin}#";
    public string OoredooRechargeTemplate { get; set; } = "*580*{phone}*{amount}*{pin}#";
    public string OperatorCRechargeTemplate { get; set; } = "*760*{phone}*{amount}*{pin}#";
    public string DjezzyFactureTemplate { get; set; } = "*761*{phone}*{amount}*{pin}#";
    public string DjezzyBonusTemplate { get; set; } = "*764#";
    public string DjezzyVerificationTemplate { get; set; } = "*762#";
    public string DjezzyActivTemplate { get; set; } = "*760*{phone}*{pin}#";
    public string OoredooOfferTemplate { get; set; } = "*585*{phone}*{offer}*{pin}#";
    public string OoredooTransactionsTemplate { get; set; } = "*221*{pin}#";
    public string MobilisSoldTemplate { get; set; } = "*632*01*{pin}#";
    public string OoredooSoldTemplate { get; set; } = "*200*{pin}#";
    public string MobilisPort { get; set; } = "COM4";
    public string OoredooPort { get; set; } = "COM12";
    public string DjezzyPort { get; set; } = string.Empty;
    public bool DjezzyUseAdb { get; set; }
    public string DjezzyAdbDeviceSerial { get; set; } = string.Empty;
    public string DjezzySoldTemplate { get; set; } = "*766#";
    public SupplierCreditSettings MobilisSupplierCredit { get; set; } = new();
    public SupplierCreditSettings OoredooSupplierCredit { get; set; } = new();
    public SupplierCreditSettings DjezzySupplierCredit { get; set; } = new();
    public string MobilisFournisseurCode { get; set; } = "04";
    public string MobilisActivTemplate { get; set; } = "*696*1*{phone}*{fournisseur}*{amount}*{pin}#";
    // Partner values copied into the order record of each OOREDOO *585# offer (UssdApiRequest).
    public string ApiOrderPays { get; set; } = string.Empty;
    public string ApiOrderWilaya { get; set; } = string.Empty;
    public string ApiOrderPartnerCode { get; set; } = string.Empty;
    public string ApiOrderUsername { get; set; } = string.Empty;
    public string ApiOrderPassword { get; set; } = string.Empty;
}

public class SupplierCreditSettings
{
    public bool IsActive { get; set; }
    public string SupplierNumber { get; set; } = string.Empty;
    /// <summary>
    /// Load resets zero or negative values to 2000, so a loaded minimum is always positive.
    /// </summary>
    public decimal MinimumBalanceDzd { get; set; } = 2000;
    public decimal RequestedCreditAmountDzd { get; set; }
    public string RequestSmsText { get; set; } = "Bonjour, merci de créditer {amount} DA.";
    public DateTime? LastAutomaticRequestAt { get; set; }
}

public static class UssdSettingsStore
{
    private const string UssdSettingsFileName = "ussd-settings.json";
    /// <summary>
    /// A stored template exactly equal to one of these older strings is replaced on load by the
    /// current default; any edited template is kept.
    /// </summary>
    private const string LegacyMobilisRechargeTemplate = "*630*{phone}*04*{amount}*{pin}#";
    private const string LegacySelectableMobilisRechargeTemplate = "*630*{phone}*{fournisseur}*{amount}*{pin}#";
    private const string LegacyDjezzyRechargeTemplate = "*789*{phone}*{pin}*{amount}#";
    /// <summary>
    /// Each entry is a label paired with a two-digit code; the default MobilisFournisseurCode "04"
    /// is the GTS entry.
    /// </summary>
    public static readonly (string Label, string Value)[] MobilisFournisseurs =
    {
        ("POSTE", "01"),
        ("ASSILOU", "02"),
        ("A", "03"),
        ("GTS", "04"),
        ("MOBILIS", "05")
    };

    private static string GetSettingsPath() => ApplicationDataPaths.GetFilePath(UssdSettingsFileName);

    public static UssdSettings Load()
    {
        // One fresh instance serves both as the fallback result and as the source of each field's
        // default.
        var defaults = new UssdSettings();
        var path = GetSettingsPath();

        if (!File.Exists(path))
        {
            return defaults;
        }

        try
        {
            var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            // A file holding JSON null deserializes to null, which is handled just below.
            var settings = JsonSerializer.Deserialize<UssdSettings>(json);

            if (settings is null)
            {
                return defaults;
            }

            // System.Text.Json keeps the initializer value for any property the file lacks. These
            // assignments therefore only catch properties stored as explicit null.
            settings.MobilisRechargeTemplate ??= defaults.MobilisRechargeTemplate;
            settings.OoredooRechargeTemplate ??= defaults.OoredooRechargeTemplate;
            settings.OperatorCRechargeTemplate ??= defaults.OperatorCRechargeTemplate;
            settings.DjezzyFactureTemplate ??= defaults.DjezzyFactureTemplate;
            settings.DjezzyBonusTemplate ??= defaults.DjezzyBonusTemplate;
            settings.DjezzyVerificationTemplate ??= defaults.DjezzyVerificationTemplate;
            settings.DjezzyActivTemplate ??= defaults.DjezzyActivTemplate;
            settings.OoredooOfferTemplate ??= defaults.OoredooOfferTemplate;
            settings.OoredooTransactionsTemplate ??= defaults.OoredooTransactionsTemplate;
            settings.MobilisSoldTemplate ??= defaults.MobilisSoldTemplate;
            settings.OoredooSoldTemplate ??= defaults.OoredooSoldTemplate;
            settings.MobilisPort ??= defaults.MobilisPort;
            settings.OoredooPort ??= defaults.OoredooPort;
            settings.DjezzyPort ??= defaults.DjezzyPort;
            settings.DjezzyAdbDeviceSerial ??= defaults.DjezzyAdbDeviceSerial;
            settings.DjezzySoldTemplate ??= defaults.DjezzySoldTemplate;
            // Null supplier blocks are replaced before normalizing, because
            // NormalizeSupplierSettings dereferences its argument.
            settings.MobilisSupplierCredit ??= new SupplierCreditSettings();
            settings.OoredooSupplierCredit ??= new SupplierCreditSettings();
            settings.DjezzySupplierCredit ??= new SupplierCreditSettings();
            NormalizeSupplierSettings(settings.MobilisSupplierCredit);
            NormalizeSupplierSettings(settings.OoredooSupplierCredit);
            NormalizeSupplierSettings(settings.DjezzySupplierCredit);
            settings.MobilisFournisseurCode ??= defaults.MobilisFournisseurCode;
            settings.MobilisActivTemplate ??= defaults.MobilisActivTemplate;

            if (settings.MobilisRechargeTemplate == LegacyMobilisRechargeTemplate
                || settings.MobilisRechargeTemplate == LegacySelectableMobilisRechargeTemplate)
            {
                settings.MobilisRechargeTemplate = defaults.MobilisRechargeTemplate;
            }

            // The operator C template is reset when it equals the older Djezzy recharge layout or
            // is blank.
            if (settings.OperatorCRechargeTemplate == LegacyDjezzyRechargeTemplate || string.IsNullOrWhiteSpace(settings.OperatorCRechargeTemplate))
            {
                settings.OperatorCRechargeTemplate = defaults.OperatorCRechargeTemplate;
            }

            // Blank Djezzy templates and a blank Ooredoo transactions template are reset. The
            // Mobilis and Ooredoo recharge templates and the others keep a stored empty or
            // whitespace value.
            if (string.IsNullOrWhiteSpace(settings.DjezzyFactureTemplate))
            {
                settings.DjezzyFactureTemplate = defaults.DjezzyFactureTemplate;
            }

            if (string.IsNullOrWhiteSpace(settings.DjezzyBonusTemplate))
            {
                settings.DjezzyBonusTemplate = defaults.DjezzyBonusTemplate;
            }

            if (string.IsNullOrWhiteSpace(settings.DjezzySoldTemplate))
            {
                settings.DjezzySoldTemplate = defaults.DjezzySoldTemplate;
            }

            if (string.IsNullOrWhiteSpace(settings.DjezzyVerificationTemplate))
            {
                settings.DjezzyVerificationTemplate = defaults.DjezzyVerificationTemplate;
            }

            if (string.IsNullOrWhiteSpace(settings.DjezzyActivTemplate))
            {
                settings.DjezzyActivTemplate = defaults.DjezzyActivTemplate;
            }

            if (string.IsNullOrWhiteSpace(settings.OoredooTransactionsTemplate))
            {
                settings.OoredooTransactionsTemplate = defaults.OoredooTransactionsTemplate;
            }

            return settings;
        }
        catch
        {
            // Any read or parse failure yields the defaults instead of throwing.
            return defaults;
        }
    }

    public static void Save(UssdSettings settings)
    {
        var path = GetSettingsPath();

        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        // The whole file is rewritten in place, with no normalization or temporary file.
        File.WriteAllText(path, json, System.Text.Encoding.UTF8);
    }

    private static void NormalizeSupplierSettings(SupplierCreditSettings settings)
    {
        settings.SupplierNumber ??= string.Empty;
        // Falls back to the same request text as the property default.
        settings.RequestSmsText ??= "Bonjour, merci de créditer {amount} DA.";

        if (settings.MinimumBalanceDzd <= 0)
        {
            settings.MinimumBalanceDzd = 2000;
        }
    }
}
