// Members of the product's private SharpZipLib fork that the SharpZipLib 1.4.2 package lacks, added as
// extension members over the package's ZipFile and ZipConstants: update begin/commit that tolerate the
// current state, the update monitor, the length of the archive's stream, Add of a disk file under an
// entry name with a compression method, and a settable temporary-files folder.
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace ICSharpCode.SharpZipLib.Zip
{
	public static class ZipFileExtensions
	{
		static readonly FieldInfo baseStreamField = typeof(ZipFile).GetField("baseStream_", BindingFlags.Instance | BindingFlags.NonPublic);
		static string temporaryCachePathValue;

		extension(ZipFile zipFile)
		{
			/// <summary>The object locked around reads and updates of the entry list.</summary>
			public object UpdateMonitor => zipFile;

			/// <summary>Length of the stream the archive is read from; 0 when there is none.</summary>
			public long BasedStreamLength => (baseStreamField?.GetValue(zipFile) as Stream)?.Length ?? 0;

			public void UpdateMonitorEnter() => Monitor.Enter(zipFile);

			public void UpdateMonitorExit() => Monitor.Exit(zipFile);

			/// <summary>Starts an update unless one is already open.</summary>
			public void TryBeginUpdate()
			{
				lock (zipFile)
				{
					if (!zipFile.IsUpdating)
						zipFile.BeginUpdate();
				}
			}

			/// <summary>Commits the open update; does nothing when none is open.</summary>
			public void TryCommitUpdate()
			{
				lock (zipFile)
				{
					if (zipFile.IsUpdating)
						zipFile.CommitUpdate();
				}
			}

			/// <summary>Adds the disk file fileName as entryName, stored with compressionMethod.</summary>
			public void Add(string fileName, string entryName, CompressionMethod compressionMethod)
			{
				ZipEntry entry = zipFile.EntryFactory.MakeFileEntry(fileName, entryName, true);
				entry.CompressionMethod = compressionMethod;
				zipFile.Add(new StaticDiskDataSource(fileName), entry);
			}
		}

		extension(ZipConstants)
		{
			/// <summary>Folder for temporary files; the host sets it, null means the system temp folder.</summary>
			public static string temporaryCachePath
			{
				get => temporaryCachePathValue;
				set => temporaryCachePathValue = value;
			}

			/// <summary>Creates an empty temporary file in temporaryCachePath (or the system temp folder) and returns its path.</summary>
			public static string GetTempFileName()
			{
				if (string.IsNullOrEmpty(temporaryCachePathValue))
					return Path.GetTempFileName();
				Directory.CreateDirectory(temporaryCachePathValue);
				string path = Path.Combine(temporaryCachePathValue, Guid.NewGuid().ToString("N") + ".tmp");
				File.Create(path).Dispose();
				return path;
			}
		}
	}
}
