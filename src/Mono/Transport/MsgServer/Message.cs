/*
 * Defines a connection message and its binary layout: kind byte, dispatch, ID, hr, record count,
 * then each record in turn. Write and Read use the same field order, and MessageServer wraps the
 * written bytes in a length-prefixed frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Proxy.Mono.Transport.PrxDynamicDataExchange;

namespace Proxy.Mono.Transport.MsgServer
{
    public enum MessageKinds : byte
    {
        Hello,
        Request,
        Reply,
        Start,
        Stop,
        MediumStop
    }

    /// <summary>
    /// One message on a connection: a request to a dispatch number, or the reply to the request
    /// with the same ID, carrying an hr and records. ID 0 means none.
    /// </summary>
    public class Message
    {
        public MessageKinds Kind { get; set; }
        public int Dispatch { get; set; }
        public uint ID { get; set; }
        public int Hr { get; set; }
        /// <summary>
        /// The list is created once in the constructor and filled in place; Read creates the
        /// message with no records and then adds them.
        /// </summary>
        public List<Record> Records { get; private set; }

        public Message(MessageKinds kind, int dispatch, uint id, params Record[] records)
        {
            Kind = kind;
            Dispatch = dispatch;
            ID = id;
            Records = new List<Record>(records);
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write((byte)Kind);
            writer.Write(Dispatch);
            writer.Write(ID);
            writer.Write(Hr);
            writer.Write(Records.Count);
            foreach (Record record in Records)
            {
                record.Write(writer);
            }
        }

        public static Message Read(BinaryReader reader)
        {
            // Arguments are evaluated left to right, so kind, dispatch and ID are read in the
            // order Write wrote them.
            Message message = new Message((MessageKinds)reader.ReadByte(), reader.ReadInt32(), reader.ReadUInt32());
            message.Hr = reader.ReadInt32();
            // A count of zero or less reads no records.
            for (int n = reader.ReadInt32(); n > 0; n--)
            {
                message.Records.Add(Record.Read(reader));
            }
            return message;
        }
    }
}
