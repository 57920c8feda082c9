/*
 * Names four connection states; the enum holds no logic for moving between them.
 */
using Vim25Api;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;

namespace VMWareClient
{
    public enum ConnectionState
    {
        Connected,
        Authenticated,
        Stale,
        Disconnected
    }

}
