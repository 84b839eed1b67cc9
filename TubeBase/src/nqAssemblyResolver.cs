using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TubeBase
{
    /// <summary>
    /// Finds the assemblies the runtime cannot: one already loaded under the same name (whatever
    /// its version), else the file of that name in the program's folder.
    /// </summary>
    public class nqAssemblyResolver
    {
        public Assembly CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == name);
            if (loaded != null)
                return loaded;

            string folder = Path.GetDirectoryName(typeof(nqAssemblyResolver).Assembly.Location);
            foreach (string extension in new[] { ".dll", ".exe" })
            {
                string fileName = Path.Combine(folder, name + extension);
                if (File.Exists(fileName))
                    return Assembly.LoadFrom(fileName);
            }
            return null;
        }
    }
}
