using System;

namespace Quaretix.CMS.Common.Exceptions
{
    /// <summary>
    /// obecna DataTable exception
    /// </summary>
    public class DataTableException : Exception
    {
        public DataTableException() { }
    }

    /// <summary>
    /// radek zamknuty v prvku je read only
    /// </summary>
    public class DataTableReadOnlyException : DataTableException
    {
        public DataTableReadOnlyException() { }
    }

    /// <summary>
    /// policko radku v DataTable je null
    /// </summary>
    public class DataTableFieldMustNotBeNull : DataTableException
    {
        public readonly int Index;
        public DataTableFieldMustNotBeNull(int index) { this.Index = index; }
    }

    /// <summary>
    /// kolekce radku v DataTable neodpovida sirce tabulky
    /// </summary>
    public class DataTableWidthException : DataTableException
    {
        public readonly int Width;
        public DataTableWidthException(int width) { this.Width = width; }
    }

    /// <summary>
    /// pokus o vytvoreni tabulky se sirkou vetsi nez max
    /// </summary>
    public class DataTableTooWideException : DataTableWidthException
    {
        public DataTableTooWideException(int width) : base(width) { }
    }

    /// <summary>
    /// pokus o pridani radku s jinou sirkou
    /// </summary>
    public class InvalidNumberOfItemsException : DataTableWidthException
    {
        public InvalidNumberOfItemsException(int width) : base(width) { }
    }
}
