namespace IisConfigurationTool.Models.Enums
{
    /// <summary>
    /// The products whose sites this tool sets up; the names are parsed from installer data.
    /// </summary>
    public enum ProductType
    {
        None,
        SmarterMail,
        SmarterMailHub,
        SmarterTrack,
        SmarterStats
    }
}
