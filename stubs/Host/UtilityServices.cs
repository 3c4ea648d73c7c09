// Stand-in for the host program's utility services: the log goes to standard error.
using System;
using System.Windows.Forms;

namespace TalvoNix.UtilityServices
{
    [Flags]
    public enum Level
    {
        Error = 1,
        High = 2,
        Production = 4
    }

    public static class LogManager
    {
        public static void Log(Level level, string message)
        {
            Console.Error.WriteLine(level + ": " + message);
        }
    }

    public static class Utility
    {
        public static DialogResult MessageBoxShow(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}

namespace TalvoNix.UtilityServices.Configuration
{
    // Which view a value is given in.
    public enum ViewDependentValueType
    {
        UnitsBase
    }
}
