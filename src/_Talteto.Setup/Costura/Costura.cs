/*
 * Resolves assemblies that the runtime cannot find by reading them from resources embedded in the
 * executing assembly. Attach hooks ResolveAssembly onto the AppDomain's AssemblyResolve event
 * once. On each request it first checks a cache of names that already failed. It then reuses a
 * loaded assembly matched by name and culture, and after that looks the name up in assemblyNames,
 * inflating ".compressed" resources into memory before loading them. Names that cannot be served
 * go into nullCache, so a repeat request returns null without touching resources again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

[CompilerGenerated]
class ProcessedByFody
{
    internal const string FodyVersion = "4.2.1.0";
    internal const string Costura = "3.3.3.0";
}

namespace Costura
{
    [CompilerGenerated]
    static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because AssemblyResolve can be raised from several threads at once and
        /// Dictionary is not safe for concurrent writes.
        /// </summary>
        private static object nullCacheLock = new object();
        /// <summary>
        /// Keyed by the full requested name (e.Name) of every request that could not be served from
        /// resources; the value is always true, only the key's presence matters.
        /// </summary>
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// Maps a lowercase simple assembly name, prefixed with the culture name for satellite
        /// assemblies, to a manifest resource name; a ".compressed" suffix on the value selects the
        /// deflate path in LoadStream.
        /// </summary>
        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Same keys as assemblyNames but for symbol resources; nothing is added to it here, so
        /// lookups miss and assemblies are loaded without symbols.
        /// </summary>
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        static AssemblyLoader()
        {
            // A request for "Microsoft.Deployment.WindowsInstaller, Culture=neutral, ..." has an
            // empty culture name, so its key is just the lowercased simple name and it maps to
            // this compressed resource.
            assemblyNames.Add("microsoft.deployment.windowsinstaller", "costura.microsoft.deployment.windowsinstaller.dll.compressed");
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Catch all exceptions and simply return null when failed.")]
        private static string CultureToString(CultureInfo culture)
        {
            // A missing culture becomes an empty name so both sides of the comparison in
            // ReadExistingAssembly are plain strings.
            if (culture == null)
            {
                return "";
            }

            return culture.Name;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Catch all exceptions and simply return null when failed.")]
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            // Only name and culture are compared, case-insensitively; version and public key are
            // ignored. A request for a different version of an already loaded assembly therefore
            // gets the loaded copy instead of a second load.
            var currentAssemblies = AppDomain.CurrentDomain.GetAssemblies();

            foreach (var assembly in currentAssemblies)
            {
                var assemblyName = assembly.GetName();

                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo),
                        StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Catch all exceptions and simply return null when failed.")]
        private static void CopyTo(Stream source, Stream destination)
        {
            // Copies in 81920-byte chunks until Read returns 0 at end of stream.
            var buffer = new byte[81920];
            int read;

            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Catch all exceptions and simply return null when failed.")]
        private static Stream LoadStream(string fullName)
        {
            var currentAssembly = Assembly.GetExecutingAssembly();

            // The stream is decompressed as raw deflate data with no gzip header. The result is
            // buffered in a MemoryStream, whose position is reset so the caller reads from the
            // start.
            if (fullName.EndsWith(".compressed"))
            {
                using (var stream = currentAssembly.GetManifestResourceStream(fullName))
                using (var compressStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    // Not disposed here: ownership passes to the caller, which wraps it in a using
                    // block.
                    var memStream = new MemoryStream();
                    CopyTo(compressStream, memStream);

                    memStream.Position = 0;
                    return memStream;
                }
            }

            return currentAssembly.GetManifestResourceStream(fullName);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Catch all exceptions and simply return null when failed.")]
        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            // A missing key yields null, which ReadFromEmbeddedResources treats as "not embedded".
            if (resourceNames.TryGetValue(name, out var resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Catch all exceptions and simply return null when failed.")]
        private static byte[] ReadStream(Stream stream)
        {
            // Needs a stream with a known Length, which both the MemoryStream and the manifest
            // resource stream provide.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Catch all exceptions and simply return null when failed.")]
        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Only the simple name is lowercased; the culture prefix keeps its case, e.g. culture
            // "de-DE" and name "Lib" give the key "de-DE.lib".
            var name = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = requestedAssemblyName.CultureInfo.Name + "." + name;
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, name))
            {
                if (stream == null)
                    return null;
                assemblyData = ReadStream(stream);
            }

            using (var stream = LoadStream(symbolNames, name))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    // Symbols are loaded only alongside a found assembly image; a symbol resource
                    // without an assembly is never read.
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        /// <summary>
        /// 0 until the first Attach call, then 1; changed only through Interlocked so two racing
        /// callers cannot both subscribe.
        /// </summary>
        private static int isAttached = 0;

        /// <summary>
        /// Order matters: the failure cache, then already loaded assemblies, then embedded
        /// resources. Returning null lets the runtime report its normal load failure.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            var obj = nullCacheLock;
            lock (obj)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            // Parses the display name into simple name, culture and flags used by both lookups
            // below.
            var requestedAssemblyName = new AssemblyName(e.Name);

            var existing = ReadExistingAssembly(requestedAssemblyName);
            if (existing != null)
            {
                return existing;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                obj = nullCacheLock;
                lock (obj)
                {
                    // The name is cached before the retargetable fallback runs, so a second
                    // request for the same retargetable name returns null at the cache check and
                    // never reaches Assembly.Load.
                    nullCache[e.Name] = true;
                }

                // For retargetable references, the standard Assembly.Load by name is tried as a
                // last resort.
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        public static void Attach()
        {
            // Exchange returns the previous value, so only the call that changes 0 to 1 adds the
            // handler; later calls return at once.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
