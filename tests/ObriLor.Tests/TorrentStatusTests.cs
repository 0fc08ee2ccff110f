/*
 * Checks that TorrentStatus.Copy brings an engine status into the queue's own object, raises
 * PropertyChanged, and derives total size and ETA from the files and speed. The assembly attribute
 * here runs all test classes one at a time, and those classes share MySettings.Default and the
 * Program statics.
 */
using System.Collections.Generic;
using ObriLor.Torrents;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObriLor.Tests
{
    public class TorrentStatusTests
    {
        [Fact]
        public void QueueRefreshCopiesEngineStatusAndComputesSizeAndEta()
        {
            // The queue keeps its own TorrentStatus and copies each engine status into it.
            var queued = new TorrentStatus { SubtitleProgress = "" };
            var changed = new List<string>();
            queued.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            var engine = new TorrentStatus
            {
                Name = "Film",
                InfoHash = "abc",
                Progress = " 50 %",
                DownloadSpeed = 500,
                State = state_t.downloading,
                Files = new List<FileDetails> { new FileDetails { filename = "Film.mkv", size = 100000000 } }
            };
            // Copy both fills the fields and raises PropertyChanged for derived values such as
            // ETA.
            queued.Copy(engine);

            Assert.Equal("abc", queued.InfoHash);
            Assert.Equal(state_t.downloading, queued.State);
            Assert.Contains("ETA", changed);
            // 100,000,000 bytes / 1024³ ≈ 0.093, shown as "0.09 GB". The comma is replaced because
            // the decimal separator follows the current culture.
            Assert.Equal("0.09 GB", queued.TotalSize.Replace(',', '.'));
            // 50,000,000 bytes left at 500 KB/s
            Assert.Equal("00:01:40", queued.ETA);
        }
    }
}
