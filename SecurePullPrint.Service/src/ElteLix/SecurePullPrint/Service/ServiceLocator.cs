using ElteLix.SecurePullPrint.Service.OsSpecific;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// The operating-system classes the program registers at start, and the running service.
    /// </summary>
    public static class ServiceLocator
    {
        public static IRegistry Registry { get; private set; }
        public static IServices Services { get; private set; }
        public static IUsers Users { get; private set; }
        public static IPrinters Printers { get; private set; }
        public static IRenderer Renderer { get; private set; }
        public static IUserScopeStorage UserScopeStorage { get; private set; }

        /// <summary>
        /// The last SecurePrintService built; null before one exists.
        /// </summary>
        public static ISecurePrintService SecurePrintService { get; internal set; }

        public static void Register(IRegistry registry, IServices services, IUsers users, IPrinters printers, IRenderer renderer, IUserScopeStorage userScopeStorage)
        {
            Registry = registry;
            Services = services;
            Users = users;
            Printers = printers;
            Renderer = renderer;
            UserScopeStorage = userScopeStorage;
        }
    }
}
