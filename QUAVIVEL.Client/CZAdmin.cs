using Quaretix.CMS.Common.Core;
using Quaretix.CMS.Common;

namespace QUAVIVEL.Client
{
    public enum CAdminError
    {
        NoError,
        UnknownError, //<! došlo k nastavení chyby - jedná se o systémovou chybu
        UserAlreadyAuthenticated, //<! uživatel je již autentifikován
        BadCredentials, //<! nesprávné přihlašovací jméno a nebo heslo
        AccessDenied, //<! uživatel nemá dostatečná oprávnění pro provedení dané funkce
        AddingCCCActionsFailed, //<! nepodařilo se přidat parametry pro skriptutilitu CCC v průběhu zpracovávání dané funkce
        StoppingServiceFailed, //<! chyba v průběhu zastavování služby
        ServiceNotFound, //<! chyba v nenalezené služby
        ServiceStoppingNotSupported, //<! chyba ve funkci - parametry funkce nepovolují zastavení služby
        ServiceStartingNotSupported, //<! chyba ve funkci - parametry funkce nepovolují spuštění služby
        StartingServiceFailed, //<! chyba v průběhu spouštění služby
        ServiceDeletedStatus, //<! chyba ve smazané službě
        DeletingServiceFailed, //<! chyba v průběhu mazání služby
    }

    /// <summary>
    /// Administrator sign-in and service control; errors are mapped to CAdminError instead of
    /// CZError.
    /// </summary>
    public class CAdmin
    {
        QUAVIVELClient m_client;
        
        internal CAdmin(QUAVIVELClient client)
        {
            m_client = client;
        }

        /// <summary>
        /// Maps the server's admin error codes, which run in steps of one from 2533274790425905;
        /// any unlisted code, success codes included, becomes UnknownError.
        /// </summary>
        private CAdminError ResolveError(IResponse resp)
        {
            CAdminError error;
            switch (resp.Result.Value)
            {
                case 2533274790425905UL: error = CAdminError.UnknownError; break;
                case 2533274790425906UL: error = CAdminError.UserAlreadyAuthenticated; break;
                case 2533274790425907UL: error = CAdminError.BadCredentials; break;
                case 2533274790425908UL: error = CAdminError.AccessDenied; break;
                
                case 2533274790425909UL: error = CAdminError.AddingCCCActionsFailed; break;
                case 2533274790425910UL: error = CAdminError.StoppingServiceFailed; break;
                case 2533274790425911UL: error = CAdminError.ServiceNotFound; break;
                case 2533274790425912UL: error = CAdminError.ServiceStoppingNotSupported; break;
                case 2533274790425913UL: error = CAdminError.ServiceStartingNotSupported; break;
                case 2533274790425914UL: error = CAdminError.StartingServiceFailed; break;
                case 2533274790425915UL: error = CAdminError.ServiceDeletedStatus; break;
                case 2533274790425916UL: error = CAdminError.DeletingServiceFailed; break;
                
                default: error = CAdminError.UnknownError; break;
            }
            return error;
        }

        /// <summary>
		/// Funkce volá se v autentifikaci klienta.
		/// </summary>
		/// <param name='idUser'> administrátora QUAVIVEL </param>
		/// <param name='password'> heslo administrátora QUAVIVEL </param>
		/// <param name = 'lang' > identifikátor jazyka pro komunikaci se serverem </param>
		/// <param name = 'mid' > identifikátor message, lze zadat konstantu MessageCatalog.Unknown </param>
		/// <param name = 'error' > pokud funkce skončila s chybou, obsahuje možnou chybu </param>
		/// <returns> true, pokud nedošlo k chybě při provádění funkce, false pokud došlo k chybě při provádění funkce</returns>

        public bool UserAuthenticate(
            string idUser,
            string password,
            string lang,
            uint mid, 
            out CAdminError error)
        {
            // Cleared before the call, so NoError on return means success.
            error = CAdminError.NoError;

            bool ret = false;


            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            //zprava pro AdminUserAuthenticateRequest
            Message msg = new Message(2533274790395905UL, mid);
            msg.SetParamOrNone("id_user", idUser);
            msg.SetParamOrNone("password", password);
            msg.SetParamOrNone("lang", lang);

            IResponse resp = m_client.SendMessage(msg);

            // Success is request code plus 50000.
            if (resp.Result.Value == 2533274790445905UL)
            {
                ret = true;
            }
            else
            {
                error = ResolveError(resp);
                ret = false;
            }

            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;

        }

        /// <summary>
        /// Private and not called in the shown code; the service id is sent as a decimal string.
        /// </summary>
        private bool ServiceStop(
            int idService,
            uint mid,
            out CAdminError error)
        {
            error = CAdminError.NoError;


            bool ret = false;


            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            // The service calls form their own code range; success is request code plus 50000,
            // e.g. 2533274790461441 gives 2533274790511441.
            Message msg = new Message(2533274790461441UL, mid);
            msg.SetParamOrNone("id", idService.ToString());

            IResponse resp = m_client.SendMessage(msg);

            if (resp.Result.Value == 2533274790511441UL)
            {
                ret = true;
            }
            else
            {
                error = ResolveError(resp);
                ret = false;
            }

            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;

        }

        /// <summary>
        /// Same shape as ServiceStop, differing only in request and response codes.
        /// </summary>
        private bool ServiceStart(
            int idService,
            uint mid, 
            out CAdminError error)
        {
            error = CAdminError.NoError;


            bool ret = false;


            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            Message msg = new Message(2533274790461442UL, mid);
            msg.SetParamOrNone("id", idService.ToString());

            IResponse resp = m_client.SendMessage(msg);

            if (resp.Result.Value == 2533274790511442UL)
            {
                ret = true;
            }
            else
            {
                error = ResolveError(resp);
                ret = false;
            }

            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;

        }

        /// <summary>
        /// Same shape as ServiceStop; delete failures map to DeletingServiceFailed or
        /// ServiceDeletedStatus.
        /// </summary>
        private bool ServiceDelete(
            int idService,
            uint mid, 
            out CAdminError error)
        {
            error = CAdminError.NoError;


            bool ret = false;


            bool mustDisconnect = false;
            if (!m_client.Connected)
            {
                m_client.Connect();
                mustDisconnect = true;
            }

            Message msg = new Message(2533274790461443UL, mid);
            msg.SetParamOrNone("id", idService.ToString());

            IResponse resp = m_client.SendMessage(msg);

            if (resp.Result.Value == 2533274790511443UL)
            {
                ret = true;
            }
            else
            {
                error = ResolveError(resp);
                ret = false;
            }

            if (mustDisconnect)
            {
                m_client.Disconnect();
            }

            return ret;

        }
    }
}
