/*
 * Wraps the factory's current NHibernate session and exposes generic query, lookup, add, update
 * and delete operations over it. Each data method first begins a transaction if none is active, so
 * changes build up in one transaction until Commit is called. Lookups take either one id or
 * several values that form a composite key.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Type;

namespace com.prilaria.ObjectContexts.NHibernate {
  public abstract class ObjectContextBase : IObjectContext, IDisposable {

    private ISession Session { get; set; }

    public Boolean Disposed { get; private set; }

    public ObjectContextBase(ISessionFactory factory) {
      Session = factory.GetCurrentSession();
      Disposed = false;
    }

    public IQueryable<T> All<T>() where T : class {
      if (!Session.Transaction.IsActive)
        Session.BeginTransaction();
      return Session.Query<T>();
    }

    public T Find<T>(params object[] ids) where T : class {
      if (!Session.Transaction.IsActive)
        Session.BeginTransaction();
      // One id is passed as-is; several ids fill the composite key's class, in the key's mapped order.
      return Session.Get<T>(ids != null && ids.Length == 1 ? ids[0] : CompositeId<T>(ids));
    }

    public IQueryable<T> Find<T>(Expression<Func<T, bool>> predicate) where T : class {
      if (!Session.Transaction.IsActive)
        Session.BeginTransaction();
      return Session.Query<T>().Where<T>(predicate);
    }

    public void Update<T>(T obj) where T : class {
      if (!Session.Transaction.IsActive)
        Session.BeginTransaction();
      // Merge copies the object's state onto the session's persistent instance, so the passed
      // object itself stays detached.
      Session.Merge(obj);
    }

    public void Add<T>(T obj) where T : class {
      if (!Session.Transaction.IsActive)
        Session.BeginTransaction();
      Session.Save(obj);
    }

    public void Delete<T>(T obj) where T : class {
      if (!Session.Transaction.IsActive)
        Session.BeginTransaction();
      Session.Delete(obj);
    }

    public void Delete<T>(params object[] ids) where T : class {
      if (!Session.Transaction.IsActive)
        Session.BeginTransaction();
      // Get returns null when no row matches, so deleting a missing id does nothing.
      var obj = Session.Get<T>(ids != null && ids.Length == 1 ? ids[0] : CompositeId<T>(ids));
      if (obj != null)
        Session.Delete(obj);        
    }

    public void Delete<T>(Expression<Func<T, bool>> predicate) where T : class {
      if (!Session.Transaction.IsActive)
        Session.BeginTransaction();
      // Each match is loaded through the query and deleted one by one.
      foreach (var obj in Find<T>(predicate))
        Session.Delete(obj);
    }

    /// <summary>
    /// Builds a key object from its mapped component type. For example, ids ("A", 5) fill a
    /// two-part key's properties in mapped order. The cast fails when the entity's identifier is
    /// not a component.
    /// </summary>
    private object CompositeId<T>(object[] ids) where T : class {
      var type = (IAbstractComponentType)Session.SessionFactory.GetClassMetadata(typeof(T)).IdentifierType;
      // Passing true allows a non-public parameterless constructor.
      var id = Activator.CreateInstance(type.ReturnedClass, true);
      type.SetPropertyValues(id, ids);
      return id;
    }

    public void Commit() {
      if (Session.Transaction.IsActive)
        Session.Transaction.Commit();
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected void Dispose(Boolean disposing) {
      // The flag ensures that repeated Dispose calls dispose the session only once.
      if (!Disposed) {
        Session.Dispose();
        Disposed = true;
      }
    }


  }
}
