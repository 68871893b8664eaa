// Stand-in for the maker's licence library, which no registry serves. It grants nothing: the
// licence server is not here, so every activation is refused, no licence validates and no key is
// found. Licence files are written and read back for real, as JSON. The custom actions of part 001
// and part 002 know the library under two sets of names (SmarterToolsNames.cs, EvbeDexNames.cs);
// both answer through the one implementation here.
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LicenseStandIn
{
    /// <summary>
    /// Why the stand-in refuses. Each set of result codes pins its member for each reason to these
    /// values.
    /// </summary>
    public static class Refusals
    {
        public const int KeyNotFoundOnLicenseServer = 1000;
        public const int ActivationTextNotVerified = 1001;
    }

    /// <summary>
    /// A licence as its activation strings; one with no activation string is a free licence.
    /// </summary>
    public class LicenseDetails
    {
        public string ProductDisplayName { get; set; }
        public string ActivationStringMethod { get; set; }
        public string ActivationString { get; set; }
        public string ActivationSignatureMethod { get; set; }
        public string ActivationSignature { get; set; }

        /// <summary>The maker's signature cannot be verified here, so no licence is valid.</summary>
        public LicenseValidation ValidateLicense(string product, Version version) => new LicenseValidation();
    }

    public class LicenseValidation
    {
        public bool Valid { get; }
    }

    public class ActivationOutputs<TCode> where TCode : struct, Enum
    {
        public bool Result { get; set; }
        public TCode ActivationResult { get; set; }
        public string ActivationString { get; set; }
        public string ActivationStringMethod { get; set; }
        public string ActivationSignature { get; set; }
        public string ActivationSignatureMethod { get; set; }
    }

    public abstract class LicenseActivatorCore<TFree, TOutputs, TCode>
        where TFree : LicenseDetails, new()
        where TOutputs : ActivationOutputs<TCode>, new()
        where TCode : struct, Enum
    {
        /// <summary>Reads a licence file; one without an activation string is a free licence.</summary>
        public static LicenseDetails LoadFromFile(string path)
        {
            var json = JObject.Parse(File.ReadAllText(path));
            return string.IsNullOrEmpty((string)json[nameof(LicenseDetails.ActivationString)]) ? json.ToObject<TFree>() : json.ToObject<LicenseDetails>();
        }

        public static void SaveToFile(string path, LicenseDetails license) => File.WriteAllText(path, JsonConvert.SerializeObject(license, Formatting.Indented));

        public static LicenseDetails LoadLicense(string activationStringMethod, string activationString, string activationSignatureMethod, string activationSignature) => new LicenseDetails
        {
            ActivationStringMethod = activationStringMethod,
            ActivationString = activationString,
            ActivationSignatureMethod = activationSignatureMethod,
            ActivationSignature = activationSignature
        };

        /// <summary>The licence server is not here: the key is never found on it.</summary>
        public static TOutputs Activate(string product, Version version, string licenseKey, string accountId, string accountSecret) => Refuse(Refusals.KeyNotFoundOnLicenseServer);

        /// <summary>The maker's signed activation text cannot be verified here.</summary>
        public static TOutputs ManualActivation(string product, Version version, string activationText) => Refuse(Refusals.ActivationTextNotVerified);

        public static string SearchForLicenseKey(string product, string path) => null;

        private static TOutputs Refuse(int reason) => new TOutputs { Result = false, ActivationResult = (TCode)Enum.ToObject(typeof(TCode), reason) };
    }
}
