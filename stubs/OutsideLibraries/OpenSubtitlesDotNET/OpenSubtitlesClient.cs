// Stand-in for the OpenSubtitlesDotNET client library (not served here): only what ObriLor uses. It searches
// the subtitle service's REST interface (http://rest.opensubtitles.org/search/...) and downloads a result's
// .srt text from its SubDownloadLink, both through WebClient, so the tests' proxy (the web stand-in) answers.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace OpenSubtitlesDotNET
{
	/// <summary>One subtitle file found by a search, with the service's field names.</summary>
	public class SearchSubtitleResult
	{
		public string IDSubtitleFile { get; set; }
		public string SubFileName { get; set; }
		/// <summary>The service's three-letter language code, such as "eng".</summary>
		public string SubLanguageID { get; set; }
		public string LanguageName { get; set; }
		public string MovieName { get; set; }
		public int SubDownloadsCnt { get; set; }
		public string SubDownloadLink { get; set; }
	}

	public class OpenSubtitlesClient
	{
		private const string SearchUrl = "http://rest.opensubtitles.org/search/";
		private readonly string userAgent;

		public OpenSubtitlesClient(string userAgent)
		{
			this.userAgent = userAgent;
		}

		private WebClient NewClient()
		{
			var client = new WebClient { Encoding = Encoding.UTF8 };
			client.Headers["X-User-Agent"] = userAgent;
			return client;
		}

		/// <summary>Subtitles of films matching the query, in one language code or "all".</summary>
		public List<SearchSubtitleResult> SearchSubtitles(string query, string subLanguageId)
		{
			var url = SearchUrl + "query-" + Uri.EscapeDataString(query.ToLowerInvariant())
				+ "/sublanguageid-" + subLanguageId;
			using (var client = NewClient())
				return JsonConvert.DeserializeObject<List<SearchSubtitleResult>>(client.DownloadString(url));
		}

		/// <summary>The result's subtitle file as text.</summary>
		public string DownloadSubtitle(SearchSubtitleResult result)
		{
			using (var client = NewClient())
				return client.DownloadString(result.SubDownloadLink);
		}
	}
}
