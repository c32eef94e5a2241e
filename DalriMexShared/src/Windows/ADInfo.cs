using System.Collections.Generic;
using System.DirectoryServices;
using System.Net.NetworkInformation;

namespace Abstractions.Windows
{
    public static class ADInfo
    {
        /// <summary>
        /// The domains of this machine's forest as DNS name to NetBIOS name, read from the
        /// forest's partitions container; no pairs when the machine is in no domain.
        /// </summary>
        public static Dictionary<string, string> getDomainNames()
        {
            Dictionary<string, string> names = new Dictionary<string, string>();
            // Linux reports "(none)" where Windows reports no domain.
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (string.IsNullOrEmpty(domain) || domain == "(none)")
                return names;

            using (DirectoryEntry rootDse = new DirectoryEntry("LDAP://RootDSE"))
            using (DirectoryEntry partitions = new DirectoryEntry("LDAP://CN=Partitions," + rootDse.Properties["configurationNamingContext"].Value))
            {
                foreach (DirectoryEntry crossRef in partitions.Children)
                {
                    object dns = crossRef.Properties["dnsRoot"].Value, netbios = crossRef.Properties["nETBIOSName"].Value;
                    if (dns != null && netbios != null)
                        names[dns.ToString()] = netbios.ToString();
                }
            }
            return names;
        }
    }
}
