using System;
using System.Collections.Generic;

using Quaretix.CMS.Common.Exceptions;

namespace Quaretix.CMS.Common
{
    /// <summary>
    /// IEnumerable pro menej casta prochazeni radku v tabulke
    /// </summary>
    public class DataTableRow : System.Collections.IEnumerable
    {
        string[] m_row;
        /// <summary>
        /// Konstruktor DataTableRow
        /// </summary>
        /// <param name="width"></param>
        public DataTableRow(int width)
        {
            if (width < 0) throw new ArgumentException("DataTableRow width must not be negative.");
            m_row = new string[width];
        }
        /// <summary>
        /// Wraps the array without copying or checking it; AddRow(DataTableRow) runs CheckFields
        /// before the row is stored.
        /// </summary>
        internal DataTableRow(string[] row)
        {
            m_row = row;
        }
        public int Width
        {
            get { return m_row.Length; }
        }
        public string this[int index]
        {
            get
            {
                return m_row[index];
            }
            set
            {
                // The indexer rejects null, but the array from the internal constructor can still
                // hold nulls.
                if (value == null) throw new DataTableFieldMustNotBeNull(index);
                m_row[index] = value;
            }
        }
        /// <summary>
        /// kontrola, ze v radku tabulky nejsou nulove udaje
        /// radek se vytvari unsafe, checknout musime prave v DataTable az pri pridani do ni
        /// </summary>
        internal void CheckFields()
        {
            for (int r = 0; r < m_row.Length; r++)
            {
                if (m_row[r] == null) throw new DataTableFieldMustNotBeNull(r);
            }
        }
        #region IEnumerable Members
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_row.GetEnumerator();
        }
        #endregion

    }
   
    /// <summary>
    /// Bezpecna tabulka stringu (vsechny prvky v poradku a checkovane)
    /// bezpecne pri pridani radku
    /// </summary>
    public class DataTable
    {
        /// <summary>
        /// maximalni velikost radku v tabulce
        /// </summary>
        public const int MaxWidth = 1024;
        /// <summary>
        /// seznam radku v tabulce
        /// </summary>
        List<DataTableRow> m_table = new List<DataTableRow>();
        /// <summary>
        /// stejny pocet policek v kazem radku tabulky
        /// </summary>
        readonly int m_width;

        public DataTableRow this[int index]
        {
            get { return m_table[index]; }
        }

        public DataTable() : this(0)
        {
        }
        /// <summary>
        /// Konstruktor DataTable, ktery nastavuje zadany pocet policek v kazdem radku
        /// </summary>
        /// <param name="width"></param>
        public DataTable(int width)
        {
            // Only the upper limit is checked; a negative width then rejects every row.
            if (width > MaxWidth) throw new DataTableTooWideException(width);
            m_width = width;
        }
        internal DataTable(int width, List<DataTableRow> tbl) { m_width = width; m_table = tbl; }

        /// <summary>
        /// Reprezentace tabulky. Typicka reprezentace tabulky je dvourozmerne pole stringu.
        /// Reprezentace ne neprochazi zadnym prevodem na string, takze write=read.
        /// </summary>
        internal List<DataTableRow> TableRep { get { return m_table; } }

        /// <summary>
        /// Rozsah =sirka = pocet policek v uzavrenem seznamu.
        /// </summary>
        public int Width { get { return m_width; } }

        /// <summary>
        /// Pocet radku v tabulce.
        /// </summary>
        public int Count { get { return m_table.Count; } }

        /// <summary>
        /// Vymazani obsahu tabulky.
        /// </summary>
        public void Clear() { m_table.Clear(); }

        /// <summary>
        /// Both the width and every field are checked before the row is stored, so a failed call
        /// adds nothing.
        /// </summary>
        public void AddRow(DataTableRow row)
        {
            if (row.Width != Width) throw new InvalidNumberOfItemsException(row.Width);
            row.CheckFields();
            m_table.Add(row);
        }

        [Obsolete("Use AddRow.")]
        public void AddItem(params object[] items) { AddRow(items); }

        /// <summary>
        /// Fields are stored as ToString results, and a null item stops the call before anything is
        /// added.
        /// </summary>
        public void AddRow(params object[] items)
        {
            if (items.Length != Width) throw new InvalidNumberOfItemsException(items.Length);
            DataTableRow row = new DataTableRow(Width);
            for (int ix = 0; ix < row.Width; ix++ )
            {
                if (items[ix]==null) throw new DataTableFieldMustNotBeNull(ix);
                row[ix] = items[ix].ToString();
            }
            m_table.Add(row);
        }

        public void AddRow(object f1)
        {
            if (1 != Width) throw new InvalidNumberOfItemsException(1);
            if (f1==null) throw new DataTableFieldMustNotBeNull(0);
            DataTableRow r=new DataTableRow(1);
            r[0]=f1.ToString();
            m_table.Add(r);

        }
        public void AddRow(string f1)
        {
            if (1 != Width) throw new InvalidNumberOfItemsException(1);
            if (f1==null) throw new DataTableFieldMustNotBeNull(0);
            DataTableRow r=new DataTableRow(1);
            r[0]=f1;
            m_table.Add(r);

        }

        public void AddRow(object f1, object f2)
        {
            if (2 != Width) throw new InvalidNumberOfItemsException(2);
            if (f1==null) throw new DataTableFieldMustNotBeNull(0);
            if (f2==null) throw new DataTableFieldMustNotBeNull(1);
            DataTableRow r=new DataTableRow(2);
            r[0]=f1.ToString();
            r[1]=f2.ToString();
            m_table.Add(r);

        }
        public void AddRow(object f1, object f2, object f3)
        {
            if (3 != Width) throw new InvalidNumberOfItemsException(3);
            if (f1==null) throw new DataTableFieldMustNotBeNull(0);
            if (f2==null) throw new DataTableFieldMustNotBeNull(1);
            if (f3==null) throw new DataTableFieldMustNotBeNull(2);
            DataTableRow r=new DataTableRow(3);
            r[0]=f1.ToString();
            r[1]=f2.ToString();
            r[2]=f3.ToString();
            m_table.Add(r);
        }
    }
}
