/*
 * Holds a site name and its application name.
 */
namespace IisConfigurationTool.Models
{
    public class ExistingSiteItem
    {
        public string Name { get; set; }
        public string Application { get; set; }
    }
}
