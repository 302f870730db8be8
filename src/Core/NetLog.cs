namespace Carbon.Core
{
    /// <summary>
    /// Informational log lines of the network code.
    /// </summary>
    public static class NetLog
    {
        public static void Info(string format, params object[] args) => Log.Write("INFO: " + string.Format(format, args) + "\n");
    }
}
