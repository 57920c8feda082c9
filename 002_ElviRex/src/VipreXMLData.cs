/*
 * Carries a package version and release date as plain strings, unparsed.
 */
namespace ElviRex
{
    public class VipreXMLData
    {
        public string _vipre_package_version;
        public string _vipre_release_date;
    }
}
