// Stand-in for SeriousBit.Licensing's SerialsManager (not served here). It holds none of the maker's
// keys, so it can read no serial: every serial is invalid and carries no information.
using System;

namespace SeriousBit.Licensing
{
	public class SerialsManager {
		public SerialsManager(string developerName, string developerKey) {
			DeveloperName = developerName;
			DeveloperKey = developerKey;
		}

		public string DeveloperName { get; }
		public string DeveloperKey { get; }
		public string PublicKey { get; set; }

		public bool IsValid(string serial) {
			return false;
		}

		public string GetInfo(string serial) {
			return string.Empty;
		}

		public bool HasExpirationDate(string serial) {
			return false;
		}

		public DateTime GetExpirationDate(string serial) {
			throw new ArgumentException("Not a valid serial", nameof(serial));
		}

		public bool IsSerialExpired(string serial) {
			return true;
		}
	}
}
