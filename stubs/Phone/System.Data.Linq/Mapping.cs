// Stand-in for System.Data.Linq.Mapping of the Windows Phone 7.1 SDK: the attributes that map an
// entity class to a table ([Table]) and its properties to columns ([Column]).
namespace System.Data.Linq.Mapping
{
    public enum AutoSync
    {
        OnInsert = 3
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ColumnAttribute : Attribute
    {
        public ColumnAttribute()
        {
            CanBeNull = true;
        }

        public string DbType { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsDbGenerated { get; set; }
        public bool CanBeNull { get; set; }
        public AutoSync AutoSync { get; set; }
    }
}
