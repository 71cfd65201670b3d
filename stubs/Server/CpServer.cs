// Stand-in for the company server: the protocol that src/NorviRio speaks (CPConnection, Packet,
// PacketParser) over loopback TCP.
// Requests are "CPNT", a function id, a payload length, a compression flag and the payload;
// answers are a payload length, a flags byte (1 compressed, 2 error) and the payload.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Server
{
    public sealed class CpServer : IDisposable
    {
        const char ProtocolVersion = (char)32;
        const short ServerVersion = 1;

        readonly TcpListener _listener;
        readonly Store _store;
        readonly string _database;
        readonly string _user;
        readonly string _password;
        int _lastConnectionId;

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>Port 0 takes a free port.</summary>
        public CpServer(int port, string dbfile, string database, string user, string password)
        {
            _store = new Store(dbfile);
            _database = database;
            _user = user;
            _password = password;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(accept) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Stop();
            _store.Dispose();
        }

        void accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
            catch (InvalidOperationException)
            {
            }
        }

        class Session
        {
            public bool LoggedOn;
            public bool Compress;
        }

        void serve(TcpClient client)
        {
            var session = new Session();
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte[] header = readExactly(stream, 11);
                        if (header == null)
                            return;
                        if (Encoding.ASCII.GetString(header, 0, 4) != "CPNT")
                            return;
                        short function = BitConverter.ToInt16(header, 4);
                        int length = BitConverter.ToInt32(header, 6);
                        byte[] payload = length > 0 ? readExactly(stream, length) : new byte[0];
                        if (payload == null)
                            return;
                        byte[] answer = handle(session, function, new Request(payload));
                        stream.Write(answer, 0, answer.Length);
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        static byte[] readExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        byte[] handle(Session session, short function, Request request)
        {
            try
            {
                if (function == 30)
                    return answer(new Answer().Char(ProtocolVersion).Short(ServerVersion).Bool(false));
                if (function == 2)
                    return logOn(session, request);
                if (!session.LoggedOn)
                    return error(1, "Not logged on.");
                switch (function)
                {
                    case 1:
                        return answer(new Answer());
                    case 23:
                        return answer(_store.RunSql(request.String()));
                    case 8:
                        return report(session, request);
                    case 9:
                        return process(request);
                    case 27:
                        return answer(new Answer().String(_store.NextKey(request.String())));
                    default:
                        return error(2, "Unknown function " + function + ".");
                }
            }
            catch (Exception ex)
            {
                return error(3, ex.Message);
            }
        }

        byte[] logOn(Session session, Request request)
        {
            string user = request.String();
            byte[] hash = request.Bytes(16);
            request.String();
            string database = request.String();
            request.String();
            request.Bytes(1);
            session.Compress = request.Bytes(1)[0] != 0;

            if (user != _user)
                return error(10, "Unknown user '" + user + "'.");
            if (!hash.SequenceEqual(MD5.HashData(Encoding.ASCII.GetBytes(_password + "<FenlaLio>"))))
                return error(11, "Wrong password for user '" + user + "'.");
            if (database != _database)
                return error(12, "Unknown database '" + database + "'.");

            session.LoggedOn = true;
            int id = Interlocked.Increment(ref _lastConnectionId);
            return answer(new Answer().Int(ServerVersion).Int(id).Int(1));
        }

        byte[] report(Session session, Request request)
        {
            request.String();
            request.String();
            string script = request.String();
            string text;
            switch (script)
            {
                case "mob_getlicense":
                    // This stand-in grants no licence to any device.
                    text = "No licence: this server registers no devices.";
                    break;
                case "mob_gettrucks":
                    text = _store.TrucksReport();
                    break;
                default:
                    text = "ERROR: Unknown report script '" + script + "'.\n";
                    break;
            }
            byte[] payload = Encoding.ASCII.GetBytes(text);
            return session.Compress ? compressed(payload) : answer(payload, 0);
        }

        static byte[] process(Request request)
        {
            string cmdline = request.String();
            var info = new ProcessStartInfo("/bin/sh")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add(cmdline);
            using Process p = Process.Start(info);
            var stderr = p.StandardError.ReadToEndAsync();
            string stdout = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return answer(new Answer().Int(p.ExitCode).String(stdout).String(stderr.Result));
        }

        static byte[] answer(Answer payload) => answer(payload.ToArray(), 0);

        static byte[] error(int id, string message) => answer(new Answer().Int(id).String(message).ToArray(), 2);

        static byte[] compressed(byte[] payload)
        {
            var output = new MemoryStream();
            output.Write(BitConverter.GetBytes(payload.Length));
            using (var zlib = new ZLibStream(output, CompressionLevel.Optimal, true))
                zlib.Write(payload);
            return answer(output.ToArray(), 1);
        }

        static byte[] answer(byte[] payload, byte flags)
        {
            var packet = new List<byte>(BitConverter.GetBytes(payload.Length));
            packet.Add(flags);
            packet.AddRange(payload);
            return packet.ToArray();
        }

        class Request
        {
            readonly byte[] _data;
            int _pos;

            public Request(byte[] data) => _data = data;

            public string String()
            {
                int end = Array.IndexOf(_data, (byte)0, _pos);
                if (end < 0)
                    end = _data.Length;
                string s = Encoding.ASCII.GetString(_data, _pos, end - _pos);
                _pos = Math.Min(end + 1, _data.Length);
                return s;
            }

            public byte[] Bytes(int count)
            {
                if (_pos + count > _data.Length)
                    throw new InvalidDataException("The request is shorter than its function needs.");
                byte[] bytes = _data.Skip(_pos).Take(count).ToArray();
                _pos += count;
                return bytes;
            }
        }
    }

    /// <summary>An answer payload, written in the client's byte order.</summary>
    public class Answer
    {
        readonly List<byte> _data = new List<byte>();

        public Answer Char(char c) { _data.Add((byte)c); return this; }
        public Answer Bool(bool b) { _data.Add(b ? (byte)1 : (byte)0); return this; }
        public Answer Byte(byte b) { _data.Add(b); return this; }
        public Answer Short(short s) { _data.AddRange(BitConverter.GetBytes(s)); return this; }
        public Answer Int(int i) { _data.AddRange(BitConverter.GetBytes(i)); return this; }
        public Answer String(string s) { _data.AddRange(Encoding.ASCII.GetBytes(s ?? "")); _data.Add(0); return this; }
        public byte[] ToArray() => _data.ToArray();
    }
}
