/*
 * Reads and writes controller variables through request paths of the form "/{base}/{port}/...",
 * sent by a Controller object. The constructor picks the base path and TCP port, and Connect
 * creates the Controller with them and the stored credentials. Every other request goes through
 * that Controller, so Connect must run first, and again after Disconnect. GetSymbolTable and
 * GetAtvarsTable fetch text tables and turn each data line into an IecSymbol. GetHandle resolves a
 * symbol name to a number that the int overloads of Read and Write can use instead of the name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Diagnostics;
using Renci.SshNet;

using Welsarel.Studio.Bident;
namespace Welsarel.Studio.Axes
{
    class TalsaliaVipClient
    {
        /// <summary>
        /// Selects the port_names entry used in every request path; set by Connect.
        /// </summary>
        private PORT srv_port;

        private string vip_path;
        private int tcp_port;

        private string login_user;
        private string login_pass;

        /// <summary>
        /// Set by GetSymbolTable and exposed through SymbolTableComment.
        /// </summary>
        private string symbol_comment;

        private Controller srv_ctrl = null;
        /// <summary>
        /// Indexed by the PORT value, so RUN_TIME (0) maps to "rt".
        /// </summary>
        private string[] port_names = { "rt" };

        public enum PORT
        {
            RUN_TIME=0,
        };

        /// <summary>
        /// Version 0 uses base "cpcads" on port 80; any other version uses "vip" on port 1443.
        /// </summary>
        public TalsaliaVipClient(int ver, string user = null,
            string pass = null)
        {
            login_user = user;
            login_pass = pass;
            if (ver == 0)
            {
                vip_path = "cpcads";
                tcp_port = 80;
            }
            else
            {
                vip_path = "vip";
                tcp_port = 1443;
            }
        }
        
        /// <summary>
        /// Version 0 with no credentials.
        /// </summary>
        public TalsaliaVipClient()
            : this(0)
        {
        }

        /// <summary>
        /// Version 1 with the given credentials.
        /// </summary>
        public TalsaliaVipClient(string user, string pass)
            : this(1, user, pass)
        {
        }
        
        /// <summary>
        /// Only creates the Controller and stores the port. No request is sent here, and the result
        /// is always 0.
        /// </summary>
        public int Connect(string host, PORT port)
        {
            srv_ctrl = new Controller(host, tcp_port, 
                login_user, login_pass);

            srv_port = port;
            return 0;
        }

        public int Connect(string host)
        {
            return Connect(host, PORT.RUN_TIME);
        }

        /// <summary>
        /// Turns a comma-separated index list into fixed six-digit fields so that string comparison
        /// follows numeric order. Example: "3,12" becomes "000003000012", and "2" sorts before
        /// "10". A non-numeric part makes int.Parse throw.
        /// </summary>
        private static string indexNormalize(string idx)
        {
            string norm = "";
            int start = 0;

            while (true)
            {
                int next = idx.IndexOf(',', start);
                int end = next>=0 ? next : idx.Length;
                norm += int.Parse(idx.Substring(start, end - start)).ToString("D6");

                if (next < 0)
                    break;

                start = next + 1;
            }
            return norm;
        }

        private static int indexCompare(string idx0, string idx1)
        {
            string n0 = indexNormalize(idx0);
            string n1 = indexNormalize(idx1);

            return string.Compare(n0, n1);
        }
        
        public List<IecSymbol> ParseSymbolTable(string table, out string comment)
        {
            List<IecSymbol> symtable = new List<IecSymbol>();

            comment = "";
            StringReader reader = new StringReader(table);
            string line = reader.ReadLine();
            while (line!=null)
            {
                // Lines starting with "#" are comments. Those starting with "##" are dropped, and
                // the rest are joined with newlines into comment.
                if (line.IndexOf("#") == 0)
                {
                    if(line.IndexOf("##")!=0)
                    {
                        if (comment == "")
                            comment = line;
                        else
                            comment = comment + Environment.NewLine + line;
                    }
                    line = reader.ReadLine();
                }
                else
                {
                    // Data lines are split on single spaces into path, type, address, size and
                    // handle. The first four columns must exist; a missing, "-" or non-numeric
                    // handle becomes -1.
                    string[] cols = line.Split(' ');
                    IecSymbol sym = new IecSymbol();
                    sym.Path = cols[0];
                    sym.Type = cols[1];
                    sym.Addr = cols[2];
                    sym.Size = cols[3];
                    try
                    {
                        sym.Handle = cols[4] != "-" ? int.Parse(cols[4]) : -1;
                    }
                    catch
                    {
                        sym.Handle = -1;
                    }
                    // Paths containing ':' are read but not added to the table.
                    int atpos = sym.Path.IndexOf(':');
                    if (atpos >= 0)
                    {
                        line = reader.ReadLine();
                        continue;
                    }
                    
                    // For an array element, walks back from the end past earlier elements of the
                    // same array whose index at this bracket compares greater, so elements end up
                    // in numeric index order. Example: after "a[10]", a new "a[2]" compares
                    // "000010" with "000002", moves back one place and is inserted before it.
                    int brkpos = sym.Path.IndexOf('[');
                    int indx = symtable.Count;
                    while (brkpos >= 0 && indx>0)
                    {
                        int i = indx - 1;
                        int brkend = sym.Path.IndexOf(']', brkpos);
                        if (symtable[i].Path.Length < brkend ||
                            symtable[i].Path.Substring(0, brkpos + 1) != 
                            sym.Path.Substring(0, brkpos + 1))
                        {
                            break;
                        }
                        int uboundpos = symtable[i].Path.IndexOf(']', brkpos);
                        string uboundstr0 = symtable[i].Path.Substring
                            (brkpos + 1, uboundpos - brkpos - 1);
                        string uboundstr1 = sym.Path.Substring(brkpos + 1, 
                            brkend - brkpos - 1);

                        int bound_comp = indexCompare(uboundstr0,uboundstr1);
                        // Equal indices at this bracket move on to the path's next bracket, so
                        // multi-dimensional elements are ordered by their later indices.
                        if (bound_comp == 0)
                        {
                            brkpos = sym.Path.IndexOf('[', brkend + 1);
                            continue;
                        }
                        else if (bound_comp < 0)
                        {
                            break;
                        }
                        indx--;
                    }
                    symtable.Insert(indx, sym);
                    line = reader.ReadLine();
                }
            }
            return symtable;
        }

        /// <summary>
        /// Returns null when the request yields no data. The comment is replaced only when at least
        /// one symbol was parsed.
        /// </summary>
        public async Task<List<IecSymbol>> GetSymbolTable()
        {
            symbol_comment = "Oops! Symbols table is empty?!";

            var uri = string.Format ("/{0}/{1}/symbols", vip_path,
                port_names[(int)srv_port]);
            var data = await srv_ctrl.GetAsyncTS(uri);

            if (data == null)
                return null;

            var table = Encoding.Default.GetString(data);
            string comment;
            List<IecSymbol> symtable = ParseSymbolTable (table, out comment);
            
            if (symtable.Count > 0)
                symbol_comment = comment;

            return symtable;
        }

        public string SymbolTableComment
        {
            get { return symbol_comment;  }
        }

        /// <summary>
        /// An optional category is appended as a last path segment. Each data line gives a path and
        /// a handle; the path's third character chooses the type and size.
        /// </summary>
        public async Task<List<IecSymbol>> GetAtvarsTable(string cat = null)
        {
            var uri = string.Format("/{0}/{1}/atvars", vip_path,
                port_names[(int)srv_port]);
            if (cat!=null)
                uri += "/" + cat;
            var data = await srv_ctrl.GetAsyncTS(uri);

            if (data == null)
                return null;

            List<IecSymbol> vartable = new List<IecSymbol>();

            var table = Encoding.Default.GetString(data);
            StringReader reader = new StringReader(table);
            string line = reader.ReadLine();
            while (line != null)
            {
                if (line.IndexOf("#") == 0)
                {
                    line = reader.ReadLine();
                }
                else
                {
                    string[] cols = line.Split(' ');
                    string path = cols[0];
                    int size;
                    string type;
                    // 'B', 'W', 'D' and 'L' map to SINT, INT, DINT and LINT of 1, 2, 4 and 8
                    // bytes. Any other character gives type "unknown" and size 0.
                    switch (path[2])
                    {
                    case 'B':
                        size = sizeof(sbyte);
                        type = "SINT";
                        break;
                    case 'W':
                        size = sizeof(short);
                        type = "INT";
                        break;
                    case 'D':
                        size = sizeof(int);
                        type = "DINT";
                        break;
                    case 'L':
                        size = sizeof(long);
                        type = "LINT";
                        break;
                    default:
                        size = 0;
                        type = "unknown";
                        break;
                    }
                    IecSymbol sym = new IecSymbol();
                    sym.Path = path;
                    sym.Type = type;
                    // The second column must be an integer; otherwise int.Parse throws and the
                    // whole table fails.
                    sym.Handle = int.Parse (cols[1]);
                    sym.Size = size.ToString ();
                    vartable.Add(sym);
                    line = reader.ReadLine();
                }
            }
            return vartable;
        }

        /// <summary>
        /// Returns the first four response bytes as an Int32, or -1 when there is no response or it
        /// is shorter than four bytes.
        /// </summary>
        public async Task<int> GetHandle(string symbol)
        {
            var uri = string.Format("/{0}/{1}/handle/{2}", vip_path,
                port_names[(int)srv_port], symbol);
            var data = await srv_ctrl.GetAsyncTS (uri);

            int rc = -1;
            if (data != null)
            {
                try {
                    rc = BitConverter.ToInt32(data, 0);
                }
                catch ( Exception ex) {
                    Debug.WriteLine (ex.Message);
                    rc = -1;
                }
            }
            return rc;
        }

        public async Task<byte[]> Read(int handle)
        {
            var uri = string.Format("/{0}/{1}/{2}", vip_path,
                port_names[(int)srv_port], handle);
            var data = await srv_ctrl.GetAsyncTS (uri);

            return data;
        }

        /// <summary>
        /// A '*' before the name marks the last segment as a symbol name rather than a numeric
        /// handle.
        /// </summary>
        public async Task<byte[]> Read(string symbol)
        {
            var uri = string.Format("/{0}/{1}/*{2}", vip_path,
                port_names[(int)srv_port], symbol);
            var data = await srv_ctrl.GetAsyncTS (uri);

            return data;
        }

        public async Task<int> Write(int handle, byte[] data)
        {
            var uri = string.Format("/{0}/{1}/{2}", vip_path,
                port_names[(int)srv_port], handle);
            // Returns the status code from PutAsync unchanged.
            int sc = await srv_ctrl.PutAsync(uri, data);
            return sc;
        }

        public async Task<int> Write(string symbol, byte[] data)
        {
            var uri = string.Format("/{0}/{1}/*{2}", vip_path,
                port_names[(int)srv_port], symbol);
            int sc = await srv_ctrl.PutAsync(uri, data);
            return sc;
        }

        /// <summary>
        /// Drops the Controller, so Connect must be called again before further requests. Always
        /// returns true.
        /// </summary>
        public bool Disconnect()
        {
            srv_ctrl = null;
            return true;
        }

        public void Dispose()
        {
        }
    }
}
