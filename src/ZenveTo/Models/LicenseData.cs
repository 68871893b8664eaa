namespace ZenveTo.Models
{
    /// <summary>
    /// The activation strings that the licence dialogs keep in a temp file until the licence is
    /// saved into the install directory.
    /// </summary>
    public class LicenseData
    {
        public string ActivationStringMethod { get; set; }
        public string ActivationString { get; set; }
        public string ActivationSignatureMethod { get; set; }
        public string ActivationSignature { get; set; }
    }
}
