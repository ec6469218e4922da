/*
 * Wraps one TalsaliaVipClient held in static fields, so every instance shares the same connection.
 * Connect opens it on first use and replaces it only when the host or password changes. All reads,
 * writes and symbol lookups forward to that shared client.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Welsarel.Studio.Axes
{
    internal class TalsaliaAdsClient
    {
        static TalsaliaVipClient vipClient = null;
        static string vipAddress = null;
        static string vipPassword = null;

        public TalsaliaAdsClient()
        {
        }


        /// <summary>
        /// An account or port change alone keeps the old connection, since only the host and
        /// password are compared. The result is always 0.
        /// </summary>
        public int Connect(string host, string account, string pass, TalsaliaVipClient.PORT port)
        {
            if (vipClient == null)
            {
                vipClient = new TalsaliaVipClient(account, pass);
                vipClient.Connect(host, port);
                vipAddress = host;
                vipPassword = pass;
            }
            else if (vipAddress != host || vipPassword != pass)
            {
                vipClient.Disconnect();
                vipClient.Dispose();
                vipClient = new TalsaliaVipClient(account, pass);
                vipClient.Connect(host, port);
                vipAddress = host;
                vipPassword = pass;
            }
            return 0;
        }

        public int Connect(string host, string account, string pass)
        {
            return Connect(host, account, pass, TalsaliaVipClient.PORT.RUN_TIME);
        }

        public async Task<List<IecSymbol>> GetSymbolTable()
        {
            // Connect must have run first; until then vipClient is null and every forwarding
            // member throws.
            return await vipClient.GetSymbolTable();
        }

        public string SymbolTableComment
        {
            get => vipClient.SymbolTableComment;
        }

        public async Task<int> GetHandle(string symbol)
        {
            return await vipClient.GetHandle(symbol);
        }

        public async Task<byte[]> Read(int handle)
        {
            return await vipClient.Read(handle);
        }

        public async Task<byte[]> Read(string symbol)
        {
            return await vipClient.Read(symbol);
        }

        public async Task<int> Write(int handle, byte[] data)
        {
            return await vipClient.Write(handle, data);
        }

        public async Task<int> Write(string symbol, byte[] data)
        {
            return await vipClient.Write(symbol, data);
        }

        /// <summary>
        /// Neither Disconnect nor Dispose touches the shared client, which stays open for the next
        /// instance.
        /// </summary>
        public bool Disconnect()
        {
            return true;
        }

        public void Dispose()
        {
        }
    }
}
