// Stand-in for the subtitle service: its REST search (rest.opensubtitles.org/search/query-Q/sublanguageid-L)
// and its downloads (dl.opensubtitles.org/en/download/subencoding-utf8/file/ID), answered from the catalogue's
// subtitles: a search lists the subtitles of films whose title has every word of the query, in language L
// (a three-letter code, several joined by commas, or "all"); a download returns that subtitle's .srt text.
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebServices
{
	public partial class Catalogue {
		public List<CatalogueSubtitle> Subtitles = new List<CatalogueSubtitle>();
	}

	public class CatalogueSubtitle {
		public int Id, Film, Downloads;
		public string Language, LanguageName, File, Text;
	}

	public partial class WebStandIn {
		const string SubtitleDownloadPath = "/en/download/subencoding-utf8/file/";

		partial void RegisterSubtitleService() {
			Register("rest.opensubtitles.org", SubtitleSearch);
			Register("dl.opensubtitles.org", SubtitleDownload);
		}

		StandInReply SubtitleSearch(StandInRequest r) {
			var parts = r.Url.AbsolutePath.Trim('/').Split('/');
			var args = parts.Skip(1).Select(p => p.Split(new[] { '-' }, 2)).Where(p => p.Length == 2)
				.ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
			string query, language;
			if (parts[0] != "search" || !args.TryGetValue("query", out query))
				return StandInReply.NotFound();
			if (!args.TryGetValue("sublanguageid", out language))
				language = "all";
			var found = from s in Catalogue.Subtitles
			            let film = Catalogue.Film(s.Film)
			            where film != null && Catalogue.Matches(film.Title, query)
			                  && (language == "all" || language.Split(',').Contains(s.Language))
			            select new {
			                IDSubtitleFile = s.Id.ToString(), SubFileName = s.File, SubLanguageID = s.Language,
			                LanguageName = s.LanguageName, MovieName = film.Title, SubDownloadsCnt = s.Downloads.ToString(),
			                SubDownloadLink = "http://dl.opensubtitles.org" + SubtitleDownloadPath + s.Id
			            };
			return StandInReply.Json(found.ToList());
		}

		StandInReply SubtitleDownload(StandInRequest r) {
			var path = r.Url.AbsolutePath;
			var subtitle = path.StartsWith(SubtitleDownloadPath)
				? Catalogue.Subtitles.FirstOrDefault(s => s.Id.ToString() == path.Substring(SubtitleDownloadPath.Length))
				: null;
			return subtitle == null ? StandInReply.NotFound() : StandInReply.Text(subtitle.Text, "application/x-subrip; charset=utf-8");
		}
	}
}
