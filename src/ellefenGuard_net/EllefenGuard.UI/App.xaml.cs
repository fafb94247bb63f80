/*
 * Holds the login state as static properties on the WPF application class.
 */
using System.Windows;

namespace BelriVia
{
    public partial class App : Application
    {
        public static string? CurrentUserToken { get; set; }
        public static string? CurrentUserEmail { get; set; }
        public static bool IsLoggedIn { get; set; }
    }
}
