/*
 * Runs the licence custom actions in both forms through Installer, passing CustomActionData as
 * pipe-separated fields and reading back the dialog properties the actions set. Each test gets its
 * own temporary install folder, removed in Dispose, in which LicenseFile places license.json.
 * Online and manual activation are expected to be refused. HandleActivationResult is fed made-up
 * activation outputs to check how each result code maps to LK_VALIDATE and LK_KEY_ERROR.
 * Installer.Failed supplies the name each form returns when an action fails.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;
using Activator001 = SmarterTools.License.LicenseActivator;

namespace IisConfigurationTool.Tests
{
    public class LicenseCustomActionTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own GUID-named folder.
        /// </summary>
        private readonly string _installDir = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The folder exists only once LicenseFile has been called.
            if (Directory.Exists(_installDir))
                Directory.Delete(_installDir, true);
        }

        /// <summary>Where each form keeps SmarterMail's licence in the install.</summary>
        private string LicenseFile(Form form)
        {
            // On Windows both branches give the same Service\Settings folder; one joins with a
            // backslash in the literal, the other through Path.Combine.
            var folder = form == Form.ZenveTo ? Path.Combine(_installDir, @"Service\Settings") : Path.Combine(_installDir, "Service", "Settings");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "license.json");
        }

        /// <summary>Hands an activation's outputs to the form's HandleActivationResult.</summary>
        private static string HandleActivationResult(Installer installer, bool result, string code, bool manual = false)
        {
            // Each form gets its own ActivationApiOutputs type. The code is parsed by member name,
            // or as a number for "999", which matches no named member.
            if (installer.Form == Form.ZenveTo)
            {
                var outputs = new SmarterTools.License.Activation.ActivationApiOutputs
                {
                    Result = result, ActivationResult = (SmarterTools.License.Activation.ActivationResultCodes)Enum.Parse(typeof(SmarterTools.License.Activation.ActivationResultCodes), code),
                    ActivationStringMethod = "m1", ActivationString = "activation", ActivationSignatureMethod = "m2", ActivationSignature = "signature"
                };
                // Calls the action method directly rather than through Run, so CustomActionData is
                // left as it was.
                return ZenveTo.CustomActions.HandleActivationResult(installer.DtfSession, "SmarterMail", outputs, manual).ToString();
            }
            var output = new EvbeDex.License.Activation.ActivationApiOutputs
            {
                Result = result, ActivationResult = (EvbeDex.License.Activation.ActivationResultCodes)Enum.Parse(typeof(EvbeDex.License.Activation.ActivationResultCodes), code),
                ActivationStringMethod = "m1", ActivationString = "activation", ActivationSignatureMethod = "m2", ActivationSignature = "signature"
            };
            // The new MsiSession is built on the installer's handle string, the same one the
            // installer's own session uses, and the test reads the outputs back through installer.
            return ((TortaNix.ActionResult)TortaNix.CustomActions.HandleActivationResult(new TortaNix.MsiSession(installer.Handle.ToString()), "SmarterMail", output, manual)).ToString();
        }

        [Theory, BothForms]
        public void HasLicense_FindsNoUsableLicense(Form form)
        {
            var installer = new Installer(form);
            // Fields are product|install folder|version.
            var data = $"SmarterMail|{_installDir}|17.0";
            var file = LicenseFile(form);
            // With no licence file the action still returns Success and sets HAS_LICENSE to "0".
            Assert.Equal("Success", installer.Run("HasLicense", data));
            Assert.Equal("0", installer["HAS_LICENSE"]);

            // A free licence does not count as a licence either.
            Activator001.SaveToFile(file, new SmarterTools.License.LicenseDetails.FreeLicenseDetails());
            Assert.Equal("Success", installer.Run("HasLicense", data));
            Assert.Equal("0", installer["HAS_LICENSE"]);

            // A saved licence that cannot be validated here is no licence either.
            Activator001.SaveToFile(file, Activator001.LoadLicense("m1", "activation", "m2", "signature"));
            Assert.Equal("Success", installer.Run("HasLicense", data));
            // L_PRODUCT_NAME is left empty.
            Assert.Equal(("0", ""), (installer["HAS_LICENSE"], installer["L_PRODUCT_NAME"]));

            // An unparsable version or an unknown product makes the action return the form's
            // failure result. Too few fields makes Run rethrow IndexOutOfRangeException instead.
            Assert.Equal(installer.Failed, installer.Run("HasLicense", $"SmarterMail|{_installDir}|seventeen"));
            Assert.Equal(installer.Failed, installer.Run("HasLicense", $"Unknown|{_installDir}|17.0"));
            Assert.Throws<IndexOutOfRangeException>(() => installer.Run("HasLicense", "SmarterMail"));
        }

        [Theory]
        [InlineData(Form.ZenveTo, "2", "This license key is invalid.", "1", "Please log in.")]
        [InlineData(Form.TortaNix, "1", "The credentials are not valid.", "2", "This license key is invalid.")]
        public void Activation_IsRefusedWithoutTheLicenceServer(Form form, string onlineCode, string onlineError, string manualCode, string manualError)
        {
            var installer = new Installer(form);
            // Fields are product|key|version followed by two account fields.
            Assert.Equal("Success", installer.Run("LicenseKeyValidate", "SmarterMail|KEY-1234|17.0|account|secret"));
            // The expected codes and messages differ between the forms and come from InlineData;
            // L_SET_LICENSE stays "0" either way.
            Assert.Equal((onlineCode, onlineError, "0"), (installer["LK_VALIDATE"], installer["LK_KEY_ERROR"], installer["L_SET_LICENSE"]));

            // LI_MANUAL_ACTIVATION must be non-blank, or the manual action reports blank input
            // instead, as Activation_ChecksItsInputs shows.
            installer["LI_MANUAL_ACTIVATION"] = "activation text";
            Assert.Equal("Success", installer.Run("LicenseManualValidate", "SmarterMail|17.0"));
            Assert.Equal((manualCode, manualError), (installer["LK_VALIDATE"], installer["LK_KEY_ERROR"]));
        }

        [Theory, BothForms]
        public void Activation_ChecksItsInputs(Form form)
        {
            var installer = new Installer(form);
            // A key of one space counts as blank: code 2, yet the action still returns Success.
            Assert.Equal("Success", installer.Run("LicenseKeyValidate", "SmarterMail| |17.0|account|secret"));
            Assert.Equal(("2", "License key is blank."), (installer["LK_VALIDATE"], installer["LK_KEY_ERROR"]));
            // An unparsable version sets code 3 and fails the action.
            Assert.Equal(installer.Failed, installer.Run("LicenseKeyValidate", "SmarterMail|KEY-1234|latest|account|secret"));
            Assert.Equal(("3", "Failed to parse version number for product."), (installer["LK_VALIDATE"], installer["LK_KEY_ERROR"]));

            // With LI_MANUAL_ACTIVATION unset, the manual action reports blank input and still
            // returns Success.
            Assert.Equal("Success", installer.Run("LicenseManualValidate", "SmarterMail|17.0"));
            Assert.Equal(("2", "Manual activation input is blank."), (installer["LK_VALIDATE"], installer["LK_KEY_ERROR"]));
            installer["LI_MANUAL_ACTIVATION"] = "activation text";
            // Once input is set, an unparsable version sets code 3 and fails the action.
            Assert.Equal(installer.Failed, installer.Run("LicenseManualValidate", "SmarterMail|latest"));
            Assert.Equal("3", installer["LK_VALIDATE"]);
        }

        [Theory, BothForms]
        public void SaveLicenseDetails_SavesWhatActivationLeft(Form form)
        {
            var installer = new Installer(form);
            var data = $"SmarterMail|{_installDir}";
            var file = LicenseFile(form);
            // With result true, the ZenveTo form still answers "0" although the code passed is
            // UnsupportedProduct.
            Assert.Equal("Success", HandleActivationResult(installer, true, form == Form.ZenveTo ? "UnsupportedProduct" : "Valid"));
            Assert.Equal(("0", ""), (installer["LK_VALIDATE"], installer["LK_KEY_ERROR"]));
            // The action writes the activation outputs to a temporary JSON file whose path it
            // stores in L_TEMP_PATH.
            var tempFile = installer["L_TEMP_PATH"];
            Assert.Equal("activation", (string)JObject.Parse(File.ReadAllText(tempFile))["ActivationString"]);

            // SaveLicenseDetails copies those outputs into the install's license.json and deletes
            // the temporary file.
            Assert.Equal("Success", installer.Run("SaveLicenseDetails", data));
            var saved = Activator001.LoadFromFile(file);
            Assert.Equal(("m1", "activation", "m2", "signature"), (saved.ActivationStringMethod, saved.ActivationString, saved.ActivationSignatureMethod, saved.ActivationSignature));
            Assert.False(File.Exists(tempFile));

            // A second save finds no temporary file and fails, as does a save for an unknown
            // product.
            Assert.Equal(installer.Failed, installer.Run("SaveLicenseDetails", data));
            Assert.Equal(installer.Failed, installer.Run("SaveLicenseDetails", "Unknown|" + _installDir));
        }

        /// <summary>
        /// Each row pairs one form's code with the expected LK_VALIDATE value and message. The
        /// forms name their codes differently but produce the same messages. The manual flag
        /// changes only the no-activations-left message, and TortaNix's Valid with result false is
        /// still reported as an invalid key.
        /// </summary>
        [Theory]
        [InlineData(Form.ZenveTo, "UnsupportedProduct", false, "2", "This license is for the wrong version of SmarterMail. Contact sales@vendor.example for assistance.")]
        [InlineData(Form.ZenveTo, "NotAActivationCode", false, "1", "Please log in.")]
        [InlineData(Form.ZenveTo, "UnknownUsernameOrPassword", false, "1", "The credentials are not valid.")]
        [InlineData(Form.ZenveTo, "SerialNumberIsDeactivated", false, "2", "This license key has been disabled.")]
        [InlineData(Form.ZenveTo, "SerialNumberIsExpired", false, "2", "This license key is expired.")]
        [InlineData(Form.ZenveTo, "NotAValidSerialNumberFormat", false, "2", "This license key is invalid.")]
        [InlineData(Form.ZenveTo, "NoActivationsLeft", false, "2", "There no activations left on this license. Contact sales@vendor.example for assistance.")]
        [InlineData(Form.ZenveTo, "NoActivationsLeft", true, "2", "This license key is invalid for this computer. Contact sales@vendor.example for assistance.")]
        [InlineData(Form.ZenveTo, "ProductCodeDoesNotMatch", false, "2", "This license is not for SmarterMail. Please ensure that you enter the correct one.")]
        [InlineData(Form.ZenveTo, "999", false, "3", "There was an unknown error with activation.")]
        [InlineData(Form.TortaNix, "FailureProductMismatch", false, "2", "This license is for the wrong version of SmarterMail. Contact sales@vendor.example for assistance.")]
        [InlineData(Form.TortaNix, "LoginRequired", false, "1", "Please log in.")]
        [InlineData(Form.TortaNix, "BadLogin", false, "1", "The credentials are not valid.")]
        [InlineData(Form.TortaNix, "Disabled", false, "2", "This license key has been disabled.")]
        [InlineData(Form.TortaNix, "Expired", false, "2", "This license key is expired.")]
        [InlineData(Form.TortaNix, "Valid", false, "2", "This license key is invalid.")]
        [InlineData(Form.TortaNix, "NotAuthorizedOnThisMachine", false, "2", "There no activations left on this license. Contact sales@vendor.example for assistance.")]
        [InlineData(Form.TortaNix, "NotAuthorizedOnThisMachine", true, "2", "This license key is invalid for this computer. Contact sales@vendor.example for assistance.")]
        [InlineData(Form.TortaNix, "FailureLicenseMismatch", false, "2", "This license is not for SmarterMail. Please ensure that you enter the correct one.")]
        [InlineData(Form.TortaNix, "999", false, "3", "There was an unknown error with activation.")]
        public void HandleActivationResult_MapsEachCodeToTheDialog(Form form, string code, bool manual, string validate, string error)
        {
            var installer = new Installer(form);
            // With result false, every code is treated as a refusal, yet the action itself returns
            // Success.
            Assert.Equal("Success", HandleActivationResult(installer, false, code, manual));
            Assert.Equal((validate, error), (installer["LK_VALIDATE"], installer["LK_KEY_ERROR"]));
        }

        [Theory, BothForms]
        public void SearchForLicenseKey_FindsNoKeyAndClearsTheField(Form form)
        {
            // LI_LICENSEKEY is preset so that the test can see it cleared.
            var installer = new Installer(form) { ["LI_LICENSEKEY"] = "OLD-KEY" };
            Assert.Equal("Success", installer.Run("SearchForLicenseKey", "SmarterMail"));
            // When no key is found, FOUND_LICENSE_KEY is empty and the preset key is cleared.
            Assert.Equal(("", ""), (installer["FOUND_LICENSE_KEY"], installer["LI_LICENSEKEY"]));
        }
    }
}
