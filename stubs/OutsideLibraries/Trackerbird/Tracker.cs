// Stand-in for the Trackerbird usage-tracking library (not served here). Nothing is sent anywhere:
// the session it is started with and the licence key changes it is told of are kept in memory.
using System;
using System.Collections.Generic;

namespace Trackerbird.Tracker
{
	public enum KeyType { License_Created, License_Updated, License_Expired }

	public class TBConfig {
		public TBConfig(string callHomeUrl, string productId, string productVersion, string productBuildNumber, bool multiSessionEnabled) {
			CallHomeUrl = callHomeUrl;
			ProductId = productId;
			ProductVersion = productVersion;
			ProductBuildNumber = productBuildNumber;
			MultiSessionEnabled = multiSessionEnabled;
		}

		public string CallHomeUrl { get; }
		public string ProductId { get; }
		public string ProductVersion { get; }
		public string ProductBuildNumber { get; }
		public bool MultiSessionEnabled { get; }
	}

	public static class App {
		public static TBConfig Config { get; private set; }
		public static List<string> KeyChanges { get; } = new List<string>();

		public static void Start(TBConfig config) {
			if (config == null)
				throw new ArgumentNullException(nameof(config));
			Config = config;
		}

		public static void KeyStatusChange(KeyType keyType, bool keyValid, bool keyExpired) {
			lock (KeyChanges)
				KeyChanges.Add(keyType + " valid=" + keyValid + " expired=" + keyExpired);
		}
	}
}
