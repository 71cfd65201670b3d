/*
 * Builds one outgoing binary message. The add_ methods write typed fields into a payload buffer,
 * and MakePacket puts a fixed 11-byte header in front of that payload. Multi-byte values come from
 * BitConverter and so follow the platform byte order. Each add_ method catches and logs its own
 * exceptions, so a failed field is left out instead of stopping the caller.
 */
using System;
using System.Collections.Generic;

namespace NorviRio
{
	public class Packet
	{

		List<byte> OutgoingData;
		/// <summary>
		/// Counts payload bytes written and becomes the length field; InsertRange at this index
		/// appends as long as it equals OutgoingData.Count.
		/// </summary>
		int NextOutByte;

		public Packet()
		{
			OutgoingData = new List<byte>();
			NextOutByte = 0;
		}

		/// <summary>
		/// Header layout: bytes 0–3 are 'C','P','N','T', 4–5 the function id, 6–9 the payload
		/// length, 10 the compression flag, and then the payload. For example, add_int then
		/// add_string("ab") gives a length of 4 + 3 = 7 and an 18-byte packet.
		/// </summary>
		public List<byte> MakePacket( Int16 function_id, Boolean compression)
		{
			List<byte> packet = new List<byte>();

            try
            {
                packet.Add(System.Text.Encoding.ASCII.GetBytes("C")[0]);
                packet.Add(System.Text.Encoding.ASCII.GetBytes("P")[0]);
                packet.Add(System.Text.Encoding.ASCII.GetBytes("N")[0]);
                packet.Add(System.Text.Encoding.ASCII.GetBytes("T")[0]);

                byte compress_byte = 0;
                // Only the flag is recorded; the payload is not compressed here.
                if (compression)
                {
                    compress_byte = 1;
                }
                int data_length = NextOutByte;
                byte[] fnid = BitConverter.GetBytes(function_id);
                // The list holds exactly 4 and then 6 bytes at these points, so both inserts
                // append.
                packet.InsertRange(4, fnid);
                fnid = BitConverter.GetBytes(data_length);
                packet.InsertRange(6, fnid);
                packet.Add(compress_byte);
                packet.AddRange(OutgoingData);

            }
            catch (Exception ex)
            {
                cputilities.Log("MakePacket: Exception thrown: " + ex.Message);
            }

            return packet;
		}

		/// <summary>
		/// Writes the ASCII bytes followed by a zero byte, so "ab" adds three bytes.
		/// </summary>
		public void add_string( String value)
		{
            // A null string goes out as an empty one, so the fields after it stay in place.
            value = value ?? "";
            try
            {
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(value);
                OutgoingData.InsertRange(NextOutByte, bytes);
                NextOutByte += value.Length;

                OutgoingData.Add((byte)0);
                NextOutByte++;
            }
            catch (Exception ex)
            {
                cputilities.Log("add_string: Exception thrown: " + ex.Message);
            }

        }

        public void add_char(char value)
        {
            try
            {
                char[] chars = new char[1];
                chars[0] = value;
                // ASCII encoding replaces a non-ASCII character with '?', so this always adds one
                // byte.
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(chars);
                OutgoingData.Add(bytes[0]);
                NextOutByte++;
            }
            catch (Exception ex)
            {
                cputilities.Log("add_char: Exception thrown: " + ex.Message);
            }

        }

        public void add_int(int value)
        {
            try
            {
                // Adds four bytes; add_short below adds two.
                byte[] bytes = BitConverter.GetBytes(value);
                OutgoingData.InsertRange(NextOutByte, bytes);
                NextOutByte += bytes.Length;
            }
            catch (Exception ex)
            {
                cputilities.Log("add_int: Exception thrown: " + ex.Message);
            }

        }

        public void add_short(short value)
        {
            try
            {
                byte[] bytes = BitConverter.GetBytes(value);
                OutgoingData.InsertRange(NextOutByte, bytes);
                NextOutByte += bytes.Length;
            }
            catch (Exception ex)
            {
                cputilities.Log("add_short: Exception thrown: " + ex.Message);
            }
        }

        public void add_bytes(byte[] source)
        {
            try
            {
                // A null array throws here, which is caught and logged, and nothing is added.
                OutgoingData.InsertRange(NextOutByte, source);
                NextOutByte += source.Length;
            }
            catch (Exception ex)
            {
                cputilities.Log("add_bytes: Exception thrown: " + ex.Message);
            }
        }

    }
}
