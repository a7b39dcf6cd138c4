using System;

namespace Costura
{
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;
    using System.Threading;

    [ExcludeFromCodeCoverage]
    [DebuggerStepThrough]
    [System.CodeDom.Compiler.GeneratedCode("Costura", "1.6.2.0")]
    static class AssemblyLoader
    {
        static readonly object nullCacheLock = new object();
        static readonly Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        readonly static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        readonly static Dictionary<string, string> symbolNames = new Dictionary<string, string>();
        static int isAttached;

        static AssemblyLoader()
        {
            assemblyNames.Add("de.utilities.resources", "costura.de.utilities.resources.dll.compressed");
            assemblyNames.Add("en.utilities.resources", "costura.en.utilities.resources.dll.compressed");
            assemblyNames.Add("es.utilities.resources", "costura.es.utilities.resources.dll.compressed");
            assemblyNames.Add("fr.utilities.resources", "costura.fr.utilities.resources.dll.compressed");
            assemblyNames.Add("it.utilities.resources", "costura.it.utilities.resources.dll.compressed");
            assemblyNames.Add("ja.utilities.resources", "costura.ja.utilities.resources.dll.compressed");
            assemblyNames.Add("pinvoke", "costura.pinvoke.dll.compressed");
            assemblyNames.Add("ru.utilities.resources", "costura.ru.utilities.resources.dll.compressed");
            assemblyNames.Add("setup.controls", "costura.setup.controls.dll.compressed");
            assemblyNames.Add("setup.core", "costura.setup.core.dll.compressed");
            assemblyNames.Add("sharpsetup", "costura.sharpsetup.dll.compressed");
            assemblyNames.Add("softwareunitinstaller", "costura.softwareunitinstaller.dll.compressed");
            symbolNames.Add("softwareunitinstaller", "costura.softwareunitinstaller.pdb.compressed");
            assemblyNames.Add("softwareunitsetupcommonactions", "costura.softwareunitsetupcommonactions.dll.compressed");
            symbolNames.Add("softwareunitsetupcommonactions", "costura.softwareunitsetupcommonactions.pdb.compressed");
            assemblyNames.Add("utilities", "costura.utilities.dll.compressed");
            assemblyNames.Add("zh-CHS.utilities.resources", "costura.zh-CHS.utilities.resources.dll.compressed");
        }

        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var assemblyName = assembly.GetName();
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int count;
            while ((count = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, count);
            }
        }

        static Stream LoadStream(string fullname)
        {
            var assembly = Assembly.GetExecutingAssembly();
            if (fullname.EndsWith(".compressed"))
            {
                using (var compressedStream = assembly.GetManifestResourceStream(fullname))
                using (var deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }
            return assembly.GetManifestResourceStream(fullname);
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var simpleName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                simpleName = string.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, simpleName);
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, simpleName))
            {
                if (stream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(stream);
            }

            using (var stream = LoadStream(symbolNames, simpleName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }
            var requestedAssemblyName = new AssemblyName(e.Name);
            var existingAssembly = ReadExistingAssembly(requestedAssemblyName);
            if (existingAssembly != null)
            {
                return existingAssembly;
            }
            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }
                if (requestedAssemblyName.Flags == AssemblyNameFlags.Retargetable)
                {
                    // Patch up the assembly to its target if retargetable
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }
            return assembly;
        }

        public static void Attach()
        {
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
