namespace QuaviDex.Basic
{
    /// <summary>
    /// Addresses of the automation service the device hosts for other programs on this machine.
    /// </summary>
    public static class Constants
    {
        public const string AutomationHostUri = "net.pipe://localhost/QuaviDex";

        public const string AutomationHostName = "Automation";

        public const string AutomationHostMex = "mex";
    }
}
