// Stand-in for the maker's licence library, under the names part 001's custom actions use. It
// grants nothing; see LicenseActivatorCore.cs.
using LicenseStandIn;
using SmarterTools.License.Activation;

namespace SmarterTools.License
{
    public sealed class LicenseActivator : LicenseActivatorCore<LicenseDetails.FreeLicenseDetails, ActivationApiOutputs, ActivationResultCodes>
    {
    }
}

namespace SmarterTools.License.LicenseDetails
{
    public class FreeLicenseDetails : LicenseStandIn.LicenseDetails
    {
    }
}

namespace SmarterTools.License.Activation
{
    public class ActivationApiOutputs : ActivationOutputs<ActivationResultCodes>
    {
    }

    public enum ActivationResultCodes
    {
        UnsupportedProduct,
        InformationNotFoundOnLicenseServer,
        UnknownUsernameOrPassword,
        SerialNumberIsDeactivated,
        SerialNumberIsExpired,
        NotAValidSerialNumberFormat,
        NoActivationsLeft,
        ProductCodeDoesNotMatch,
        SerialNumberNotFoundOnLicenseServer = Refusals.KeyNotFoundOnLicenseServer,
        NotAActivationCode = Refusals.ActivationTextNotVerified
    }
}
