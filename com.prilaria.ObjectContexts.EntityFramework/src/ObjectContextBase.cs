/*
 * Wraps an Entity Framework DbContext of type C behind IObjectContext, giving generic query, find,
 * add, update and delete operations over its entity sets. Reads and deletes catch any exception
 * and rethrow it as ObjectContextException with the original as inner exception, while Update, Add
 * and Commit let errors pass through unwrapped. Changes are only staged in the context's change
 * tracker until Commit saves them. Dispose releases the wrapped context once, guarded by the
 * Disposed flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace com.prilaria.ObjectContexts.EntityFramework
{
    /// <summary>
    /// Abstract base class for Entity Framework, implementing the IObjectContext interface.
    /// </summary>
    public abstract class ObjectContextBase<C> : IObjectContext
        where C : DbContext, new()
    {
        /// <summary>
        /// Owned by this object in both constructors and disposed by Dispose, including an injected
        /// context.
        /// </summary>
        private C Context { get; set; }
        public bool Disposed { get; private set; }

        /// <summary>
        /// implements the default constructor
        /// </summary>
        public ObjectContextBase()
        {
            Context = new C();
            Disposed = false;
        }

        /// <summary>
        /// implements the constructor injecting a context
        /// </summary>
        public ObjectContextBase(C context)
        {
            Context = context;
            Disposed = false;
        }

        /// <summary>
        /// The set is returned unexecuted, so errors from running the query surface when the caller
        /// enumerates it, outside this try.
        /// </summary>
        public IQueryable<T> All<T>() where T : class
        {
            try
            { return Context.Set<T>(); }
            catch (Exception ex)
            { throw new ObjectContextException("Error retrieving all objects", ex); }
        }

        /// <summary>
        /// Key values must be given in the entity's key order; DbSet.Find checks tracked entities
        /// before querying the database and returns null when none match.
        /// </summary>
        public T Find<T>(params object[] ids) where T : class
        {
            try
            { return Context.Set<T>().Find(ids); }
            catch (Exception ex)
            { throw new ObjectContextException("Error finding " + String.Join(", ", ids), ex); }
        }

        public IQueryable<T> Find<T>(Expression<Func<T, bool>> predicate) where T : class
        {
            try
            { return Context.Set<T>().Where(predicate); }
            catch (Exception ex)
            { throw new ObjectContextException("Error finding specific instances", ex); }
        }

        public void Update<T>(T obj) where T : class
        {
            // Attaching and then marking Modified makes SaveChanges update every property of the
            // row without loading it first.
            Context.Set<T>().Attach(obj);
            Context.Entry(obj).State = EntityState.Modified;
        }

        public void Add<T>(T obj) where T : class
        {
            Context.Set<T>().Add(obj);
        }

        public void Delete<T>(T obj) where T : class
        {
            try
            { Context.Set<T>().Remove(obj); }
            catch (Exception ex)
            { throw new ObjectContextException("Error removing object", ex); }
        }

        public void Delete<T>(params object[] ids) where T : class
        {
            try
            {
                T obj = Context.Set<T>().Find(ids);
                // A key with no matching entity is skipped without error.
                if (obj != null)
                    Context.Set<T>().Remove(obj);
            }
            catch (Exception ex)
            { throw new ObjectContextException("Error removing object(s)", ex); }
        }

        public void Delete<T>(Expression<Func<T, bool>> predicate) where T : class
        {
            try
            {
                // The query runs when enumerated, and each matching entity is marked for removal.
                IEnumerable<T> records = Context.Set<T>().Where(predicate);
                foreach (T record in records)
                {
                    Context.Set<T>().Remove(record);
                }
            }
            catch (Exception ex)
            { throw new ObjectContextException("Error removing object(s)", ex); }
        }

        public void Commit()
        {
            // Sends all staged adds, updates and removals to the database.
            Context.SaveChanges();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing after the first.
            if (!Disposed)
            {
                Context.Dispose();
                Disposed = true;
            }
        }
    }
}
