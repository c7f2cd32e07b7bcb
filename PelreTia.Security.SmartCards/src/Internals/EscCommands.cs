namespace PelreTia.Security.SmartCards.Internals
{
    /// <summary>
    /// Function codes for SCARD_CTL_CODE.
    /// </summary>
    internal enum EscCommands : uint
    {
        GetFeatureRequest = 3400
    }
}
