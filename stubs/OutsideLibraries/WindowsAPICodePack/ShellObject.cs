// Stand-in for Microsoft.WindowsAPICodePack.Shell (the Windows API Code Pack, not served here): only the media
// duration that HardSubtitles reads. There is no Windows shell here, so the duration has no value and displays
// as empty text; HardSubtitles then reads the duration with TagLib.
using System;
using System.IO;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
	public enum PropertyDescriptionFormatOptions { None = 0 }

	public class ShellProperty<T>
	{
		public T Value { get; internal set; }

		public string FormatForDisplay(PropertyDescriptionFormatOptions format)
		{
			return Value == null ? string.Empty : Value.ToString();
		}
	}
}

namespace Microsoft.WindowsAPICodePack.Shell
{
	public class ShellObject : IDisposable
	{
		private ShellObject() { }

		public ShellProperties Properties { get; } = new ShellProperties();

		public static ShellObject FromParsingName(string parsingName)
		{
			if (!File.Exists(parsingName) && !Directory.Exists(parsingName))
				throw new FileNotFoundException("No shell item at this path", parsingName);
			return new ShellObject();
		}

		public void Dispose() { }
	}

	public class ShellProperties
	{
		public ShellSystemProperties System { get; } = new ShellSystemProperties();
	}

	public class ShellSystemProperties
	{
		public ShellMediaProperties Media { get; } = new ShellMediaProperties();
	}

	public class ShellMediaProperties
	{
		/// <summary>The duration in 100 ns units; the shell that would fill it is missing here.</summary>
		public ShellProperty<ulong?> Duration { get; } = new ShellProperty<ulong?>();
	}
}
