/*
 * Wraps a Windows Installer install handle so a custom action can read and set properties, run
 * actions and write to the install log through msi.dll. The handle arrives as a decimal string and
 * is parsed once into a field that every call reuses. GetProperty and SetProperty turn any
 * non-zero return code into a Win32Exception, while DoAction hands its raw code back to the
 * caller. Log builds a one-field record for each message and closes it even when sending throws.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace TortaNix
{
    /// <summary>
    /// Thin wrapper of Windows Installer's API (msi.dll) for the install handle that a custom
    /// action receives as a string.
    /// </summary>
    public class MsiSession
    {
        private const uint ERROR_MORE_DATA = 234;

        private readonly int _handle;

        public MsiSession(string aMsiHandle)
        {
            // int.Parse throws on an empty or non-numeric string, so a bad handle fails here
            // rather than at the first msi.dll call.
            _handle = int.Parse(aMsiHandle);
        }

        /// <summary>
        /// Windows Installer's message types.
        /// </summary>
        public enum InstallMessage
        {
            /// <summary>
            /// These are Windows Installer's message-type codes, cast unchanged to the eMessageType
            /// argument of MsiProcessMessage.
            /// </summary>
            ERROR = 0x01000000,
            WARNING = 0x02000000,
            INFO = 0x04000000
        }

        public string CustomActionData => GetProperty("CustomActionData");

        /// <summary>
        /// An unset property reads as "".
        /// </summary>
        public string GetProperty(string name)
        {
            // The first call passes a size of 0. A non-empty value then returns ERROR_MORE_DATA
            // and sets size to its length, not counting the terminating null. An empty or unset
            // value succeeds at once with size 0, so "" is returned.
            uint size = 0;
            var value = new StringBuilder();
            var result = MsiGetProperty(_handle, name, value, ref size);
            if (result == ERROR_MORE_DATA)
            {
                // The increment makes room for the null terminator. For a 5-character value, size
                // goes from 5 to 6 before the second call.
                value = new StringBuilder((int)++size);
                result = MsiGetProperty(_handle, name, value, ref size);
            }
            // A failure from either call throws here, with the msi.dll code as the exception's
            // NativeErrorCode.
            Check(result);
            return value.ToString();
        }

        public void SetProperty(string name, string value)
        {
            Check(MsiSetProperty(_handle, name, value));
        }

        /// <summary>
        /// Runs an action of the installer and returns its error code.
        /// </summary>
        public uint DoAction(string action)
        {
            return MsiDoAction(_handle, action);
        }

        public void Log(string message, InstallMessage type)
        {
            // A record made with zero fields still has field 0, which is the field that
            // MsiProcessMessage formats as the message text.
            var record = MsiCreateRecord(0);
            try
            {
                MsiRecordSetString(record, 0, message);
                MsiProcessMessage(_handle, (int)type, record);
            }
            finally
            {
                // Closing in finally releases the record handle even when setting the string or
                // sending the message throws.
                MsiCloseHandle(record);
            }
        }

        private static void Check(uint result)
        {
            if (result != 0)
                throw new Win32Exception((int)result);
        }

        /// <summary>
        /// The W entry points with CharSet.Unicode pass strings as UTF-16, which is what the
        /// Unicode API expects.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiGetPropertyW", CharSet = CharSet.Unicode)]
        private static extern uint MsiGetProperty(int hInstall, string szName, StringBuilder szValueBuf, ref uint pcchValueBuf);

        [DllImport("msi.dll", EntryPoint = "MsiSetPropertyW", CharSet = CharSet.Unicode)]
        private static extern uint MsiSetProperty(int hInstall, string szName, string szValue);

        [DllImport("msi.dll", EntryPoint = "MsiDoActionW", CharSet = CharSet.Unicode)]
        private static extern uint MsiDoAction(int hInstall, string szAction);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiCreateRecord(uint cParams);

        [DllImport("msi.dll", EntryPoint = "MsiRecordSetStringW", CharSet = CharSet.Unicode)]
        private static extern uint MsiRecordSetString(int hRecord, uint iField, string szValue);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiProcessMessage(int hInstall, int eMessageType, int hRecord);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern uint MsiCloseHandle(int hAny);
    }
}
