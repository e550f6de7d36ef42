using System.Collections.ObjectModel;
using System.Data.Common;

namespace ElteLix.Library
{
    /// <summary> The adapters that DataLayer fills or updates in one pass, in order. </summary>
    public class DbDataAdapterCollection : ReadOnlyCollection<DbDataAdapter>
    {
        public DbDataAdapterCollection(DbDataAdapter[] dataAdapters)
            : base(dataAdapters)
        {
        }
    }
}
