/*
 * A console program that connects a client to the host named by the first command-line argument,
 * or to a default host, and then makes three calls in order: a user login, a domain check and a
 * domain whois. Each call returns a bool and hands back an error through an out parameter. On
 * success the result is printed, and on failure the error goes to one of the two Resolve helpers,
 * which print it by its kind. Any exception thrown from connecting through disconnecting is caught
 * in Main, and the process then waits for Enter.
 */
using System;

using QUAVIVEL.Client;

namespace PartnerApplication
{
    class Program
    {
        /// <summary>
        /// Prints one line per element, each prefixed with the label. A null array prints nothing,
        /// so callers can pass result fields that may be missing without checking them first.
        /// </summary>
        static void PrintStringArray(string[] data, string label)
        {
            if (data != null)
            {
                foreach (string s in data)
                    Console.WriteLine(label + ": {0}", s);
            }
        }

        /// <summary>
        /// Maps each admin error value to a message. Any value outside the named cases falls to
        /// default and prints the same text as UnknownError.
        /// </summary>
        static void ResolveCAdminError(CAdminError error)
        {
            switch (error)
            {
                case (CAdminError.AccessDenied):
                    Console.WriteLine("Access denied.");
                    break;
                case (CAdminError.BadCredentials):
                    Console.WriteLine("Bad credentials.");
                    break;
                case (CAdminError.NoError):
                    Console.WriteLine("No error.");
                    break;
                case (CAdminError.UnknownError):
                    Console.WriteLine("Unknown error.");
                    break;
                case (CAdminError.UserAlreadyAuthenticated):
                    Console.WriteLine("User already authenticated.");
                    break;
                default:
                    Console.WriteLine("Unknown error.");
                    break;
            }
        }

        /// <summary>
        /// Chooses a concrete error type from ErrorType and casts to it to read that type's fields.
        /// If the runtime object does not match its ErrorType, the cast throws
        /// InvalidCastException. That exception is not handled here, so it reaches the catch in
        /// Main.
        /// </summary>
        static void ResolveError(CZError error)
        {
            switch (error.ErrorType)
            {
                case (CZErrorType.SyntaxError):
                    Console.WriteLine("Syntax error:");
                    Console.WriteLine("{0} ({1}) param={2} value={3}",
                                      ((CZSyntaxError)error).Description,
                                      ((CZSyntaxError)error).Number,
                                      ((CZSyntaxError)error).ParamName,
                                      ((CZSyntaxError)error).ErrorValue);
                    break;
                case (CZErrorType.RuntimeError):
                    Console.WriteLine("Runtime error:");
                    Console.WriteLine("{0} ({1}) value={2}",
                                      ((CZRuntimeError)error).Description,
                                      ((CZRuntimeError)error).Number,
                                      ((CZRuntimeError)error).ErrorValue);
                    break;
                case (CZErrorType.SqlError):
                    Console.WriteLine("Sql error:");
                    Console.WriteLine("{0}", ((CZSqlError)error).Detail);
                    break;
                case (CZErrorType.CzNicError):
                    Console.WriteLine("CZ.NIC error:");
                    Console.WriteLine("({0}) {1}, object={2}",
                                      ((CZNicError)error).Code,
                                      ((CZNicError)error).Message,
                                      ((CZNicError)error).ObjectId);
                    break;
                case (CZErrorType.CzNicException):
                    Console.WriteLine("CZ.NIC exception:");
                    Console.WriteLine("{0}", ((CZNicException)error).Description);
                    break;
                case (CZErrorType.AccessDenied):
                    Console.WriteLine("Access denied.");
                    break;
                case (CZErrorType.UnknownError):
                    Console.WriteLine("Unknown error.");
                    break;
                case (CZErrorType.NoError):
                    Console.WriteLine("No error occured.");
                    break;
                // Reached for any ErrorType value not listed above.
                default:
                    Console.WriteLine("Invalid ErrorType.");
                    break;
            }
        }

        public static void DomainCheck(QUAVIVELClient client, string domainName, uint mid)
        {
            Console.WriteLine();

            CZError error;
            CheckType checkResult;

                // The result is read only when the call returns true; on false, only the error is
                // used.
                if (client.CZRegistration.Domain.Check(domainName, out checkResult, mid, out error))
                {
                    Console.WriteLine("Domain {0} checked.", domainName);
                    Console.WriteLine("Avail: {0}", checkResult.Avail);
                    
                    // Reason may be null, and PrintStringArray then prints nothing.
                    PrintStringArray(checkResult.Reason, "Reason");
                }
                else
                {
                    Console.WriteLine("Domain {0} check failed.", domainName);
                    ResolveError(error);
                }
        }

        public static void DomainWhois(QUAVIVELClient client, string domainName, uint mid)
        {
            Console.WriteLine();

            CZError error;
            DomainWhoisType whoisResult;

                // As in DomainCheck, whoisResult is read only when the call returns true; on
                // false, only the error is used.
                if (client.CZRegistration.Domain.Whois(domainName, out whoisResult, mid, out error))
                {
                    Console.WriteLine("Domain {0} whois succeeded.", domainName);
                    // Prints the name that was queried, not a field from the result.
                    Console.WriteLine("Domain name: {0}", domainName);
                    Console.WriteLine("Registrar: {0}", whoisResult.ClId);
                    Console.WriteLine("Created: {0}", whoisResult.CrDate);
                    Console.WriteLine("Created by registrar: {0}", whoisResult.CrId);
                    Console.WriteLine("Updated: {0}", whoisResult.UpDate);
                    Console.WriteLine("Updated by registrar: {0}", whoisResult.UpId);
                    Console.WriteLine("Transfered: {0}", whoisResult.TrDate);
                    Console.WriteLine("Expiration: {0}", whoisResult.ExDate);
                    Console.WriteLine("Holder: {0}", whoisResult.Registrant);
                    // Admin and TempContact are arrays that may be null, so they go through
                    // PrintStringArray instead of being printed directly.
                    PrintStringArray(whoisResult.Admin, "Admin");
                    Console.WriteLine("NsSet: {0}", whoisResult.NsSet);
                    PrintStringArray(whoisResult.TempContact, "Temp contact");
                }
                else
                {
                    Console.WriteLine("Domain {0} whois failed.", domainName);
                    ResolveError(error);
                }
        }

        public static void UserLogin(QUAVIVELClient client, string idUser, string password, string lang, uint mid)
        {
            Console.WriteLine();

            CAdminError error;
            
            // The admin call reports failure through CAdminError, not CZError, which is why it
            // uses its own resolver.
            if (client.CAdmin.UserAuthenticate(idUser, password, lang, mid, out error))
            {
                Console.WriteLine("User {0} successfully authenticated.", idUser);
            }
            else
            {
                Console.WriteLine("User {0} authentication failed.", idUser);
                ResolveCAdminError(error);
            }
        }

        static void Main(string[] args)
        {
            // One try block covers connecting, all three calls and disconnecting. An exception at
            // any step skips the steps after it and jumps to the catch.
            try
            {
                // With no arguments, args[0] is never read, so an empty args does not throw. For
                // example, running with "host.example" connects there, and running with no
                // arguments uses the default host.
                QUAVIVELClient client = new QUAVIVELClient(args.Length > 0 ? args[0] : "admin.registrar.example", true, true);
                // Connect runs before any call that uses the client.
                client.Connect();

                // Each call passes a different number as its last argument: 1, 2 and 3, in call
                // order.
                UserLogin(client, "CZ-xxx", "heslo", "cs", 1);                
                DomainCheck(client, "sample-domain.example", 2);
                DomainWhois(client, "sample-domain.example", 3);

                // Disconnect is skipped if an exception was thrown earlier in the try block.
                client.Disconnect();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            // Runs on both the success path and the exception path, so the output stays visible
            // until Enter is pressed.
            Console.ReadLine();
        }
    }
}
