/*
 * Plain title-and-info pair with settable string properties.
 */
namespace PriviLia.Models
{
    public class ApplicationInfo
    {
        public string Title { get; set; }
        public string Info { get; set; }
    }
}
