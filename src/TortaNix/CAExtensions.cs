/*
 * Returns custom action data from the installer session for the given handle.
 */
namespace TortaNix
{
    public class CAExtensions
    {
        public static string GetCustomActionData(string aMsiHandle)
        {
            MsiSession msi = new MsiSession(aMsiHandle);
            return msi.CustomActionData;
        }
    }
}
