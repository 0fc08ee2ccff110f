// Stand-in for the licence server (www.tvble.example), which refuses every request, and for the
// update server (www.updates.example): admin/check?version=V answers TRUE when it holds a patch
// from version V, admin/patch?version=V returns that BSDIFF40 patch. Patches are handed to it in memory.
using System;
using System.Collections.Generic;

namespace WebServices
{
	public partial class WebStandIn {
		readonly Dictionary<string, byte[]> patches = new Dictionary<string, byte[]>();

		public void AddPatch(string fromVersion, byte[] patch) {
			lock (patches)
				patches[fromVersion] = patch;
		}

		partial void RegisterUpdateAndLicence() {
			Register("www.tvble.example", r => new StandInReply {
				Status = 403, ContentType = "text/plain; charset=utf-8",
				Body = System.Text.Encoding.UTF8.GetBytes("No licence is granted")
			});
			Register("www.updates.example", UpdateServer);
		}

		StandInReply UpdateServer(StandInRequest r) {
			byte[] patch = null;
			string version = r.Query["version"];
			lock (patches)
				if (version != null)
					patches.TryGetValue(version, out patch);
			switch (r.Url.AbsolutePath) {
			case "/admin/check":
				return StandInReply.Text(patch != null ? "TRUE" : "FALSE");
			case "/admin/patch":
				return patch != null ? StandInReply.Bytes(patch, "application/octet-stream") : StandInReply.NotFound("No patch for this version");
			default:
				return StandInReply.NotFound();
			}
		}
	}
}
