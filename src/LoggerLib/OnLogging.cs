namespace LoggerLib
{
    // Declare the delegate (if using non-generic pattern).
    public delegate void OnLogging(System.Diagnostics.TraceLevel Level, string message);
}
