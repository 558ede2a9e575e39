/*
 * Gives each test its own SQLite file in the temp folder, with the schema created up front. Tests
 * make short-lived contexts from Options, and Dispose deletes the file.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Pelridex.PoemsApp.EF;

namespace PoemsApp.Tests
{
    /// <summary>
    /// A SQLite database file of its own for one test, with the schema made by EnsureCreated.
    /// </summary>
    public sealed class TestDatabase : IDisposable
    {
        /// <summary>
        /// The guid in the file name keeps tests that run at the same time off each other's files.
        /// </summary>
        readonly string path = Path.Combine(Path.GetTempPath(), $"poems-test-{Guid.NewGuid()}.db");

        public TestDatabase()
        {
            Options = new DbContextOptionsBuilder<PoemsContext>().UseSqlite(ConnectionString).Options;
            using var context = NewContext();
            context.Database.EnsureCreated();
        }

        public string ConnectionString => $"Data Source={path}";

        public DbContextOptions<PoemsContext> Options { get; }

        public PoemsContext NewContext() => new PoemsContext(Options);

        public void Add(params object[] entities)
        {
            // Seeding uses its own context and saves at once, so later contexts read these rows
            // from the file.
            using var context = NewContext();
            context.AddRange(entities);
            context.SaveChanges();
        }

        public void Dispose()
        {
            // Pooled connections can keep the file open, so the pools are cleared before the file
            // is deleted.
            SqliteConnection.ClearAllPools();
            File.Delete(path);
        }
    }
}
