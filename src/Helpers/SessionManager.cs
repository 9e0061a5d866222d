using Rooms.Models;

namespace Rooms.Helpers
{
    public static class SessionManager
    {
        /// <summary>
        /// Set by AuthService.Login; null while nobody is signed in.
        /// </summary>
        public static User? CurrentUser { get; set; }

        public static void Logout()
        {
            CurrentUser = null;
        }
    }
}
