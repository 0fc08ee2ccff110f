// Stand-in for ManagedUPnP (UPnP device discovery and control; not served here). There is no SSDP:
// the devices "on the network" are the ones on StandInNetwork, which holds one stand-in renderer from
// the start, and a started Discovery reports them. A service records each action it is told, so a
// stand-in renderer shows what it was sent.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManagedUPnP
{
	[Flags]
	public enum AddressFamilyFlags { IPv4 = 1, IPv6 = 2, IPvBoth = IPv4 | IPv6 }

	public class Service {
		public Service(string serviceTypeIdentifier) {
			ServiceTypeIdentifier = serviceTypeIdentifier;
		}

		public string ServiceTypeIdentifier { get; }
		public List<KeyValuePair<string, object[]>> InvokedActions { get; } = new List<KeyValuePair<string, object[]>>();

		public void InvokeAction(string actionName, object[] inArguments) {
			lock (InvokedActions)
				InvokedActions.Add(new KeyValuePair<string, object[]>(actionName, inArguments));
		}
	}

	public class Device {
		public Device(string uniqueDeviceName, string friendlyName, params Service[] services) {
			UniqueDeviceName = uniqueDeviceName;
			FriendlyName = friendlyName;
			Services = services.ToList();
		}

		public string UniqueDeviceName { get; }
		public string FriendlyName { get; }
		public List<Service> Services { get; }
	}

	public class DeviceAddedEventArgs : EventArgs {
		public DeviceAddedEventArgs(Device device) { Device = device; }
		public Device Device { get; }
	}

	public class DeviceRemovedEventArgs : EventArgs {
		public DeviceRemovedEventArgs(string udn) { UDN = udn; }
		public string UDN { get; }
	}

	public delegate void DeviceAddedEventHandler(object sender, DeviceAddedEventArgs a);
	public delegate void DeviceRemovedEventHandler(object sender, DeviceRemovedEventArgs a);

	// The devices that answer discovery here; a device put on or taken off is announced to started discoveries.
	public static class StandInNetwork {
		// The renderer (with AVTransport) that is on the network in every process, as a TV on the LAN.
		public static readonly Device Renderer = new Device("uuid:obrilor-stand-in-renderer", "Stand-in renderer",
			new Service("urn:schemas-upnp-org:service:AVTransport:1"));
		static readonly List<Device> devices = new List<Device> { Renderer };
		internal static event Action<Device, bool> Changed;

		public static void Add(Device device) {
			lock (devices)
				devices.Add(device);
			Changed?.Invoke(device, true);
		}

		public static void Remove(Device device) {
			lock (devices)
				devices.Remove(device);
			Changed?.Invoke(device, false);
		}

		internal static Device[] Devices {
			get { lock (devices) return devices.ToArray(); }
		}
	}

	public class Discovery {
		readonly string searchUri;

		public Discovery(string searchUri, AddressFamilyFlags addressFamilies, bool autoStart) {
			this.searchUri = searchUri;
			if (autoStart)
				Start();
		}

		public event DeviceAddedEventHandler DeviceAdded;
		public event DeviceRemovedEventHandler DeviceRemoved;

		public void Start() {
			StandInNetwork.Changed += OnChanged;
			foreach (var d in StandInNetwork.Devices)
				OnChanged(d, true);
		}

		void OnChanged(Device device, bool added) {
			if (searchUri != null && !device.Services.Any(s => s.ServiceTypeIdentifier == searchUri))
				return;
			if (added)
				DeviceAdded?.Invoke(this, new DeviceAddedEventArgs(device));
			else
				DeviceRemoved?.Invoke(this, new DeviceRemovedEventArgs(device.UniqueDeviceName));
		}
	}
}
