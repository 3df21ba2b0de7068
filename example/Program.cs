/*
 * Runs a few IISCfg7 operations against the IIS configuration, using an installer session that
 * writes to the console, and prints what they return.
 */
using ProxyHelperManaged;
using ProxySDKv10;
using System;
using System.Collections.Generic;

namespace Example
{
    /// <summary>
    /// The caller's part: an installer session that writes to the console and answers every
    /// error dialog with OK.
    /// </summary>
    class ConsoleMsi
        : IMsi
    {
        public void Log(string Format, params object[] Args)
        {
            Console.WriteLine(Format, Args);
        }

        public void Log(Exception E)
        {
            Console.WriteLine(E.Message);
        }

        public uint ShowErrorDialog(MessageBoxFlags Flags, string Format, params object[] Args)
        {
            Console.WriteLine("Error dialog: " + Format, Args);
            // A test shows that an answer of OK lets an operation go on after its error dialog, so
            // no call here is stopped by a dialog.
            return (uint)MessageBoxReturn.OK;
        }
    }

    class Program
    {
        static void Main()
        {
            var iis = new IISCfg7(new ConsoleMsi());

            Console.WriteLine("CreateOrUpdateAppPool: {0}", iis.CreateOrUpdateAppPool("ExamplePool", false, "", "", false));
            iis.ConfigureWebApplicationAppPool("Default Web Site", "/", "ExamplePool");
            // A null hash is passed for a plain http binding, which carries no certificate.
            iis.AddWebSitePortBinding("Default Web Site", "http", 8080, null);

            List<string> missing;
            Console.WriteLine("VerifyRequiredComponents: {0}, missing: {1}", iis.VerifyRequiredComponents(out missing), String.Join(",", missing));

            // HasFlag is true only when every bit of hostRemoteControl is also set in
            // hostRemoteControlGeneral.
            Console.WriteLine("hostRemoteControlGeneral holds hostRemoteControl: {0}", HostRights.hostRemoteControlGeneral.HasFlag(HostRights.hostRemoteControl));
        }
    }
}
