/*
 * Groups a network stream, byte buffer, port and IP address into one value.
 */
using System.Net.Sockets;
using System.Net;

namespace EasyModbus
{
    struct NetworkConnectionParameter
    {
        public NetworkStream stream;
        public byte[] bytes;
        public int portIn;
        public IPAddress ipAddressIn;
    }

}
