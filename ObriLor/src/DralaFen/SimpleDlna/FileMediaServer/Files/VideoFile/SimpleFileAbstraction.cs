using System.IO;

namespace DralaFen.SimpleDlna.FileMediaServer.Files.VideoFile
{
	/// <summary>
	/// Lets TagLib read a file by path without locking it against the downloader.
	/// </summary>
	public sealed class SimpleFileAbstraction : TagLib.File.IFileAbstraction
	{
		public SimpleFileAbstraction(string path)
		{
			Name = path;
		}

		public string Name { get; private set; }

		public Stream ReadStream
		{
			get { return new FileStream(Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
		}

		public Stream WriteStream
		{
			get { return new FileStream(Name, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite); }
		}

		public void CloseStream(Stream stream)
		{
			stream.Close();
		}
	}
}
