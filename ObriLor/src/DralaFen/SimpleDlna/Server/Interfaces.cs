using System;
using System.Collections.Generic;
using System.IO;

namespace DralaFen.SimpleDlna.Server
{
	[Flags]
	public enum DlnaMediaTypes
	{
		Video = 1,
		Image = 2,
		Audio = 4
	}

	public interface IHeaders : IEnumerable<KeyValuePair<string, string>>
	{
		string this[string key] { get; set; }
		void Add(string key, string value);
		bool ContainsKey(string key);
		bool TryGetValue(string key, out string value);
	}

	/// <summary>
	/// Header names compare without case, as HTTP wants.
	/// </summary>
	public sealed class RawHeaders : Dictionary<string, string>, IHeaders
	{
		public RawHeaders() : base(StringComparer.OrdinalIgnoreCase)
		{
		}
	}

	public interface IMediaItem : IComparable<IMediaItem>
	{
		string Id { get; set; }
		string Title { get; }
		IHeaders Properties { get; }
	}

	public interface IMediaResource : IMediaItem
	{
		Stream Content { get; }
		DlnaMediaTypes MediaType { get; }
		string PN { get; }
		DlnaMime Type { get; }
	}

	public interface IMediaCoverResource : IMediaResource
	{
	}

	public interface IMediaCover : IMediaResource
	{
		IMediaCoverResource Cover { get; }
	}

	public interface IMediaFolder : IMediaItem
	{
		int ChildCount { get; }
		IEnumerable<IMediaFolder> ChildFolders { get; }
		IEnumerable<IMediaResource> ChildItems { get; }
		IMediaFolder Parent { get; }
	}

	/// <summary>
	/// What an HttpServer mounts: a device with a name and a stable uuid, and its items by id
	/// ("0" is the root folder).
	/// </summary>
	public interface IMediaServer
	{
		string FriendlyName { get; }
		Guid Uuid { get; }
		IMediaItem GetItem(string id);
	}
}
