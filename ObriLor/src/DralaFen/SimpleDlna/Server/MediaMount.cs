/*
 * Answers every HTTP request below one media server's mount prefix. Handle splits the path into a
 * first segment and an id, then dispatches to static XML descriptions, SOAP control calls, HTML
 * index pages, or content and cover streams, all looked up through the server's GetItem. Control
 * parses the SOAP envelope, runs Browse or a capability action into a name/value collection, and
 * wraps the values in a response element named after the action; failures come back as UPnP
 * faults. Browse builds a DIDL-Lite document from folders and items, linking to file/ and cover/
 * URLs under the same prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using DralaFen.SimpleDlna.Utilities;

namespace DralaFen.SimpleDlna.Server
{
	/// <summary>
	/// One mounted media server: its UPnP description, ContentDirectory and ConnectionManager
	/// control, the index/ pages for browsers, and file/ and cover/ content.
	/// </summary>
	internal sealed class MediaMount : Logging
	{
		internal const string DeviceType = "urn:schemas-upnp-org:device:MediaServer:1";
		internal const string ContentDirectory = "urn:schemas-upnp-org:service:ContentDirectory:1";
		internal const string ConnectionManager = "urn:schemas-upnp-org:service:ConnectionManager:1";
		private const string DidlNs = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
		private const string DcNs = "http://purl.org/dc/elements/1.1/";
		private const string UpnpNs = "urn:schemas-upnp-org:metadata-1-0/upnp/";
		private const string DlnaNs = "urn:schemas-dlna-org:metadata-1-0/";

		/// <summary>
		/// Format slots: {0} is the escaped friendly name, {1} the server's Uuid and {2} the mount
		/// prefix, so the URLs come out relative, such as "/mm-1/control". Both services share one
		/// control URL, and Control tells them apart by action name.
		/// </summary>
		private const string Description = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
			+ "<root xmlns=\"urn:schemas-upnp-org:device-1-0\" xmlns:dlna=\"urn:schemas-dlna-org:device-1-0\">"
			+ "<specVersion><major>1</major><minor>0</minor></specVersion><device>"
			+ "<dlna:X_DLNADOC>DMS-1.50</dlna:X_DLNADOC><deviceType>" + DeviceType + "</deviceType>"
			+ "<friendlyName>{0}</friendlyName><manufacturer>DralaFen</manufacturer><modelName>SimpleDlna</modelName>"
			+ "<UDN>uuid:{1}</UDN><serviceList>"
			+ "<service><serviceType>" + ContentDirectory + "</serviceType><serviceId>urn:upnp-org:serviceId:ContentDirectory</serviceId>"
			+ "<SCPDURL>{2}contentDirectory.xml</SCPDURL><controlURL>{2}control</controlURL><eventSubURL>{2}events</eventSubURL></service>"
			+ "<service><serviceType>" + ConnectionManager + "</serviceType><serviceId>urn:upnp-org:serviceId:ConnectionManager</serviceId>"
			+ "<SCPDURL>{2}connectionManager.xml</SCPDURL><controlURL>{2}control</controlURL><eventSubURL>{2}events</eventSubURL></service>"
			+ "</serviceList></device></root>";

		/// <summary>
		/// Maps each argument name used in Scpd to its related state variable; a name missing here
		/// makes Scpd throw while the type is initialised.
		/// </summary>
		private static readonly Dictionary<string, string> stateVariables = new Dictionary<string, string> {
			{ "ObjectID", "A_ARG_TYPE_ObjectID" }, { "BrowseFlag", "A_ARG_TYPE_BrowseFlag" }, { "Filter", "A_ARG_TYPE_Filter" },
			{ "StartingIndex", "A_ARG_TYPE_Index" }, { "RequestedCount", "A_ARG_TYPE_Count" }, { "SortCriteria", "A_ARG_TYPE_SortCriteria" },
			{ "Result", "A_ARG_TYPE_Result" }, { "NumberReturned", "A_ARG_TYPE_Count" }, { "TotalMatches", "A_ARG_TYPE_Count" },
			{ "UpdateID", "A_ARG_TYPE_UpdateID" }, { "SearchCaps", "SearchCapabilities" }, { "SortCaps", "SortCapabilities" },
			{ "Source", "SourceProtocolInfo" }, { "Sink", "SinkProtocolInfo" }
		};
		/// <summary>
		/// Initialised in textual order after stateVariables, which Scpd reads.
		/// </summary>
		private static readonly string contentDirectoryScpd = Scpd(
			"Browse ObjectID BrowseFlag Filter StartingIndex RequestedCount SortCriteria > Result NumberReturned TotalMatches UpdateID",
			"GetSearchCapabilities > SearchCaps", "GetSortCapabilities > SortCaps");
		private static readonly string connectionManagerScpd = Scpd("GetProtocolInfo > Source Sink");
		private static readonly Dictionary<DlnaMediaTypes, string> classes = new Dictionary<DlnaMediaTypes, string> {
			{ DlnaMediaTypes.Video, "object.item.videoItem" },
			{ DlnaMediaTypes.Image, "object.item.imageItem.photo" },
			{ DlnaMediaTypes.Audio, "object.item.audioItem.musicTrack" }
		};

		public MediaMount(IMediaServer server, string prefix)
		{
			Server = server;
			Prefix = prefix;
		}

		public IMediaServer Server { get; private set; }
		public string Prefix { get; private set; }

		public HttpResponse Handle(HttpRequest request, string path)
		{
			var slash = path.IndexOf('/');
			// E.g. "file/3fa9" gives segment "file" and id "3fa9", "index/0/" gives id "0" with
			// the trailing slash trimmed, and "description.xml" has no slash and an empty id. Only
			// the first slash splits, so the id may contain further slashes.
			var id = slash < 0 ? "" : path.Substring(slash + 1).TrimEnd('/');
			switch (slash < 0 ? path : path.Substring(0, slash)) {
				case "description.xml":
					return HttpResponse.Text(200, string.Format(Description, SecurityElement.Escape(Server.FriendlyName), Server.Uuid, Prefix), "text/xml; charset=utf-8");
				case "contentDirectory.xml":
					return HttpResponse.Text(200, contentDirectoryScpd, "text/xml; charset=utf-8");
				case "connectionManager.xml":
					return HttpResponse.Text(200, connectionManagerScpd, "text/xml; charset=utf-8");
				case "control":
					return Control(request);
				case "index":
					return Index(id);
				case "file":
					return Content(Server.GetItem(id) as IMediaResource);
				case "cover":
					var item = Server.GetItem(id);
					// Items that carry a cover serve that cover. An item that is itself a cover
					// resource, such as one registered with AddFileToServerList, is served
					// directly.
					return Content(item is IMediaCover ? ((IMediaCover)item).Cover : item as IMediaCoverResource);
			}
			return HttpResponse.Text(404, "Not found: " + path);
		}

		private static HttpResponse Content(IMediaResource resource)
		{
			// An unknown id and a resource whose content is null both give 404.
			var content = resource == null ? null : resource.Content;
			if (content == null) {
				return HttpResponse.Text(404, "No such content");
			}
			var response = new HttpResponse { Type = DlnaMaps.Mime[resource.Type], Body = content };
			response.Headers["contentFeatures.dlna.org"] = Features(resource);
			// Following the DLNA transfer modes, pictures are Interactive and audio and video are
			// Streaming.
			response.Headers["transferMode.dlna.org"] = resource.MediaType == DlnaMediaTypes.Image ? "Interactive" : "Streaming";
			return response;
		}

		private static string Features(IMediaResource resource)
		{
			// E.g. "DLNA.ORG_PN=JPEG_TN;DLNA.ORG_OP=01;DLNA.ORG_CI=0". OP=01 announces byte-range
			// seeking, which matches what HttpServer.Send honours, and CI=0 marks the content as
			// not converted.
			return (string.IsNullOrEmpty(resource.PN) ? "" : "DLNA.ORG_PN=" + resource.PN + ";") + "DLNA.ORG_OP=01;DLNA.ORG_CI=0";
		}

		private HttpResponse Index(string id)
		{
			var folder = Server.GetItem(id) as IMediaFolder;
			if (folder == null) {
				return HttpResponse.Text(404, "No such folder");
			}
			var html = new StringBuilder();
			// Links are relative to a page URL ending in "index/<id>/": "../<id>/" reaches another
			// folder's page and "../../file/<id>" reaches the content. A page requested without
			// the trailing slash resolves them one level too high.
			html.AppendFormat("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{0}</title></head><body><h1>{0}</h1><ul>", WebUtility.HtmlEncode(folder.Title));
			if (folder.Parent != null) {
				html.AppendFormat("<li><a href=\"../{0}/\">..</a></li>", Uri.EscapeDataString(folder.Parent.Id));
			}
			foreach (var f in folder.ChildFolders) {
				html.AppendFormat("<li><a href=\"../{0}/\">{1}</a></li>", Uri.EscapeDataString(f.Id), WebUtility.HtmlEncode(f.Title));
			}
			foreach (var i in folder.ChildItems) {
				html.AppendFormat("<li><a href=\"../../file/{0}\">{1}</a></li>", Uri.EscapeDataString(i.Id), WebUtility.HtmlEncode(i.Title));
			}
			return HttpResponse.Text(200, html.Append("</ul></body></html>").ToString(), "text/html; charset=utf-8");
		}

		private HttpResponse Control(HttpRequest request)
		{
			var doc = new XmlDocument();
			doc.LoadXml(request.Body);
			// The action is the first element inside the SOAP Body, and its children are the
			// arguments keyed by local name. Malformed XML throws here, outside the try, and
			// reaches HttpServer as a plain 500.
			var action = doc.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/")[0].ChildNodes.OfType<XmlElement>().First();
			var args = action.ChildNodes.OfType<XmlElement>().ToDictionary(e => e.LocalName, e => e.InnerText);
			var result = new AttributeCollection();
			try {
				switch (action.LocalName) {
					case "Browse":
						// The base URL uses the request's Host, so links in the results point back
						// to the address the client used.
						var error = Browse(args, "http://" + request.Host + Prefix, result);
						if (error != 0) {
							return Fault(error, "No such object");
						}
						break;
					case "GetSearchCapabilities":
						result.Add("SearchCaps", "");
						break;
					case "GetSortCapabilities":
						result.Add("SortCaps", "");
						break;
					case "GetProtocolInfo":
						// One entry per format, e.g.
						// "http-get:*:video/mp4:DLNA.ORG_PN=AVC_MP4_HP_HD_AAC".
						result.Add("Source", string.Join(",", DlnaMaps.Mime.Select(m => "http-get:*:" + m.Value + ":DLNA.ORG_PN=" + DlnaMaps.PN[m.Key])));
						result.Add("Sink", "");
						break;
					default:
						return Fault(401, "Invalid Action");
				}
			} catch (Exception e) {
				Error("Failed " + action.LocalName, e);
				return Fault(501, "Action Failed");
			}
			var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>");
			// The response element repeats the action's namespace, so it answers for whichever
			// service was called.
			xml.AppendFormat("<u:{0}Response xmlns:u=\"{1}\">", action.LocalName, action.NamespaceURI);
			foreach (var r in result) {
				// Values are escaped because Result carries a whole DIDL-Lite document as text.
				xml.AppendFormat("<{0}>{1}</{0}>", r.Key, SecurityElement.Escape(r.Value));
			}
			xml.AppendFormat("</u:{0}Response></s:Body></s:Envelope>", action.LocalName);
			return HttpResponse.Text(200, xml.ToString(), "text/xml; charset=utf-8");
		}

		private static HttpResponse Fault(int code, string description)
		{
			// UPnP faults go out with HTTP 500 and a SOAP Fault whose detail carries the numeric
			// code: 401 for an unknown action, 501 for a failed one, and 701 or 710 from Browse.
			return HttpResponse.Text(500, "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body><s:Fault>"
				+ "<faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">"
				+ "<errorCode>" + code + "</errorCode><errorDescription>" + description + "</errorDescription></UPnPError></detail></s:Fault></s:Body></s:Envelope>", "text/xml; charset=utf-8");
		}

		/// <summary>
		/// Fills the Browse results; returns 0, or the UPnP error code of an unknown object (701)
		/// or of children asked of an item (710).
		/// </summary>
		private int Browse(Dictionary<string, string> args, string baseUrl, AttributeCollection result)
		{
			var id = args["ObjectID"];
			var item = Server.GetItem(id);
			if (item == null) {
				return 701;
			}
			var doc = new XmlDocument();
			var didl = doc.EL("DIDL-Lite", new AttributeCollection { { "xmlns", DidlNs }, { "xmlns:dc", DcNs }, { "xmlns:upnp", UpnpNs }, { "xmlns:dlna", DlnaNs } });
			doc.AppendChild(didl);
			var total = 1;
			// BrowseMetadata returns the object itself with TotalMatches 1. The root "0" reports
			// parent "-1", a folder reports its parent's id, and anything else reports "0".
			if (args["BrowseFlag"] == "BrowseMetadata") {
				var folder = item as IMediaFolder;
				AddObject(didl, item, id == "0" ? "-1" : folder != null && folder.Parent != null ? folder.Parent.Id : "0", baseUrl);
			} else {
				var folder = item as IMediaFolder;
				if (folder == null) {
					return 710;
				}
				// Folders come first, then items, each sorted by title. E.g. with 23 children,
				// StartingIndex 10 and RequestedCount 5 return children 10 to 14 with
				// NumberReturned 5 and TotalMatches 23; RequestedCount 0 means all remaining.
				var children = folder.ChildFolders.Cast<IMediaItem>().Concat(folder.ChildItems).ToList();
				var count = int.Parse(args["RequestedCount"]);
				total = children.Count;
				foreach (var child in children.Skip(int.Parse(args["StartingIndex"])).Take(count == 0 ? total : count)) {
					AddObject(didl, child, id, baseUrl);
				}
			}
			result.Add("Result", doc.OuterXml);
			// Counted from what was actually added, so a page past the end reports 0.
			result.Add("NumberReturned", didl.ChildNodes.Count.ToString());
			result.Add("TotalMatches", total.ToString());
			// Always 0, so clients get no change indication through this value.
			result.Add("UpdateID", "0");
			return 0;
		}

		private static void AddObject(XmlElement didl, IMediaItem item, string parentId, string baseUrl)
		{
			var doc = didl.OwnerDocument;
			var folder = item as IMediaFolder;
			var resource = item as IMediaResource;
			// Folders become containers with a childCount, and everything else is treated as an
			// item with a media resource.
			var el = doc.EL(folder != null ? "container" : "item", new AttributeCollection { { "id", item.Id }, { "parentID", parentId }, { "restricted", "1" } });
			didl.AppendChild(el);
			if (folder != null) {
				el.SetAttribute("childCount", folder.ChildCount.ToString());
			}
			Add(el, "dc", DcNs, "title", item.Title);
			Add(el, "upnp", UpnpNs, "class", folder != null ? "object.container.storageFolder" : classes[resource.MediaType]);
			var cover = item is IMediaCover ? ((IMediaCover)item).Cover : null;
			if (cover != null) {
				var profile = doc.CreateAttribute("dlna", "profileID", DlnaNs);
				profile.Value = cover.PN;
				// Points at this mount's cover/ route, which Handle answers with the item's Cover;
				// dlna:profileID tells the client the picture's profile.
				Add(el, "upnp", UpnpNs, "albumArtURI", baseUrl + "cover/" + Uri.EscapeDataString(item.Id)).Attributes.Append(profile);
			}
			if (folder == null) {
				// The res element's text is the file/ URL; size and duration are copied only when
				// the item's properties have them.
				var res = doc.EL("res", new AttributeCollection { { "protocolInfo", "http-get:*:" + DlnaMaps.Mime[resource.Type] + ":" + Features(resource) } }, baseUrl + "file/" + Uri.EscapeDataString(item.Id));
				var properties = item.Properties;
				string value;
				if (properties.TryGetValue("Size", out value)) {
					res.SetAttribute("size", value);
				}
				if (properties.TryGetValue("Duration", out value)) {
					res.SetAttribute("duration", value);
				}
				el.AppendChild(res);
			}
		}

		private static XmlElement Add(XmlElement parent, string prefix, string ns, string name, string text)
		{
			var el = parent.OwnerDocument.CreateElement(prefix, name, ns);
			// A null title is written as empty text.
			el.InnerText = text ?? "";
			parent.AppendChild(el);
			return el;
		}

		/// <summary>
		/// Builds a service description from "Action in-args &gt; out-args" lines.
		/// </summary>
		private static string Scpd(params string[] actions)
		{
			var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?><scpd xmlns=\"urn:schemas-upnp-org:service-1-0\"><specVersion><major>1</major><minor>0</minor></specVersion><actionList>");
			var variables = new HashSet<string>();
			foreach (var action in actions) {
				// Words before ">" are in arguments and words after it are out arguments. E.g.
				// "GetSortCapabilities > SortCaps" gives one out argument tied to
				// SortCapabilities.
				var words = action.Split(' ');
				var direction = "in";
				xml.AppendFormat("<action><name>{0}</name><argumentList>", words[0]);
				foreach (var w in words.Skip(1)) {
					if (w == ">") {
						direction = "out";
						continue;
					}
					variables.Add(stateVariables[w]);
					xml.AppendFormat("<argument><name>{0}</name><direction>{1}</direction><relatedStateVariable>{2}</relatedStateVariable></argument>", w, direction, stateVariables[w]);
				}
				xml.Append("</argumentList></action>");
			}
			xml.Append("</actionList><serviceStateTable>");
			// Each variable appears once even when actions share it, like A_ARG_TYPE_Count. Names
			// ending in Index, Count or UpdateID are ui4 and the rest are string, so
			// SortCapabilities is string.
			foreach (var v in variables) {
				var numeric = v.EndsWith("Index") || v.EndsWith("Count") || v.EndsWith("UpdateID");
				xml.AppendFormat("<stateVariable sendEvents=\"no\"><name>{0}</name><dataType>{1}</dataType></stateVariable>", v, numeric ? "ui4" : "string");
			}
			return xml.Append("</serviceStateTable></scpd>").ToString();
		}
	}
}
