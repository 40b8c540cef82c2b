using System;

namespace Quaretix.CMS.Common.Exceptions
{
    /// <summary>
    /// obecny stav objektu MessageEntry, pokud nemuze pracovat s parametrama v konstruktoru
    /// </summary>
    public class MessageEntryException : Exception
    {
        public readonly string Key;
        public MessageEntryException(string key)
        {
            this.Key = key;
        }
    }

    /// <summary>
    /// pokus o cteni ze param nevytvoreneho prvku
    /// </summary>
    public class ParamNotFoundException : MessageEntryException
    {
        public ParamNotFoundException(string key) : base(key)
        {
        }
    }

    /// <summary>
    /// pokus o cteni prazdne tabulky
    /// </summary>
    public class TableMustNotBeNullException : MessageEntryException
    {
        public TableMustNotBeNullException(string key) : base(key)
        {
        }
    }

    /// <summary>
    /// pokus o cteni prazdne stringu
    /// v agentovi ma byt ohlasena chyba
    /// </summary>
    public class ParamMustNotBeNullException : MessageEntryException
    {
        public ParamMustNotBeNullException(string key) : base(key)
        {
        }
    }

    /// <summary>
    /// tabulka nenalezena
    /// </summary>
    public class DataTableNotFoundException : MessageEntryException
    {
        public DataTableNotFoundException(string key) : base(key)
        {
        }
    }

    /// <summary>
    /// nelze zapsat binarni data v nekontrolovanem formatu
    /// musi byt encoder spravne nastaveny
    /// </summary>
    public class NoBinaryDataException : MessageEntryException
    {
        public NoBinaryDataException() : base("<binary-data>")
        {
        }
    }
}
