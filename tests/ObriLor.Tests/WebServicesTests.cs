/*
 * Tests the catalogue lists, torrent search, IMDb title suggestions and the details lookups for
 * films, shows and episodes, all answered by the WebStandIn that WebFixture shares across the
 * class. The constructor sets HideFutureReleases, MagnetsToLoad and IgnoreTSandCAM to known values
 * before each test, and Dispose calls MySettings.Default.Reload after it, because several tests
 * change these settings partway through. Expected titles, ids and counts come from the WebStandIn
 * catalogue. Refresh repeats the queue's choice between episode and season details.
 */
using System;
using System.Linq;
using ObriLor.Helpers;
using ObriLor.Settings;
using ObriLor.Torrents;
using Xunit;

namespace ObriLor.Tests
{
    /// <summary>
    /// Catalogue lists, torrent search, title suggestions and the details of new torrents, through
    /// the web stand-in.
    /// </summary>
    public class WebServicesTests : IClassFixture<WebFixture>, IDisposable
    {
        /// <summary>
        /// Gives tests the WebStandIn catalogue and the list of requests it has received.
        /// </summary>
        readonly WebFixture fixture;

        public WebServicesTests(WebFixture fixture)
        {
            this.fixture = fixture;
            MySettings.Default.HideFutureReleases = false;
            MySettings.Default.MagnetsToLoad = 20;
            MySettings.Default.IgnoreTSandCAM = true;
        }

        public void Dispose()
        {
            MySettings.Default.Reload();
        }

        /// <summary>
        /// The int selects a list within the source, e.g. TheMovieDB 2 is the popular list.
        /// </summary>
        static string[] Titles(SourceType source, int list)
        {
            return SourceSelector.GetMoviesBySourceAndTypes(source, list).Select(m => m.title).ToArray();
        }

        [Fact]
        public void BrowseListsComeFromEachSource()
        {
            var popular = SourceSelector.GetMoviesBySourceAndTypes(SourceType.TheMovieDB, 2);
            // Thirteen entries while future releases are shown. With HideFutureReleases on, only
            // 10 remain.
            Assert.Equal(13, popular.Count);
            Assert.Equal("Quiet Orbit", popular[0].title);
            // List results carry backdrop paths with the ImageUrl prefix, while
            // Details.backdrop_path from QuerySingle stays relative, as shown further down.
            Assert.Equal(TheMovideDBapi.ImageUrl + "/backdrop-1004.jpg", popular[0].backdrop_path);
            Assert.Equal("IronHarbor01", popular.First(m => m.id == 1001).Details.trailers.youtube[0].source);

            // Genre lists start at index 10, so the list number is 10 plus the genre's position in
            // genres.
            int drama = 10 + SourceManager.Instance.genres.IndexOf("Drama");
            Assert.Equal(new[] { "Winter Garrison", "Harbor Lights", "The Last Ferryman" }, Titles(SourceType.TheMovieDB, drama));

            // Box office: released in the last 90 days, most popular first; ids and posters converted.
            var boxOffice = SourceSelector.GetMoviesBySourceAndTypes(SourceType.RottenTomatoes, 0);
            Assert.Equal(new[] { "Quiet Orbit", "Laughing Stock Exchange", "Harbor Lights" }, boxOffice.Select(m => m.title));
            Assert.Equal(771004, boxOffice[0].id);
            Assert.EndsWith("poster-1004_pro.jpg", boxOffice[0].backdrop_path);

            var trending = SourceSelector.GetMoviesBySourceAndTypes(SourceType.Trakt, 0);
            // The trending list has 10 entries, the first with TMDb id 1004.
            Assert.Equal(10, trending.Count);
            Assert.Equal(1004, trending[0].id);
            var shows = SourceSelector.GetMoviesBySourceAndTypes(SourceType.Trakt, 1);
            Assert.Equal(new[] { "Night Harbour", "Copper Valley" }, shows.Select(m => m.title));
            Assert.EndsWith("poster-8001/thumb.jpg", shows[0].backdrop_path);

            // Metacritic's all-time chart, best score first, each title found in the movie database.
            var chart = SourceSelector.GetMoviesBySourceAndTypes(SourceType.Metacritic, 1);
            Assert.Equal(new[] { "The Last Ferryman", "Quiet Orbit", "Harbor Lights" }, chart.Take(3).Select(m => m.title));
            Assert.Equal("tt9100109", chart[0].Details.imdb_id);
            var thisYear = fixture.Web.Catalogue.Films.Where(f => f.Released && f.Date.Year == DateTime.Today.Year).Select(f => f.Title);
            // List 4 of Metacritic is this year's released films. Both sides are sorted because
            // only the set of titles is checked.
            Assert.Equal(thisYear.OrderBy(t => t), Titles(SourceType.Metacritic, 4).OrderBy(t => t));
        }

        [Fact]
        public void HideFutureReleasesLeavesOutUnreleasedFilms()
        {
            Assert.Contains("Quiet Orbit: Return", Titles(SourceType.TheMovieDB, 2));
            Assert.Equal(new[] { "Laughing Stock Exchange", "Salt and Thunder" }, Titles(SourceType.RottenTomatoes, 2));

            MySettings.Default.HideFutureReleases = true;
            var popular = SourceSelector.GetMoviesBySourceAndTypes(SourceType.TheMovieDB, 2);
            Assert.Equal(10, popular.Count);
            Assert.All(popular, m => Assert.True(DateTime.Parse(m.release_date) <= DateTime.Today));
            // With future releases hidden, TheMovieDB list 0 has nothing left, so every entry of
            // that list is unreleased.
            Assert.Empty(Titles(SourceType.TheMovieDB, 0));
            Assert.Equal(new[] { "Laughing Stock Exchange" }, Titles(SourceType.RottenTomatoes, 2));
            // A film found by name is dropped too, so only the released one of two matches is left.
            Assert.Equal(new[] { "Quiet Orbit" }, TheMovideDBapi.Instance.QueryMovies("quiet orbit").Select(m => m.title));
        }

        [Fact]
        public void MagnetsToLoadCapsTheListsItCaps()
        {
            MySettings.Default.MagnetsToLoad = 2;
            // With a cap of 2, TheMovieDB list 3, Trakt list 2 and Metacritic list 1 each return
            // two titles.
            Assert.Equal(2, Titles(SourceType.TheMovieDB, 3).Length);
            Assert.Equal(2, Titles(SourceType.Trakt, 2).Length);
            Assert.Equal(new[] { "The Last Ferryman", "Quiet Orbit" }, Titles(SourceType.Metacritic, 1));
            // The review service keeps its own cap of 20.
            Assert.Equal(3, Titles(SourceType.RottenTomatoes, 0).Length);
        }

        [Fact]
        public void TorrentSearchFindsReleasesBestSeededFirst()
        {
            var found = ThePirateBayAPI.Instance.SearchMovies("The Iron Harbor");
            // The three releases come back with the most-seeded first, and each carries a magnet
            // link.
            Assert.Equal(new[] { "The.Iron.Harbor.2019.1080p.BluRay.x264", "The.Iron.Harbor.2.2022.1080p.WEBRip", "The.Iron.Harbor.2019.720p.WEB-DL" }, found.Select(t => t.name));
            Assert.StartsWith("magnet:?xt=urn:btih:", found[0].magnet);
            Assert.Equal("Midnight.Ledger.2015.1080p.BluRay.x264", ThePirateBayAPI.Instance.SearchSingleMovie("Midnight Ledger").name);
        }

        [Fact]
        public void TorrentSearchRules()
        {
            // TS and CAM releases are dropped: the best one left is picked. The text is sent whole, "&" included.
            Assert.Equal(new[] { "Harbor.Lights.2026.720p.WEBRip" }, ThePirateBayAPI.Instance.SearchMovies("Harbor & Lights").Select(t => t.name));
            Assert.Equal("Harbor.Lights.2026.720p.WEBRip", ThePirateBayAPI.Instance.SearchSingleMovie("Harbor Lights").name);
            // With TS and CAM dropped, nothing is left for this title, so SearchSingleMovie
            // returns null.
            Assert.Empty(ThePirateBayAPI.Instance.SearchMovies("Quiet Orbit"));
            Assert.Null(ThePirateBayAPI.Instance.SearchSingleMovie("Quiet Orbit"));

            MySettings.Default.IgnoreTSandCAM = false;
            Assert.Equal(3, ThePirateBayAPI.Instance.SearchMovies("Harbor Lights").Count);
            // With TS and CAM allowed, all three releases come back and the best-seeded one is the
            // TS release.
            Assert.Equal("Harbor.Lights.2026.TS.XviD", ThePirateBayAPI.Instance.SearchSingleMovie("Harbor Lights").name);
            MySettings.Default.MagnetsToLoad = 2;
            // MagnetsToLoad also caps search results.
            Assert.Equal(2, ThePirateBayAPI.Instance.SearchMovies("harbor").Count);

            Assert.Empty(ThePirateBayAPI.Instance.SearchMovies("Unknown Film"));
            Assert.Null(ThePirateBayAPI.Instance.SearchSingleMovie("Unknown Film"));
        }

        [Fact]
        public void SuggestionsNeedThreeLetters()
        {
            var provider = new IMDBprovider();
            // Fewer than three characters, the empty string included, gives null rather than an
            // empty list.
            Assert.Null(provider.GetSuggestions("ha"));
            Assert.Null(provider.GetSuggestions(""));
            int seen = fixture.Web.Requests.Count;
            Assert.Equal(new[] { "The Iron Harbor", "The Iron Harbor 2" }, provider.GetSuggestions("The Iron").Cast<string>());
            // The request path is the lowercased text with spaces turned into underscores, under a
            // folder named by its first letter: "The Iron" gives /suggests/t/the_iron.json.
            Assert.Equal("/suggests/t/the_iron.json", fixture.Web.Requests.Skip(seen).Single(r => r.Host == "sg.media-imdb.com").Url.AbsolutePath);
            Assert.Contains("Night Harbour", provider.GetSuggestions("harb").Cast<string>());
            // Three or more letters with no match give an empty list, not null.
            Assert.Empty(provider.GetSuggestions("zzz").Cast<string>());
        }

        [Fact]
        public void FilmTorrentGetsDetailsFromBothServices()
        {
            var info = TheMovideDBapi.Instance.QuerySingle("Harbor Lights");
            Assert.Equal(1003, info.id);
            Assert.Equal("tt9100103", info.Details.imdb_id);
            Assert.Equal("HarborLights", info.Details.trailers.youtube.Single().source);
            Assert.Equal("/backdrop-1003.jpg", info.Details.backdrop_path);
            var review = RottenTomatoesAPI.Instance.QuerySingle("Harbor Lights");
            Assert.Equal("771003", review.id);
            // The review's year is that of a release 40 days before today.
            Assert.Equal(DateTime.Today.AddDays(-40).Year, review.year);

            // Nothing matches: placeholders that carry the title.
            var none = TheMovideDBapi.Instance.QuerySingle("No Such Film");
            // With no match, both services return an object carrying the query as its title, and
            // the TMDb one has null Details.
            Assert.Equal("No Such Film", none.title);
            Assert.Null(none.Details);
            Assert.Equal("No Such Film", RottenTomatoesAPI.Instance.QuerySingle("No Such Film").title);
        }

        static TorrentStatus Refresh(string name)
        {
            // As the queue refresh joins them: the name decides between episode and season.
            var torrent = new TorrentStatus { Name = name };
            int season, episode;
            string matched;
            // The episode pattern is tried first, and the season pattern only when it fails.
            if (FileSystemHandler.IsTVepisodeFormat(name, out season, out episode, out matched))
                TVSeriesHelper.SetEpisodeDetails(torrent, season, episode, matched);
            else if (FileSystemHandler.IsTVseasonFormat(name, out season))
                TVSeriesHelper.SetSeriesDetails(torrent, season);
            return torrent;
        }

        [Fact]
        public void SeasonTorrentGetsShowDetails()
        {
            var season = Refresh("Night.Harbour.Season.2.720p.WEB").MovieInfo;
            // The title is the show name plus S and a two-digit season number.
            Assert.Equal("Night Harbour S02", season.title);
            Assert.Equal(7001, season.id);
            Assert.Equal("tt9200001", season.Details.imdb_id);
            Assert.EndsWith("poster-8001/medium.jpg", season.poster_path);
            // A show the lookup does not find keeps the torrent name as its title.
            Assert.Equal("Lost.Show.Season.1", Refresh("Lost.Show.Season.1").MovieInfo.title);
        }

        [Fact]
        public void EpisodeTorrentGetsTheShowWithItsEpisodeNumber()
        {
            // "Next episode" searches this title with the next episode number, so it ends with the number.
            var episode = Refresh("Night.Harbour.S01E02.720p.HDTV").MovieInfo;
            // The title is the show name plus S01E02, both two-digit, and Details carries the same
            // title with the show's IMDb id.
            Assert.Equal("Night Harbour S01E02", episode.title);
            Assert.Equal("Night Harbour S01E02", episode.Details.title);
            Assert.Equal("tt9200001", episode.Details.imdb_id);
            // An episode of an unknown show keeps the torrent name as its title.
            Assert.Equal("Lost.Show.S01E01", Refresh("Lost.Show.S01E01").MovieInfo.title);
        }

        [Fact]
        public void ImdbIdsGiveTheFilmOrTheShow()
        {
            var film = TheMovideDBapi.Instance.QueryByIMDB("tt9100101");
            Assert.Equal("The Iron Harbor", film.title);
            Assert.Equal("tt9100101", film.Details.imdb_id);

            // An IMDb id of a show returns the show with its first-air date as release_date and an
            // ImageUrl-prefixed poster.
            var show = TheMovideDBapi.Instance.QueryByIMDB("tt9200001");
            Assert.Equal("Night Harbour", show.title);
            Assert.Equal("2018-01-01", show.release_date);
            Assert.Equal(TheMovideDBapi.ImageUrl + "/poster-8001.jpg", show.poster_path);
            Assert.Equal("tt9200001", show.Details.imdb_id);

            // An unknown IMDb id returns an object titled with the id itself.
            Assert.Equal("tt0000001", TheMovideDBapi.Instance.QueryByIMDB("tt0000001").title);
        }
    }
}
