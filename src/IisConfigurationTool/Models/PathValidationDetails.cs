/*
 * Holds a file list for path checks; defaults to null.
 */
namespace IisConfigurationTool.Models
{
    public class PathValidationDetails
    {
        public string[] FileArray { get; set; }
    }
}
