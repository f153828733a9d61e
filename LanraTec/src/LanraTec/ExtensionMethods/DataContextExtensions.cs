using LanraTec.ORM;

namespace LanraTec.ExtensionMethods
{
    /// <summary>
    /// New ids for tables whose key column is ID (schema dbo).
    /// </summary>
    internal static class DataContextExtensions
    {
        internal static int GetNewIdLazy(this LanraTec.ORM.DataClassesDueDataContext context, string tableName)
        {
            return context.GetNewIdLazy(tableName, "ID");
        }
    }
}
