namespace IisConfigurationTool.Models.Enums
{
    /// <summary>
    /// Outcome of checking a new site's name and binding against the sites already in IIS.
    /// </summary>
    public enum SiteCreationValidResult
    {
        Successful,
        DuplicateSiteName,
        BindingError_IP_PORT,
        BindingError_PORT,
        Exception
    }
}
