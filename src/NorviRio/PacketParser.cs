using System;
using System.Collections.Generic;
using System.Text;

namespace NorviRio
{
    /// <summary>
    /// Reads the payload of a server answer from front to back. Integers are little-endian and
    /// strings are ASCII ending in a 0 byte; report answers are text lines of '^'-separated fields.
    /// </summary>
    public class PacketParser
    {
        List<byte> _data;
        int _pos;

        public string ErrorMessage = "";
        public int ErrorId = 0;

        public PacketParser(List<byte> data)
        {
            _data = data ?? new List<byte>();
            _pos = 0;
        }

        public bool Eof()
        {
            return _pos >= _data.Count;
        }

        public void BackUp(int count)
        {
            _pos = Math.Max(0, _pos - count);
        }

        byte[] take(int count)
        {
            if (_pos + count > _data.Count)
                throw new InvalidOperationException("PacketParser: read past the end of the packet.");
            byte[] bytes = _data.GetRange(_pos, count).ToArray();
            _pos += count;
            return bytes;
        }

        public byte get_byte()
        {
            return take(1)[0];
        }

        public char get_char()
        {
            return (char)get_byte();
        }

        public bool get_bool()
        {
            return get_byte() != 0;
        }

        public short get_short()
        {
            return BitConverter.ToInt16(take(2), 0);
        }

        public int get_int()
        {
            return BitConverter.ToInt32(take(4), 0);
        }

        /// <summary>
        /// Reads the text up to the first of the stop bytes and skips that byte; the end of the
        /// packet also ends the text.
        /// </summary>
        string readTo(params byte[] stops)
        {
            int start = _pos;
            while (_pos < _data.Count && Array.IndexOf(stops, _data[_pos]) < 0)
                _pos++;
            string text = Encoding.ASCII.GetString(_data.GetRange(start, _pos - start).ToArray());
            if (_pos < _data.Count)
                _pos++;
            return text;
        }

        public string get_string()
        {
            if (Eof())
                return null;
            return readTo(0);
        }

        public string get_headerline()
        {
            if (Eof())
                return "";
            return readTo((byte)'\n');
        }

        public string get_field()
        {
            if (Eof())
                return null;
            return readTo((byte)'^', (byte)'\n');
        }

        /// <summary>
        /// Reads an error answer: the error id, then its message.
        /// </summary>
        public string ParseError()
        {
            if (Eof())
            {
                ErrorMessage = "The server returned an error without a message.";
                return ErrorMessage;
            }
            try
            {
                ErrorId = get_int();
                ErrorMessage = get_string() ?? "";
            }
            catch (Exception ex)
            {
                ErrorMessage = "ParseError: Unable to read the server's error: " + ex.Message;
            }
            return ErrorMessage;
        }
    }
}
