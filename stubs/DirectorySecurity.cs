// Stand-in for the framework's folder access control off Windows, where Mono has no access
// control lists: declared in the program's namespace, it takes the place of
// System.Security.AccessControl.DirectorySecurity, and folders keep the permissions that they
// were created with.
using System.IO;
using System.Security.AccessControl;

namespace ResourcePacker
{
    class DirectorySecurity
    {
        public DirectorySecurity(string name, AccessControlSections includeSections)
        {
        }
    }

    static class DirectorySecurityExtensions
    {
        public static void SetAccessControl(this DirectoryInfo directory, DirectorySecurity directorySecurity)
        {
        }
    }
}
