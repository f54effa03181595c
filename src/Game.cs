/*
 * Describes one library entry. The constructor gives each instance a fresh id and non-null
 * strings, so a deserialized entry that omits a field keeps these defaults.
 */
using System;

namespace ObvoRia
{
    public class Game
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public decimal Price { get; set; }
        public string Description { get; set; }
        public string Cover { get; set; }
        public string Banner { get; set; }
        public string Executable { get; set; }
        public bool Favorite { get; set; }
        public string LastPlayed { get; set; }

        public Game()
        {
            // Format "N" gives 32 hex digits without hyphens. Carts and favorites refer to a game
            // by this id.
            Id = Guid.NewGuid().ToString("N");
            Title = "";
            Category = "ทั่วไป";
            Description = "";
            Cover = "";
            Banner = "";
            Executable = "";
            LastPlayed = "";
        }
    }
}
