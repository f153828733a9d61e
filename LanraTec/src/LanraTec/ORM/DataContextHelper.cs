using System;

namespace LanraTec.ORM
{
    /// <summary>
    /// Extensions for getting ids from the database procedure.
    /// </summary>
    public static class DataContextHelper
    {
        /// <summary>
        ///     Considera solo le tabelle del database DUE
        /// </summary>
        internal static int GetNewIdLazy(this DataClassesDueDataContext context, string tableName, string columnName, string schema = "dbo")
        {
            // The -1 seed is overwritten by the output parameter; if the procedure leaves it null,
            // .Value throws.
            int? newId = -1;
            context.GetNewId(schema, tableName, columnName, true, ref newId);
            return newId.Value;
        }
    }
}
