namespace AlreLix.PCPOS.Sadad.Core.Logging
{
    // Transaction.cs names this namespace with a using; the log itself is AlreLix.PCPOS.Sadad.Core.Logger.
    internal static class LoggingNamespace
    {
    }
}
