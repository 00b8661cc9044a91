using System;
using System.Linq;
using System.Linq.Expressions;

namespace com.prilaria.ObjectContexts {
  /// <summary>
  /// One unit of work over a database; nothing is stored until Commit.
  /// </summary>
  public interface IObjectContext : IDisposable {
    IQueryable<T> All<T>() where T : class;
    T Find<T>(params object[] ids) where T : class;
    IQueryable<T> Find<T>(Expression<Func<T, bool>> predicate) where T : class;
    void Update<T>(T obj) where T : class;
    void Add<T>(T obj) where T : class;
    void Delete<T>(T obj) where T : class;
    void Delete<T>(params object[] ids) where T : class;
    void Delete<T>(Expression<Func<T, bool>> predicate) where T : class;
    void Commit();
  }
}
