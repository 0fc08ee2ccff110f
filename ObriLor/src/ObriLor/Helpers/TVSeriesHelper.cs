/*
 * Fills a torrent's MovieInfo with TV show metadata looked up by name through the TraktApi
 * singleton, using only the first search result. SetSeriesDetails searches with the whole torrent
 * name and builds a season-level entry. SetEpisodeDetails cuts the show name out of the torrent
 * name, searches with it, and then queries the episode by the show's trakt id. Both methods
 * replace updated.MovieInfo in place. When no show is found, both fall back to an entry whose only
 * field is the torrent name as title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriLor.Torrents;

namespace ObriLor.Helpers
{
    class TVSeriesHelper
    {
        /// <summary>
        /// seasonsNumber only builds the title suffix, zero-padded to two digits, so season 5 gives
        /// "Title S05" and season 12 gives "Title S12".
        /// </summary>
        public static void SetSeriesDetails(TorrentStatus updated, int seasonsNumber)
        {

            // The whole torrent name, dots included, is the search text; FirstOrDefault yields
            // null on an empty result, and the next line turns that into a null show.
            var shows = TraktApi.Instance.GetShowByFilename(updated.Name).FirstOrDefault();
            var show = shows != null ? shows.show : null;
            if (show != null)
            {
                var info = new TheMovieDbInfo()
                {
                    backdrop_path = show.images.fanart.medium,
                    Details = new MovieInfo
                    {
                        adult = false,
                        backdrop_path = show.images.poster.medium,
                        id = show.ids.tmdb,
                        imdb_id = show.ids.imdb,
                        original_title = updated.Name,
                        overview = show.overview,
                        poster_path = show.images.fanart.medium,
                        release_date = show.year.ToString(),
                        tagline = show.overview,
                        title = show.title + " S" + seasonsNumber.ToString("00"),
                    },
                    id = show.ids.tvdb,
                    original_title = updated.Name,
                    poster_path = show.images.poster.medium,
                    release_date = show.year.ToString(),
                    title = show.title + " S" + seasonsNumber.ToString("00"),
                };
                // Genres is set to an empty list rather than left null.
                info.Details.genres = new List<Genre>();
                updated.MovieInfo = info;
            }
            else
            {
                // Without a match, only the title is filled, copied from the torrent name.
                updated.MovieInfo = new TheMovieDbInfo()
                {
                    title = updated.Name
                };
            }
        }

        public static void SetEpisodeDetails(TorrentStatus updated, int seasonsNumber, int episodeNumber, string matched)
        {
            // matched is the season/episode marker already found in the name and must occur in it:
            // otherwise IndexOf returns -1 and Substring throws.
            var seriesNameEnd = updated.Name.IndexOf(matched);

            // Example: name "My.Show.S02E03.720p" with matched "S02E03" gives "My Show " with a
            // trailing space, and that is the search text.
            var seriesName = updated.Name.Substring(0, seriesNameEnd).Replace(".", " ");
            var shows = TraktApi.Instance.GetShowByFilename(seriesName).FirstOrDefault();

            // A missing match and a match without a show both lead to the title-only fallback.
            if (shows != null && shows.show != null)
            {
                // The episode lookup keys on the found show's trakt id plus the season and episode
                // numbers passed in by the caller.
                var episode = TraktApi.Instance.GetEpisodeBySeries(shows.show.ids.trakt, seasonsNumber, episodeNumber);
                if (episode != null && episode.episode != null)
                {
                    var info = new TheMovieDbInfo()
                    {
                        backdrop_path = episode.episode.images.poster.thumb,
                        Details = new MovieInfo
                        {
                            adult = false,
                            backdrop_path = episode.episode.images.poster.thumb,
                            homepage = episode.episode.url,
                            id = episode.episode.tvdb_id,
                            imdb_id = episode.episode.imdb_id,
                            original_title = updated.Name,
                            overview = episode.episode.overview,
                            poster_path = episode.episode.images.poster.thumb,
                            release_date = episode.episode.first_aired_iso,
                            title = shows.show.title + " S" + seasonsNumber.ToString("00") + "E" + episodeNumber.ToString("00") + " " + episode.episode.title,
                        },
                        id = shows.show.ids.tvdb,
                        original_title = updated.Name,
                        poster_path = episode.episode.images.poster.thumb,
                        release_date = episode.episode.first_aired_iso,
                        title = shows.show.title + " S" + seasonsNumber.ToString("00") + "E" + episodeNumber.ToString("00") + " " + episode.episode.title,
                    };
                    info.Details.genres = new List<Genre>();
                    updated.MovieInfo = info;
                }

                // Builds the show-level entry from the show's images, ids and year, with both
                // numbers zero-padded, so season 2 episode 3 gives "Title S02E03".
                updated.MovieInfo = new TheMovieDbInfo()
                {
                    backdrop_path = shows.show.images.fanart.medium,
                    Details = new MovieInfo
                    {
                        adult = false,
                        backdrop_path = shows.show.images.poster.medium,
                        id = shows.show.ids.tmdb,
                        imdb_id = shows.show.ids.imdb,
                        original_title = updated.Name,
                        overview = shows.show.overview,
                        poster_path = shows.show.images.fanart.medium,
                        release_date = shows.show.year.ToString(),
                        tagline = shows.show.overview,
                        title = shows.show.title + " S" + seasonsNumber.ToString("00") + "E" + episodeNumber.ToString("00"),
                    },
                    id = shows.show.ids.tvdb,
                    original_title = updated.Name,
                    poster_path = shows.show.images.poster.medium,
                    release_date = shows.show.year.ToString(),
                    title = shows.show.title + " S" + seasonsNumber.ToString("00") + "E" + episodeNumber.ToString("00"),
                };
                // As in the season path, genres start as an empty list.
                updated.MovieInfo.Details.genres = new List<Genre>();
            }
            else
            {
                updated.MovieInfo = new TheMovieDbInfo()
                {
                    title = updated.Name
                };
            }
        }
    }
}
