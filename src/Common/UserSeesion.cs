/*
 * Wraps a connected TcpClient so that its one network stream can be read and written both as text
 * and as binary, and Close shuts the connection down.
 */
using System.Net.Sockets;
using System.Text;

namespace FtpWebdavUtility.Common
{
    public class UserSeesion
    {
        private NetworkStream networkStream = null;
        public readonly System.IO.StreamReader streamReader = null;
        public readonly System.IO.StreamWriter streamWriter = null;
        public readonly TcpClient tcpClient = null;
        public readonly System.IO.BinaryReader binaryReader = null;
        public readonly System.IO.BinaryWriter binaryWriter = null;

        /// <summary>
        /// All four readers and writers share one NetworkStream, and AutoFlush on the text writer
        /// sends each write at once.
        /// </summary>
        public UserSeesion(TcpClient client)
        {
            this.tcpClient = client;
            networkStream = client.GetStream();
            streamReader = new System.IO.StreamReader(networkStream, Encoding.Default);
            streamWriter = new System.IO.StreamWriter(networkStream, Encoding.Default);
            streamWriter.AutoFlush = true;
            binaryReader = new System.IO.BinaryReader(networkStream, Encoding.Default);
            binaryWriter = new System.IO.BinaryWriter(networkStream, Encoding.Default);
        }

        public void Close()
        {
            // Shutdown first stops sends and receives on the socket, so the peer sees the
            // connection end before the socket and the client are released.
            tcpClient.Client.Shutdown(SocketShutdown.Both);
            tcpClient.Client.Close();
            tcpClient.Close();
        }
    }
}
