// Stand-in for the maker's licence library, under the names part 002's custom actions use. It
// grants nothing; see LicenseActivatorCore.cs.
using EvbeDex.License.Activation;
using LicenseStandIn;

namespace EvbeDex.License
{
    public sealed class LicenseActivator : LicenseActivatorCore<LicenseDetails.FreeLicenseDetails, ActivationApiOutputs, ActivationResultCodes>
    {
    }
}

namespace EvbeDex.License.LicenseDetails
{
    public class FreeLicenseDetails : LicenseStandIn.LicenseDetails
    {
    }
}

namespace EvbeDex.License.Activation
{
    public class ActivationApiOutputs : ActivationOutputs<ActivationResultCodes>
    {
    }

    public enum ActivationResultCodes
    {
        Valid,
        FailureProductMismatch,
        LoginRequired,
        BadLogin,
        Disabled,
        Expired,
        NotAuthorizedOnThisMachine,
        FailureLicenseMismatch,
        LicenseKeyNotFound = Refusals.KeyNotFoundOnLicenseServer,
        InvalidKey = Refusals.ActivationTextNotVerified
    }
}
