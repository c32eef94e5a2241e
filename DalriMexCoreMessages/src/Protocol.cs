/*
 * Frames bags of named values for the named pipe. Write serializes every member into a memory
 * buffer, prefixes the buffer's length and sends the whole frame in one write. Read takes the
 * 4-byte length, gets exactly that many bytes through ReadExactly and rebuilds the bag member by
 * member, using the tag written before each value to decode it.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Text;

namespace DalriMex.Protocol
{
    /// <summary>
    /// The wire format between the credential provider and the service: one message is a
    /// little-endian Int32 byte count followed by that many bytes holding the member count
    /// (Int32) and, per member, its name (UTF-8, length-prefixed), a type tag and the value.
    /// </summary>
    public static class MessageSerializer
    {
        /// <summary>The named pipe the service listens on.</summary>
        public const string PipeName = "DalriMex_Service";

        /// <summary>
        /// These numbers are what travels on the wire, so both ends must agree on them.
        /// </summary>
        private enum Tag : byte { Null = 0, String = 1, Bool = 2, Byte = 3, Int = 4 }

        public static void Write(Stream stream, ExpandoObject message)
        {
            MemoryStream body = new MemoryStream();
            // leaveOpen keeps body usable after the writer is disposed, and disposing the writer
            // flushes it before body's length is read below.
            using (BinaryWriter writer = new BinaryWriter(body, Encoding.UTF8, true))
            {
                IDictionary<string, object> members = message;
                writer.Write(members.Count);
                foreach (KeyValuePair<string, object> member in members)
                {
                    // BinaryWriter writes a string as a 7-bit-encoded length followed by its UTF-8
                    // bytes. A member Result = true takes 1+6 name bytes, one tag byte and one
                    // value byte, so a bag holding only that member has a 13-byte body including
                    // the Int32 count, and a 17-byte frame.
                    writer.Write(member.Key);
                    switch (member.Value)
                    {
                        case null: writer.Write((byte)Tag.Null); break;
                        case string s: writer.Write((byte)Tag.String); writer.Write(s); break;
                        case bool b: writer.Write((byte)Tag.Bool); writer.Write(b); break;
                        case byte by: writer.Write((byte)Tag.Byte); writer.Write(by); break;
                        case int i: writer.Write((byte)Tag.Int); writer.Write(i); break;
                        // Nothing reaches stream when this throws, because the frame is sent only
                        // after the whole body is built.
                        default: throw new InvalidDataException("Member " + member.Key + " has a type the protocol cannot carry: " + member.Value.GetType());
                    }
                }
            }
            byte[] frame = new byte[4 + body.Length];
            BitConverter.GetBytes((int)body.Length).CopyTo(frame, 0);
            body.ToArray().CopyTo(frame, 4);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        /// <summary>Reads one message; null when the stream ends before a message starts.</summary>
        public static ExpandoObject Read(Stream stream)
        {
            byte[] header = ReadExactly(stream, 4);
            if (header == null)
                return null;
            // A zero length gives an empty body, and the ReadInt32 below then throws
            // EndOfStreamException.
            byte[] body = ReadExactly(stream, BitConverter.ToInt32(header, 0));
            if (body == null)
                throw new EndOfStreamException("The message ended early");

            ExpandoObject message = new ExpandoObject();
            IDictionary<string, object> members = message;
            using (BinaryReader reader = new BinaryReader(new MemoryStream(body), Encoding.UTF8))
            {
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    string name = reader.ReadString();
                    switch ((Tag)reader.ReadByte())
                    {
                        // A name that appears twice in a body keeps its last value.
                        case Tag.Null: members[name] = null; break;
                        case Tag.String: members[name] = reader.ReadString(); break;
                        case Tag.Bool: members[name] = reader.ReadBoolean(); break;
                        case Tag.Byte: members[name] = reader.ReadByte(); break;
                        case Tag.Int: members[name] = reader.ReadInt32(); break;
                        default: throw new InvalidDataException("Unknown type tag for member " + name);
                    }
                }
            }
            return message;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                // Stream.Read may return fewer bytes than requested, so the loop continues until
                // count bytes have arrived.
                int n = stream.Read(buffer, done, count - done);
                if (n == 0)
                    return done == 0 ? null : throw new EndOfStreamException("The message ended early");
                done += n;
            }
            return buffer;
        }
    }
}
