/*
 * Runs the shared tests against NHibernate on a SQLite temporary file. The constructor maps Item
 * and Pair in code, creates their tables and builds one session factory per test. The session
 * context class is set to call so that each Create can bind a newly opened session before handing
 * the factory to a Context.
 */
using System.IO;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Context;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Mapping.ByCode;
using NHibernate.Tool.hbm2ddl;

namespace com.prilaria.ObjectContexts.NHibernate {
  public class Context : ObjectContextBase {
    public Context(ISessionFactory factory) : base(factory) { }
  }

  public class NHibernateTests : ObjectContextTests {
    private readonly ISessionFactory factory;

    public NHibernateTests() {
      var cfg = new Configuration().DataBaseIntegration(db => {
        db.Driver<SQLite20Driver>();
        db.Dialect<SQLiteDialect>();
        db.ConnectionString = "Data Source=" + Path.GetTempFileName();
      });
      cfg.SetProperty(Environment.CurrentSessionContextClass, "call");
      var mapper = new ModelMapper();
      mapper.Class<Item>(m => { m.Id(i => i.Id); m.Property(i => i.Name); });
      mapper.Class<Pair>(m => m.ComposedId(k => { k.Property(p => p.A); k.Property(p => p.B); }));
      cfg.AddMapping(mapper.CompileMappingForAllExplicitlyAddedEntities());
      // Create(false, true) runs the DDL against the database without printing the script.
      new SchemaExport(cfg).Create(false, true);
      factory = cfg.BuildSessionFactory();
    }

    // The constructor takes the factory's current session, so each context gets a new one bound.
    protected override IObjectContext Create() {
      CurrentSessionContext.Bind(factory.OpenSession());
      return new Context(factory);
    }
  }
}
