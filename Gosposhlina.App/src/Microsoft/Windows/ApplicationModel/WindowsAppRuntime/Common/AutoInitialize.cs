namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    /// <summary>
    /// Initializes the application using the WindowsAppSDK.
    /// </summary>
    internal class AutoInitialize
    {
        /// <summary>
        /// Initializes the WindowsAppSDK before any other code runs.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            // Module initializers run before any other code in this assembly, so the runtime is
            // loaded before any WinUI type is touched.
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
