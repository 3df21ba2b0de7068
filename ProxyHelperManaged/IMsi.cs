using System;

namespace ProxyHelperManaged
{
    /// <summary>
    /// The installer session that the caller (an installer's custom action) hands to IISCfg7: it
    /// takes log lines and shows error dialogs. The library holds no implementation of it.
    /// </summary>
    public interface IMsi
    {
        void Log(string Format, params object[] Args);

        void Log(Exception E);

        /// <summary>
        /// Shows an error dialog and returns the button pressed, as a MessageBoxReturn value.
        /// </summary>
        uint ShowErrorDialog(MessageBoxFlags Flags, string Format, params object[] Args);
    }

    /// <summary>
    /// The buttons of an error dialog, with the values of the Windows MB_ flags.
    /// </summary>
    public enum MessageBoxFlags : uint
    {
        MB_OK = 0,
        MB_OKCANCEL = 1,
    }

    /// <summary>
    /// The button that closed a dialog, with the values of the Windows ID return codes.
    /// </summary>
    public enum MessageBoxReturn : uint
    {
        OK = 1,
    }
}
