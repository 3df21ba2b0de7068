/*
 * Exercises IISCfg7 and CertificateUtils against a private copy of the applicationHost.config that
 * sits beside the test assembly. Each test's constructor copies that file to a temp path, points
 * IIS_APPHOST_CONFIG at it and builds IISCfg7 on a TestMsi that records log lines and counts
 * dialogs. Assertions reopen the file through a fresh ServerManager, so they see only what was
 * written to it. The registry test needs REGISTRY_ROOT to name a folder laid out like registry
 * keys. The certificate tests need at least one certificate in the local machine Root store.
 */
using Microsoft.Web.Administration;
using PrxCertificateLib;
using ProxyHelperManaged;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// Every test points IIS_APPHOST_CONFIG, one variable for the whole process, at its own copy.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The installer session of a test: it keeps the log lines and answers dialogs with Answer.
    /// </summary>
    public class TestMsi
        : IMsi
    {
        /// <summary>
        /// Each log call's formatted text, in call order; tests search this list with
        /// Assert.Contains.
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Every dialog returns this value. It is OK by default, and a test sets another value (2)
        /// to change the answer of the next dialog.
        /// </summary>
        public uint Answer = (uint)MessageBoxReturn.OK;
        /// <summary>
        /// Counts ShowErrorDialog calls, whatever the flags or the answer.
        /// </summary>
        public int Dialogs;

        public void Log(string Format, params object[] Args)
        {
            Lines.Add(String.Format(Format, Args));
        }

        public void Log(Exception E)
        {
            Lines.Add(E.Message);
        }

        public uint ShowErrorDialog(MessageBoxFlags Flags, string Format, params object[] Args)
        {
            Dialogs++;
            return Answer;
        }
    }

    public class IISCfg7Tests
        : IDisposable
    {
        /// <summary>
        /// A hash that no searched store is expected to hold; Convert.ToHexString writes it as
        /// 1234, the text the binding assertions look for.
        /// </summary>
        private static readonly byte[] UnknownHash = new byte[] { 0x12, 0x34 };
        /// <summary>
        /// xUnit builds one instance per test, so each test gets its own temp file; the constructor
        /// fills it and Dispose deletes it.
        /// </summary>
        private readonly string configPath = Path.GetTempFileName();
        private readonly TestMsi msi = new TestMsi();
        private readonly IISCfg7 iis;

        public IISCfg7Tests()
        {
            // Overwrite must be true because GetTempFileName has already created the file.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "applicationHost.config"), configPath, true);
            // Must be set before any ServerManager is built, because the stub's constructor reads
            // the variable every time it runs.
            Environment.SetEnvironmentVariable("IIS_APPHOST_CONFIG", configPath);
            iis = new IISCfg7(msi);
        }

        public void Dispose()
        {
            File.Delete(configPath);
        }

        /// <summary>
        /// Takes the first certificate of the local machine Root store and throws if that store is
        /// empty. FindCertificateStoreFromThumbprint searches My and WebHosting before Root, so the
        /// later assertion of Root holds only while this certificate is not also in either of
        /// those.
        /// </summary>
        private static byte[] RootThumbprint()
        {
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            return store.Certificates[0].GetCertHash();
        }

        /// <summary>
        /// Renders each binding as protocol, binding information, SSL flags, hex hash and store
        /// name joined by spaces. A null hash becomes empty text and String.Join treats a null
        /// store name as empty, so an http binding line ends with two spaces.
        /// </summary>
        private static List<string> Bindings(string WebSiteName)
        {
            var bindings = new List<string>();
            foreach (var binding in new ServerManager().Sites[WebSiteName].Bindings)
            {
                var hash = binding.CertificateHash == null ? "" : Convert.ToHexString(binding.CertificateHash);
                bindings.Add(String.Join(" ", binding.Protocol, binding.BindingInformation, binding.SslFlags, hash, binding.CertificateStoreName));
            }
            return bindings;
        }

        [Fact]
        public void ConfigureWebSiteAsSSLKeepsHttpsBindingsOfListedPortsAndAddsTheRest()
        {
            // Afterwards Shop holds only https bindings: 443 keeps its host name and Sni, 8443 is
            // new with no host and None, and both carry the new hash with an empty store name.
            iis.ConfigureWebSiteAsSSL("Shop", UnknownHash, new List<long> { 443, 8443 });

            Assert.Equal(new[] { "https *:443:shop.example.com Sni 1234 ", "https *:8443: None 1234 " }, Bindings("Shop"));
            Assert.Equal("true", new ServerManager().Sites["Shop"].Applications[0].GetAttributeValue("preloadEnabled"));
            Assert.Equal(0, msi.Dialogs);
        }

        [Fact]
        public void ConfigureWebSiteAsSSLOnPortsListedTwiceOrNone()
        {
            // Listing 443 twice yields one binding. The second call passes no port list and gets
            // 443 alone.
            iis.ConfigureWebSiteAsSSL("Shop", UnknownHash, new List<long> { 443, 443 });
            iis.ConfigureWebSiteAsSSL("Default Web Site", UnknownHash);

            Assert.Equal(new[] { "https *:443:shop.example.com Sni 1234 " }, Bindings("Shop"));
            Assert.Equal(new[] { "https *:443: None 1234 " }, Bindings("Default Web Site"));
        }

        [Fact]
        public void ConfigureWebSiteAsSSLOnAMissingSiteAsksWhetherToGoOn()
        {
            // The first call's dialog is answered OK and the call returns. With Answer set to 2,
            // the second call's dialog makes it throw, and Dialogs counts both.
            iis.ConfigureWebSiteAsSSL("Nowhere", UnknownHash);
            msi.Answer = 2;

            Assert.ThrowsAny<Exception>(() => iis.ConfigureWebSiteAsSSL("Nowhere", UnknownHash));
            Assert.Equal(2, msi.Dialogs);
        }

        [Fact]
        public void ConfigureWebApplicationAppPoolNamesThePool()
        {
            iis.ConfigureWebApplicationAppPool("Shop", "/api", "DefaultAppPool");

            Assert.Equal("DefaultAppPool", new ServerManager().Sites["Shop"].Applications["/api"].ApplicationPoolName);
        }

        [Fact]
        public void ConfigureWebApplicationAppPoolOnAMissingSiteOrApplicationThrows()
        {
            // Each failure is logged with the missing name, as the two Contains checks show, and
            // then the call throws.
            Assert.ThrowsAny<Exception>(() => iis.ConfigureWebApplicationAppPool("Nowhere", "/", "DefaultAppPool"));
            Assert.ThrowsAny<Exception>(() => iis.ConfigureWebApplicationAppPool("Shop", "/none", "DefaultAppPool"));

            Assert.Contains("ConfigureWebApplicationAppPool missing web site 'Nowhere'", msi.Lines);
            Assert.Contains("ConfigureWebApplicationAppPool missing web application '/none'", msi.Lines);
        }

        [Fact]
        public void RenameWebSiteByNameAndById()
        {
            // Sites are indexed in file order: Shop is the second site, and id 1 is the first
            // site, Default Web Site, as FindWebSite also shows.
            iis.RenameWebSite("Shop", "Store");
            iis.RenameWebSite(1, "Main");

            Assert.Equal("Store", new ServerManager().Sites[1].Name);
            Assert.Equal("Main", new ServerManager().Sites[0].Name);
        }

        [Fact]
        public void RenameWebSiteToItsOwnNameOrOfAMissingSiteChangesNothing()
        {
            // Comparing the whole file text requires these no-op calls to leave the file
            // untouched, not merely equal in meaning.
            var before = File.ReadAllText(configPath);

            iis.RenameWebSite("Shop", "Shop");
            iis.RenameWebSite("Nowhere", "Store");
            iis.RenameWebSite(99, "Store");

            Assert.Equal(before, File.ReadAllText(configPath));
            Assert.Equal(0, msi.Dialogs);
        }

        [Fact]
        public void RenameAppPoolMovesItsApplications()
        {
            // Both of Shop's applications used ShopPool and follow the rename, while Default Web
            // Site's root stays on DefaultAppPool.
            iis.RenameAppPool("ShopPool", "StorePool");

            var server = new ServerManager();
            Assert.Null(server.ApplicationPools["ShopPool"]);
            Assert.NotNull(server.ApplicationPools["StorePool"]);
            Assert.Equal("StorePool", server.Sites["Shop"].Applications["/"].ApplicationPoolName);
            Assert.Equal("StorePool", server.Sites["Shop"].Applications["/api"].ApplicationPoolName);
            Assert.Equal("DefaultAppPool", server.Sites["Default Web Site"].Applications["/"].ApplicationPoolName);
        }

        [Fact]
        public void StopAndStartWebSite()
        {
            // The stub writes state to the file at once, so a fresh ServerManager sees the change
            // without CommitChanges.
            iis.StopWebSite("Shop");
            Assert.Equal(ObjectState.Stopped, new ServerManager().Sites["Shop"].State);

            iis.StartWebSite("Shop");
            Assert.Equal(ObjectState.Started, new ServerManager().Sites["Shop"].State);
        }

        [Fact]
        public void StopAndStartAppPool()
        {
            Assert.True(iis.StopAppPool("ShopPool"));
            Assert.Equal(ObjectState.Stopped, new ServerManager().ApplicationPools["ShopPool"].State);

            Assert.True(iis.StartAppPool("ShopPool"));
            Assert.Equal(ObjectState.Started, new ServerManager().ApplicationPools["ShopPool"].State);
        }

        [Fact]
        public void StopAppPoolOfAMissingPoolIsTrueAndStartIsFalse()
        {
            // A missing pool counts as already stopped (true) but cannot be started (false).
            Assert.True(iis.StopAppPool("Nowhere"));
            Assert.False(iis.StartAppPool("Nowhere"));
        }

        [Fact]
        public void CreateOrUpdateAppPoolForPIMWithIdentity()
        {
            // Overwrites the existing ShopPool. With IsPIM true the pool also gets v4.0,
            // AlwaysRunning, and zero idle timeout and periodic restart.
            Assert.True(iis.CreateOrUpdateAppPool("ShopPool", true, "svc", "secret", true));

            var pool = new ServerManager().ApplicationPools["ShopPool"];
            Assert.Equal(ManagedPipelineMode.Classic, pool.ManagedPipelineMode);
            Assert.Equal("v4.0", pool.ManagedRuntimeVersion);
            Assert.Equal(StartMode.AlwaysRunning, pool.StartMode);
            Assert.Equal(TimeSpan.Zero, pool.ProcessModel.IdleTimeout);
            Assert.Equal(TimeSpan.Zero, pool.Recycling.PeriodicRestart.Time);
            Assert.Equal(ProcessModelIdentityType.SpecificUser, pool.ProcessModel.IdentityType);
            Assert.Equal("svc", pool.ProcessModel.UserName);
            Assert.Equal("secret", pool.ProcessModel.Password);
        }

        [Fact]
        public void CreateOrUpdateAppPoolWithABlankPasswordMakesThePoolAndIsFalse()
        {
            // A user name with a blank password still creates the pool, but the call returns false
            // and no user name is stored. The non-PIM pool gets a 60-minute idle timeout and a
            // 4-day periodic restart.
            Assert.False(iis.CreateOrUpdateAppPool("ConsolePool", false, "svc", "", false));

            var pool = new ServerManager().ApplicationPools["ConsolePool"];
            Assert.Equal(ManagedPipelineMode.Integrated, pool.ManagedPipelineMode);
            Assert.Equal(TimeSpan.FromMinutes(60), pool.ProcessModel.IdleTimeout);
            Assert.Equal(TimeSpan.FromDays(4), pool.Recycling.PeriodicRestart.Time);
            Assert.Null(pool.ProcessModel.UserName);
        }

        [Fact]
        public void RemoveAppPool()
        {
            // Removal returns true only while the pool exists.
            Assert.True(iis.RemoveAppPool("ShopPool"));
            Assert.False(iis.RemoveAppPool("ShopPool"));

            Assert.Null(new ServerManager().ApplicationPools["ShopPool"]);
        }

        [Fact]
        public void FindWebSite()
        {
            // The lookup ignores case and a missing trailing backslash, so c:\WEB\shop matches
            // Shop. Ports lists only 443, although Shop also has an http binding on 80.
            iis.FindWebSiteWithPhysicalPath("c:\\WEB\\shop", out var name, out var ports);

            Assert.Equal(2, iis.FindWebSiteId("Shop"));
            Assert.Equal("Shop", iis.GetWebSiteName(2));
            Assert.Equal("C:\\web\\Shop\\", iis.GetWebSitePath(2));
            Assert.Equal(1, iis.FindWebSiteIdWithVirtualDirectory("/docs"));
            Assert.Equal("Shop", name);
            Assert.Equal(new List<long> { 443 }, ports);

            // The default site's path names the system drive through a variable, as IIS writes it.
            Environment.SetEnvironmentVariable("SystemDrive", "C:");
            iis.FindWebSiteWithPhysicalPath("C:\\inetpub\\wwwroot", out name, out ports);
            Assert.Equal("Default Web Site", name);
        }

        [Fact]
        public void FindAMissingWebSite()
        {
            // Misses give 0 for ids and null for name and path lookups.
            // FindWebSiteWithPhysicalPath gives an empty name and an empty list rather than null.
            iis.FindWebSiteWithPhysicalPath("C:\\nowhere", out var name, out var ports);

            Assert.Equal(0, iis.FindWebSiteId("Nowhere"));
            Assert.Null(iis.GetWebSiteName(99));
            Assert.Null(iis.GetWebSitePath(99));
            Assert.Equal(0, iis.FindWebSiteIdWithVirtualDirectory("/nowhere"));
            Assert.Equal("", name);
            Assert.Empty(ports);
        }

        [Fact]
        public void SetWebSitePathMovesTheRootVirtualDirectory()
        {
            // Site 2 is Shop; the new path lands on the root virtual directory of its root
            // application.
            iis.SetWebSitePath(2, "D:\\shop");

            Assert.Equal("D:\\shop", new ServerManager().Sites["Shop"].Applications["/"].VirtualDirectories["/"].PhysicalPath);
        }

        [Fact]
        public void RenameAndDeleteVirtualDirectory()
        {
            // The paths are passed without a leading slash but stored with one: docs becomes
            // /manuals and keeps its physical path.
            Assert.True(iis.RenameVirtualDirectory(1, "docs", "manuals"));
            var directories = new ServerManager().Sites["Default Web Site"].Applications["/"].VirtualDirectories;
            Assert.Null(directories["/docs"]);
            Assert.Equal("C:\\docs", directories["/manuals"].PhysicalPath);

            iis.DeleteVirtualDirectory(1, "/manuals");
            Assert.Null(new ServerManager().Sites["Default Web Site"].Applications["/"].VirtualDirectories["/manuals"]);
        }

        [Fact]
        public void RenameAndDeleteVirtualDirectoryOfAMissingSiteChangeNothing()
        {
            var before = File.ReadAllText(configPath);

            // Site 99 does not exist, so the rename returns false, and neither call rewrites the
            // file.
            Assert.False(iis.RenameVirtualDirectory(99, "docs", "manuals"));
            iis.DeleteVirtualDirectory(99, "docs");

            Assert.Equal(before, File.ReadAllText(configPath));
        }

        [Fact]
        public void DeleteWebSite()
        {
            iis.DeleteWebSite(2);

            Assert.Null(new ServerManager().Sites["Shop"]);
        }

        [Fact]
        public void SetWebSiteAuthentication()
        {
            // An empty application name targets the site itself ("Shop"), while "api" and "/api"
            // both map to the location "Shop/api".
            iis.SetWebSiteAuthenticationAnonymous("Shop", "", false);
            iis.SetWebSiteAuthenticationWindows("Shop", "api", true);
            iis.SetWebSiteAuthenticationBasic("Shop", "/api", true);

            var config = new ServerManager().GetApplicationHostConfiguration();
            Assert.Equal("false", config.GetSection("system.webServer/security/authentication/anonymousAuthentication", "Shop")["enabled"]);
            Assert.Equal("true", config.GetSection("system.webServer/security/authentication/windowsAuthentication", "Shop/api")["enabled"]);
            Assert.Equal("true", config.GetSection("system.webServer/security/authentication/basicAuthentication", "Shop/api")["enabled"]);
        }

        [Fact]
        public void AddAndRemoveWebSitePortBinding()
        {
            // A certificate found in Root is recorded with store name Root, unlike UnknownHash,
            // which gets an empty store name.
            var rootHash = RootThumbprint();
            var root = Convert.ToHexString(rootHash);

            // New ports are appended with no host and None. Re-adding 443 keeps its host name and
            // Sni but places it after 9443, and the original http 80 stays until it is removed.
            iis.AddWebSitePortBinding("Shop", "https", 9443, rootHash);
            iis.AddWebSitePortBinding("Shop", "https", 443, rootHash);
            iis.AddWebSitePortBinding("Shop", "http", 8080, null);
            Assert.Equal(new[] { "http *:80:shop.example.com None  ", "https *:9443: None " + root + " Root", "https *:443:shop.example.com Sni " + root + " Root", "http *:8080: None  " }, Bindings("Shop"));

            // Removal matches protocol and port, so http 80 goes even though it carries a host
            // name.
            iis.RemoveWebSitePortBinding("Shop", "https", 9443);
            iis.RemoveWebSitePortBinding("Shop", "http", 80);
            Assert.Equal(new[] { "https *:443:shop.example.com Sni " + root + " Root", "http *:8080: None  " }, Bindings("Shop"));
        }

        [Fact]
        public void VerifyRequiredComponentsReadsTheRegistry()
        {
            // REGISTRY_ROOT names a folder mirroring registry keys, where the HttpRedirect
            // component is a single file.
            var redirect = Path.Combine(Environment.GetEnvironmentVariable("REGISTRY_ROOT"), "HKEY_LOCAL_MACHINE/Software/Microsoft/InetStp/Components/HttpRedirect");

            Assert.True(iis.VerifyRequiredComponents(out var missing));
            Assert.Empty(missing);

            // Renaming the file hides the component, and the finally block puts it back so that
            // other tests still find it.
            File.Move(redirect, redirect + ".off");
            try
            {
                Assert.False(iis.VerifyRequiredComponents(out missing));
                Assert.Equal(new List<string> { "HttpRedirect" }, missing);
            }
            finally
            {
                File.Move(redirect + ".off", redirect);
            }
        }

        [Fact]
        public void FindCertificateStoreFromThumbprint()
        {
            var certificates = new CertificateUtils();

            // UnknownHash is in no searched store, so the result is null. The Root certificate is
            // found in Root, the third store searched.
            Assert.Null(certificates.FindCertificateStoreFromThumbprint(UnknownHash));
            Assert.Equal("Root", certificates.FindCertificateStoreFromThumbprint(RootThumbprint()));
        }
    }
}
