// Stand-in for System.Data.Linq (LINQ to SQL over SQL CE) of the Windows Phone 7.1 SDK. The database
// file named by "Data Source=isostore:/..." is one JSON document: schema version and, per table
// ([Table] class name), its columns, next identity and rows (column name -> value). Each DataContext
// materialises its own entities from the rows (one object per key), queries run as LINQ to Objects
// over them, and SubmitChanges writes the whole file anew (temporary file, then move). As in SQL CE,
// a query or change fails while the table lacks a column the class maps.
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Data.Linq
{
    /// <summary>
    /// Entities are mapped by class and property names only: TableAttribute.Name and
    /// ColumnAttribute.Name, which LINQ to SQL honours, are ignored here, as are column attributes
    /// on fields. This enum has only FailOnFirstConflict, while the public one also has
    /// ContinueOnConflict.
    /// </summary>
    public enum ConflictMode
    {
        FailOnFirstConflict
    }

    /// <summary>
    /// Only OverwriteCurrentValues exists here, while the public enum also has KeepCurrentValues
    /// and KeepChanges. Refresh never reads its mode argument, so every refresh overwrites the
    /// entity's values with the stored row.
    /// </summary>
    public enum RefreshMode
    {
        OverwriteCurrentValues = 2
    }

    public sealed class ChangeSet
    {
        internal ChangeSet(IList<object> inserts, IList<object> updates, IList<object> deletes)
        {
            Inserts = inserts;
            Updates = updates;
            Deletes = deletes;
        }

        public IList<object> Inserts { get; private set; }
        public IList<object> Updates { get; private set; }
        public IList<object> Deletes { get; private set; }
    }

    /// <summary>
    /// The public Table&lt;TEntity&gt; also offers Attach, Context and GetOriginalEntityState,
    /// which this stub lacks.
    /// </summary>
    public sealed class Table<TEntity> : IQueryable<TEntity> where TEntity : class
    {
        private readonly DataContext context;
        private readonly IQueryable<TEntity> query;

        internal Table(DataContext context)
        {
            this.context = context;
            query = new EnumerableQuery<TEntity>(Rows());
        }

        private IEnumerable<TEntity> Rows()
        {
            foreach (object entity in context.Load(typeof(TEntity)))
            {
                yield return (TEntity)entity;
            }
        }

        public void InsertOnSubmit(TEntity entity)
        {
            context.Insert(entity);
        }

        public void InsertAllOnSubmit<TSubEntity>(IEnumerable<TSubEntity> entities) where TSubEntity : TEntity
        {
            foreach (TSubEntity entity in entities.ToList())
                context.Insert(entity);
        }

        public void DeleteOnSubmit(TEntity entity)
        {
            context.Delete(entity);
        }

        public void DeleteAllOnSubmit<TSubEntity>(IEnumerable<TSubEntity> entities) where TSubEntity : TEntity
        {
            foreach (TSubEntity entity in entities.ToList())
                context.Delete(entity);
        }

        public Type ElementType { get { return typeof(TEntity); } }
        public Expression Expression { get { return query.Expression; } }
        public IQueryProvider Provider { get { return query.Provider; } }

        public IEnumerator<TEntity> GetEnumerator()
        {
            return query.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class DataContext : IDisposable
    {
        private static readonly object fileGate = new object();
        private static readonly ConcurrentDictionary<Type, Column[]> mappings = new ConcurrentDictionary<Type, Column[]>();
        private readonly string file;
        private readonly List<Type> tables = new List<Type>();
        private readonly Dictionary<object, object[]> originals = new Dictionary<object, object[]>(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<string, object> identities = new Dictionary<string, object>();
        private readonly List<object> inserts = new List<object>();
        private readonly List<object> deletes = new List<object>();
        private bool disposed;

        public DataContext(string connectionString)
        {
            string source = connectionString.Split(';').Select(p => p.Trim()).First(p => p.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase)).Substring(12).Trim();
            file = source.StartsWith("isostore:", StringComparison.OrdinalIgnoreCase) ? IsolatedStorageFile.Map(source.Substring(9)) : source;
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(Table<>))
                {
                    tables.Add(field.FieldType.GetGenericArguments()[0]);
                    field.SetValue(this, Activator.CreateInstance(field.FieldType, BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this }, null));
                }
            }
        }

        public bool DatabaseExists()
        {
            return File.Exists(file);
        }

        public void CreateDatabase()
        {
            lock (fileGate)
            {
                if (DatabaseExists())
                    throw new InvalidOperationException("The database file already exists: " + file);
                var db = new Database();
                foreach (Type type in tables)
                    db.Tables[type.Name] = new DatabaseTable { Columns = Map(type).Select(c => c.Name).ToList() };
                Write(db);
            }
        }

        public ChangeSet GetChangeSet()
        {
            List<object> updates = originals.Keys.Where(e => !deletes.Contains(e) && !Map(e.GetType()).Select(c => c.Get(e)).SequenceEqual(originals[e])).ToList();
            return new ChangeSet(inserts.ToList(), updates, deletes.ToList());
        }

        public void SubmitChanges()
        {
            SubmitChanges(ConflictMode.FailOnFirstConflict);
        }

        /// <summary>
        /// The failureMode argument is ignored: all deletes, updates and inserts are applied in one
        /// pass, and the first failure throws before anything is written.
        /// </summary>
        public virtual void SubmitChanges(ConflictMode failureMode)
        {
            Check();
            lock (fileGate)
            {
                Database db = Read();
                ChangeSet changes = GetChangeSet();
                foreach (object entity in changes.Deletes)
                    TableOf(db, entity.GetType()).Rows.RemoveAt(Find(db, entity, true));
                foreach (object entity in changes.Updates)
                    TableOf(db, entity.GetType()).Rows[Find(db, entity, true)] = Row(entity, null, 0);
                var generated = new List<int>();
                foreach (object entity in changes.Inserts)
                {
                    DatabaseTable table = TableOf(db, entity.GetType());
                    Column identity = Map(entity.GetType()).FirstOrDefault(c => c.Generated);
                    Dictionary<string, JsonElement> row = Row(entity, identity, table.NextId);
                    if (identity != null)
                        generated.Add(table.NextId++);
                    Column[] keys = Map(entity.GetType()).Where(c => c.Key).ToArray();
                    if (table.Rows.Any(r => keys.All(k => r[k.Name].GetRawText() == row[k.Name].GetRawText())))
                        throw new InvalidOperationException("Cannot insert a duplicate key into table " + entity.GetType().Name + ".");
                    table.Rows.Add(row);
                }
                Write(db);
                foreach (object entity in changes.Deletes)
                {
                    identities.Remove(Key(entity.GetType(), originals[entity]));
                    originals.Remove(entity);
                }
                int next = 0;
                foreach (object entity in changes.Inserts)
                {
                    Column identity = Map(entity.GetType()).FirstOrDefault(c => c.Generated);
                    if (identity != null)
                        identity.Property.SetValue(entity, Convert.ChangeType(generated[next++], identity.Property.PropertyType));
                    Track(entity);
                }
                foreach (object entity in changes.Updates)
                    originals[entity] = Map(entity.GetType()).Select(c => c.Get(entity)).ToArray();
                inserts.Clear();
                deletes.Clear();
            }
        }

        public void Refresh(RefreshMode mode, params object[] entities)
        {
            Check();
            Database db;
            lock (fileGate)
                db = Read();
            foreach (object entity in entities)
            {
                if (!originals.ContainsKey(entity))
                    throw new InvalidOperationException("An object specified for refresh is not recognized.");
                Fill(entity, TableOf(db, entity.GetType()).Rows[Find(db, entity, false)]);
                originals[entity] = Map(entity.GetType()).Select(c => c.Get(entity)).ToArray();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            disposed = true;
        }

        internal List<object> Load(Type type)
        {
            Check();
            Database db;
            lock (fileGate)
                db = Read();
            var result = new List<object>();
            foreach (Dictionary<string, JsonElement> row in TableOf(db, type).Rows)
            {
                string key = type.Name + string.Concat(Map(type).Where(c => c.Key).Select(c => "\u001f" + row[c.Name].GetRawText()));
                object entity;
                if (!identities.TryGetValue(key, out entity))
                {
                    entity = Activator.CreateInstance(type, true);
                    Fill(entity, row);
                    Track(entity);
                }
                result.Add(entity);
            }
            return result;
        }

        internal void Insert(object entity)
        {
            if (originals.ContainsKey(entity))
                throw new InvalidOperationException("Cannot add an entity that already exists.");
            if (!inserts.Contains(entity))
                inserts.Add(entity);
        }

        internal void Delete(object entity)
        {
            if (inserts.Remove(entity))
                return;
            if (!originals.ContainsKey(entity))
                throw new InvalidOperationException("Cannot remove an entity that has not been attached.");
            if (!deletes.Contains(entity))
                deletes.Add(entity);
        }

        internal int SchemaVersion()
        {
            lock (fileGate)
                return Read().Version;
        }

        /// <summary>DatabaseSchemaUpdater.Execute: adds the columns (in existing rows null, or a NOT NULL column's DEFAULT), stamps the version.</summary>
        internal void UpdateSchema(int version, IEnumerable<KeyValuePair<Type, string>> columns)
        {
            lock (fileGate)
            {
                Database db = Read();
                foreach (KeyValuePair<Type, string> column in columns)
                {
                    DatabaseTable table = TableOf(db, column.Key, false);
                    if (table.Columns.Contains(column.Value))
                        throw new InvalidOperationException("The column name " + column.Value + " already exists in table " + column.Key.Name + ".");
                    table.Columns.Add(column.Value);
                    Column added = Map(column.Key).First(c => c.Name == column.Value);
                    Match fallback = Regex.Match(added.Attribute.DbType ?? "", @"\bDEFAULT\s+(\S+)", RegexOptions.IgnoreCase);
                    Type type = Nullable.GetUnderlyingType(added.Property.PropertyType) ?? added.Property.PropertyType;
                    object value = added.NotNull && fallback.Success ? Convert.ChangeType(fallback.Groups[1].Value, type, CultureInfo.InvariantCulture) : null;
                    foreach (Dictionary<string, JsonElement> row in table.Rows)
                        row[column.Value] = JsonSerializer.SerializeToElement<object>(value);
                }
                db.Version = version;
                Write(db);
            }
        }

        internal static bool IsColumn(Type type, string name)
        {
            return Map(type).Any(c => c.Name == name);
        }

        private void Check()
        {
            if (disposed)
                throw new ObjectDisposedException(GetType().Name, "DataContext accessed after Dispose.");
        }

        private void Track(object entity)
        {
            object[] values = Map(entity.GetType()).Select(c => c.Get(entity)).ToArray();
            originals[entity] = values;
            identities[Key(entity.GetType(), values)] = entity;
        }

        private static string Key(Type type, object[] values)
        {
            Column[] columns = Map(type);
            return type.Name + string.Concat(columns.Where(c => c.Key).Select(c => "\u001f" + JsonSerializer.Serialize(values[Array.IndexOf(columns, c)], c.Property.PropertyType)));
        }

        /// <summary>The row index of a tracked entity, by its loaded key; with check, the row must still hold the loaded values.</summary>
        private int Find(Database db, object entity, bool check)
        {
            Column[] columns = Map(entity.GetType());
            object[] loaded = originals[entity];
            List<Dictionary<string, JsonElement>> rows = TableOf(db, entity.GetType()).Rows;
            for (int i = 0; i < rows.Count; i++)
            {
                if (columns.Where(c => c.Key).All(c => Equals(Value(rows[i], c), loaded[Array.IndexOf(columns, c)])))
                {
                    if (check && columns.Any(c => rows[i].ContainsKey(c.Name) && !Equals(Value(rows[i], c), loaded[Array.IndexOf(columns, c)])))
                        break;
                    return i;
                }
            }
            // At this point LINQ to SQL throws ChangeConflictException and compares only columns
            // whose UpdateCheck allows it. This stub throws InvalidOperationException instead, and
            // it compares every mapped column the stored row holds.
            throw new InvalidOperationException("Row not found or changed.");
        }

        private static object Value(Dictionary<string, JsonElement> row, Column column)
        {
            object value = row[column.Name].Deserialize(column.Property.PropertyType);
            if (value == null && column.Property.PropertyType.IsValueType && Nullable.GetUnderlyingType(column.Property.PropertyType) == null)
                throw new InvalidOperationException("The null value cannot be assigned to a member with type " + column.Property.PropertyType + " (" + column.Name + ").");
            return value;
        }

        private static void Fill(object entity, Dictionary<string, JsonElement> row)
        {
            foreach (Column column in Map(entity.GetType()).Where(c => row.ContainsKey(c.Name)))
                column.Property.SetValue(entity, Value(row, column));
        }

        private static Dictionary<string, JsonElement> Row(object entity, Column identity, int id)
        {
            var row = new Dictionary<string, JsonElement>();
            foreach (Column column in Map(entity.GetType()))
            {
                object value = column == identity ? Convert.ChangeType(id, column.Property.PropertyType) : column.Get(entity);
                if (value == null && column.NotNull)
                    throw new InvalidOperationException("The column " + column.Name + " of table " + entity.GetType().Name + " cannot contain null values.");
                row[column.Name] = JsonSerializer.SerializeToElement(value, column.Property.PropertyType);
            }
            return row;
        }

        private static DatabaseTable TableOf(Database db, Type type, bool mapped = true)
        {
            DatabaseTable table;
            if (!db.Tables.TryGetValue(type.Name, out table))
                throw new InvalidOperationException("The table " + type.Name + " does not exist in the database.");
            Column missing = mapped ? Map(type).FirstOrDefault(c => !table.Columns.Contains(c.Name)) : null;
            if (missing != null)
                throw new InvalidOperationException("The column name is not valid. [ Node name (if any) = t0,Column name = " + missing.Name + " ]");
            return table;
        }

        private Database Read()
        {
            if (!File.Exists(file))
                throw new InvalidOperationException("The database file cannot be found. [ Data Source = " + file + " ]");
            return JsonSerializer.Deserialize<Database>(File.ReadAllBytes(file));
        }

        private void Write(Database db)
        {
            File.WriteAllBytes(file + ".tmp", JsonSerializer.SerializeToUtf8Bytes(db, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(file + ".tmp", file, true);
        }

        private static Column[] Map(Type type)
        {
            return mappings.GetOrAdd(type, t => t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(p => new Column(p, p.GetCustomAttribute<ColumnAttribute>()))
                .Where(c => c.Attribute != null).ToArray());
        }

        private sealed class Column
        {
            internal Column(PropertyInfo property, ColumnAttribute attribute)
            {
                Property = property;
                Attribute = attribute;
            }

            internal readonly PropertyInfo Property;
            internal readonly ColumnAttribute Attribute;
            internal string Name { get { return Property.Name; } }
            internal bool Key { get { return Attribute.IsPrimaryKey; } }
            internal bool Generated { get { return Attribute.IsDbGenerated; } }
            internal bool NotNull { get { return !Attribute.CanBeNull; } }

            internal object Get(object entity)
            {
                return Property.GetValue(entity);
            }
        }

        private sealed class Database
        {
            public int Version { get; set; }
            public Dictionary<string, DatabaseTable> Tables { get; set; } = new Dictionary<string, DatabaseTable>();
        }

        private sealed class DatabaseTable
        {
            public List<string> Columns { get; set; } = new List<string>();
            public int NextId { get; set; } = 1;
            public List<Dictionary<string, JsonElement>> Rows { get; set; } = new List<Dictionary<string, JsonElement>>();
        }
    }
}
