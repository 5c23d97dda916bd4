// Stand-in for Microsoft.Phone.Data.Linq of the Windows Phone 7.1 SDK: DatabaseSchemaUpdater over a
// System.Data.Linq.DataContext; the schema version and added columns are kept in the database file.
using System;
using System.Collections.Generic;
using System.Data.Linq;

namespace Microsoft.Phone.Data.Linq
{
    public static class Extensions
    {
        public static DatabaseSchemaUpdater CreateDatabaseSchemaUpdater(this DataContext dataContext)
        {
            return new DatabaseSchemaUpdater(dataContext);
        }
    }

    /// <summary>
    /// Only AddColumn is offered here; the SDK's updater also has AddTable, AddIndex and
    /// AddAssociation.
    /// </summary>
    public sealed class DatabaseSchemaUpdater
    {
        private readonly DataContext context;
        private readonly List<KeyValuePair<Type, string>> columns = new List<KeyValuePair<Type, string>>();

        internal DatabaseSchemaUpdater(DataContext context)
        {
            this.context = context;
            DatabaseSchemaVersion = context.SchemaVersion();
        }

        public int DatabaseSchemaVersion { get; set; }

        public void AddColumn<T>(string columnPropertyName)
        {
            if (!DataContext.IsColumn(typeof(T), columnPropertyName))
                throw new ArgumentException(columnPropertyName + " is not a mapped column of " + typeof(T).Name + ".");
            columns.Add(new KeyValuePair<Type, string>(typeof(T), columnPropertyName));
        }

        public void Execute()
        {
            context.UpdateSchema(DatabaseSchemaVersion, columns);
            columns.Clear();
        }
    }
}
