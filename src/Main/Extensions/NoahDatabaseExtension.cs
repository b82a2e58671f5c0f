using Noah;

namespace Main.Extensions
{
    /// <summary>
    /// Registers PD-Luna with the Noah database as a module, and removes it again.
    /// </summary>
    public static class NoahDatabaseExtension
    {
        private const string ModuleName = "PD-Luna";

        public static void Register()
        {
            if (!ModuleRegistration.IsRegistered(ModuleName))
            {
                ModuleRegistration.Register(ModuleName, typeof(NoahDatabaseExtension).Assembly.Location);
            }
        }

        public static void Deregister()
        {
            ModuleRegistration.Unregister(ModuleName);
        }
    }
}
