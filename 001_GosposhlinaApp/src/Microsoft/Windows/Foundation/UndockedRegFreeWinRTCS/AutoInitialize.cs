namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    /// <summary>
    /// Initializes the product using the WindowsAppSDK.
    /// </summary>
    internal class AutoInitialize
    {
        /// <summary>
        /// Accesses IWindowsAppRuntimeEntryPoint.
        /// </summary>
        internal static void AccessWindowsAppSDK()
        {
            // BaseDirectory is the directory containing bundled/dependent files.
            // The Package root is next to the executable in a standard project.
            System.Environment.SetEnvironmentVariable(
                "MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY",
                System.AppContext.BaseDirectory);

            // Must stay after the variable assignment so the base directory is already set when
            // the runtime is loaded.
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
