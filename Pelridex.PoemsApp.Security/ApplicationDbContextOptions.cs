using Microsoft.EntityFrameworkCore;

namespace Pelridex.PoemsApp.Security
{
    /// <summary>
    /// Singleton of DbContextOptions to avoid redundant overheads in multiple instances of DbContext
    /// </summary>
    public sealed class ApplicationDbContextOptions
    {
        /// <summary>
        /// Private so Instance is the only copy.
        /// </summary>
        private ApplicationDbContextOptions()
        {
        }

        public static ApplicationDbContextOptions Instance { get { return Nested.instance; } }

        /// <summary>
        /// Inited in Startup.
        /// </summary>
        /// <remarks>
        /// Options are greatly redundant, so be singleton.
        /// </remarks>
        public DbContextOptions Options { get; private set; }

        /// <summary>
        /// Initial options
        /// </summary>
        /// <param name="options"></param>
        public void Init(DbContextOptions  options)
        {
            // Not guarded: a later call replaces the options for every subsequent context. Options
            // stays null until this runs.
            Options = options;
        }

        private class Nested
        {
            // Explicit static constructor to tell C# compiler
            // not to mark type as beforefieldinit
            static Nested()
            {
                // Runs once, on first access to Nested, so the instance is created lazily and the
                // CLR guarantees thread-safe construction without locks.
                instance = new ApplicationDbContextOptions();
            }

            internal static readonly ApplicationDbContextOptions instance;
        }

    }
}
