/*
 * Tests the licence checks, patch-based updates and renderer control through the program's own
 * classes. WebStandIn records every web request and serves the patches added to it, and
 * StandInNetwork supplies UPnP devices. Each test starts and ends without the licence registry
 * key, and the constructor and Dispose delete it. The licence tests check the messages returned
 * and that a refusal stores nothing. The update test builds BSDIFF40 patches that rebuild the
 * running assembly's own bytes, and the UPnP tests check the discovered renderers and the actions
 * PlayOn sends.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.BZip2;
using ManagedUPnP;
using Microsoft.Win32;
using ObriLor.Helpers;
using TorrentDLNA.Server;
using WebServices;
using Xunit;

namespace ObriLor.Tests
{
    // Licence check, update check and sending to a renderer, through the program's own code.
    public class LicenceUpdateUpnpTests : IDisposable
    {
        /// <summary>
        /// This is the per-user registry key that holds the LICENSE-KEY value.
        /// </summary>
        const string Key = @"SOFTWARE\TVble";
        readonly WebStandIn web = WebStandIn.Start();

        public LicenceUpdateUpnpTests()
        {
            // Passing false means no exception is thrown when the key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            web.Dispose();
        }

        static object LicenceValue()
        {
            // rk is null when the key is missing, and the ?. then makes the result null.
            using (var rk = Registry.CurrentUser.OpenSubKey(Key))
                return rk?.GetValue("LICENSE-KEY");
        }

        [Fact]
        public void DailyLicenceCheckWithoutTheKeyFails()
        {
            // With no key, every call fails and none of them creates the key.
            var demo = LicenseHelper.generateDemoLicense();
            Assert.False(demo.Item1);
            Assert.StartsWith("Failed locating license", demo.Item2);
            var valid = LicenseHelper.ValidateLicense();
            Assert.False(valid.Item1);
            Assert.StartsWith("License not correctly installed", valid.Item2);
            Assert.False(LicenseHelper.OnlineValidate("user", "pass", "tx").Item1);
            Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
        }

        [Fact]
        public void DemoLicenceRequestIsRefusedAndNothingIsStored()
        {
            // An empty key exists, so the demo request is sent. It is refused and nothing is
            // stored.
            Registry.CurrentUser.CreateSubKey(Key).Dispose();
            var demo = LicenseHelper.generateDemoLicense();
            Assert.False(demo.Item1);
            Assert.Equal("Failed generating demo license, please contact TVble support", demo.Item2);
            Assert.Contains(web.Requests, r => r.Host == "www.tvble.example" && r.Url.AbsolutePath == "/api/license/demo");
            Assert.Null(LicenceValue());
        }

        [Fact]
        public void ActivationAndOnlineValidationReportTheRefusal()
        {
            Registry.CurrentUser.CreateSubKey(Key).Dispose();
            // The server's refusal text is appended after "Failed activating license".
            var activate = LicenseHelper.ActivateLicense("user", "pass", "tx");
            Assert.False(activate.Item1);
            Assert.StartsWith("Failed activating license", activate.Item2);
            Assert.EndsWith("No licence is granted", activate.Item2);
            Assert.Null(LicenceValue());

            // The stored value is sent as the "license" query parameter of the validate request.
            using (var rk = Registry.CurrentUser.CreateSubKey(Key))
                rk.SetValue("LICENSE-KEY", "NOT-A-LICENCE");
            var online = LicenseHelper.OnlineValidate("user", "pass", "tx");
            Assert.False(online.Item1);
            Assert.StartsWith("Failed validating license", online.Item2);
            Assert.Contains(web.Requests, r => r.Url.AbsolutePath == "/api/license/validate" && r.Query["license"] == "NOT-A-LICENCE");
        }

        [Fact]
        public void StoredValueThatIsNoLicenceIsRefused()
        {
            using (var rk = Registry.CurrentUser.CreateSubKey(Key))
                rk.SetValue("LICENSE-KEY", "NOT-A-LICENCE");
            // The offline check rejects the stored value, and isDemo stays false.
            var valid = LicenseHelper.ValidateLicense();
            Assert.False(valid.Item1);
            Assert.Equal("License validation failed, please contact vendor to obtain a license.", valid.Item2);
            Assert.False(LicenseHelper.isDemo);
        }

        // The program file the update manager patches: the one this test runs from.
        static string ProgramFile => typeof(LicenseHelper).Assembly.Location;
        /// <summary>
        /// This file version is sent as the "version" query parameter when a patch is requested.
        /// </summary>
        static string Version => System.Diagnostics.FileVersionInfo.GetVersionInfo(ProgramFile).FileVersion;

        static byte[] Bzip(byte[] data)
        {
            // The bzip2 stream is disposed before ToArray so its final block is written; ToArray
            // still works on the closed MemoryStream.
            var ms = new MemoryStream();
            using (var bz = new BZip2OutputStream(ms))
                bz.Write(data, 0, data.Length);
            return ms.ToArray();
        }

        static void PutInt64(byte[] b, int offset, long v)
        {
            // Writes v as the eight bytes BitConverter gives; every value written here is a
            // non-negative length.
            BitConverter.GetBytes(v).CopyTo(b, offset);
        }

        // A BSDIFF40 patch that rebuilds the same bytes: the first half as a zero diff on the old
        // bytes, the rest as extra bytes.
        static byte[] SameBytesPatch(byte[] old)
        {
            // For a 10-byte file, half is 5. The control triple (5, 5, 0) adds 5 zero diff bytes
            // to the old bytes, which leaves them unchanged, copies the last 5 bytes as extra data
            // and seeks 0. The third control value stays zero.
            int half = old.Length / 2;
            var control = new byte[24];
            PutInt64(control, 0, half);
            PutInt64(control, 8, old.Length - half);
            byte[] c = Bzip(control), d = Bzip(new byte[half]), e = Bzip(old.Skip(half).ToArray());
            // The 32-byte header holds the magic, the compressed control length, the compressed
            // diff length and the new file size.
            var header = new byte[32];
            Encoding.ASCII.GetBytes("BSDIFF40").CopyTo(header, 0);
            PutInt64(header, 8, c.Length);
            PutInt64(header, 16, d.Length);
            PutInt64(header, 24, old.Length);
            return header.Concat(c).Concat(d).Concat(e).ToArray();
        }

        static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(100);
        }

        static void RemoveUpdateFiles()
        {
            File.Delete(ProgramFile + ".old");
            File.Delete("obrilor.updated.exe");
            File.Delete("installer.log");
            foreach (var p in Directory.GetFiles(Path.GetDirectoryName(ProgramFile), "*.patch"))
                File.Delete(p);
        }

        [Fact]
        public void UpdateCheckAppliesAGoodPatchEvenAfterABrokenOne()
        {
            byte[] original = File.ReadAllBytes(ProgramFile);
            try
            {
                UpgradeManager.Instance.CheckForUpdates();
                // With no patch offered, the check never asks for one.
                Assert.DoesNotContain(web.Requests, r => r.Url.AbsolutePath == "/admin/patch");

                // a BSDIFF40 header whose blocks are no bzip2 data: the program is left as it is
                var broken = SameBytesPatch(original).Take(32).Concat(Encoding.ASCII.GetBytes("not bzip2 data")).ToArray();
                web.AddPatch(Version, broken);
                UpgradeManager.Instance.CheckForUpdates();
                // Patching runs in the background, so WaitFor polls for up to about ten seconds
                // for the log line.
                WaitFor(() => File.Exists("installer.log") && File.ReadAllText("installer.log").Contains("Error patching"));
                Assert.Contains(web.Requests, r => r.Url.AbsolutePath == "/admin/patch" && r.Query["version"] == Version);
                Assert.Contains("Error patching", File.ReadAllText("installer.log"));
                // A failed patch makes no backup copy and leaves the program's bytes unchanged.
                Assert.False(File.Exists(ProgramFile + ".old"));
                Assert.Equal(original, File.ReadAllBytes(ProgramFile));

                // the next patch replaces the broken one and is applied, the old program kept
                web.AddPatch(Version, SameBytesPatch(original));
                UpgradeManager.Instance.CheckForUpdates();
                // A good patch keeps the previous program as ".old", writes identical new bytes
                // and deletes the downloaded patch file.
                WaitFor(() => File.Exists(ProgramFile + ".old") && File.Exists(ProgramFile));
                Assert.Equal(original, File.ReadAllBytes(ProgramFile + ".old"));
                Assert.Equal(original, File.ReadAllBytes(ProgramFile));
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(ProgramFile), "*.patch"));
                // the check and the patch come over https
                Assert.All(web.Requests.Where(r => r.Host == "www.updates.example"), r => Assert.Equal("https", r.Url.Scheme));
            }
            finally
            {
                RemoveUpdateFiles();
            }
        }

        [Fact]
        public void DiscoveryListsTheRendererAndPlayOnSendsStopUriAndPlay()
        {
            var nas = new Device("uuid:nas", "NAS", new Service("urn:schemas-upnp-org:service:ContentDirectory:1"));
            // A device that offers only ContentDirectory is not a renderer, so discovery leaves it
            // out of the list.
            StandInNetwork.Add(nas);
            try
            {
                // the stand-in renderer is on the network without a test putting it there
                UPNPapi.Instance.StartDiscovery();
                Assert.Equal(new[] { "Stand-in renderer" }, Program.DLNAdevices);

                var transport = StandInNetwork.Renderer.Services.Single();
                int before = transport.InvokedActions.Count;
                UPNPapi.Instance.PlayOn("http://127.0.0.1:9000/mm-1/file/42", "Stand-in renderer");
                // PlayOn sends Stop, SetAVTransportURI and Play in that order. Under the
                // AVTransport action's argument order (InstanceID, CurrentURI, metadata), index 1
                // is the media URI.
                Assert.Equal(new[] { "Stop", "SetAVTransportURI", "Play" }, transport.InvokedActions.Skip(before).Select(a => a.Key));
                Assert.Equal("http://127.0.0.1:9000/mm-1/file/42", transport.InvokedActions[before + 1].Value[1]);
            }
            finally
            {
                StandInNetwork.Remove(nas);
            }
        }

        [Fact]
        public void UnknownOrRemovedRendererGetsNothing()
        {
            var transport = new Service("urn:schemas-upnp-org:service:AVTransport:1");
            var tv = new Device("uuid:tv2", "Bedroom TV", transport);
            StandInNetwork.Add(tv);
            UPNPapi.Instance.StartDiscovery();
            // A name that matches no discovered renderer sends nothing.
            UPNPapi.Instance.PlayOn("http://127.0.0.1:9000/mm-1/file/1", "Kitchen TV");
            StandInNetwork.Remove(tv);
            // The removed device has left the list without a new discovery, so playing on it also
            // sends no action.
            Assert.Equal(new[] { "Stand-in renderer" }, Program.DLNAdevices);
            UPNPapi.Instance.PlayOn("http://127.0.0.1:9000/mm-1/file/1", "Bedroom TV");
            Assert.Empty(transport.InvokedActions);
        }
    }
}
