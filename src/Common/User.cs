/*
 * Groups one user's connection state: command and data sessions, a listener for data connections,
 * the remote endpoint, user name, directories, an int login flag and transfer-mode flags.
 */
using System.Net;

namespace FtpWebdavUtility.Common
{
    class User
    {
        public UserSeesion commandSession { get; set; }
        public UserSeesion dataSession { get; set; }
        public System.Net.Sockets.TcpListener dataListener { get; set; }
        public IPEndPoint remoteEndPoint { get; set; }
        public string userName { get; set; }
        public string workDir { get; set; }
        public string currentDir  { get; set; }
        public int loginOK { get; set; }
        public bool isBinary  { get; set; }
        public bool isPassive { get; set; }
    }
}
