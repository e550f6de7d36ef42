using System.Data.Common;

namespace ElteLix.Library
{
    /// <summary> A stored procedure command kept in DataLayer.StoredProcs, found by its name. </summary>
    public class StoredProc
    {
        public StoredProc(DbCommand command)
        {
            Command = command;
        }

        public DbCommand Command { get; private set; }

        public string StoredProcName
        {
            get { return Command.CommandText; }
        }
    }
}
