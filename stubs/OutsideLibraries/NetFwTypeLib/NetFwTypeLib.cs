// Stand-in for the Windows firewall: its COM type library NetFwTypeLib (rules and policy, created by
// ProgId), the FirewallHelper that says whether it is there and on, and the XP SP2 firewall wrapper
// WinXPSP2FireWall. There is no Windows firewall here: the stand-in firewall keeps its rules and
// authorised applications in memory.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
	public enum NET_FW_ACTION_ { NET_FW_ACTION_BLOCK = 0, NET_FW_ACTION_ALLOW = 1, NET_FW_ACTION_MAX = 2 }

	public interface INetFwRule {
		string Name { get; set; }
		string Description { get; set; }
		string ApplicationName { get; set; }
		string InterfaceTypes { get; set; }
		bool Enabled { get; set; }
		NET_FW_ACTION_ Action { get; set; }
	}

	public interface INetFwRules {
		void Add(INetFwRule rule);
		void Remove(string name);
	}

	public interface INetFwPolicy2 {
		INetFwRules Rules { get; }
	}

	[ProgId("HNetCfg.FWRule")]
	public class FwRule : INetFwRule {
		public string Name { get; set; }
		public string Description { get; set; }
		public string ApplicationName { get; set; }
		public string InterfaceTypes { get; set; }
		public bool Enabled { get; set; }
		public NET_FW_ACTION_ Action { get; set; }
	}

	[ProgId("HNetCfg.FwPolicy2")]
	public class FwPolicy2 : INetFwPolicy2, INetFwRules {
		// One firewall per machine: every policy object sees the same rules.
		static readonly List<INetFwRule> rules = new List<INetFwRule>();

		public static bool FirewallEnabled { get; set; } = true;

		public INetFwRules Rules => this;

		public void Add(INetFwRule rule) {
			lock (rules)
				rules.Add(rule);
		}

		public void Remove(string name) {
			lock (rules)
				rules.RemoveAll(r => r.Name == name);
		}
	}

	public class FirewallHelper {
		public static FirewallHelper Instance { get; } = new FirewallHelper();

		// The stand-in firewall is always there; it is on unless switched off.
		public bool IsFirewallInstalled => true;

		public bool IsFirewallEnabled => FwPolicy2.FirewallEnabled;
	}

	public class WinXPSP2FireWall {
		// The authorised applications of the XP firewall, by path.
		static readonly Dictionary<string, string> applications = new Dictionary<string, string>();
		bool initialized;

		public void Initialize() {
			initialized = true;
		}

		public void AddApplication(string path, string name) {
			CheckInitialized();
			lock (applications)
				applications[path] = name;
		}

		public void RemoveApplication(string path) {
			CheckInitialized();
			lock (applications)
				applications.Remove(path);
		}

		void CheckInitialized() {
			if (!initialized)
				throw new InvalidOperationException("Initialize the firewall first");
		}
	}
}
