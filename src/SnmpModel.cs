/*
 * Reads a network device's model description over SNMP v1: Tlv, Join and Oid hand-build the BER
 * bytes for a GetNextRequest, and Read, Children, Integer and OidText decode the reply. ReadModel
 * walks the hrDeviceDescr column one row per request and returns the first usable text. It returns
 * null after a timeout, a malformed reply or any mismatch, because the decoders signal errors with
 * exceptions that ReadModel catches. Get sends one GetRequest or GetNextRequest for a list of OIDs
 * on the same helpers and returns each varbind's OID and value (null on any failure), for the
 * page counters the heartbeat reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

public static class SnmpModel
{
    sealed class Node
    {
        public byte Tag;
        public byte[] Data;
    }

    static byte[] Join(params byte[][] parts)
    {
        return parts.SelectMany(p => p).ToArray();
    }

    /// <summary>
    /// Lengths under 128 take one byte and longer ones use the 0x82 two-byte form, e.g. 300 bytes
    /// gives 82 01 2C.
    /// </summary>
    static byte[] Tlv(byte tag, byte[] value)
    {
        var length = value.Length < 128
            ? new byte[] { (byte)value.Length }
            : new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length };
        return Join(new[] { tag }, length, value);
    }

    /// <summary>
    /// The first two arcs share one byte (1.3 gives 43), and each later arc becomes base-128 digits
    /// with the high bit set on all but the last, e.g. 300 gives 82 2C.
    /// </summary>
    static byte[] Oid(string value)
    {
        var items = value.Split('.').Select(uint.Parse).ToArray();
        var bytes = new List<byte> { (byte)(40 * items[0] + items[1]) };
        foreach (var item in items.Skip(2))
        {
            var number = item;
            var part = new List<byte> { (byte)(number & 0x7F) };
            while ((number >>= 7) > 0) part.Insert(0, (byte)((number & 0x7F) | 0x80));
            bytes.AddRange(part);
        }
        return Tlv(0x06, bytes.ToArray());
    }

    /// <summary>
    /// Decodes the element at pos and moves pos past it; a long-form length takes 1 to 4 bytes, and
    /// a length that runs past the buffer throws InvalidDataException.
    /// </summary>
    static Node Read(byte[] bytes, ref int pos)
    {
        if (pos + 2 > bytes.Length) throw new InvalidDataException();
        var tag = bytes[pos++];
        int length = bytes[pos++];
        if ((length & 0x80) != 0)
        {
            var count = length & 0x7F;
            if (count == 0 || count > 4 || pos + count > bytes.Length) throw new InvalidDataException();
            length = 0;
            for (var i = 0; i < count; i++) length = checked((length * 256) + bytes[pos++]);
        }
        if (length < 0 || length > bytes.Length - pos) throw new InvalidDataException();
        var data = new byte[length];
        Array.Copy(bytes, pos, data, 0, length);
        pos += length;
        return new Node { Tag = tag, Data = data };
    }

    static List<Node> Children(byte[] data)
    {
        var pos = 0;
        var result = new List<Node>();
        while (pos < data.Length) result.Add(Read(data, ref pos));
        return result;
    }

    /// <summary>
    /// Accepts only INTEGER elements of up to four bytes, read big-endian as unsigned; a value
    /// above int.MaxValue throws OverflowException.
    /// </summary>
    static int Integer(Node node)
    {
        if (node.Tag != 0x02 || node.Data.Length > 4) throw new InvalidDataException();
        var value = 0;
        foreach (var b in node.Data) value = checked((value * 256) + b);
        return value;
    }

    /// <summary>
    /// The first byte splits into two arcs (43 gives 1.3); each later byte adds seven bits until a
    /// byte without the high bit ends the arc.
    /// </summary>
    static string OidText(byte[] data)
    {
        if (data.Length == 0) throw new InvalidDataException();
        var parts = new List<uint> { (uint)(data[0] / 40), (uint)(data[0] % 40) };
        uint current = 0;
        foreach (var b in data.Skip(1))
        {
            current = checked(current * 128u + (uint)(b & 0x7F));
            if ((b & 0x80) == 0)
            {
                parts.Add(current);
                current = 0;
            }
        }
        return string.Join(".", parts);
    }

    public static string ReadModel(string address)
    {
        try
        {
            var oid = "1.3.6.1.2.1.25.3.2.1.3"; // HOST-RESOURCES-MIB::hrDeviceDescr
            using (var client = new UdpClient(AddressFamily.InterNetwork))
            {
                client.Client.ReceiveTimeout = 700;
                client.Connect(IPAddress.Parse(address), 161);
                // Each reply's OID becomes the next request's OID, so up to four rows are tried
                // and empty or control-character rows are passed over.
                for (var i = 0; i < 4; i++)
                {
                    // The id stays within 1..0x800000, so the first byte sent is zero and the id
                    // reads back as a positive int, e.g. 0x123456 goes out as 00 12 34 56.
                    var id = (Environment.TickCount & 0x7FFFFF) + 1;
                    var requestId = new byte[] { (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id };
                    // The message holds version 0, the community string, then a GetNextRequest
                    // (0xA1) with zero error fields and one varbind of the OID and NULL.
                    var request = Tlv(0x30, Join(
                        Tlv(0x02, new byte[] { 0 }), Tlv(0x04, Encoding.ASCII.GetBytes("public")),
                        Tlv(0xA1, Join(Tlv(0x02, requestId), Tlv(0x02, new byte[] { 0 }), Tlv(0x02, new byte[] { 0 }),
                            Tlv(0x30, Tlv(0x30, Join(Oid(oid), Tlv(0x05, new byte[0]))))))));
                    client.Send(request, request.Length);
                    IPEndPoint remote = null;
                    // A reply that does not arrive within 700 ms raises SocketException, which
                    // ends the walk with null.
                    var response = client.Receive(ref remote);
                    var pos = 0;
                    var root = Read(response, ref pos);
                    if (root.Tag != 0x30) return null;
                    var top = Children(root.Data);
                    if (top.Count != 3 || top[2].Tag != 0xA2) return null;
                    var pdu = Children(top[2].Data);
                    // The reply must echo this request id and carry error-status 0.
                    if (pdu.Count != 4 || Integer(pdu[0]) != id || Integer(pdu[1]) != 0) return null;
                    var binds = Children(pdu[3].Data);
                    if (binds.Count != 1) return null;
                    var bind = Children(binds[0].Data);
                    if (bind.Count != 2 || bind[0].Tag != 0x06 || bind[1].Tag != 0x04) return null;
                    var returnedOid = OidText(bind[0].Data);
                    // An OID outside the hrDeviceDescr column, or the same OID again, means the
                    // walk is finished.
                    if (!returnedOid.StartsWith("1.3.6.1.2.1.25.3.2.1.3.", StringComparison.Ordinal) || returnedOid == oid)
                        return null;
                    oid = returnedOid;
                    var name = Encoding.UTF8.GetString(bind[1].Data).Trim(' ', '\0', '\r', '\n', '\t');
                    if (name.Length > 0 && name.Length <= 200 && !name.Any(char.IsControl)) return name;
                }
            }
        }
        catch (SocketException) { }
        catch (IOException) { }
        catch (InvalidDataException) { }
        catch (ArgumentException) { }
        catch (OverflowException) { }
        return null;
    }

    /// <summary>
    /// INTEGER, Counter32, Gauge32 and TimeTicks read as long (a Counter32 above int.MaxValue
    /// takes five bytes with a leading zero); OCTET STRING stays raw bytes, so a MAC survives; any
    /// other type, such as NULL or noSuchObject, gives null.
    /// </summary>
    static object Value(Node node)
    {
        if (node.Tag == 0x04) return node.Data;
        if ((node.Tag == 0x02 || node.Tag == 0x41 || node.Tag == 0x42 || node.Tag == 0x43) && node.Data.Length > 0 && node.Data.Length <= 8)
        {
            long value = node.Tag == 0x02 && node.Data[0] >= 0x80 ? -1 : 0;
            foreach (var b in node.Data) value = (value << 8) | b;
            return value;
        }
        return null;
    }

    /// <summary>
    /// One request for all oids: a GetRequest (0xA0), or with next a GetNextRequest (0xA1). The
    /// reply must echo the request id, carry error-status 0 and one varbind per oid, or the
    /// result is null, as it is after 700 ms without a reply.
    /// </summary>
    public static List<KeyValuePair<string, object>> Get(string address, bool next, params string[] oids)
    {
        try
        {
            using (var client = new UdpClient(AddressFamily.InterNetwork))
            {
                client.Client.ReceiveTimeout = 700;
                client.Connect(IPAddress.Parse(address), 161);
                var id = (Environment.TickCount & 0x7FFFFF) + 1;
                var requestId = new byte[] { (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id };
                var binds = Join(oids.Select(o => Tlv(0x30, Join(Oid(o), Tlv(0x05, new byte[0])))).ToArray());
                var request = Tlv(0x30, Join(
                    Tlv(0x02, new byte[] { 0 }), Tlv(0x04, Encoding.ASCII.GetBytes("public")),
                    Tlv(next ? (byte)0xA1 : (byte)0xA0, Join(Tlv(0x02, requestId), Tlv(0x02, new byte[] { 0 }), Tlv(0x02, new byte[] { 0 }),
                        Tlv(0x30, binds)))));
                client.Send(request, request.Length);
                IPEndPoint remote = null;
                var response = client.Receive(ref remote);
                var pos = 0;
                var root = Read(response, ref pos);
                if (root.Tag != 0x30) return null;
                var top = Children(root.Data);
                if (top.Count != 3 || top[2].Tag != 0xA2) return null;
                var pdu = Children(top[2].Data);
                if (pdu.Count != 4 || Integer(pdu[0]) != id || Integer(pdu[1]) != 0) return null;
                var result = new List<KeyValuePair<string, object>>();
                foreach (var item in Children(pdu[3].Data))
                {
                    var bind = Children(item.Data);
                    if (bind.Count != 2 || bind[0].Tag != 0x06) return null;
                    result.Add(new KeyValuePair<string, object>(OidText(bind[0].Data), Value(bind[1])));
                }
                return result.Count == oids.Length ? result : null;
            }
        }
        catch (SocketException) { }
        catch (IOException) { }
        catch (InvalidDataException) { }
        catch (ArgumentException) { }
        catch (OverflowException) { }
        return null;
    }
}
