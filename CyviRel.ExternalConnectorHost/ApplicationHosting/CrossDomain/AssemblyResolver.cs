using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CyviRel.ExternalConnectorHost.ApplicationHosting.CrossDomain
{
    /// <summary>
    /// Resolves, within an application domain, the assemblies that the domain's own probing does
    /// not find: first from the folder of the host, then from the additional code bases.
    /// </summary>
    public class AssemblyResolver : MarshalByRefObject
    {
        /// <summary>
        /// The folder the host assembly was loaded from.
        /// </summary>
        private static readonly string hostFolder = Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location);

        /// <summary>
        /// The folders probed after the host folder; shared by every resolver of the domain.
        /// </summary>
        private static string[] additionalCodeBases = new string[0];

        /// <summary>
        /// Set once the handler has been added to the domain.
        /// </summary>
        private static bool registered;

        /// <summary>
        /// Hooks the resolver into the current domain; creating it again in the same domain adds no
        /// second handler.
        /// </summary>
        public AssemblyResolver()
        {
            lock (typeof(AssemblyResolver))
            {
                if (!registered)
                {
                    AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
                    registered = true;
                }
            }
        }

        /// <summary>
        /// The resolver lives as long as its domain.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Sets the folders that are probed after the host folder.
        /// </summary>
        /// <param name="paths">The folders.</param>
        public void SetAdditionalCodeBases(string[] paths)
        {
            additionalCodeBases = (paths ?? new string[0]).ToArray();
        }

        /// <summary>
        /// Deletes the copy of a host assembly from an application folder when that copy is older
        /// than the one the host uses, so that the application domain resolves the host's copy.
        /// </summary>
        /// <param name="hostAssembly">The name of the assembly the host uses.</param>
        /// <param name="applicationFolder">The application folder.</param>
        public static void DeleteOverridableAssemblyIfOlder(AssemblyName hostAssembly, string applicationFolder)
        {
            string path = Path.Combine(applicationFolder, hostAssembly.Name + ".dll");
            if (!File.Exists(path))
            {
                return;
            }

            // A copy of the same version is deleted as well; only a more recent one stays.
            Version applicationVersion = AssemblyName.GetAssemblyName(path).Version;
            if (applicationVersion <= hostAssembly.Version)
            {
                File.Delete(path);
            }
        }

        private static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name);

            // An assembly that is already loaded, e.g. into the load-from context, is used as is.
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(name, a.GetName()));
            if (loaded != null)
            {
                return loaded;
            }

            foreach (var folder in new[] { hostFolder }.Concat(additionalCodeBases))
            {
                foreach (var extension in new[] { ".dll", ".exe" })
                {
                    string path = Path.Combine(folder, name.Name + extension);
                    if (File.Exists(path))
                    {
                        return Assembly.LoadFrom(path);
                    }
                }
            }
            return null;
        }
    }
}
