/*
 * Manages IIS 7 and later sites, bindings, application pools, virtual directories and
 * authentication settings through a Microsoft.Web.Administration ServerManager, and checks
 * installed IIS components by reading value names from the registry. Every configuration edit goes
 * through the lazily created Server property and is persisted by
 * Server_CommitChanges_WithDiagnostics, which disposes the manager after each commit, so the next
 * Server access loads the configuration again. Objects such as Site or ApplicationPool are
 * therefore looked up again after each commit rather than reused. On failure, some methods show an
 * OK/Cancel dialog where OK swallows the error and Cancel rethrows; others log and return false, 0
 * or null, or rethrow. Starting and stopping application pools polls their state through
 * WaitForAppPoolState.
 */
using Microsoft.Web.Administration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace ProxyHelperManaged
{
    /* WARNING: Because we are embedding these routines Installshield, we must avoid use of lambda functions,
     * and must use only Class.Method strong typing.
     */
    public class IISCfg7
    : IISCfg
    {
        /// <summary>
        /// Names matched exactly against registry value names by CheckComponents;
        /// VerifyRequiredComponents asks only for the ASP.NET, static content and HTTP redirect
        /// entries, and this class's own methods do not use the other three.
        /// </summary>
        public const string COMPONENT_ASPNET = "ASPNET";
        public const string COMPONENT_BASICAUTH = "BasicAuthentication";
        public const string COMPONENT_WINDOWSAUTH = "WindowsAuthentication";
        public const string COMPONENT_MANAGEMENTCONSOLE = "ManagementConsole";
        public const string COMPONENT_STATICCONTENT = "StaticContent";
        public const string COMPONENT_HTTPREDIRECTION = "HttpRedirect";

        /// <summary>
        /// P/Invoke to open a registry key, returning a Win32 status code where zero means success
        /// and the opened handle comes back in hkResult; only GetInstalledComponents calls it.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegOpenKeyExW(
            IntPtr hKey,
            string subKey,
            Int32 ulOptions,
            Int32 samDesired,
            out IntPtr hkResult);

        /// <summary>
        /// Only the name buffer and its length are passed to this enumeration call; the type, data
        /// and data-size pointers are always IntPtr.Zero, so only value names are read.
        /// lpcValueName is in/out and is reset by the caller before each call.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegEnumValueW(
            IntPtr hKey,
            uint dwIndex,
            IntPtr lpValueName,
            ref uint lpcValueName,
            IntPtr lpReserved,
            IntPtr lpType,
            IntPtr lpData,
            IntPtr lpcbData);

        /// <summary>
        /// Releases a handle obtained from RegOpenKeyExW; GetInstalledComponents calls it only on
        /// the branch where the open returned zero.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegCloseKey(
            IntPtr hKey);

        /// <summary>
        /// The base constructor stores the IMsi object used for every later msi.Log and
        /// ShowErrorDialog call; clearing serverObj makes the first Server access create the
        /// ServerManager.
        /// </summary>
        public IISCfg7(IMsi MsiObj)
            :base (MsiObj)
        {
            serverObj = null;
            msi.Log("Created IIS 7 configuration object");
        }

        /// <summary>
        /// Rebuilds the site's bindings so that only https bindings on the requested ports remain,
        /// all using the given certificate. Existing https bindings whose port is listed are
        /// re-added with their original address, host and SslFlags. Every other existing binding,
        /// http included, is dropped, and each listed port not matched gets a new "*:port:"
        /// binding. A null or empty Ports means port 443 alone.
        /// </summary>
        public override void ConfigureWebSiteAsSSL(string WebSiteName, byte[] SSLCertHash, List<long> Ports = null)
        {
            // Thumbprint as hex without dashes, used only in log lines; for example bytes
            // 0xAB,0x01 give "AB01".
            var certHashString = BitConverter.ToString(SSLCertHash).Replace("-", String.Empty);

            try
            {
                var certUtil = new PrxCertificateLib.CertificateUtils();
                // The bindings are copied into a separate list before Clear, so their protocol,
                // binding information and SslFlags can still be read while the site's collection
                // is emptied and rebuilt.
                var existingBindings = new List<Binding>(Server.Sites[WebSiteName].Bindings);
                msi.Log("Clearing existing bindings (count = {0})", Server.Sites[WebSiteName].Bindings.Count);
                // Clear and the Adds below change only the in-memory configuration; nothing
                // reaches the stored configuration until the commit further down.
                Server.Sites[WebSiteName].Bindings.Clear();
                if (Ports == null)
                {
                    // A null argument becomes a new list. When the caller passes an empty list,
                    // 443 is added to that same list object.
                    Ports = new List<long>();
                }

                if (Ports.Count == 0)
                {
                    Ports.Add(443);
                }

                // Used as a set of ports already served by a re-added existing binding, so the
                // second loop only creates bindings for ports left over; the bool value is never
                // read.
                var portsAdded = new Dictionary<long, bool>();

                var site = Server.Sites[WebSiteName];
                // Store name of the certificate, found by its thumbprint and passed to every
                // Bindings.Add below; null when no hash is given.
                var certStore = SSLCertHash == null ? null : certUtil.FindCertificateStoreFromThumbprint(SSLCertHash);
                msi.Log("Adding new bindings with cert={0} store={1}", certHashString,certStore);
                foreach (var existingBinding in existingBindings)
                {
                    // Ensures an existing binding is re-added at most once, even when Ports
                    // contains its port more than once.
                    var bindingAdded = false;
                    if (existingBinding.Protocol == "https")
                    {
                        // Binding information has the form address:port:host, so "*:8443:" splits
                        // into "*", "8443" and "", and index 1 holds the port.
                        var existingparts = existingBinding.BindingInformation.Split(':');
                        foreach (long port in Ports)
                        {
                            msi.Log("Evaluating binding: {0} ==> {1}, {2} against {3}", existingBinding.BindingInformation, existingparts[0], existingparts[1],port.ToString());
                            // The port is compared as text: "*:443:" has part "443", which equals
                            // 443.ToString(), so it matches port 443.
                            if (existingparts.Length >= 2 && existingparts[1] == port.ToString() && !bindingAdded)
                            {
                                // The new binding keeps the old address, host and SslFlags but
                                // takes the new certificate hash and store.
                                var binding = site.Bindings.Add(existingBinding.BindingInformation, SSLCertHash, certStore, existingBinding.SslFlags);
                                if (!portsAdded.TryGetValue(port, out _))
                                {
                                    portsAdded.Add(port, true);
                                }
                                bindingAdded = true;
                                msi.Log("Added (existing) binding: {0} via {1} with cert {2}/{3}", binding.BindingInformation, binding.Protocol, binding.CertificateStoreName, BitConverter.ToString(binding.CertificateHash).Replace("-", string.Empty));
                            }
                        }
                    }

                    if (!bindingAdded)
                    {
                        msi.Log("Omitted binding: {0} via {1} - no matching port or not https", existingBinding.BindingInformation, existingBinding.Protocol);
                    }
                }

                // Worked case: Ports {443, 8443} with one existing https binding "*:443:". Port
                // 443 was marked in portsAdded above, so only "*:8443:" is created here, with
                // SslFlags.None.
                foreach (long port in Ports)
                {
                    if (!portsAdded.TryGetValue(port, out _))
                    {
                        var newBindingInfo = String.Format("*:{0}:", port);
                        var binding = site.Bindings.Add(newBindingInfo, SSLCertHash, certStore, SslFlags.None);
                        msi.Log("Added (new port) binding: {0} via {1} with cert {2}/{3}", binding.BindingInformation, binding.Protocol, binding.CertificateStoreName, BitConverter.ToString(binding.CertificateHash).Replace("-", string.Empty));
                    }
                }

                // From this first commit, one specific COM HRESULT is tolerated and any other
                // COMException is rethrown into the outer catch. Either way the manager has been
                // disposed, so the Server accesses below read the configuration anew.
                try
                {
                    Server_CommitChanges_WithDiagnostics();
                }
                catch (COMException ex)
                {
                    if (ex.HResult != unchecked((int)0x80070520))
                    {
                        throw;
                    }
                }
                // This runs on the freshly loaded configuration. Only the site's first application
                // (index 0) gets preloadEnabled, and a second commit persists it.
                msi.Log("Application count: {0}",Server.Sites[WebSiteName].Applications.Count);
                if (Server.Sites[WebSiteName].Applications.Count > 0)
                {
                    Server.Sites[WebSiteName].Applications[0].SetAttributeValue("preloadEnabled", true);
                }
                Server_CommitChanges_WithDiagnostics();
            }
            catch (Exception e)
            {
                // The exception is logged before the dialog. Choosing OK ends the method without
                // rethrowing; Cancel rethrows so the caller can abort the installation.
                msi.Log(e);
                if (msi.ShowErrorDialog(MessageBoxFlags.MB_OKCANCEL, "Error while configuring the {0} website: {1}\r\n\r\nClick OK to continue, or CANCEL to abort the installation", WebSiteName, e.Message) == (uint)MessageBoxReturn.OK)
                {
                    return;
                }
                throw e;
            }
            msi.Log("ConfigureWebSiteAsSSL exiting normally");
        }

        /// <summary>
        /// Assigns the named application pool to one application of the site and commits the
        /// change. On failure, it logs which lookup was missing and always rethrows without showing
        /// a dialog.
        /// </summary>
        public override void ConfigureWebApplicationAppPool(string WebSiteName, string WebApplicationName, string AppPoolName)
        {
            try
            {
                msi.Log("ConfigureWebApplicationAppPool site='{0}' appname='{1}' pool='{2}'", WebSiteName, WebApplicationName, AppPoolName);
                Server.Sites[WebSiteName].Applications[WebApplicationName].ApplicationPoolName = AppPoolName;
                Server_CommitChanges_WithDiagnostics();
            }
            catch (Exception e)
            {
                msi.Log("Failed to configure site='{0}' app='{1}' with app pool '{2}'", WebSiteName, WebApplicationName, AppPoolName);
                msi.Log(e);
                // These checks run only after a failure, to log whether the site or the
                // application was not found before the exception is rethrown.
                if (Server.Sites[WebSiteName] == null)
                {
                    msi.Log("ConfigureWebApplicationAppPool missing web site '{0}'", WebSiteName);
                }
                else if (Server.Sites[WebSiteName].Applications[WebApplicationName] == null)
                {
                    msi.Log("ConfigureWebApplicationAppPool missing web application '{0}'", WebApplicationName);
                }
                throw e;
            }

        }

        /// <summary>
        /// Renames a site by name. Nothing happens when both names are equal or when FindWebSiteId
        /// returns 0. A failure shows an OK/Cancel dialog where OK continues and Cancel rethrows.
        /// </summary>
        public override void RenameWebSite(string CurrentWebSiteName, string NewWebSiteName)
        {
            if (CurrentWebSiteName == NewWebSiteName)
            {
                return;
            }

            // FindWebSiteId returns 0 whenever the lookup throws, so 0 serves here as "site not
            // present".
            var id = FindWebSiteId(CurrentWebSiteName);
            if (id == 0)
            {
                return;
            }
            try
            {
                msi.Log("Updating web site name '{0}' to '{1}'", CurrentWebSiteName, NewWebSiteName);
                Server.Sites[CurrentWebSiteName].Name = NewWebSiteName;
                Server_CommitChanges_WithDiagnostics();
            }
            catch (Exception e)
            {
                if (msi.ShowErrorDialog(MessageBoxFlags.MB_OKCANCEL, "Error while renaming web site {0} to {1}. Click OK to continue, or CANCEL to abort the installation",  CurrentWebSiteName, NewWebSiteName) == (uint)MessageBoxReturn.OK)
                {
                    return;
                }
                throw e;
            }
        }

        /// <summary>
        /// Renames the site with the given id. An unknown id leaves FindSiteById returning null, so
        /// the method does nothing. Errors show an OK-only dialog and are always rethrown.
        /// </summary>
        public override void RenameWebSite(long WebSiteId, string NewWebSiteName)
        {
            try
            {
                msi.Log("Updating web site '{0}' name to '{1}'", WebSiteId, NewWebSiteName);
                var site = FindSiteById(WebSiteId);
                if (site != null)
                {
                    site.Name = NewWebSiteName;
                    Server_CommitChanges_WithDiagnostics();
                }
            }
            catch (Exception e)
            {
                msi.ShowErrorDialog(MessageBoxFlags.MB_OK, "Error while renaming web site {0} to {1}", WebSiteId, NewWebSiteName);
                throw e;
            }
        }

        /// <summary>
        /// Renames an application pool, then points every application in every site that used the
        /// old pool name at the new one. The two changes are made in two separate commits. Equal
        /// names or a pool that AppPoolExists cannot read make the method do nothing.
        /// </summary>
        public override void RenameAppPool(string CurrentAppPoolName, string NewAppPoolName)
        {
            if (CurrentAppPoolName == NewAppPoolName)
            {
                return;
            }

            if (!AppPoolExists(CurrentAppPoolName))
            {
                return;
            }

            try
            {
                msi.Log("Updating application pool '{0}' to '{1}'", CurrentAppPoolName, NewAppPoolName);
                Server.ApplicationPools[CurrentAppPoolName].Name = NewAppPoolName;
                // This commit persists the pool rename and discards the manager, so the loop below
                // enumerates sites from a freshly loaded configuration and moves every application
                // still naming the old pool to the new name.
                Server_CommitChanges_WithDiagnostics();
                foreach (var site in Server.Sites)
                {
                    foreach (var app in site.Applications)
                    {
                        if (app.ApplicationPoolName == CurrentAppPoolName)
                        {
                            msi.Log("Updating site {0}:{1} to use new application pool", site.Name, app.Path);
                            app.ApplicationPoolName = NewAppPoolName;
                        }
                    }
                }
                // Persists the application reassignments. If only this second commit fails, the
                // pool rename from the first commit has already been stored when the dialog
                // appears.
                Server_CommitChanges_WithDiagnostics();
            }
            catch (Exception e)
            {
                if (msi.ShowErrorDialog(MessageBoxFlags.MB_OKCANCEL, "Error while renaming application pool {0} to {1}. Click OK to continue, or CANCEL to abort the installation", CurrentAppPoolName, NewAppPoolName) == (uint)MessageBoxReturn.OK)
                {
                    return;
                }
                throw e;
            }
        }

        /// <summary>
        /// Waits a fixed two seconds, which the log message gives as time for a preceding
        /// configuration change to settle, then starts the site. There is no error handling, so
        /// exceptions reach the caller.
        /// </summary>
        public override void StartWebSite(string WebSiteName)
        {
            msi.Log("Pausing for configuration change settle");
            Thread.Sleep(2000);
            msi.Log("Starting website");

            Server.Sites[WebSiteName].Start();
        }

        /// <summary>
        /// Stops the site without waiting for its state to change and without catching errors.
        /// </summary>
        public override void StopWebSite(string WebSiteName)
        {
            msi.Log("Stopping website");
            Server.Sites[WebSiteName].Stop();
        }

        /// <summary>
        /// Returns true when the pool is absent, is already stopped, or reaches Stopped within the
        /// three-minute limit of WaitForAppPoolState. A timeout or any exception, which is logged,
        /// gives false.
        /// </summary>
        public override bool StopAppPool(string AppPoolName)
        {
            var r = false;
            try
            {
                var pool = Server.ApplicationPools[AppPoolName];
                if (pool == null)
                {
                    return true;
                }
                if (pool.State == ObjectState.Stopped)
                {
                    return true;
                }
                msi.Log("Stopping application pool '{0}'", AppPoolName);
                pool.Stop();
                if (WaitForAppPoolState(AppPoolName, ObjectState.Stopped))
                {
                    r = true;
                }
            }
            catch (Exception e)
            {
                msi.Log("Failed to stop application pool: {0}", e.Message);
            }
            return r;
        }




        /// <summary>
        /// Creates or updates a pool in two phases. Phase one sets pipeline mode, runtime v4.0, no
        /// 32-bit mode, user profile loading, auto start and AlwaysRunning, plus idle and recycle
        /// times chosen by IsPIM; a failure there returns false before any commit. A failing first
        /// commit is only logged. Phase two sets a specific-user identity. The result is true only
        /// when that identity was set and committed, so a call without credentials returns false
        /// even when phase one succeeded.
        /// </summary>
        public override bool CreateOrUpdateAppPool(string AppPoolName, bool ManagedPipelineModeClassic, string Username, string Password, bool IsPIM)
        {
            var r = false;
            ApplicationPool pool = null;
            msi.Log("CreateOrUpdateAppPool pool='{0}' username='{1}' IsPIM={2} ", AppPoolName, Username, IsPIM.ToString());

            try
            {
                try
                {
                    // The lookup is wrapped on its own so that a throwing indexer is treated like
                    // a null result and the pool gets created below.
                    pool = Server.ApplicationPools[AppPoolName];
                }
                catch (Exception e)
                {
                    msi.Log("Failed to find application pool '{0}': {1}", AppPoolName, e.Message);
                }

                if (pool == null)
                {
                    msi.Log("Creating application pool '{0}'", AppPoolName);
                    pool = Server.ApplicationPools.Add(AppPoolName);
                }

                msi.Log("Modifying pool properties: ManagedPipelineModeClassic={0}", ManagedPipelineModeClassic);
                // true selects Classic and false selects Integrated.
                pool.ManagedPipelineMode = ManagedPipelineModeClassic ? ManagedPipelineMode.Classic : ManagedPipelineMode.Integrated;
                pool.Enable32BitAppOnWin64 = false;
                pool.ManagedRuntimeVersion = "v4.0";
                pool.ProcessModel.LoadUserProfile = true;

                pool.AutoStart = true;
                pool.StartMode = StartMode.AlwaysRunning;

                // In the PIM case, the zero idle timeout and zero periodic restart time mean, as
                // the log line says, no idle timeout and no scheduled recycling.
                if (IsPIM)
                {
                    msi.Log("Modifying pool properties: for PIM, don't timeout and don't restart");
                    pool.ProcessModel.IdleTimeout = TimeSpan.Zero;
                    pool.ProcessModel.IdleTimeoutAction = IdleTimeoutAction.Suspend;
                    pool.Recycling.PeriodicRestart.Time = TimeSpan.Zero;
                }
                else
                {
                    // 5760 minutes is 96 hours, that is 4 days, between periodic recycles; the
                    // pool is suspended after 60 idle minutes.
                    msi.Log("Modifying pool properties: for WebConsole, timeout after 60 min and recycle after 5760 min = 4 days");
                    pool.ProcessModel.IdleTimeout = TimeSpan.FromMinutes(60);
                    pool.ProcessModel.IdleTimeoutAction = IdleTimeoutAction.Suspend;
                    pool.Recycling.PeriodicRestart.Time = TimeSpan.FromMinutes(5760);
                }

            }
            catch (Exception e)
            {
                msi.Log("Error phase 1 (adding pool, setting basic properties): {0}", e.Message);
                return false;
            }

            try { /* Tolerate errors as Server can still be in use */
                Server_CommitChanges_WithDiagnostics();
                msi.Log("Server.CommitChanges() successful with changes so far");
            }
            catch (Exception e)
            {
                msi.Log("Error in Server.CommitChanges (phase 1): {0}", e.Message);
            }

            var haveAppIdentity = false;
            try
            {
                // The pool is fetched again because the commit above disposed the manager that
                // owned the earlier object, whether that commit succeeded or not.
                pool = Server.ApplicationPools[AppPoolName];
                // Identity is changed only when both strings differ from the empty string;
                // otherwise the pool keeps whatever identity it already had.
                if (pool != null && Username != "" && Password != "")
                {
                    msi.Log("Modifying pool properties: username={0}", Username);
                    pool.ProcessModel.IdentityType = ProcessModelIdentityType.SpecificUser;
                    pool.ProcessModel.UserName = Username;
                    pool.ProcessModel.Password = Password;
                    haveAppIdentity = true;
                }
                else
                {
                    msi.Log("Did NOT modify pool properties to set username - username and/or password was blank! username={0}", Username);
                }
            }
            catch (Exception e)
            {
                msi.Log("Error phase 2 (setting identity) - so skipping that part: {0}", e.Message);
            }

            try
            {
                // Without credentials no second commit is made, and r stays false.
                if (haveAppIdentity)
                {
                    Server_CommitChanges_WithDiagnostics();
                    msi.Log("Server.CommitChanges() successful with changes so far");
                    r = true;
                }
            }
            catch (Exception e)
            {
                msi.Log("Error in Server.CommitChanges (phase 2): {0}", e.Message);
            }

            return r;
        }

        /// <summary>
        /// Removes the named pool and commits. True only after a successful commit; any exception,
        /// for example from the lookup or the removal, is logged and gives false.
        /// </summary>
        public override bool RemoveAppPool(string AppPoolName)
        {
            var r = false;
            ApplicationPool pool = null;

            try
            {
                pool = Server.ApplicationPools[AppPoolName];
                Server.ApplicationPools.Remove(pool);
                Server_CommitChanges_WithDiagnostics();
                r = true;
            }
            catch (Exception e)
            {
                msi.Log("Failed to remove application pool '{0}': {1}", AppPoolName, e.Message);
            }

            return r;
        }

        /// <summary>
        /// Returns true when the pool is already started or reaches Started within three minutes of
        /// calling Start. Any exception is logged and gives false.
        /// </summary>
        public override bool StartAppPool(string AppPoolName)
        {
            var r = false;

            try
            {
                msi.Log("Starting application pool '{0}'", AppPoolName);
                if (Server.ApplicationPools[AppPoolName].State == ObjectState.Started)
                {
                    return true;
                }

                Server.ApplicationPools[AppPoolName].Start();
                if (WaitForAppPoolState(AppPoolName, ObjectState.Started))
                {
                    r = true;
                }
            }
            catch (Exception e)
            {
                msi.Log("Failed to start application pool: {0}", e.Message);
            }
            return r;
        }

        /// <summary>
        /// Returns the site's numeric id, or 0 when the lookup or the Id read throws. Callers such
        /// as RenameWebSite treat 0 as "not found".
        /// </summary>
        public override long FindWebSiteId(string WebSiteName)
        {
            long r = 0;
            try
            {
                r = Server.Sites[WebSiteName].Id;
            }
            catch(Exception e)
            {
                msi.Log("Error getting site id for web site {0}: {1}", WebSiteName, e.Message);
            }
            return r;
        }

        /// <summary>
        /// Both paths get a leading slash when missing, so "docs" becomes "/docs". The paths must
        /// be non-empty, since index 0 is read before the try. Only virtual directories of the
        /// site's root application "/" are searched. Returns true once a match has been renamed and
        /// committed; errors are logged and give false.
        /// </summary>
        public override bool RenameVirtualDirectory(long WebSiteId, string OldVirtualDirectoryPath, string NewVirtualDirectoryPath)
        {
            var r = false;
            if (OldVirtualDirectoryPath[0] != '/')
            {
                OldVirtualDirectoryPath = "/" + OldVirtualDirectoryPath;
            }
            if (NewVirtualDirectoryPath[0] != '/')
            {
                NewVirtualDirectoryPath = "/" + NewVirtualDirectoryPath;
            }
            try
            {
                msi.Log("Looking for virtual directory '{0}' in site '{1}'", OldVirtualDirectoryPath, WebSiteId);
                var site = FindSiteById(WebSiteId);
                if (site != null)
                {
                    foreach (var vd in site.Applications["/"].VirtualDirectories)
                    {
                        msi.Log("Checking {0}", vd.Path);
                        // The comparison is exact and case-sensitive, so "/Docs" does not match
                        // "/docs".
                        if (vd.Path == OldVirtualDirectoryPath)
                        {
                            msi.Log("Renaming {0} to {1}", vd.Path, NewVirtualDirectoryPath);
                            vd.Path = NewVirtualDirectoryPath;
                            Server_CommitChanges_WithDiagnostics();
                            r = true;
                        }
                    }
                }
                else
                {
                    msi.Log("Site with id={0} not found", WebSiteId);
                }
            }
            catch (Exception e)
            {
                msi.Log("Error renaming virtual directory {0} in site {1}: {2}", OldVirtualDirectoryPath, WebSiteId, e.Message);
            }
            return r;
        }

        /// <summary>
        /// Removes the first virtual directory of the root application whose path matches, after
        /// adding a leading slash. A missing site is only logged. Other errors are logged and
        /// rethrown.
        /// </summary>
        public override void DeleteVirtualDirectory(long WebSiteId, string VirtualDirectoryPath)
        {
            if (VirtualDirectoryPath[0] != '/')
            {
                VirtualDirectoryPath = "/" + VirtualDirectoryPath;
            }
            try
            {
                msi.Log("Looking for virtual directory '{0}' in site '{1}'", VirtualDirectoryPath, WebSiteId);
                var site = FindSiteById(WebSiteId);
                if (site != null)
                {
                    var app = site.Applications["/"];
                    foreach (var vd in app.VirtualDirectories)
                    {
                        msi.Log("Checking {0}", vd.Path);
                        if (vd.Path == VirtualDirectoryPath)
                        {
                            msi.Log("Removing {0}", vd.Path);
                            app.VirtualDirectories.Remove(vd);
                            Server_CommitChanges_WithDiagnostics();
                            // Stops the enumeration right after the collection was modified and
                            // the manager was disposed by the commit.
                            break;
                        }
                    }
                }
                else
                {
                    msi.Log("Site with id={0} not found", WebSiteId);
                }
            }
            catch (Exception e)
            {
                msi.Log("Error removing virtual directory {0} in site {1}: {2}", VirtualDirectoryPath, WebSiteId, e.Message);
                throw e;
            }
        }

        /// <summary>
        /// Sets the physical folder of the root virtual directory of the root application. A
        /// missing site is only logged, while other errors are logged and rethrown.
        /// </summary>
        public override void SetWebSitePath(long WebSiteId, string NewPath)
        {
            try
            {
                var site = FindSiteById(WebSiteId);
                if (site != null)
                {
                    site.Applications["/"].VirtualDirectories["/"].PhysicalPath = NewPath;
                    Server_CommitChanges_WithDiagnostics();
                }
                else
                {
                    msi.Log("Site with id={0} not found", WebSiteId);
                }
            }
            catch (Exception e)
            {
                msi.Log("Error setting path for web site {0}", e.Message);
                throw e;
            }

        }

        /// <summary>
        /// Returns the root physical path exactly as stored, without expanding environment
        /// variables, or null when the site is missing or the read throws.
        /// </summary>
        public override string GetWebSitePath(long WebSiteId)
        {
            try
            {
                var site = FindSiteById(WebSiteId);
                if (site != null)
                {
                    return site.Applications["/"].VirtualDirectories["/"].PhysicalPath;
                }
                else
                {
                    msi.Log("Site with id={0} not found", WebSiteId);
                }
            }
            catch (Exception e)
            {
                msi.Log("Error getting path for web site {0}", e.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns the site's name, or null when no site has that id or the lookup throws.
        /// </summary>
        public override string GetWebSiteName(long WebSiteId)
        {
            try
            {
                var site = FindSiteById(WebSiteId);
                if (site != null)
                {
                    return site.Name;
                }
                else
                {
                    msi.Log("Site with id={0} not found", WebSiteId);
                }
            }
            catch (Exception e)
            {
                msi.Log("Error getting name for web site {0}", e.Message);
            }
            return null;
        }

        /// <summary>
        /// Removes the site and commits. A missing site or any error is only logged and never
        /// rethrown, so callers cannot tell whether the deletion happened.
        /// </summary>
        public override void DeleteWebSite(long WebSiteId)
        {
            try
            {
                var site = FindSiteById(WebSiteId);
                if (site != null)
                {
                    Server.Sites.Remove(site);
                    Server_CommitChanges_WithDiagnostics();
                }
                else
                {
                    msi.Log("Site with id={0} not found", WebSiteId);
                }
            }
            catch (Exception e)
            {
                msi.Log("Error deleting web site {0}: {1}", WebSiteId, e.Message);
            }
        }

        /// <summary>
        /// This method and the next two differ only in the authentication section name passed to
        /// SetWebSiteAuthentication.
        /// </summary>
        public override void SetWebSiteAuthenticationAnonymous(string WebSiteName, string ApplicationName, bool Enabled)
        {
            SetWebSiteAuthentication(WebSiteName, ApplicationName, Enabled, "anonymousAuthentication");
        }

        public override void SetWebSiteAuthenticationWindows(string WebSiteName, string ApplicationName, bool Enabled)
        {
            SetWebSiteAuthentication(WebSiteName, ApplicationName, Enabled, "windowsAuthentication");
        }

        public override void SetWebSiteAuthenticationBasic(string WebSiteName, string ApplicationName, bool Enabled)
        {
            SetWebSiteAuthentication(WebSiteName, ApplicationName, Enabled, "basicAuthentication");
        }

        /// <summary>
        /// Builds the location path as the site name, optionally followed by the application with a
        /// leading slash. For example "Default Web Site" with "api" gives "Default Web Site/api",
        /// and an empty application name targets the whole site. It then sets that section's
        /// enabled attribute and commits. Errors are logged and rethrown.
        /// </summary>
        private void SetWebSiteAuthentication(string WebSiteName, string ApplicationName, bool Enabled, string AuthAttribute)
        {
            try
            {
                var path = WebSiteName;
                if (ApplicationName != "")
                {
                    if (ApplicationName[0] != '/')
                    {
                        ApplicationName = "/" + ApplicationName;
                    }
                    path = path + ApplicationName;
                }

                msi.Log("Setting '{0}' authentication for '{1}' to {2}", AuthAttribute, path,Enabled.ToString());

                // Reading the section through GetApplicationHostConfiguration with a location path
                // writes the setting into applicationHost.config for that path instead of into the
                // site's own web.config.
                var authSection = Server.GetApplicationHostConfiguration().GetSection("system.webServer/security/authentication/" + AuthAttribute, path);
                // The attribute is given as the string "true" or "false".
                authSection["enabled"] = Enabled ? "true" : "false";
                Server_CommitChanges_WithDiagnostics();
            }
            catch (Exception e)
            {
                msi.Log("Error setting anonymous authentication for web site{0}: {1}", WebSiteName, e.Message);
                throw e;
            }

        }

        /// <summary>
        /// Existence test by reading the pool's Name. Any exception, including one from a null
        /// result, returns false.
        /// </summary>
        private bool AppPoolExists(string AppPoolName)
        {
            try
            {
                string name = Server.ApplicationPools[AppPoolName].Name;
            }
            catch (Exception e)
            {
                msi.Log("Error getting site id for application pool site {0}: {1}", AppPoolName, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Searches the root application of every site for an exact virtual directory path. r is
        /// overwritten on every match, so when several sites contain the path, the last one
        /// enumerated wins; 0 means no match. A site whose lookup throws is logged and skipped.
        /// </summary>
        public override long FindWebSiteIdWithVirtualDirectory(string VirtualDirectoryPath)
        {

            long r = 0;
            try
            {
                msi.Log("Looking for {0}", VirtualDirectoryPath);

                foreach (var site in Server.Sites)
                {
                    try
                    {
                        foreach(var vd in site.Applications["/"].VirtualDirectories)
                        {
                            msi.Log("Checking virtual directory {0} in site {1}", vd.Path, site.Id);
                            if (vd.Path == VirtualDirectoryPath)
                            {
                                r = site.Id;
                                msi.Log("Found virtual directory {0} in site {1}", VirtualDirectoryPath, r);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        msi.Log("Exception (site id {0}): {1}", site.Id, e.Message);
                    }
                }

            }
            catch (Exception e)
            {
                msi.Log("Error search for virtual directory {0}: {1}", VirtualDirectoryPath, e.Message);
            }
            msi.Log("Returning site id {0}", r);
            return r;
        }

        /// <summary>
        /// Outputs the name and the https ports of the first site whose root physical path matches;
        /// http bindings are ignored. With no match, Name is "" and Ports is an empty list.
        /// </summary>
        public override void FindWebSiteWithPhysicalPath(string PhysicalPath, out string Name, out List<long> Ports)
        {
            Ports = new List<long>();
            Name = "";
            var site = FindSiteByPhysicalPath(PhysicalPath);
            if (site != null)
            {
                Name = site.Name;
                foreach (var binding in site.Bindings)
                {
                    if (binding.Protocol == "https")
                    {
                        Ports.Add(binding.EndPoint.Port);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the first binding matching both port and protocol and commits only when one was
        /// removed. Break stops the enumeration right after the collection is changed. There is no
        /// try, so errors reach the caller.
        /// </summary>
        public override void RemoveWebSitePortBinding(string WebSiteName, string BindingProtocol, int BindingPort)
        {
            var site = Server.Sites[WebSiteName];
            var dirty = false;
            foreach (var binding in site.Bindings)
            {
                msi.Log("Found binding {0} {1}", binding.Protocol, binding.EndPoint.Port);
                if (binding.EndPoint.Port == BindingPort && binding.Protocol == BindingProtocol)
                {
                    msi.Log("Removing binding {0} {1}", binding.Protocol, binding.EndPoint.Port);
                    site.Bindings.Remove(binding);
                    dirty = true;
                    break;
                }
            }
            if (dirty)
            {
                Server_CommitChanges_WithDiagnostics();
            }
        }

        /// <summary>
        /// If the site already has a binding with this port and protocol, it is replaced by one
        /// with the same binding information and SslFlags but the new certificate. Otherwise a new
        /// "*:port:" binding is added. The return right after the commit ends the enumeration of
        /// the modified collection.
        /// </summary>
        public override void AddWebSitePortBinding(string WebSiteName, string BindingProtocol, int BindingPort, byte[] SSLCertHash)
        {
            var certUtil = new PrxCertificateLib.CertificateUtils();
            var site = Server.Sites[WebSiteName];

            var certStore = SSLCertHash == null ? null : certUtil.FindCertificateStoreFromThumbprint(SSLCertHash);
            var hashStr = SSLCertHash == null ? string.Empty : BitConverter.ToString(SSLCertHash).Replace("-", string.Empty);

            msi.Log("AddWebSitePortBinding site={0} cert={1}, store={2}", WebSiteName, hashStr, certStore);

            foreach (var binding in site.Bindings)
            {
                if (binding.EndPoint.Port == BindingPort && binding.Protocol == BindingProtocol)
                {
                    site.Bindings.Remove(binding);
                    // The removed Binding object is still read here for its binding information
                    // and flags.
                    site.Bindings.Add(binding.BindingInformation, SSLCertHash, certStore, binding.SslFlags);
                    Server_CommitChanges_WithDiagnostics();
                    return;
                }
            }
            if (BindingProtocol == "https")
            {
                // The overload taking a hash and a store creates a certificate binding, and
                // Protocol is also set to "https" explicitly.
                var binding = site.Bindings.Add("*:" + BindingPort.ToString() + ":", SSLCertHash, certStore);
                binding.Protocol = "https";
            }
            else
            {
                // For any other protocol, such as http, the binding is added with no certificate.
                site.Bindings.Add("*:" + BindingPort.ToString() + ":", BindingProtocol);
            }
            Server_CommitChanges_WithDiagnostics();
        }

        /// <summary>
        /// Linear scan over all sites comparing Id. Returns null when none matches or the
        /// enumeration throws, after logging.
        /// </summary>
        private Site FindSiteById(long WebSiteId)
        {
            try
            {
                msi.Log("Looking for site {0}", WebSiteId);

                foreach (var site in Server.Sites)
                {
                    if (site.Id == WebSiteId)
                    {
                        return site;
                    }
                }
            }
            catch (Exception e)
            {
                msi.Log("Error search for site {0}: {1}", WebSiteId, e.Message);
            }
            return null;
        }

        private Site FindSiteByPhysicalPath(string SearchPath)
        {
            try
            {
                // Both paths are made full and given a trailing backslash, and they are compared
                // without regard to case. This way "C:\\web" and "c:\\WEB\\" count as the same
                // path. Variables in the site's path, such as %SystemDrive%, are expanded first.
                SearchPath = Path.GetFullPath(SearchPath);
                EnsureEndingSlash(ref SearchPath);
                
                msi.Log("Looking for site with path {0} ({1})", SearchPath, Server.Sites.Count);

                foreach (var site in Server.Sites)
                {
                    // Each site's root physical path is expanded and made full, so a stored
                    // "%SystemDrive%\inetpub\wwwroot" can match "C:\inetpub\wwwroot".
                    var sitePath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(site.Applications["/"].VirtualDirectories["/"].PhysicalPath));
                    msi.Log("Comparing site {0} {1}", site.Name, sitePath);
                    EnsureEndingSlash(ref sitePath);
                    
                    if (sitePath.ToLower() == SearchPath.ToLower())
                    {
                        return site;
                    }
                }
            }
            catch (Exception e)
            {
                msi.Log("Error search for site {0}: {1}", SearchPath, e.Message);
            }
            return null;
        }

        /// <summary>
        /// Appends a backslash only when one is missing, so "C:\web" becomes "C:\web\" and
        /// "C:\web\" stays as is. Inside this method the parameter name Path hides System.IO.Path.
        /// </summary>
        private void EnsureEndingSlash(ref string Path)
        {
            if (!Path.EndsWith("\\"))
            {
                Path += "\\";
            }
        }

        /// <summary>
        /// True when ASP.NET, static content and HTTP redirection are all listed as installed.
        /// MissingComponents receives the names that are absent.
        /// </summary>
        public override bool VerifyRequiredComponents(out List<string> MissingComponents)
        {
            return CheckComponents(new string[] { COMPONENT_ASPNET, COMPONENT_STATICCONTENT, COMPONENT_HTTPREDIRECTION }, out MissingComponents);
        }

        /// <summary>
        /// Each requested name must match an installed value name exactly, because List.Contains is
        /// case-sensitive. If the registry key cannot be opened, the installed list is empty, so
        /// every requested name is reported missing and the result is false.
        /// </summary>
        protected bool CheckComponents(string[] SearchComponents, out List<string> MissingComponents)
        {
            bool r = true;
            MissingComponents = new List<string>();

            List<string> components = GetInstalledComponents();

            foreach (var c in SearchComponents)
            {
                msi.Log("Checking component {0}", c);

                if (!components.Contains(c))
                {
                    msi.Log("Missing component {0}", c);
                    MissingComponents.Add(c);
                    r = false;
                }
            }
            return r;
        }

        /// <summary>
        /// Reads the value names under HKLM\Software\Microsoft\InetStp\Components as the list of
        /// installed components. Returns an empty list, after logging the status code, when the key
        /// cannot be opened.
        /// </summary>
        private List<string> GetInstalledComponents()
        {
            List<string> names = new List<string>();
            IntPtr hKey;
            // The predefined HKLM handle value is cast with unchecked to fit the int IntPtr
            // constructor. KEY_WOW64_64KEY selects the 64-bit registry view even in a 32-bit
            // process, and KEY_READ gives read access.
            int r = RegOpenKeyExW(new IntPtr(unchecked((int)HKEY_LOCAL_MACHINE)), "Software\\Microsoft\\InetStp\\Components", 0, KEY_WOW64_64KEY | KEY_READ, out hKey);
            if (r == 0)
            {
                names.AddRange(GetRegValueNames(hKey));
                msi.Log("Installed components: {0}", String.Join(",", names.ToArray()));
                RegCloseKey(hKey);
            }
            else
            {
                msi.Log("Error: RegOpenKeyExW failed: {0}", r);

            }
            return names;
        }

        /// <summary>
        /// Enumerates value names by index starting at 0 until RegEnumValueW returns anything but
        /// zero. Running past the last value therefore ends the loop, and so does any other error.
        /// </summary>
        private static List<string> GetRegValueNames(IntPtr KeyHandle)
        {
            uint index = 0;
            uint nameSize = 500;
            bool more = true;
            List<string> names = new List<string>();
            // The buffer is allocated once, reused for every value name and freed at the end.
            IntPtr buffer = Marshal.AllocHGlobal((int)nameSize);
            while (more)
            {
                // Reset on every pass because each call overwrites it with the length of the name
                // just read.
                nameSize = 500;
                int result = RegEnumValueW(KeyHandle, index, buffer, ref nameSize, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (result == 0)
                {
                    // Reads the null-terminated UTF-16 name that the call wrote into the buffer.
                    var name = Marshal.PtrToStringUni(buffer);
                    names.Add(name);
                }
                else
                {
                    //error dump ignored, as we normally read too deep already
                    more = false;
                }
                index++;
            }
            Marshal.FreeHGlobal(buffer);
            return names;
        }

        /// <summary>
        /// Polls the pool's state once per second, re-reading it through Server each time, until it
        /// equals WaitForState or three minutes of wall-clock time have passed since the call
        /// began. Returns true on a match and false at the deadline. Exceptions reach the caller's
        /// catch.
        /// </summary>
        private bool WaitForAppPoolState(string AppPoolName, ObjectState WaitForState)
        {
            var r = false;
            var start = DateTime.Now;
            var end = start.AddMinutes(3);
            while (!r && DateTime.Now < end)
            {
                if (Server.ApplicationPools[AppPoolName].State != WaitForState)
                {
                    msi.Log("Application pool {0} not in requested state {1} yet (at {2:F})", AppPoolName, WaitForState.ToString(), DateTime.Now);
                    Thread.Sleep(1000);
                }
                else
                {
                    r = true;
                }
            }
            return r;
        }


        /// <summary>
        /// Win32 constants matching their names: the predefined HKEY_LOCAL_MACHINE handle, the
        /// 64-bit registry view flag and the KEY_READ access mask, combined in
        /// GetInstalledComponents.
        /// </summary>
        private static ulong HKEY_LOCAL_MACHINE = 0x80000002;
        private static int KEY_WOW64_64KEY = 0x0100;
        private const int KEY_READ = 0x20019;

        /// <summary>
        /// Creates a ServerManager on the first access after construction and again on the first
        /// access after each commit, since the commit helper disposes and clears serverObj.
        /// </summary>
        private ServerManager Server
        {
            get
            {
                if (serverObj == null)
                {
                    serverObj = new ServerManager();
                }
                return (ServerManager)serverObj;
            }
        }
        /// <summary>
        /// Holds the current manager, typed as object and cast on every use. Null means the next
        /// Server access creates a new one.
        /// </summary>
        private object serverObj = null;

        /// <summary>
        /// Commits all pending edits. Whether the commit succeeds or fails, the manager is disposed
        /// and serverObj cleared. On failure it logs the exception type, message and stack, then
        /// does the same for each inner exception. It rethrows with throw; so callers see the
        /// original exception.
        /// </summary>
        private void Server_CommitChanges_WithDiagnostics()
        {
            try
            {
                Server.CommitChanges();
                // The ServerManager is disposed after every commit, successful or not, so the next
                // Server access reads fresh configuration. Any Site, Binding or ApplicationPool
                // object fetched before a commit belongs to the discarded manager and must be
                // looked up again through Server afterwards.
                ((ServerManager)serverObj)?.Dispose();
                serverObj = null;
            }
            catch (Exception e)
            {
                msi.Log("Server_CommitChanges_WithDiagnostics caught exception:");
                msi.Log("Exception {0} message: {1}\\nCall stack:\\n{2}", e.GetType().FullName, e.Message, e.StackTrace);
                // Walks InnerException down to the innermost exception, logging each level.
                for (Exception inner = e.InnerException; inner != null; inner = inner.InnerException)
                {
                    msi.Log("InnerException {0} generated: {1}\\nCall stack:\\n{2}", inner.GetType().FullName, inner.Message, inner.StackTrace);
                }

                msi.Log("Server_CommitChanges_WithDiagnostics rethrowing exception to caller");
                // The manager is disposed on failure too, so uncommitted edits are lost and the
                // caller starts from the stored configuration on its next access.
                ((ServerManager)serverObj)?.Dispose();
                serverObj = null;
                throw;
            }
        }
    }
}
