using System.Collections.Generic;

namespace CYMEVEL.Data.Common
{
    /// <summary>
    /// Connection types known to the library. The caller fills the list before the first engine
    /// check.
    /// </summary>
    public static class DBProviderTypeRegistry
    {
        public static List<DBProviderTypeAssoc> Assocs { get; set; }
    }
}
