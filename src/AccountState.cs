using System.Collections.Generic;

namespace ObvoRia
{
    // State that belongs to a local account: its own cart, its own
    // favorites, its own profile.
    public class AccountState
    {
        public string Email { get; set; }
        public string DisplayName { get; set; }
        public string Avatar { get; set; }
        public List<string> Cart { get; set; }
        public List<string> Favorites { get; set; }
        public string LastOnline { get; set; }
        public bool HideMyLive { get; set; }

        /// <summary>
        /// Every list and string starts non-null. Cart and Favorites hold game ids, not Game
        /// objects, so RemoveGame clears them by id.
        /// </summary>
        public AccountState()
        {
            Email = "";
            DisplayName = "";
            Avatar = "";
            Cart = new List<string>();
            Favorites = new List<string>();
            LastOnline = "";
        }
    }
}
