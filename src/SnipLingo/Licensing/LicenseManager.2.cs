namespace SnipLingo.Licensing;

/// <summary>
/// Licence standing; Trial and Active differ from Expired.
/// </summary>
internal enum LicenseStatus
{
    Trial,
    Active,
    Expired,
}

/// <summary>
/// Kind of translation requested: machine or AI.
/// </summary>
internal enum TranslationType
{
    MachineTranslation,
    AiTranslation,
}
