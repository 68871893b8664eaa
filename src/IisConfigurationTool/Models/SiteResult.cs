/*
 * Outcome of a create or delete; only SiteDeletion sets IsDelete.
 */
namespace IisConfigurationTool.Models
{
    public class SiteResult
    {
        public bool IsDelete { get; set; }
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
