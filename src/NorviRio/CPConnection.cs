/*
 * Keeps one TCP session to a server and turns each request into a length-prefixed packet exchange.
 * Initialize only stores settings and an MD5 password hash. ReConnect opens the socket, fetches
 * server info and authenticates, and TestP, RunShortReport, RunReport and RunProcess call it
 * lazily when no stream exists. Each request builds a Packet with a request code, writes it
 * through Send and reads one reply through Receive, which reassembles the reply, inflates a
 * compressed body and reports the error flag. Failures come back as negative codes, in-band
 * strings or result objects, while the shared ErrorMessage field holds the latest failure text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using BelvaVan;

namespace NorviRio
{
    public class CPConnection
    {
        /// <summary>
        /// True only when the client and its stream both exist, the client still reports a
        /// connection and the stream can be written. No bytes are exchanged, so this reflects the
        /// socket's last known state rather than a live probe.
        /// </summary>
        public bool Connected
        {
            get
            {
                var connected = false;

                if (tcpClient != null && NStream != null)
                {
                    if (tcpClient.Connected && NStream.CanWrite)
                    {
                        connected = true;
                    }
                }
                return connected;
            }
        }

        public int DatabaseType;
        public string Host;
        public string Username;
        public string Database;
        public string Program;
        public int Port;
        public byte Compression;
        public bool Secure;
        /// <summary>
        /// Set by Initialize to the MD5 digest of the salted password and sent as raw bytes in
        /// ReConnect's authentication packet.
        /// </summary>
        byte[] HashedPassword = new byte[16];
        TcpClient tcpClient;
        NetworkStream NStream;
        int _receiveTimeout = CPConnection._shortTimeout;
        /// <summary>
        /// Used both as the wait for BeginConnect to finish and as the socket receive timeout while
        /// ReConnect runs its handshake.
        /// </summary>
        const int _shortTimeout = 5000;  //Timeout in ms
        const int _longTimeout = 10000;  //Timeout in ms
        /// <summary>
        /// Upper bound on each body read in Receive. A 20000-byte reply is read as 8192, 8192 and
        /// 3616 bytes, or in smaller pieces if the stream returns less.
        /// </summary>
        const int _readChunkSize = 8192;  //Size of each read from the stream

        /// <summary>
        /// ProtocolVersion, ServerVersion and SSLRequired are filled by GetServerInfo. ReConnect
        /// later overwrites ServerVersion from the authentication reply.
        /// </summary>
        public int ProtocolVersion;
        public int ServerVersion;
        public bool SSLRequired;
        /// <summary>
        /// Read from the authentication reply in ReConnect.
        /// </summary>
        int ConnectionId = 0;

        /// <summary>
        /// Requires a host, a non-zero port, a database and a username. The lazy-connect paths
        /// check it and refuse to connect when it is false.
        /// </summary>
        public bool Initialized
        {
            get
            {
                if (string.IsNullOrEmpty(Host) || Port == 0 || string.IsNullOrEmpty(Database) || string.IsNullOrEmpty(Username) || HashedPassword.Length == 0) { return false; }
                return true;
            }
        }

        public CPConnection()
        {
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Closes the connection and clears the target settings. Host becomes null, so Initialized
        /// reports false and the lazy-connect paths refuse to connect until Initialize runs again.
        /// </summary>
        public void Reset()
        {
            Disconnect();
            Host = null;
            Port = 0;
            Database = null;
            Username = null;
            HashedPassword[0] = 0;
        }

        /// <summary>
        /// Shared last-error text. Receive clears it at the start of each read and sets it on local
        /// failures, and request methods overwrite it with their own or the server's message, so it
        /// is only meaningful right after a call.
        /// </summary>
        public string ErrorMessage = null;
        /// <summary>
        /// Round-trips a request with code 1 and no payload, connecting first if no stream exists.
        /// Returns 0 on success, -16 when settings are missing, -4 when the connect fails, or the
        /// Send/Receive code, with the reason placed in error_msg.
        /// </summary>
        public int TestP(ref string error_msg)
        {

            if (tcpClient == null || NStream == null)
            {
                if (!Initialized)
                {
                    error_msg = "ERROR: Please configure settings. They are required to download data.";
                    return -16;
                }

                // A non-empty error_msg after this call is taken as failure, so callers should
                // pass in an empty string.
                ReConnect(ref error_msg);

                if (error_msg.Length > 0)
                {
                    error_msg = "ERROR: Unable to connect to server: " + error_msg;
                    return -4;
                }
            }

            Packet packet = new Packet();
            List<byte> buffer = packet.MakePacket(1, false);

            int Return = Send(buffer);
            if (Return != 0)
            {
                error_msg = "Send data failed.";
                return Return;
            }

            var rbuffer = new List<byte>();

            Return = Receive(rbuffer);
            // The parser is built before the code is checked so that, on an error reply,
            // ParseError can read the server's message from the body that Receive stored.
            PacketParser pp = new PacketParser(rbuffer);
            if (Return != 0)
            {
                error_msg = pp.ParseError();
            }

            return Return;
        }

        /// <summary>
        /// Sends request code 30 and reads a char protocol version, a short server version and a
        /// bool SSL flag. A non-zero ServerVersion is treated as cached and returns 0 without any
        /// traffic. Initialize resets it to 0, so the next ReConnect fetches it again. The call
        /// counter increments even on the cached path.
        /// </summary>
        public int GetServerInfo(ref string error_msg)
        {
            BelvaVan.CPGlobals.ServerCallCount += 1;
            if (ServerVersion > 0)
            {
                return 0;
            }
            Packet packet = new Packet();
            List<byte> buffer = packet.MakePacket(30, false);

            int Return = Send(buffer);
            if (Return != 0)
            {
                ErrorMessage = "GetServerInfo: Send data failed: " + Convert.ToString(Return);
                error_msg = ErrorMessage;
                return Return;
            }

            var rbuffer = new List<byte>();
            Return = Receive(rbuffer);
            if (Return == CP_RECEIVED_ERROR_FROM_SERVER || Return == CP_EXCEPTION_THROWN)
            {
                // The error should have been picked up and placed in ErrorMessage
                error_msg = ErrorMessage;
            }
            else
            {
                PacketParser pp = new PacketParser(rbuffer);
                if (Return != 0)
                {
                    ErrorMessage = "GetServerInfo: Receive data failed: " + pp.ParseError();
                    error_msg = ErrorMessage;
                }
                else
                {
                    // Parse the data
                    try
                    {
                        // Reads follow the reply layout in order: char, then short, then bool. Any
                        // exception while parsing becomes CP_EXCEPTION_THROWN, with the message
                        // kept in ErrorMessage.
                        char proto_v = pp.get_char();
                        ProtocolVersion = Convert.ToInt16(proto_v);
                        ServerVersion = Convert.ToInt16(pp.get_short());
                        SSLRequired = pp.get_bool();
                    }
                    catch (Exception e)
                    {
                        ErrorMessage = "GetServerInfo: Invalid info returned. Exception thrown parsing response from server: " + e.Message;
                        Return = CP_EXCEPTION_THROWN;
                    }
                }
            }

            return Return;
        }

        /// <summary>
        /// Builds the text with string.Format, so Query("select x from t where id={0}", 7) sends
        /// "select x from t where id=7", and literal braces must be doubled. It is sent as request
        /// code 23 and the reply is decoded by CP_RESULT.ParseQuery. Failures return a CP_RESULT
        /// with its ErrorMessage set.
        /// </summary>
        public CP_RESULT Query(string query, params object[] list)
        {
            BelvaVan.CPGlobals.ServerCallCount += 1;
            CP_RESULT cpres = new CP_RESULT("");

            string str = string.Format(query, list);

            Packet packet = new Packet();
            packet.add_string(str);
            List<byte> buffer = packet.MakePacket(23, false);

            // No connect is attempted here. With no stream, Send returns CP_LOST_CONNECTION and
            // the result carries "Send data failed.".
            int Return = Send(buffer);
            if (Return != 0)
            {
                ErrorMessage = "Send data failed.";
                cpres.ErrorMessage = ErrorMessage;
                return cpres;
            }

            var rbuffer = new List<byte>();

            Return = Receive(rbuffer);
            PacketParser pp = new PacketParser(rbuffer);
            if (Return != 0)
            {
                ErrorMessage = pp.ParseError();
                cpres.ErrorMessage = ErrorMessage;
                return cpres;
            }

            ErrorMessage = cpres.ParseQuery(pp);

            return cpres;
        }

        /// <summary>
        /// Uses the same request code 23 and formatting as Query but returns a single int. On
        /// failure that is the Send or Receive code; otherwise it is the records-affected value, or
        /// 0 when the reply's first tag is not 1. No connect is attempted.
        /// </summary>
        public int Sql(string query, params object[] list)
        {
            BelvaVan.CPGlobals.ServerCallCount += 1;
            int RecordsAffected = 0;

            string str = string.Format(query, list);

            Packet packet = new Packet();
            packet.add_string(str);
            List<byte> buffer = packet.MakePacket(23, false);

            int Return = Send(buffer);
            if (Return != 0)
            {
                ErrorMessage = "Send data failed.";
                return Return;
            }

            var rbuffer = new List<byte>();

            Return = Receive(rbuffer);
            PacketParser pp = new PacketParser(rbuffer);
            if (Return != 0)
            {
                ErrorMessage = pp.ParseError();
                return Return;
            }

            // The reply starts with a char tag, and only tag 1 carries a count. A second tag picks
            // one of three layouts; for example, tag 2 means an int count followed by an int
            // insert id. Fields must be read in exactly this order.
            Int16 id = Convert.ToInt16(pp.get_char());

            if (id == 1)
            {
                Int16 id2 = Convert.ToInt16(pp.get_char());

                if (id2 == 1)
                {
                    Int16 FileType = pp.get_short();
                    RecordsAffected = pp.get_int();
                }
                else if (id2 == 2)
                {
                    RecordsAffected = pp.get_int();
                    Int32 LastInsertId = pp.get_int();
                }
                else
                {
                    RecordsAffected = pp.get_int();
                }
            }

            return RecordsAffected;
        }

        /// <summary>
        /// Runs a server report and returns its body as one string, connecting first if needed.
        /// Failures also come back as strings beginning with "ERROR: ", so callers tell them apart
        /// by that prefix rather than by an exception or code.
        /// </summary>
        public string RunShortReport(string module, string script, string parameters, Dictionary<string, string> parms)
        {
            BelvaVan.CPGlobals.ServerCallCount += 1;

            string report = "";

            if (tcpClient == null || NStream == null)
            {
                if (!Initialized)
                {
                    return "ERROR: Please configure settings. They are required to download data.";
                }

                ReConnect(ref report);

                if (report.Length > 0)
                {
                    return "ERROR: Unable to connect to server: " + report;
                }
            }

            // Payload layout, shared with RunReport: database, module, script, parameters, int 1,
            // short pair count, short 0, then each pair as two strings. It is sent as request code
            // 8.
            Packet packet = new Packet();
            packet.add_string(Database);
            packet.add_string(module);
            packet.add_string(script);
            packet.add_string(parameters);
            packet.add_int(1);

            // Convert.ToInt16 throws OverflowException past 32767 entries, and a null dictionary
            // throws on Count.
            Int16 count = Convert.ToInt16(parms.Count);
            packet.add_short(count);
            packet.add_short(0);  // Option two

            foreach (KeyValuePair<string, string> pair in parms)
            {
                packet.add_string(pair.Key);
                packet.add_string(pair.Value);
            }

            List<byte> buffer = packet.MakePacket(8, false);

            int Return = Send(buffer);
            if (Return != 0)
            {
                return "ERROR: Send data failed.";
            }

            var rbuffer = new List<byte>();

            Return = Receive(rbuffer);

            PacketParser pp = new PacketParser(rbuffer);

            if (Return != 0)
            {
                report = "ERROR: " + pp.ParseError();
                return report;
            }

            string content = pp.get_string();

            return content;
        }

        /// <summary>
        /// Sends the same request as RunShortReport but decodes the reply with
        /// ReportResult.ParseReport. Every failure is reported through the result's ErrorMessage
        /// instead of the return value.
        /// </summary>
        public ReportResult RunReport(string module, string script, string parameters, Dictionary<string, string> parms)
        {
            BelvaVan.CPGlobals.ServerCallCount += 1;

            ReportResult rres = new ReportResult("");

            if (tcpClient == null || NStream == null)
            {
                if (!Initialized)
                {
                    rres.ErrorMessage = "RunReport: Please configure settings. They are required to download data.";
                    return rres;
                }

                string error_msg = "";
                ReConnect(ref error_msg);

                if (error_msg.Length > 0)
                {
                    rres.ErrorMessage = "RunReport: Unable to connect to server: " + error_msg;
                    return rres;
                }
            }

            Packet packet = new Packet();
            packet.add_string(Database);
            packet.add_string(module);
            packet.add_string(script);
            packet.add_string(parameters);
            packet.add_int(1);

            Int16 count = Convert.ToInt16(parms.Count);
            packet.add_short(count);
            packet.add_short(0);  // Option two

            foreach (KeyValuePair<string, string> pair in parms)
            {
                packet.add_string(pair.Key);
                packet.add_string(pair.Value);
            }

            List<byte> buffer = packet.MakePacket(8, false);

            int Return = Send(buffer);
            if (Return != 0)
            {
                rres.ErrorMessage = "RunReport: Send data failed.";
                return rres;
            }

            var rbuffer = new List<byte>();

            Return = Receive(rbuffer);

            PacketParser pp = new PacketParser(rbuffer);

            // Error text precedence: a message Receive set itself (missing header, short body,
            // decompression failure, exception) wins. Otherwise a server error flag means the body
            // holds the server's message, and any other code is shown as a number.
            if (Return != 0)
            {
                if (ErrorMessage.Length == 0)
                {
                    if (Return == CP_RECEIVED_ERROR_FROM_SERVER)
                    {
                        rres.ErrorMessage = pp.ParseError();
                    }
                    else
                    {
                        rres.ErrorMessage = "Error receiving data: " + Convert.ToString(Return);
                    }
                }
                else
                {
                    rres.ErrorMessage = ErrorMessage;
                }
                return rres;
            }

            // ParseReport's return value is the error text, empty on success; a non-empty one is
            // copied into the result's ErrorMessage.
            string err_msg = rres.ParseReport(pp);
            if (err_msg.Length > 0)
            {
                rres.ErrorMessage = err_msg;
                return rres;
            }
            return rres;
        }

        /// <summary>
        /// Sends a command line and a short 0 as request code 9, connecting first if needed, and
        /// fills a ProcessResult from the reply. Error handling mirrors RunReport, with
        /// "RunProcess:" prefixes on local failures.
        /// </summary>
        public ProcessResult RunProcess(string cmdline)
        {
            BelvaVan.CPGlobals.ServerCallCount += 1;

            ProcessResult pres = new ProcessResult("");

            if (tcpClient == null || NStream == null)
            {
                if (!Initialized)
                {
                    pres.ErrorMessage = "RunProcess: Please configure settings. They are required to download data.";
                    return pres;
                }

                string error_msg = "";
                ReConnect(ref error_msg);

                if (error_msg.Length > 0)
                {
                    pres.ErrorMessage = "RunProcess: Unable to connect to server: " + error_msg;
                    return pres;
                }
            }

            Packet packet = new Packet();
            packet.add_string(cmdline);
            packet.add_short(0);  // Option two

            List<byte> buffer = packet.MakePacket(9, false);

            int Return = Send(buffer);
            if (Return != 0)
            {
                pres.ErrorMessage = "RunProcess: Send data failed.";
                return pres;
            }

            var rbuffer = new List<byte>();

            Return = Receive(rbuffer);

            PacketParser pp = new PacketParser(rbuffer);

            if (Return != 0)
            {
                if (ErrorMessage.Length == 0)
                {
                    if (Return == CP_RECEIVED_ERROR_FROM_SERVER)
                    {
                        pres.ErrorMessage = pp.ParseError();
                    }
                    else
                    {
                        pres.ErrorMessage = "RunProcess: Error receiving data: " + Convert.ToString(Return);
                    }
                }
                else
                {
                    pres.ErrorMessage = ErrorMessage;
                }
                return pres;
            }

            pres.GetProcessResult(pp);
            return pres;
        }

        /// <summary>
        /// Sends the key followed by one byte of value 1 (Convert.ToByte(true)) as request code 27
        /// and returns the reply string. Errors are returned in-band as text starting with
        /// "GetSeqFileKey:" and are also kept in ErrorMessage. No connect is attempted.
        /// </summary>
        public string GetSeqFileKey(string key)
        {
            BelvaVan.CPGlobals.ServerCallCount += 1;

            Packet packet = new Packet();
            packet.add_string(key);
            packet.add_bytes(new byte[] { Convert.ToByte(true) });

            List<byte> buffer = packet.MakePacket(27, false);

            int Return = Send(buffer);
            if (Return != 0)
            {
                ErrorMessage = "GetSeqFileKey: Send data failed.";
                return ErrorMessage;
            }

            var rbuffer = new List<byte>();

            Return = Receive(rbuffer);

            PacketParser pp = new PacketParser(rbuffer);

            if (Return != 0)
            {
                ErrorMessage = "GetSeqFileKey: " + pp.ParseError();
                return ErrorMessage;
            }

            string str = pp.get_string();
            return str;
        }

        /// <summary>
        /// Only stores settings and derives the password hash; no socket is opened here. Resetting
        /// ServerVersion to 0 makes the next ReConnect query server info again. Compression 1 is
        /// the value later sent in the authentication packet. Always returns 0.
        /// </summary>
        public int Initialize(string host, int port, string database, string username, string password)
        {
            Host = host;
            Port = port;
            Database = database;
            Program = "Mobile";
            Username = username;

            // Hash password
            string passwd1 = password + "<FenlaLio>";
            // The value sent is the digest of the password with a fixed suffix appended, not of
            // the bare password. The plain password is not stored in any field.
            HashedPassword = GenerateMD5(passwd1);

            tcpClient = null;
            ProtocolVersion = 32;
            ServerVersion = 0;

            SSLRequired = false;
            Compression = 1;

            return 0;
        }

		/// <summary>
		/// Encoding.ASCII replaces each non-ASCII character with '?' before hashing, and the MD5
		/// result is always 16 bytes.
		/// </summary>
		public byte[] GenerateMD5(string str)
		{
			MD5CryptoServiceProvider	x = new MD5CryptoServiceProvider();
			byte[]				bytes = Encoding.ASCII.GetBytes(str);

			bytes = x.ComputeHash(bytes);

			return bytes;
		}

        /// <summary>
        /// Passed as the async state object to BeginConnect in ReConnect.
        /// </summary>
        private class State
        {
            public TcpClient Client { get; set; }
            public bool Success { get; set; }
        }

        /// <summary>
        /// ReConnect detects completion by waiting on the result's wait handle, so this callback
        /// does no work.
        /// </summary>
        private void EndConnect(IAsyncResult ar)
        {
            return;

        }

        /// <summary>
        /// Return codes shared by Send, Receive and the request methods. RunReport and RunProcess
        /// compare against CP_RECEIVED_ERROR_FROM_SERVER to decide whether the error text is in the
        /// reply body.
        /// </summary>
        const int CP_LOST_CONNECTION = -6;
        const int CP_RECEIVED_ERROR_FROM_SERVER = -4;
        const int CP_EXCEPTION_THROWN = -23;

        /// <summary>
        /// Replaces any existing client, connects with a 5000 ms limit, fetches server info and
        /// then authenticates with request code 2. Returns 0 on success, -21 with no host, -18 on a
        /// failed or timed-out connect, or a CP_ code or parser error id. Every failure except the
        /// no-host case leaves a reason in error_msg.
        /// </summary>
        public int ReConnect(ref string error_msg)
        {
            BelvaVan.CPGlobals.ConnectCount += 1;

            if (Host == null || Host.Length == 0)
            {
                return -21;
            }

            if (tcpClient != null)
            {
                tcpClient.Close();
            }
            tcpClient = new TcpClient();

            State state = new State() { Client = tcpClient, Success = true };

            System.IAsyncResult result = null;

            bool success = false;
            try
            {
                result = tcpClient.BeginConnect(Host, Port, new AsyncCallback(EndConnect), state);

                // WaitOne returns false when the connect has not completed within 5000 ms, which
                // leads to the -18 return below.
                success = result.AsyncWaitHandle.WaitOne(_shortTimeout, false);
            } catch (Exception e)
            {
                error_msg = "ReConnect: Exception thrown by BeginConnect. Unable to connect to sever: " + e.Message;
                return CP_EXCEPTION_THROWN;
            }

            if (!success || !tcpClient.Connected)
            {
                error_msg = "ReConnect: BeginConnect failed. Unable to connect to server.";
                return -18;
            }

            try
            {
                NStream = tcpClient.GetStream();
                // A stream that cannot be written is torn down at once, so Connected and the
                // lazy-connect checks see no stream.
                if (!NStream.CanWrite)
                {
                    NStream.Dispose();
                    NStream = null;
                    tcpClient.Close();
                    tcpClient = null;
                    error_msg = "ReConnect: Connect failed: Unable to setup NetworkStream.";
                    return CP_LOST_CONNECTION; // Lost connection
                }
            } catch (Exception e)
            {
                error_msg = "ReConnect: Exception thrown by tcpClient.GetStream(). Unable to connect to sever: " + e.Message;
                return CP_EXCEPTION_THROWN;
            }
            // A finite receive timeout during the handshake keeps GetServerInfo and the
            // authentication read from blocking indefinitely. It is set back to 0 after
            // authentication.
            tcpClient.ReceiveTimeout = _shortTimeout;

            // Runs over the new stream before authentication and skips the request when
            // ServerVersion is already non-zero.
            int Return = GetServerInfo(ref error_msg);

            // Connect Via sending authentication packet
            Packet packet = new Packet();
            // Authentication payload order: username, the 16-byte hash, the string "0", database,
            // program name ("Mobile" from Initialize), a byte 2 and then the Compression byte.
            packet.add_string(Username);
            packet.add_bytes(HashedPassword);
            packet.add_string("0");
            packet.add_string(Database);
            packet.add_string(Program); // Program
            byte[] b1 = new byte[] { 2 };
            packet.add_bytes(b1);
            b1[0] = Compression;
            packet.add_bytes(b1);

            List<byte> buffer = null;
            int send_return = -1;
            try
            {
                buffer = packet.MakePacket(2, false);
                if (buffer != null)
                {
                    send_return = Send(buffer);
                }
            } catch (Exception e)
            {
                error_msg = "ReConnect: Exception thrown when attempting to send data: " + e.Message;
                return CP_EXCEPTION_THROWN;
            }
            if (send_return != 0)
            {
                error_msg = "ReConnect: Send failed with return code: " + Convert.ToString(send_return);
                return send_return;
            }

            var rbuffer = new List<byte>();
            try
            {
                send_return = Receive(rbuffer);
            } catch (Exception e) {
                error_msg = "ReConnect: Exception thrown when attempting to retrieve data: " + e.Message;
                return CP_EXCEPTION_THROWN;
            }

            PacketParser pp = null;
            try
            {
                pp = new PacketParser(rbuffer);
            } catch (Exception e)
            {
                error_msg = "ReConnect: Exception thrown when attempting to load parser with retrieved data: " + e.Message;
                return CP_EXCEPTION_THROWN;
            }

            // On a failed reply the socket is closed, so later lazy-connect checks find no stream
            // and reconnect from scratch.
            if (send_return != 0)
            {
                if (pp != null)
                {
                    ErrorMessage = pp.ParseError();
                } else
                {
                    ErrorMessage = "ReConnect: Unable to create PacketParser, null returned.";
                }
                error_msg = ErrorMessage;
                Disconnect();
                return send_return;
            }

            // The reply holds three ints read in order. pp.ErrorMessage is checked once after all
            // three reads, and its ErrorId becomes the return code.
            ServerVersion = pp.get_int();
            ConnectionId = pp.get_int();
            DatabaseType = pp.get_int();

            if (pp.ErrorMessage.Length > 0)
            {
                ErrorMessage = pp.ErrorMessage;
                error_msg = ErrorMessage;
                send_return = pp.ErrorId;
            }

            // For TcpClient a receive timeout of 0 means no timeout, so later replies may take as
            // long as the server needs.
            tcpClient.ReceiveTimeout = 0;

            return send_return;
        }

        /// <summary>
        /// Closes the stream, then the client, ignoring any exception from either, and nulls both
        /// so Connected is false and the lazy-connect paths reconnect. It can be called when
        /// nothing is open, and the disconnect counter increments either way.
        /// </summary>
        public void Disconnect()
        {
            BelvaVan.CPGlobals.DisconnectCount += 1;

            if (NStream != null)
            {
                try
                {
                    NStream.Close();
                    NStream.Dispose();
                }
                catch { }
                NStream = null;
            }
            if (tcpClient != null)
            {
                try
                {
                    tcpClient.Close();
                }
                catch { }
                tcpClient = null;
            }
        }

        /// <summary>
        /// Writes the whole buffer in one call. Returns 0, CP_LOST_CONNECTION when there is no
        /// writable stream, or CP_EXCEPTION_THROWN when the write throws.
        /// </summary>
        public int Send(List<byte> buffer)
        {
            int Return = 0;

            if (tcpClient == null || NStream == null)
            {
                Return = CP_LOST_CONNECTION;
            }
            else
            {
                try
                {
                    if (NStream.CanWrite)
                    {
                        Byte[] buff = buffer.ToArray();
                        NStream.Write(buff, 0, buff.Length);
                    }
                    else
                    {
                        Return = CP_LOST_CONNECTION;
                    }
                }
                catch
                {
                    Return = CP_EXCEPTION_THROWN;
                }
            }

            return Return;
        }

        /// <summary>
        /// Reads one reply with a 5-byte header. The first four bytes are the body length in the
        /// machine's byte order (BitConverter), and the fifth byte holds flags: bit 0 for a
        /// compressed body, bit 1 for a server error. The decoded body replaces the contents of
        /// buffer. With no connection it returns 0 and leaves buffer untouched.
        /// </summary>
        public int Receive(List<byte> buffer)
        {
            if (tcpClient == null || NStream == null)
            {
                return 0;
            }

            buffer.Clear();
            Byte[] r_buff = new Byte[5];

            ErrorMessage = string.Empty;

            int Return = 0;

            int nBytes = -1;
            try
            {
                nBytes = NStream.Read(r_buff, 0, r_buff.Length);
                // TCP may deliver the header in pieces; read the rest of it before parsing.
                int nMore = nBytes;
                // If the first read yields 3 bytes, the loop asks for the remaining 2 at offset 3.
                // A read of 0 means the peer closed, which ends the loop with a short header.
                while (nMore > 0 && nBytes < r_buff.Length)
                {
                    nMore = NStream.Read(r_buff, nBytes, r_buff.Length - nBytes);
                    nBytes += nMore;
                }
            } catch (Exception e)
            {
                ErrorMessage = "Receive: Execption thrown while reading header: " + e.Message;
                return CP_EXCEPTION_THROWN;
            }
            // A short header returns CP_RECEIVED_ERROR_FROM_SERVER with ErrorMessage set. That
            // non-empty ErrorMessage is how RunReport and RunProcess tell it apart from a server
            // error carried in a body.
            if (nBytes < r_buff.Length)
            {
                ErrorMessage = "Receive: No packet header received.";
                Return = CP_RECEIVED_ERROR_FROM_SERVER;
            }
            else
            {
                int nLen = -1;
                try
                {
                    nLen = BitConverter.ToInt32(r_buff, 0);
                } catch { }
                    byte Flags = r_buff[4];
                bool Compressed = ((Flags & 1) != 0);
                bool Error = ((Flags & 2) != 0);

                // A length of 0 or less reads no body, leaves buffer empty and returns 0, even if
                // the error flag is set.
                if (nLen > 0)
                {
                    byte[] r_buff2 = null;
                    byte[] r_chunk = null;
                    try
                    {
                        // The chunk never exceeds 8192 bytes, so a large declared length does not
                        // allocate a matching array before any data arrives.
                        r_chunk = new Byte[Math.Min(nLen, _readChunkSize)];
                    } catch (Exception e)
                    {
                        ErrorMessage = "Receive: Exception thrown when allocating data buffer. Unable to load received data: " + e.Message;
                        return CP_EXCEPTION_THROWN;
                    }

                    MemoryStream r_data = new MemoryStream();
                    int nBytes2 = -1;
                    try
                    {
                        nBytes2 = NStream.Read(r_chunk, 0, r_chunk.Length);
                    } catch (Exception e)
                    {
                        ErrorMessage = "Receive: Exception thrown reading data: " + e.Message;
                        return CP_EXCEPTION_THROWN;
                    }
                    if (nBytes2 > 0)
                    {
                        r_data.Write(r_chunk, 0, nBytes2);
                    }

                    // Sometimes not all of the bytes have been read, so we need to try and read the rest before we continue

                    int nBytesOutstanding = nLen - nBytes2;

                    try
                    {
                        // Each pass asks for at most the chunk size or what is still missing, so
                        // it never reads past this packet. Example: nLen 20000 with a first read
                        // of 8192 leaves 11808, then 3616 after the next full chunk.
                        while (nBytesOutstanding > 0)
                        {
                            int nByi = NStream.Read(r_chunk, 0, Math.Min(r_chunk.Length, nBytesOutstanding));
                            if (nByi == 0)
                            {
                                // Connection terminated
                                break;
                            }
                            r_data.Write(r_chunk, 0, nByi);
                            nBytes2 += nByi;
                            nBytesOutstanding = nLen - nBytes2;
                        }
                    } catch (Exception e)
                    {
                        ErrorMessage = "Receive: Exception thrown when receiving additional data: " + e.Message;
                        return CP_EXCEPTION_THROWN;
                    }


                    // A shortfall means the stream ended early. It returns CP_LOST_CONNECTION and
                    // buffer stays empty.
                    if (nBytes2 != nLen)
                    {
                        ErrorMessage = "Receive: Expected: " + Convert.ToString(nLen) + " bytes, received: " + Convert.ToString(nBytes2);
                        Return = CP_LOST_CONNECTION;
                    }
                    else
                    {
                        r_buff2 = r_data.ToArray();
                        // A compressed body starts with a 4-byte field that is skipped, and the
                        // remaining nLen - 4 bytes are zlib data; with nLen 100, the 96 bytes from
                        // offset 4 are inflated. A body under 4 bytes cannot hold that field and
                        // returns -7.
                        if (Compressed && nLen < 4)
                        {
                            ErrorMessage = "Receive: Compressed packet is too short: " + Convert.ToString(nLen) + " bytes";
                            Return = -7;
                        }
                        else if (Compressed)
                        {
                            int nCompressed = nLen - 4;
                            byte[] b = new byte[nCompressed];
                            Array.ConstrainedCopy(r_buff2, 4, b, 0, nCompressed);

                            try
                            {
                                r_buff2 = Ionic.Zlib.ZlibStream.UncompressBuffer(b);
                                buffer.InsertRange(0, r_buff2);
                            } catch (Exception e) {
                                ErrorMessage = "Receive: Exception caught while decompressing data: " + e.Message;
                                Return = -7;
                            }
                        }
                        else
                        {
                            buffer.InsertRange(0, r_buff2);
                        }

                        // The error flag is applied after the body is stored, so buffer still
                        // holds the server's error payload for ParseError.
                        if (Error)
                        {
                            Return = CP_RECEIVED_ERROR_FROM_SERVER;
                        }
                    }
                }
            }

            return Return;
        }

    }

    public class ConnectionMessage
    {
        public void SendConnectMessage()
        {
        }
    }

}
