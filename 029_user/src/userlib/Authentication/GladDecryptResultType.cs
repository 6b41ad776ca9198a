namespace userlib.Authentication
{
    /// <summary>
    /// How a stored secret was decrypted: basic is the older ticket encryption alone, advanced is
    /// the newer form behind it (the plain text starts with "^^^").
    /// </summary>
    public enum GladDecryptResultType
    {
        basic,
        advanced
    }
}
