namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        [global::System.Runtime.InteropServices.DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }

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
            global::System.Environment.SetEnvironmentVariable(
                "MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY",
                global::System.AppContext.BaseDirectory);

            // Must stay after the variable assignment so the base directory is already set when
            // the runtime is loaded.
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
