/*
 * Holds the command name strings for instrument group requests as static readonly fields, so every
 * caller shares one spelling of each.
 */
namespace ApexZDriver.v200.Concretes
{
    public class ApexZInstrumentGroupCommands
    {
        public static readonly string AutoDiscovery = "autoDiscovery";
        public static readonly string Create = "create";
        public static readonly string Delete = "delete";
        public static readonly string Get = "get";
        public static readonly string Read = "read";
        public static readonly string Set = "set";
        public static readonly string Update = "update";

        public static readonly string Login = "login";
        /// <summary>
        /// The value differs from the member name; send it exactly as written.
        /// </summary>
        public static readonly string Logout = "swLogout";
    }
}
