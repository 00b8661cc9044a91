/*
 * Defines the behaviour every IObjectContext implementation must show, as xUnit tests that a
 * subclass runs by supplying Create. Each test stores data through one context and checks it
 * through others, so a change counts only once committed. Store and Names each open, use and
 * dispose their own context. Item has a single id and Pair a two-part key, which covers lookups
 * and deletes by composite id.
 */
using System;
using System.Linq;
using Xunit;

namespace com.prilaria.ObjectContexts {
  public class Item {
    public virtual int Id { get; set; }
    public virtual String Name { get; set; }
  }

  // An entity with a two-part key, A then B; NHibernate compares such keys by Equals.
  public class Pair {
    public virtual int A { get; set; }
    public virtual int B { get; set; }
    public override bool Equals(object o) => o is Pair p && p.A == A && p.B == B;
    public override int GetHashCode() => A * 31 + B;
  }

  // What every IObjectContext does; each test starts on a new, empty database.
  public abstract class ObjectContextTests {
    protected abstract IObjectContext Create();

    private void Store<T>(params T[] objs) where T : class {
      using var c = Create();
      foreach (var obj in objs)
        c.Add(obj);
      c.Commit();
    }

    /// <summary>
    /// Numbers items from 1 in the given order: Items("a", "b") gives ids 1 and 2.
    /// </summary>
    private static Item[] Items(params String[] names) =>
      names.Select((name, i) => new Item { Id = i + 1, Name = name }).ToArray();

    // The names of all stored items, read through a new context.
    private String Names() {
      using var c = Create();
      // Ordering by id keeps the joined string stable, such as "a,b"; with no items it is empty.
      return String.Join(",", c.All<Item>().OrderBy(i => i.Id).Select(i => i.Name));
    }

    [Fact]
    public void AddStoresOnlyOnCommit() {
      // Disposing without Commit must drop the added item, so Names reads empty.
      using (var c = Create())
        c.Add(Items("a")[0]);
      Assert.Equal("", Names());
      Store(Items("a"));
      Assert.Equal("a", Names());
    }

    [Fact]
    public void FindsByIdAndByPredicate() {
      Store(Items("a", "b"));
      using var c = Create();
      Assert.Equal("b", c.Find<Item>(2).Name);
      Assert.Null(c.Find<Item>(3));
      Assert.Equal(1, c.Find<Item>(i => i.Name == "a").Single().Id);
    }

    [Fact]
    public void UpdatesDetachedObject() {
      Store(Items("a"));
      using (var c = Create()) {
        // A new object with id 1, never loaded by this context, replaces the stored row's name.
        c.Update(Items("b")[0]);
        c.Commit();
      }
      Assert.Equal("b", Names());
    }

    [Fact]
    public void DeletesByObject() {
      Store(Items("a", "b"));
      using (var c = Create()) {
        c.Delete(c.Find<Item>(1));
        c.Commit();
      }
      Assert.Equal("b", Names());
    }

    [Fact]
    public void DeletesByIdIgnoringMissingId() {
      Store(Items("a", "b"));
      using (var c = Create()) {
        c.Delete<Item>(1);
        // Id 9 does not exist, and deleting it must not fail.
        c.Delete<Item>(9);
        c.Commit();
      }
      Assert.Equal("b", Names());
    }

    [Fact]
    public void DeletesByPredicateAllMatchesOrNone() {
      // The two items named b get ids 2 and 3; both go, leaving only a.
      Store(Items("a", "b", "b"));
      using (var c = Create()) {
        c.Delete<Item>(i => i.Name == "b");
        c.Delete<Item>(i => i.Name == "z");
        c.Commit();
      }
      Assert.Equal("a", Names());
    }

    [Fact]
    public void FindsAndDeletesByCompositeKey() {
      Store(new Pair { A = 1, B = 2 }, new Pair { A = 2, B = 1 }, new Pair { A = 3, B = 8 });
      using (var c = Create()) {
        Assert.Equal(1, c.Find<Pair>(1, 2).A);
        // Ids go in key order, A then B, so this removes (2,1) and not (1,2).
        c.Delete<Pair>(2, 1);
        c.Commit();
      }
      using var d = Create();
      Assert.Equal(new[] { 1, 3 }, d.All<Pair>().OrderBy(p => p.A).Select(p => p.A));
    }

    [Fact]
    public void DisposeReleasesTheSessionOnce() {
      var c = Create();
      c.Dispose();
      // A second Dispose must not throw; only use after disposal does.
      c.Dispose();
      Assert.ThrowsAny<Exception>(() => c.Find<Item>(1));
    }
  }
}
