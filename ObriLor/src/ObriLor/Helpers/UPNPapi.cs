/*
 * Finds UPnP devices on the local network over IPv4 and IPv6 and keeps those that offer the
 * AVTransport:1 service as playback targets, mirroring their friendly names in
 * TorrentDLNA.Server.Program.DLNAdevices so the rest of the program can list them. StartDiscovery
 * must run before anything else, since it creates both collections and wires the added and removed
 * handlers that keep them in step. PlayOn then looks up a target by friendly name and sends it a
 * URL to play.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManagedUPnP;
using System.Collections.ObjectModel;

namespace ObriLor.Helpers
{
    public class UPNPapi
    {
        Discovery mdDiscovery;
        ObservableCollection<ManagedUPnP.Device> mdRenderers = null;
        private static UPNPapi instance = null;
        public static UPNPapi Instance 
        {
            get
            {
                if (instance == null)
                {
                    instance = new UPNPapi();
                }

                return instance;
            }
        }

        private UPNPapi() 
        { 
        }

        /// <summary>
        /// Calling this again replaces both collections and the discovery object, so devices found
        /// earlier are dropped from both lists until they are announced again.
        /// </summary>
        public void StartDiscovery() {

            mdDiscovery = new Discovery(null, AddressFamilyFlags.IPvBoth, false);
            mdRenderers = new ObservableCollection<ManagedUPnP.Device>();
            TorrentDLNA.Server.Program.DLNAdevices = new List<string>(); 
            
        
            mdDiscovery.DeviceAdded += new DeviceAddedEventHandler(mdDiscovery_DeviceAdded);
            mdDiscovery.DeviceRemoved += new DeviceRemovedEventHandler(mdDiscovery_DeviceRemoved);
            mdDiscovery.Start();   
        }

        /// <summary>
        /// Removal is matched by unique device name, and the friendly name is then read from the
        /// stored device to update DLNAdevices.
        /// </summary>
        void mdDiscovery_DeviceRemoved(object sender, DeviceRemovedEventArgs dev)
        {
            var r = mdRenderers.FirstOrDefault(s => s.UniqueDeviceName == dev.UDN);
            if (r != null)
            {
                TorrentDLNA.Server.Program.DLNAdevices.Remove(r.FriendlyName);
                mdRenderers.Remove(r);
            }
        }

        void mdDiscovery_DeviceAdded(object sender, DeviceAddedEventArgs dev)
        {
            // Any stored device with the same friendly name is dropped first, so a re-announced
            // device is not listed twice; devices without AVTransport are never added.
            var r = mdRenderers.FirstOrDefault(s => s.FriendlyName == dev.Device.FriendlyName);
            if (r != null) {
                TorrentDLNA.Server.Program.DLNAdevices.Remove(r.FriendlyName);

                mdRenderers.Remove(r);
            
            }
            
            if((dev.Device.Services.FirstOrDefault(s => s.ServiceTypeIdentifier == "urn:schemas-upnp-org:service:AVTransport:1")) != null)
            {
                       TorrentDLNA.Server.Program.DLNAdevices.Add(dev.Device.FriendlyName);
                       mdRenderers.Add(dev.Device);
            }
        }

        public void PlayOn(string contentUrl,string deviceName) 
        {
            try
            {
                var dev = mdRenderers.FirstOrDefault(s => s.FriendlyName == deviceName);
                if (dev != null)
                {
                    var avT = dev.Services.FirstOrDefault(s => s.ServiceTypeIdentifier == "urn:schemas-upnp-org:service:AVTransport:1");
                    if(avT == null)
                    {
                        TorrentDLNA.Server.Program.DLNAdevices.Remove(dev.FriendlyName);
                        mdRenderers.Remove(dev);
                    }

                    // These are AVTransport actions on InstanceID 0: Stop halts current playback,
                    // SetAVTransportURI loads contentUrl with empty metadata, and Play starts it
                    // at speed "1".
                    avT.InvokeAction("Stop", new object[] { 0 });
                    avT.InvokeAction("SetAVTransportURI", new object[] { 0, contentUrl, "" });
                    avT.InvokeAction("Play", new object[] { 0, "1" });
                }
            }
            catch (Exception)
            {
            }
        }
    
    }
}
