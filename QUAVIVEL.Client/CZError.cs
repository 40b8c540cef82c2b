using System;
using Quaretix.CMS.Common;

namespace QUAVIVEL.Client
{
    /// <summary>
    /// Zakladni trida pro chybu v QUAVIVEL
    /// </summary>
    public abstract class CZError
    {
        /// <summary>
        /// Navratova hodnota metod indikujici typ errroru.
        /// </summary>
        protected CZErrorType errorType;

        public CZErrorType ErrorType
        {
            get { return errorType; }
        }

        /// <summary>
        /// Protected, so only the typed subclasses can be created.
        /// </summary>
        protected CZError()
        {      
        }
    }

    /// <summary>
    /// Navratova trida z metody signalizujici bez chyboveho navratu.
    /// </summary>
    public class CZNoError : CZError
    {
        public CZNoError()
        {
            errorType = CZErrorType.NoError;
        }
    }

    /// <summary>
    /// Navratova trida z metody signalizujici chybu systemu.
    /// </summary>
    public class CZRuntimeError : CZError
    {
        /// <summary>
        /// All detail fields start as null and are filled in by whoever builds the error.
        /// </summary>
        private String number;
        private String description;
        private String errorValue;

        public CZRuntimeError()
        {
            errorType = CZErrorType.RuntimeError;
        }

        public String Number 
        {
            get { return number; }
            set { number = value; }
        }

        public String Description
        {
            get { return description; }
            set { description = value; }
        }

        public String ErrorValue
        {
            get { return errorValue; }
            set { errorValue = value; }
        }
        
    }

    /// <summary>
    /// Navratova trida z metody signalizujici SQL chybu.
    /// </summary>
    public class CZSqlError : CZError
    {
        private String detail;

        public CZSqlError()
        {
            errorType = CZErrorType.SqlError;
        }

        public String Detail
        {
            get { return detail; }
            set { detail = value; }
        }
    }

    /// <summary>
    /// Navratova trida z metody signalizujici chybu syntaxe.
    /// </summary>
    public class CZSyntaxError : CZError
    {
        /// <summary>
        /// ParamName names the request parameter that failed the syntax check, alongside the same
        /// number, description and value as a runtime error.
        /// </summary>
        private String paramName;

        private String number;
        private String description;
        private String errorValue;

        public CZSyntaxError()
        {
            errorType = CZErrorType.SyntaxError;
        }

        public String ParamName
        {
            get { return paramName; }
            set { paramName = value; }
        }

        public String Number
        {
            get { return number; }
            set { number = value; }
        }

        public String Description
        {
            get { return description; }
            set { description = value; }
        }

        public String ErrorValue
        {
            get { return errorValue; }
            set { errorValue = value; }
        }

    }

    /// <summary>
    /// Navratova trida z metody signalizujici neznamou chybu.
    /// </summary>
    public class CZUnknownError : CZError
    {
        /// <summary>
        /// Also returned locally when a success reply has an unreadable avail field.
        /// </summary>
        public CZUnknownError() : base()
        {
            errorType = CZErrorType.UnknownError;
        }
    }

    /// <summary>
    /// Navratova trida z metody signalizujici chybu pristupovych prav.
    /// </summary>
    public class CZAccessDenied : CZError
    {
        public CZAccessDenied()
        {
            errorType = CZErrorType.AccessDenied;
        }
    }

    /// <summary>
    /// Navratova trida metody signalizujici chybu generovanou NICSES.
    /// </summary>
    public class CZNicError : CZError
    {
        private String code;
        private String message;
        private String objectId;

        public CZNicError()
        {
            errorType = CZErrorType.CzNicError;
        }

        public String Code
        {
            get { return code; }
            set { code = value; }
        }

        public String Message
        {
            get { return message; }
            set { message = value; }
        }

        public String ObjectId
        {
            get { return objectId; }
            set { objectId = value; }
        }
    }

    /// <summary>
    /// Navratova trida metody signalizujici chybu generovanou NICSES.
    /// </summary>
    public class CZNicException : CZError
    {
        private String description;

        public CZNicException()
        {
            errorType = CZErrorType.CzNicException;
        }

        public String Description
        {
            get { return description; }
            set { description = value; }
        }
    }
};
