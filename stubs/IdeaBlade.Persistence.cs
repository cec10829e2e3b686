// Stand-in for IdeaBlade.Persistence (DevForce Classic), which no registry serves: a small working
// persistence manager with only the members that the program calls. It keeps the entity cache in
// memory and hands storage to PostgreSQL through Npgsql. Mapping: the type's name is the table, its
// public read-write properties are the columns, the key is marked [Key]; names are not quoted.
using Npgsql;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace IdeaBlade.Persistence
{
    /// <summary>
    /// Entities carry their manager and, once loaded or saved, a snapshot of their column values,
    /// and RowState comes from comparing the current values with that snapshot. GetEntities fills
    /// the cache through Fetch when the strategy or a first query of the type calls for it.
    /// SaveChanges writes added and modified entities in one transaction and refreshes their
    /// snapshots only after the commit. Checkpoints are a stack of value snapshots that
    /// RollbackCheckpoint pops. New entities hold negative temporary keys from a shared counter
    /// until an insert returns the row's key.
    /// </summary>
    public enum QueryStrategy
    {
        Normal,
        CacheOnly,
        DataSourceThenCache
    }

    public enum DataSourceKeyStatus
    {
        Ok,
        Unavailable
    }

    public enum SaveOperation
    {
        Normal,
        Failed
    }

    public delegate object ServerRpcPersistenceDelegate(PersistenceManager pm, params object[] args);

    public class PersistenceServerException : Exception
    {
        public PersistenceServerException(string message, Exception inner) : base(message, inner) { }
    }

    public class PersistenceManagerSaveException : Exception
    {
        public PersistenceManagerSaveException(SaveResult saveResult) : base(saveResult.Exception.Message, saveResult.Exception)
        {
            SaveResult = saveResult;
        }

        public SaveResult SaveResult { get; }
    }

    public class SaveResult
    {
        public SaveOperation SaveOperation { get; set; }
        public Exception Exception { get; set; }
    }

    public class InvokeServerMethodCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly object _result;

        public InvokeServerMethodCompletedEventArgs(object result, Exception error, object userState) : base(error, false, userState)
        {
            _result = result;
        }

        public object Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return _result;
            }
        }
    }

    public class PrimaryKey
    {
        public PrimaryKey(Type entityType, object value)
        {
            EntityType = entityType;
            Value = value;
        }

        public Type EntityType { get; }
        public object Value { get; }

        public override bool Equals(object obj)
        {
            return obj is PrimaryKey other && other.EntityType == EntityType && Equals(other.Value, Value);
        }

        public override int GetHashCode()
        {
            return EntityType.GetHashCode() ^ (Value?.GetHashCode() ?? 0);
        }

        public override string ToString()
        {
            return $"{EntityType.Name}: {Value}";
        }
    }

    public abstract class Entity
    {
        private static long _tempKey;
        internal PersistenceManager Manager;
        internal object[] Original;

        protected Entity()
        {
            Mapping.Key(GetType())?.SetValue(this, Interlocked.Decrement(ref _tempKey));
        }

        public DataRowState RowState
        {
            get
            {
                if (Manager == null) return DataRowState.Detached;
                if (Original == null) return DataRowState.Added;
                return Original.SequenceEqual(Values()) ? DataRowState.Unchanged : DataRowState.Modified;
            }
        }

        public PrimaryKey PrimaryKey
        {
            get { return new PrimaryKey(GetType(), Mapping.Key(GetType())?.GetValue(this)); }
        }

        /// <summary>
        /// Always false in this stub, whereas in DevForce Classic the null entity that a lookup
        /// returns when nothing is found answers true.
        /// </summary>
        public bool IsNullEntity
        {
            get { return false; }
        }

        internal object[] Values()
        {
            return Mapping.Columns(GetType()).Select(p => p.GetValue(this)).ToArray();
        }

        internal void SetValues(object[] values)
        {
            PropertyInfo[] columns = Mapping.Columns(GetType());
            for (int i = 0; i < columns.Length; i++) columns[i].SetValue(this, values[i]);
        }
    }

    public class EntityList<T> : List<T> where T : Entity
    {
        public EntityList() { }

        public EntityList(IEnumerable<T> items) : base(items) { }
    }

    public class EntityRelation
    {
        public Type ParentType { get; private set; }
        public Type ChildType { get; private set; }

        /// <summary>
        /// Reads the relations from the loaded entity types: a child holds a property named like a
        /// parent's key.
        /// </summary>
        public static IList<EntityRelation> GetEntityRelations()
        {
            string stubs = typeof(Entity).Assembly.GetName().Name;
            List<Type> types = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == stubs))
                .SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(Entity)) && !t.IsAbstract).ToList();
            return (from parent in types
                    let key = Mapping.Key(parent)
                    from child in types
                    where key != null && child != parent && child.GetProperty(key.Name) != null
                    select new EntityRelation { ParentType = parent, ChildType = child }).ToList();
        }
    }

    public class SaveOptions
    {
        public IList<Type> PersistenceOrder { get; set; } = new List<Type>();

        public IList<Type> GetDefaultPersistenceOrder(PersistenceManager pm)
        {
            return pm.Cache.Select(e => e.GetType()).Distinct().ToList();
        }
    }

    internal static class Mapping
    {
        internal static PropertyInfo[] Columns(Type type)
        {
            return type.GetProperties().Where(p => p.GetSetMethod() != null && p.GetGetMethod() != null).ToArray();
        }

        internal static PropertyInfo Key(Type type)
        {
            return Columns(type).FirstOrDefault(p => p.IsDefined(typeof(KeyAttribute)));
        }
    }

    public class PersistenceManager
    {
        private readonly string _dataSourceKey;
        private readonly HashSet<Type> _queried = new HashSet<Type>();
        private readonly Stack<Dictionary<Entity, object[]>> _checkpoints = new Stack<Dictionary<Entity, object[]>>();
        internal List<Entity> Cache = new List<Entity>();

        public PersistenceManager(string dataSourceKey = "default")
        {
            _dataSourceKey = dataSourceKey;
        }

        public event EventHandler<InvokeServerMethodCompletedEventArgs> InvokeServerMethodCompleted;

        public bool IsConnected { get; private set; }

        public SaveOptions DefaultSaveOptions { get; } = new SaveOptions();

        public bool IsCheckpointing
        {
            get { return _checkpoints.Count > 0; }
        }

        public void Connect()
        {
            Open().Dispose();
        }

        public DataSourceKeyStatus CheckDataSourceKey(string key)
        {
            try
            {
                using (NpgsqlConnection conn = new NpgsqlConnection(ConfigurationManager.ConnectionStrings[key].ConnectionString))
                {
                    conn.Open();
                    return DataSourceKeyStatus.Ok;
                }
            }
            catch (Exception)
            {
                return DataSourceKeyStatus.Unavailable;
            }
        }

        private NpgsqlConnection Open()
        {
            NpgsqlConnection conn = null;
            try
            {
                conn = new NpgsqlConnection(ConfigurationManager.ConnectionStrings[_dataSourceKey]?.ConnectionString);
                conn.Open();
                IsConnected = true;
                return conn;
            }
            catch (Exception ex)
            {
                conn?.Dispose();
                IsConnected = false;
                throw new PersistenceServerException($"The data source '{_dataSourceKey}' cannot be reached: {ex.Message}", ex);
            }
        }

        public EntityList<T> GetEntities<T>(QueryStrategy strategy) where T : Entity
        {
            if (strategy == QueryStrategy.DataSourceThenCache || (strategy == QueryStrategy.Normal && !_queried.Contains(typeof(T))))
            {
                try
                {
                    Fetch(typeof(T));
                    _queried.Add(typeof(T));
                }
                catch (PersistenceServerException)
                {
                    // The data source can't be reached: the cache answers.
                }
            }
            return new EntityList<T>(Cache.OfType<T>());
        }

        private void Fetch(Type type)
        {
            PropertyInfo[] columns = Mapping.Columns(type);
            PropertyInfo key = Mapping.Key(type);
            using (NpgsqlConnection conn = Open())
            using (NpgsqlCommand cmd = new NpgsqlCommand($"SELECT {string.Join(", ", columns.Select(c => c.Name))} FROM {type.Name}", conn))
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    object[] values = columns.Select((c, i) => reader.IsDBNull(i) ? null
                        : Convert.ChangeType(reader.GetValue(i), Nullable.GetUnderlyingType(c.PropertyType) ?? c.PropertyType)).ToArray();
                    object keyValue = values[Array.IndexOf(columns, key)];
                    Entity entity = Cache.FirstOrDefault(e => e.GetType() == type && Equals(key.GetValue(e), keyValue));
                    if (entity == null)
                    {
                        entity = (Entity)Activator.CreateInstance(type);
                        entity.Manager = this;
                        Cache.Add(entity);
                    }
                    else if (entity.RowState != DataRowState.Unchanged)
                    {
                        continue;
                    }
                    entity.SetValues(values);
                    entity.Original = values;
                }
            }
        }

        public void AddEntity(Entity entity)
        {
            entity.Manager = this;
            entity.Original = null;
            Cache.Add(entity);
        }

        public void RemoveEntities(IEnumerable<Entity> entities)
        {
            foreach (Entity entity in entities.ToList())
            {
                entity.Manager = null;
                Cache.Remove(entity);
            }
        }

        public SaveResult SaveChanges()
        {
            return SaveChanges(Cache);
        }

        /// <summary>
        /// Inserts and updates the pending entities in PersistenceOrder, other types after, in one
        /// transaction. On a failure nothing is kept and the changes stay pending.
        /// </summary>
        public SaveResult SaveChanges(IEnumerable<Entity> entities)
        {
            IList<Type> order = DefaultSaveOptions.PersistenceOrder;
            List<Entity> pending = entities.Where(e => e.Manager == this && (e.RowState == DataRowState.Added || e.RowState == DataRowState.Modified))
                .Distinct().OrderBy(e => order.Contains(e.GetType()) ? order.IndexOf(e.GetType()) : int.MaxValue).ToList();
            List<Action> undo = new List<Action>();
            try
            {
                using (NpgsqlConnection conn = Open())
                using (NpgsqlTransaction tx = conn.BeginTransaction())
                {
                    foreach (Entity entity in pending)
                    {
                        Save(entity, conn, tx, undo);
                    }
                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                undo.Reverse();
                undo.ForEach(u => u());
                throw new PersistenceManagerSaveException(new SaveResult { SaveOperation = SaveOperation.Failed, Exception = ex });
            }
            pending.ForEach(e => e.Original = e.Values());
            return new SaveResult { SaveOperation = SaveOperation.Normal };
        }

        private void Save(Entity entity, NpgsqlConnection conn, NpgsqlTransaction tx, List<Action> undo)
        {
            Type type = entity.GetType();
            PropertyInfo key = Mapping.Key(type);
            long keyValue = Convert.ToInt64(key.GetValue(entity));
            bool insert = entity.RowState == DataRowState.Added;
            // A new entity's temporary negative key is left to the database.
            List<PropertyInfo> columns = Mapping.Columns(type).Where(c => c != key || (insert && keyValue > 0)).ToList();
            string sql = insert
                ? $"INSERT INTO {type.Name} ({string.Join(", ", columns.Select(c => c.Name))}) VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))}) RETURNING {key.Name}"
                : $"UPDATE {type.Name} SET {string.Join(", ", columns.Select((c, i) => c.Name + " = @p" + i))} WHERE {key.Name} = @key";
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn, tx))
            {
                for (int i = 0; i < columns.Count; i++)
                {
                    cmd.Parameters.AddWithValue("p" + i, columns[i].GetValue(entity) ?? DBNull.Value);
                }
                cmd.Parameters.AddWithValue("key", keyValue);
                object newKey = cmd.ExecuteScalar();
                if (!insert || keyValue > 0) return;
                // The row's key replaces the temporary one, in the entity and in the entities that
                // hold it under the key's name.
                foreach (Entity holder in Cache.Where(e => Equals(e.GetType().GetProperty(key.Name)?.GetValue(e), keyValue)).ToList())
                {
                    PropertyInfo property = holder.GetType().GetProperty(key.Name);
                    property.SetValue(holder, newKey);
                    undo.Add(() => property.SetValue(holder, keyValue));
                }
            }
        }

        public void RejectChanges()
        {
            foreach (Entity entity in Cache.ToList())
            {
                if (entity.RowState == DataRowState.Added)
                {
                    RemoveEntities(new[] { entity });
                }
                else if (entity.RowState == DataRowState.Modified)
                {
                    entity.SetValues(entity.Original);
                }
            }
        }

        public void BeginCheckpoint()
        {
            _checkpoints.Push(Cache.ToDictionary(e => e, e => e.Values()));
        }

        public void RollbackCheckpoint()
        {
            Dictionary<Entity, object[]> checkpoint = _checkpoints.Pop();
            RemoveEntities(Cache.Where(e => !checkpoint.ContainsKey(e)));
            foreach (KeyValuePair<Entity, object[]> item in checkpoint)
            {
                item.Key.SetValues(item.Value);
                item.Key.Manager = this;
            }
            Cache = checkpoint.Keys.ToList();
        }

        /// <summary>
        /// Runs the method as on a server: against a new manager on the same data source key.
        /// </summary>
        public object InvokeServerMethod(ServerRpcPersistenceDelegate method, params object[] args)
        {
            return method(new PersistenceManager(_dataSourceKey), args);
        }

        /// <summary>
        /// Runs the method on a worker thread and raises InvokeServerMethodCompleted on the
        /// caller's SynchronizationContext.
        /// </summary>
        public void InvokeServerMethodAsync(ServerRpcPersistenceDelegate method, object userState, params object[] args)
        {
            AsyncOperation operation = AsyncOperationManager.CreateOperation(userState);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                object result = null;
                Exception error = null;
                try
                {
                    result = InvokeServerMethod(method, args);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                operation.PostOperationCompleted(s => InvokeServerMethodCompleted?.Invoke(this, new InvokeServerMethodCompletedEventArgs(result, error, userState)), null);
            });
        }
    }
}
