using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Welsarel.Studio.Bident;

namespace SolvoVio.Connection
{
    /// <summary>
    /// The stored connection settings (ConnectionSettings.ini beside the program, one name=value
    /// a line) and one connection to the controller: its HTTP interface and the interpreter
    /// socket, which speaks in lines.
    /// </summary>
    public class ConnectionSettings
    {
        private static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "ConnectionSettings.ini");
        private static Dictionary<string, string> Settings = new Dictionary<string, string>();
        /// <summary>
        /// The window that receives the socket's replies; every instance hands them to it.
        /// </summary>
        private static MainWindow Comp;

        public static string ConnectionIP { get { return Settings["ConnectionIP"]; } }
        public static int ConnectionPort { get { return int.Parse(Settings["ConnectionPort"]); } }
        public static string ConnectionAccount { get { return Settings["ConnectionAccount"]; } }
        public static string ConnectionPassword { get { return Settings["ConnectionPassword"]; } }
        public static int SocketPort { get { return int.Parse(Settings["SocketPort"]); } }
        public static bool IsUploadFile { get { return bool.Parse(Settings["IsUploadFile"]); } }

        /// <summary>
        /// The last command written to the interpreter socket.
        /// </summary>
        public static string WriteMsg = "";

        public Controller ConnectionController;
        public TcpClient ConnectionClient = new TcpClient();

        public ConnectionSettings()
        {
            ConnectionController = new Controller(ConnectionIP, ConnectionPort, ConnectionAccount, ConnectionPassword);
        }

        public static void ReadAllSettings()
        {
            Settings = File.ReadAllLines(SettingsFile)
                .Where(line => line.Contains('='))
                .ToDictionary(line => line.Substring(0, line.IndexOf('=')).Trim(), line => line.Substring(line.IndexOf('=') + 1).Trim());
        }

        public static void WriteSetting(string name, string value)
        {
            Settings[name] = value;
        }

        public static void SaveAllSettings()
        {
            File.WriteAllLines(SettingsFile, Settings.Select(setting => setting.Key + "=" + setting.Value));
        }

        public void SetComp(ref MainWindow window)
        {
            Comp = window;
        }

        /// <summary>
        /// Connects to ConnectionIP:SocketPort, then reads the replies on a thread of their own and
        /// hands each line to the main window. False when it cannot connect.
        /// </summary>
        public bool ConnectScoketServer()
        {
            try
            {
                ConnectionClient.Connect(ConnectionIP, SocketPort);
            }
            catch (Exception)
            {
                return false;
            }
            StreamReader reader = new StreamReader(ConnectionClient.GetStream(), Encoding.UTF8);
            Thread receiver = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        Comp.PrintScoketServerMsg(line, "Receive: ");
                        Comp.ReceiveScoketServerMsg(line.Trim(), line);
                    }
                }
                catch (Exception)
                {
                }
            });
            receiver.IsBackground = true;
            receiver.Start();
            return true;
        }

        public void WriteDataToScoketServer(string command)
        {
            // Kept before sending, since the reply may come back before the write returns.
            WriteMsg = command;
            byte[] data = Encoding.UTF8.GetBytes(command + "\n");
            ConnectionClient.GetStream().Write(data, 0, data.Length);
        }

        public void DisconnectScoketServer()
        {
            ConnectionClient.Close();
        }
    }
}
