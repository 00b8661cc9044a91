/*
 * Runs the shared object-context tests against Entity Framework on SQLite. Each test's constructor
 * points TestDb at a new temporary file and creates the Items and Pairs tables by hand. Every
 * Context then opens its own TestDb on that file through the static File field. The two extra
 * tests check that a handed-in TestDb is used and disposed with the context, and that failures
 * arrive wrapped.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.IO;
using System.Linq;
using Xunit;

namespace com.prilaria.ObjectContexts.EntityFramework {
  // Registers the SQLite provider in code; there is no config file.
  public class SQLiteConfiguration : DbConfiguration {
    public SQLiteConfiguration() {
      SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
      SetProviderServices("System.Data.SQLite",
        (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
    }
  }

  public class TestDb : DbContext {
    // The current test's database file.
    public static String File;

    static TestDb() {
      // A null initializer keeps EF from creating or checking the schema, so the hand-made tables
      // are used as they stand.
      Database.SetInitializer<TestDb>(null);
    }

    /// <summary>
    /// File is read here, so it must be set before any TestDb is built; true makes the context own
    /// and dispose the connection.
    /// </summary>
    public TestDb() : base(new SQLiteConnection("Data Source=" + File), true) { }

    protected override void OnModelCreating(DbModelBuilder model) {
      // The tests assign ids themselves, so EF must send them rather than expect the database to
      // generate them.
      model.Entity<Item>().Property(i => i.Id).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
      model.Entity<Pair>().HasKey(p => new { p.A, p.B });
    }
  }

  public class Context : ObjectContextBase<TestDb> {
    public Context() { }
    public Context(TestDb db) : base(db) { }
  }

  public class EntityFrameworkTests : ObjectContextTests {
    public EntityFrameworkTests() {
      TestDb.File = Path.GetTempFileName();
      using var db = new TestDb();
      db.Database.ExecuteSqlCommand("CREATE TABLE Items (Id INTEGER PRIMARY KEY, Name TEXT);" +
        " CREATE TABLE Pairs (A INTEGER, B INTEGER, PRIMARY KEY (A, B))");
    }

    protected override IObjectContext Create() => new Context();

    [Fact]
    public void UsesAndDisposesTheHandedContext() {
      var db = new TestDb();
      using (var c = new Context(db)) {
        c.Add(new Item { Id = 1, Name = "a" });
        Assert.Single(db.Set<Item>().Local);
      }
      // Querying the TestDb after the context's disposal throws, showing the context disposed it.
      Assert.Throws<InvalidOperationException>(() => db.Set<Item>().Count());
    }

    [Fact]
    public void WrapsFailuresInObjectContextException() {
      using var c = Create();
      // A string id for an int key makes the lookup fail; the message must name the id.
      var e = Assert.Throws<ObjectContextException>(() => c.Find<Item>("x"));
      Assert.Equal("Error finding x", e.Message);
    }
  }
}
