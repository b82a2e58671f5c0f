// Stand-in for the Noah module registration of HIMSA's Noah system, which no package registry
// serves: each registered module (name, program path) is kept as a file in a folder under the
// common application data folder.
using System;
using System.IO;

namespace Noah
{
    public static class ModuleRegistration
    {
        private static string ModuleFile(string name)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Noah", "Modules");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name + ".module");
        }

        public static void Register(string name, string programPath)
        {
            File.WriteAllText(ModuleFile(name), programPath);
        }

        public static void Unregister(string name)
        {
            File.Delete(ModuleFile(name));
        }

        public static bool IsRegistered(string name)
        {
            return File.Exists(ModuleFile(name));
        }
    }
}
