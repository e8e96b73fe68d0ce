namespace Uninstaller
{
    /// <summary>
    /// The result codes that Program compares the uninstall steps with.
    /// </summary>
    class ErrorHandle
    {
        /// <summary>
        /// Success, or success that waits for a restart of the computer (Windows' ERROR_SUCCESS_REBOOT_REQUIRED).
        /// </summary>
        public enum Type
        {
            /// <summary>
            /// Raw exit-code values, so an int result can be compared directly after a cast.
            /// </summary>
            SUCCESS = 0,
            ERROR_SUCCESS_REBOOT_REQUIRED = 3010
        }
    }
}
