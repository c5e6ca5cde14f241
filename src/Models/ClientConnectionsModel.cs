/*
 * Flattens one client connection into display strings: the user name passed by the caller, the
 * Windows user, the session id, the client type name, the connection date and the address. The
 * date is formatted with the CultureInfo from PageHelper.CurrentUserDateTimeFormat, not the thread
 * culture.
 */
using System;
using System.Globalization;
using VisualCron;
using VisualCronWebClient.Classes.Common;
using VisualCronWebClient.Classes.Helpers;

namespace VisualCronWebClient.Models
{
    public class ClientConnectionsModel
    {
        public ClientConnectionsModel(string userName, ClientConnectionClass connection)
        {
            // Only connection is checked; a null userName just leaves Name null.
            if (connection == null)
            {
                throw new ArgumentNullException("connection");
            }

            Name = userName;
            WindowsUser = connection.WindowsUserName;
            SID = connection.SessionID.ToString();
            ClientType = connection.ClientType.ToString();
            CultureInfo culture = PageHelper.CurrentUserDateTimeFormat();
            Date = connection.ConnectionDate.ToString(culture);
            Address = connection.Address;
        }

        public string Name { get; private set; }

        public string WindowsUser { get; private set; }

        public string SID { get; private set; }

        public string ClientType { get; private set; }

        public string Date { get; private set; }

        public string Address { get; private set; }
    }
}
