/*
 * Flattens a connection into display strings. The port and host address come from the static
 * Connections helpers. The protocol type is kept twice: as LangAPI's display text and as its enum
 * name for choosing an icon.
 */
using System;
using VisualCron;
using VisualCronAPI;

namespace VisualCronWebClient.Models.ServerObjectModels
{
    public class ConnectionsModel
    {
        public ConnectionsModel(ConnectionClass c)
        {
            if (c == null)
            {
                throw new ArgumentNullException("c");
            }

            Name = c.Name;
            Port = Connections.GetProtocolPort(c);
            ProtocolType = LangAPI.GetProtocolTypeString(c.ProtocolType);
            ProtocolTypeIcon = c.ProtocolType.ToString();
            // The host address is converted with ToString, so Address holds its text form.
            Address = Connections.GetHostAddress(c).ToString();
        }

        public string Name { get; private set; }

        public string ProtocolType { get; private set; }

        public string Address { get; private set; }

        public string Port { get; private set; }

        public string ProtocolTypeIcon { get; private set; }
    }
}
