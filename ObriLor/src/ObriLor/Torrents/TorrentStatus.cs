/*
 * Holds one torrent's live status as bindable properties: each setter ignores a value equal to the
 * current one, stores it and raises PropertyChanged. Setters that feed the computed TotalSize or
 * ETA also raise those names, so listeners re-read the derived text. Copy refreshes an existing
 * instance from a newer snapshot through these setters, so only values that differ produce
 * notifications. MovieInfo, RTInfo, InternalState, ManuallyResumed, BurnedSubtitles and
 * SubtitleProgress are not touched by Copy and keep their local values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ObriLor.Helpers;

namespace ObriLor.Torrents
{
	public class TorrentStatus : INotifyPropertyChanged
	{
		private int port;
		private TheMovieDbInfo movieInfo;
		private Movie rtInfo;
		private List<FileDetails> files;
		private string name;
		private string infoHash;
		private int internalState;
		private state_t state;
		private DateTime startTime;
		private string progress;
		private string bitField;
		private bool paused;
		private string buffered;
		private bool complete;
		private bool hasMetadata;
		private int openConnections;
		private int peers;
		private int seeds;
		private long bytesDownloaded;
		private long bytesUploaded;
		private decimal downloadSpeed;
		private decimal uploadSpeed;
		private bool manuallyResumed;
		private bool burnedSubtitles;
		private string subtitleProgress;

		public TorrentStatus()
		{
			// Both info objects start non-null with empty titles, so reading a title works before
			// any lookup result is assigned.
			MovieInfo = new TheMovieDbInfo{title = "", poster_path = ""};
			RTInfo = new Movie { title = "" };
		}

		public int Port
		{
			get { return port; }
			set
			{
				if (port == value) return;
				port = value;
				OnPropertyChanged("Port");
			}
		}

		/// <summary>
		/// Files must be set before reading; the sum walks every file on each get.
		/// </summary>
		public string TotalSize
		{
			get
			{
				// returns the total size of this torrent
				long size = 0;
				foreach (var file in Files)
					size += file.size;
				// Bytes are divided by 1024 three times and rounded to two places, e.g.
				// 1,610,612,736 bytes gives "1.5 GB".
				return Math.Round((size / 1024.0) / 1024 / 1024, 2) + " GB";
			}
		}

		public virtual TheMovieDbInfo MovieInfo
		{
			get { return movieInfo; }
			set
			{
				if (movieInfo == value) return;
				movieInfo = value;
				OnPropertyChanged("MovieInfo");
			}
		}

		public virtual Movie RTInfo
		{
			get { return rtInfo; }
			set
			{
				if (rtInfo == value) return;
				rtInfo = value;
				OnPropertyChanged("RTInfo");
			}
		}

		/// <summary>
		/// The checks run in a fixed order, so earlier cases win: subtitle text, then unparsable
		/// progress, empty size, completion, pause and zero speed.
		/// </summary>
		public string ETA
		{
			get
			{
				// returns the Estimated Time of Arrival for the torrent as a formatted string: "h:m:s"

				// subtitles
				if (!string.IsNullOrEmpty(SubtitleProgress)) return SubtitleProgress;

				decimal progress;
				// Progress is text such as " 40% "; trimming and dropping "%" leaves a number, and
				// a null or non-numeric value falls into the catch.
				try
				{
					progress = Convert.ToDecimal(Progress.Trim().Replace("%", ""));
				} catch (Exception)
				{
					return "N/A (no progress)";
				}
				long size = 0;
				foreach (var file in Files)
					size += file.size;

				// how much data left to download
				var left = Convert.ToInt64(((100 - progress) / 100) * size);
				// The size check comes after left is computed because left is simply 0 when size
				// is 0; this order keeps "N/A (empty)" from being shown as "Completed".
				if (size == 0) return "N/A (empty)";
				if (progress == 100 || left == 0) return "Completed";
				if (Paused) return "Paused";
				if (DownloadSpeed == 0) return "N/A (not downloading)";
				// DownloadSpeed is multiplied by 1000, so it is taken as thousands of bytes per
				// second. Example: 1,000,000,000 bytes at 40% leaves 600,000,000; at speed 500
				// that is 1200 seconds.
				var estimated = (decimal)left / (DownloadSpeed * 1000);
				// The cast drops fractional seconds, and ToString then gives "00:20:00" for the
				// 1200 seconds above.
				var span = new TimeSpan(((long)estimated) * TimeSpan.TicksPerSecond);
				return span.ToString();
			}
		}

		public List<FileDetails> Files
		{
			get { return files; }
			// Equality is by list reference, so adding or removing files in the same list raises
			// nothing; only assigning a different list notifies TotalSize, ETA and Files.
			set
			{
				if (files == value) return;
				files = value;
				OnPropertyChanged("TotalSize");
				OnPropertyChanged("ETA");
				OnPropertyChanged("Files");
			}
		}

		public string Name
		{
			get { return name; }
			set
			{
				// Ordinal comparison means a change in letter case alone still counts as a new
				// name.
				if (string.Equals(name, value, StringComparison.Ordinal)) return;
				name = value;
				OnPropertyChanged("Name");
			}
		}

		public string InfoHash
		{
			get { return infoHash; }
			set
			{
				if (string.Equals(infoHash, value, StringComparison.Ordinal)) return;
				infoHash = value;
				OnPropertyChanged("InfoHash");
			}
		}

		public int InternalState
		{
			get { return internalState; }
			set
			{
				if (internalState == value) return;
				internalState = value;
				OnPropertyChanged("InternalState");
			}
		}

		// torrent state
		public state_t State {
			get
			{
				return state;
			}
			set
			{
				if (state == value) return;
				state = value;
				OnPropertyChanged("State");
			}
		}
		
		public DateTime StartTime
		{
			get { return startTime; }
			set
			{
				if (startTime.Equals(value)) return;
				startTime = value;
				OnPropertyChanged("StartTime");
			}
		}

		public string Progress
		{
			get { return progress; }
			// ETA is parsed from this text, so every change also raises ETA.
			set
			{
				if (string.Equals(progress, value, StringComparison.Ordinal)) return;
				progress = value;
				OnPropertyChanged("ETA");
				OnPropertyChanged("Progress");
			}
		}

		public string BitField
		{
			get { return bitField; }
			set
			{
				if (string.Equals(bitField, value, StringComparison.Ordinal)) return;
				bitField = value;
				OnPropertyChanged("BitField");
			}
		}

		public bool Paused
		{
			get { return paused; }
			// ETA returns "Paused" while this is true, hence the extra ETA notification.
			set
			{
				if (paused == value) return;
				paused = value;
				OnPropertyChanged("ETA");
				OnPropertyChanged("Paused");
			}
		}

		public string Buffered
		{
			get { return buffered; }
			set
			{
				if (string.Equals(buffered, value, StringComparison.Ordinal)) return;
				buffered = value;
				OnPropertyChanged("Buffered");
			}
		}

		public bool Complete
		{
			get { return complete; }
			set
			{
				if (complete == value) return;
				complete = value;
				OnPropertyChanged("Complete");
			}
		}

		public bool HasMetadata
		{
			get { return hasMetadata; }
			set
			{
				if (hasMetadata == value) return;
				hasMetadata = value;
				OnPropertyChanged("HasMetadata");
			}
		}

		public int OpenConnections
		{
			get { return openConnections; }
			set
			{
				if (openConnections == value) return;
				openConnections = value;
				OnPropertyChanged("OpenConnections");
			}
		}

		public int Peers
		{
			get { return peers; }
			set
			{
				if (peers == value) return;
				peers = value;
				OnPropertyChanged("Peers");
			}
		}

		public int Seeds
		{
			get { return seeds; }
			set
			{
				if (seeds == value) return;
				seeds = value;
				OnPropertyChanged("Seeds");
			}
		}

		public long BytesDownloaded
		{
			get { return bytesDownloaded; }
			set
			{
				if (bytesDownloaded == value) return;
				bytesDownloaded = value;
				OnPropertyChanged("BytesDownloaded");
			}
		}

		public long BytesUploaded
		{
			get { return bytesUploaded; }
			set
			{
				if (bytesUploaded == value) return;
				bytesUploaded = value;
				OnPropertyChanged("BytesUploaded");
			}
		}

		public decimal DownloadSpeed
		{
			get { return downloadSpeed; }
			// Decimal Equals compares numeric value, so 1.0 and 1.00 count as equal and raise
			// nothing.
			set
			{
				if (downloadSpeed.Equals(value)) return;
				downloadSpeed = value;
				OnPropertyChanged("ETA");
				OnPropertyChanged("DownloadSpeed");
			}
		}

		public decimal UploadSpeed
		{
			get { return uploadSpeed; }
			set
			{
				if (uploadSpeed.Equals(value)) return;
				uploadSpeed = value;
				OnPropertyChanged("UploadSpeed");
			}
		}

		public bool ManuallyResumed
		{
			get { return manuallyResumed; }
			set
			{
				if (manuallyResumed == value) return;
				manuallyResumed = value;
				OnPropertyChanged("ManuallyResumed");
			}
		}

		public bool BurnedSubtitles
		{
			get { return burnedSubtitles; }
			set
			{
				if (burnedSubtitles == value) return;
				burnedSubtitles = value;
				OnPropertyChanged("BurnedSubtitles");
			}
		}

		public string SubtitleProgress
		{
			get { return subtitleProgress; }
			// A non-empty value replaces the whole ETA text, so ETA is raised with it.
			set
			{
				if (string.Equals(subtitleProgress, value, StringComparison.Ordinal)) return;
				subtitleProgress = value;
				OnPropertyChanged("ETA");
				OnPropertyChanged("SubtitleProgress");
			}
		}

		// copy the values from updated; only changed values raise OnPropertyChanged
		public void Copy(TorrentStatus updated)
		{
			Files = updated.Files;
			BitField = updated.BitField;
			Buffered = updated.Buffered;
			BytesDownloaded = updated.BytesDownloaded;
			BytesUploaded = updated.BytesUploaded;
			Complete = updated.Complete;
			DownloadSpeed = updated.DownloadSpeed;
			HasMetadata = updated.HasMetadata;
			InfoHash = updated.InfoHash;
			Name = updated.Name;
			OpenConnections = updated.OpenConnections;
			Paused = updated.Paused;
			Peers = updated.Peers;
			Progress = updated.Progress;
			Seeds = updated.Seeds;
			StartTime = updated.StartTime;
			State = updated.State;
			Port = updated.Port;
			UploadSpeed = updated.UploadSpeed;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public virtual void OnPropertyChanged(string propertyName)
		{
			// Reading the event into a local means a subscriber removed between the null check and
			// the call cannot cause a null invocation.
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
