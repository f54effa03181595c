/*
 * Holds the whole persisted store: games, the guest cart and profile, and per-account records
 * keyed by string. A null or empty key means the guest, whose cart is the top-level Cart and whose
 * favorites are the Game.Favorite flag. Any other key uses an AccountState created on first use.
 * Storage.Load calls Normalize after deserialization so account collections and strings are never
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace ObvoRia
{
    public class StoreData
    {
        /// <summary>
        /// Storage.Load rejects files above this value and migrates files below it.
        /// </summary>
        public const int CurrentSchema = 2;

        public int SchemaVersion { get; set; }
        public List<Game> Games { get; set; }
        public List<string> Cart { get; set; }
        public string PlayerName { get; set; }
        public string Avatar { get; set; }
        public Dictionary<string, AccountState> Accounts { get; set; }
        // load-time migration facts, transient state, not stored on disk
        [ScriptIgnore]
        public int MigratedFrom { get; set; }
        [ScriptIgnore]
        public string MigrationBackup { get; set; }

        public StoreData()
        {
            SchemaVersion = CurrentSchema;
            Games = new List<Game>();
            Cart = new List<string>();
            PlayerName = "ผู้ใช้ ObvoRia";
            Avatar = "";
            Accounts = new Dictionary<string, AccountState>();
        }

        // Make every account record's invariants explicit so the rest of the
        // launcher never has to null-check them.
        public void Normalize()
        {
            if (Accounts == null)
            {
                Accounts = new Dictionary<string, AccountState>();
            }
            foreach (string key in Accounts.Keys.ToList())
            {
                // A null entry is replaced with a fresh record rather than removed, so its key
                // survives.
                AccountState a = Accounts[key] ?? new AccountState();
                if (a.Cart == null) { a.Cart = new List<string>(); }
                if (a.Favorites == null) { a.Favorites = new List<string>(); }
                if (a.Email == null) { a.Email = ""; }
                if (a.DisplayName == null) { a.DisplayName = ""; }
                if (a.Avatar == null) { a.Avatar = ""; }
                if (a.LastOnline == null) { a.LastOnline = ""; }
                Accounts[key] = a;
            }
        }

        // get-or-create account record; an empty key is rejected
        public AccountState Account(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("ต้องระบุบัญชี");
            }
            AccountState a;
            // A key that maps to null also gets a new record.
            if (!Accounts.TryGetValue(key, out a) || a == null)
            {
                a = new AccountState();
                Accounts[key] = a;
            }
            return a;
        }

        // cart + favorites views for "" (guest) or an account key
        public List<string> CartFor(string key)
        {
            return string.IsNullOrEmpty(key) ? Cart : Account(key).Cart;
        }
        public bool IsFavorite(Game g, string key)
        {
            return string.IsNullOrEmpty(key) ? g.Favorite : Account(key).Favorites.Contains(g.Id);
        }
        public void SetFavorite(Game g, string key, bool value)
        {
            if (string.IsNullOrEmpty(key))
            {
                g.Favorite = value;
                return;
            }
            List<string> favs = Account(key).Favorites;
            // Removing before adding keeps the id at most once, even when it is set true twice.
            favs.Remove(g.Id);
            if (value) { favs.Add(g.Id); }
        }

        // drop a game everywhere, reliably
        public void RemoveGame(Game g)
        {
            // The game is removed by reference from Games, and by id from the guest cart and from
            // every account's cart and favorites. The guest favorite flag lives on the Game
            // itself, so it goes with the game.
            Games.Remove(g);
            Cart.Remove(g.Id);
            foreach (AccountState a in Accounts.Values)
            {
                a.Cart.Remove(g.Id);
                a.Favorites.Remove(g.Id);
            }
        }
    }
}
