/*
 * Reserve-host list for MQ servers; it only passes the main and reserved addresses to
 * AHostReserveList.
 */
using obveza.Logs;
using obveza.Transport.SvkMqInteraction;
using obveza.Tools;

namespace obveza.Transport
{
    public class MqServerReserveList : AHostReserveList
    {
        public MqServerReserveList(string main_address, string reserved_addresses) : base(main_address, reserved_addresses)
        {

        }
    }
}
