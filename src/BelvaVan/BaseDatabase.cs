/*
 * Wraps a SQLite connection with generic list, lookup, save, delete and count helpers for any
 * table whose rows carry an integer Id. Each helper takes one lock object shared by every
 * instance, so calls from all derived databases run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SQLite;

namespace BelvaVan
{
    public class BaseDatabase : SQLiteConnection
    {
        protected static string dbLocation;
        protected static Object locker = new Object();

        public BaseDatabase(string dbfile) : base(dbfile, true)
        {
            // The field is static, so each new instance replaces the path stored by the one
            // before.
            dbLocation = dbfile;
        }

        public IEnumerable<T> GetElements<T>() where T : IHasId, new()
        {
            lock (locker)
            {
                // ToList runs the query while the lock is still held.
                return (from i in Table<T>() select i).ToList();
            }
        }

        public T GetElement<T>(int id) where T : IHasId, new()
        {
            lock (locker)
            {
                return Table<T>().FirstOrDefault(x => x.Id == id);
            }
        }

        public int SaveElement<T>(T item) where T : IHasId
        {
            lock (locker)
            {
                // Zero and positive Ids are updated in place; only a negative Id leads to an
                // insert.
                if (item.Id >= 0)
                {
                    Update(item);
                    return item.Id;
                }
                else
                    return Insert(item);
            }
        }

        public int DeleteElement<T>(int id) where T : IHasId, new()
        {
            lock (locker)
            {
                return Delete<T>(id);
            }
        }

        public int Count<T>() where T : IHasId, new()
        {
            lock (locker)
            {
                return (from i in Table<T>() select i).Count();
            }
        }

    }
}
