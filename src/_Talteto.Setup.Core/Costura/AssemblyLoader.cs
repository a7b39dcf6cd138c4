/*
 * Resolves assemblies the runtime cannot find by loading them from resources embedded in the
 * executing assembly. Attach registers ResolveAssembly on the current domain's AssemblyResolve
 * event once. For each request the handler first returns an already loaded assembly with the same
 * simple name and culture. Otherwise it maps the lower-cased name, prefixed by any non-neutral
 * culture, to a resource name and loads those bytes, inflating them when the resource name ends in
 * .compressed. Names that match no resource are remembered, so later requests for them return null
 * at once.
 */
namespace Costura
{
#pragma warning disable 1591, 0169, 1573, 1572, 1570

	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.IO.Compression;
	using System.Reflection;
	using System.Threading;

	[System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
	internal static class AssemblyLoader
	{
		/// <summary>
		/// Guards nullCache, because the resolve handler can be entered from several threads at
		/// once.
		/// </summary>
		private static readonly object nullCacheLock = new object();
		/// <summary>
		/// Keys are the full requested names from the event, so two requests that differ only in
		/// version are cached separately.
		/// </summary>
		private static readonly Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
		/// <summary>
		/// Maps lower-cased simple names, with a culture prefix such as "de." for satellite
		/// assemblies, to manifest resource names.
		/// </summary>
		private static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
		private static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>();

		static AssemblyLoader()
		{
			assemblyNames.Add("microsoft.deployment.windowsinstaller", "costura.microsoft.deployment.windowsinstaller.dll.compressed");
		}

		private static string CultureToString(System.Globalization.CultureInfo culture)
		{
			if (culture == null)
			{
				return "";
			}
			return culture.Name;
		}
		private static System.Reflection.Assembly ReadExistingAssembly(AssemblyName name)
		{
			var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
			foreach (var assembly in loadedAssemblies)
			{
				var assemblyName = assembly.GetName();
				// Version and public key are not compared, so any loaded version with a matching
				// name and culture is returned.
				if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) 
				&& string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
				{
                    return assembly;
				}
			}
			return null;
		}

		private static void CopyTo(Stream source, Stream destination)
		{
			var buffer = new byte[81920];
			int read;
			while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
			{
				destination.Write(buffer, 0, read);
			}
		}

		private static Stream LoadStream(string fullName)
		{
            var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
			if (fullName.EndsWith(".compressed"))
			{
				using (var stream = executingAssembly.GetManifestResourceStream(fullName))
				using (var deflateStream = new System.IO.Compression.DeflateStream(stream, System.IO.Compression.CompressionMode.Decompress))
				{
					var memStream = new System.IO.MemoryStream();
					CopyTo(deflateStream, memStream);

					// Rewinds so the caller reads from the start; the stream is returned open for
					// the caller's using block.
					memStream.Position = 0;
					return memStream;
				}
			}

			return executingAssembly.GetManifestResourceStream(fullName);
		}

		private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
		{
			string resourceName;
			if (resourceNames.TryGetValue(name, out resourceName))
			{
				return LoadStream(resourceName);
			}

			return null;
		}

		private static byte[] ReadStream(Stream stream)
		{
			var buffer = new byte[stream.Length];
			stream.Read(buffer, 0, buffer.Length);

			return buffer;
		}

		private static System.Reflection.Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
		{
			// Example: a neutral request for Microsoft.Deployment.WindowsInstaller gives the key
			// microsoft.deployment.windowsinstaller, which is in assemblyNames; with culture de
			// the key would be de.microsoft.deployment.windowsinstaller.
			var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
			if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
			{
				assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
			}

			byte[] assemblyData;
            using (var assemblyStream = LoadStream(assemblyNames, assemblyName))
			{
				if (assemblyStream == null)
				{
					return null;
				}

				assemblyData = ReadStream(assemblyStream);
			}

            // symbolNames gets no entries in the static constructor, so without other additions
            // this takes the Load overload without symbols.
            using (var symbolsStream = LoadStream(symbolNames, assemblyName))
			{
				if (symbolsStream != null)
				{
					var symbolsData = ReadStream(symbolsStream);
					return System.Reflection.Assembly.Load(assemblyData, symbolsData);
				}

				return System.Reflection.Assembly.Load(assemblyData);
			}
		}

		public static System.Reflection.Assembly ResolveAssembly(object sender, ResolveEventArgs e)
		{
			lock (nullCacheLock)
			{
				if (nullCache.ContainsKey(e.Name))
				{
					return null;
				}
			}

			var assemblyName = new AssemblyName(e.Name);
			var existingAssembly = ReadExistingAssembly(assemblyName);
			if (existingAssembly != null)
			{
				return existingAssembly;
			}

			var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, assemblyName);
			if (assembly == null)
			{
				lock (nullCacheLock)
				{
					nullCache[e.Name] = true;
				}

				// When nothing embedded matches, a retargetable name is still passed to
				// Assembly.Load on this first request; later requests hit nullCache and return
				// null.
				if ((assemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
				{
					// This is needed to load retargetable assemblies
					return System.Reflection.Assembly.Load(assemblyName);
				}
			}

			return assembly;
		}
		static int isAttached;

		public static void Attach()
		{
			// Exchange lets only the first caller register the handler, even when several threads
			// call at once.
			if (Interlocked.Exchange(ref isAttached, 1) == 1)
			{
				return;
			}

			AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
		}
	}
}
