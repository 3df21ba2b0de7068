/*
 * Declares, as abstract methods, the operations an installer runs against IIS (sites, bindings,
 * applications, virtual directories, app pools, authentication and a component check) and keeps
 * the installer session that every subclass reports through. A caller builds a concrete subclass
 * such as IISCfg7 around an IMsi and calls the operations directly. The base class adds no state
 * or call order beyond holding that session.
 */
using System.Collections.Generic;

namespace ProxyHelperManaged
{
    /// <summary>
    /// The IIS set-up routines that an installer's custom actions call. IISCfg7 implements them
    /// for IIS 7 and later.
    /// </summary>
    public abstract class IISCfg
    {
        /// <summary>
        /// The session given to the constructor; subclasses write log lines and raise error dialogs
        /// through it. Nothing here checks it for null.
        /// </summary>
        protected IMsi msi;

        protected IISCfg(IMsi MsiObj)
        {
            msi = MsiObj;
        }

        /// <summary>
        /// Ports is optional: the tests show IISCfg7, given no ports, ending with one https binding
        /// on 443, and given 443 twice, making one binding.
        /// </summary>
        public abstract void ConfigureWebSiteAsSSL(string WebSiteName, byte[] SSLCertHash, List<long> Ports = null);

        public abstract void ConfigureWebApplicationAppPool(string WebSiteName, string WebApplicationName, string AppPoolName);

        public abstract void RenameWebSite(string CurrentWebSiteName, string NewWebSiteName);

        public abstract void RenameWebSite(long WebSiteId, string NewWebSiteName);

        public abstract void RenameAppPool(string CurrentAppPoolName, string NewAppPoolName);

        public abstract void StartWebSite(string WebSiteName);

        public abstract void StopWebSite(string WebSiteName);

        /// <summary>
        /// For a pool that does not exist, the tests show IISCfg7 returning true from StopAppPool
        /// but false from StartAppPool.
        /// </summary>
        public abstract bool StopAppPool(string AppPoolName);

        public abstract bool CreateOrUpdateAppPool(string AppPoolName, bool ManagedPipelineModeClassic, string Username, string Password, bool IsPIM);

        public abstract bool RemoveAppPool(string AppPoolName);

        public abstract bool StartAppPool(string AppPoolName);

        /// <summary>
        /// For a site it cannot find, IISCfg7 returns 0 rather than throwing, and
        /// FindWebSiteIdWithVirtualDirectory does the same for an unknown path.
        /// </summary>
        public abstract long FindWebSiteId(string WebSiteName);

        public abstract bool RenameVirtualDirectory(long WebSiteId, string OldVirtualDirectoryPath, string NewVirtualDirectoryPath);

        public abstract void DeleteVirtualDirectory(long WebSiteId, string VirtualDirectoryPath);

        public abstract void SetWebSitePath(long WebSiteId, string NewPath);

        public abstract string GetWebSitePath(long WebSiteId);

        public abstract string GetWebSiteName(long WebSiteId);

        public abstract void DeleteWebSite(long WebSiteId);

        public abstract void SetWebSiteAuthenticationAnonymous(string WebSiteName, string ApplicationName, bool Enabled);

        public abstract void SetWebSiteAuthenticationWindows(string WebSiteName, string ApplicationName, bool Enabled);

        public abstract void SetWebSiteAuthenticationBasic(string WebSiteName, string ApplicationName, bool Enabled);

        public abstract long FindWebSiteIdWithVirtualDirectory(string VirtualDirectoryPath);

        public abstract void FindWebSiteWithPhysicalPath(string PhysicalPath, out string Name, out List<long> Ports);

        public abstract void RemoveWebSitePortBinding(string WebSiteName, string BindingProtocol, int BindingPort);

        public abstract void AddWebSitePortBinding(string WebSiteName, string BindingProtocol, int BindingPort, byte[] SSLCertHash);

        public abstract bool VerifyRequiredComponents(out List<string> MissingComponents);
    }
}
