using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using LibGX;
using LibGX2;
using LibGX2.Endpoints.FB;
using LibGX2.Endpoints.GX;
using Xunit;

namespace GX_Firmware_Upgrade.Tests
{
    public class ProtocolTests
    {
        readonly GXPacketSerializer _Serializer = new GXPacketSerializer();

        /// <summary>
        /// Copies the endpoint, command and transaction ID so the client can match the answer to
        /// its request, and echoes the first four data bytes as the value.
        /// </summary>
        static ECResponse Echo(GXPacket request)
        {
            return new ECResponse { EndPoint = request.EndPoint, Command = request.Command, TransactionID = request.TransactionID, Value = BitTools.ArrayToUInt32(request.Data, 0) };
        }

        [Fact]
        public void ManagerAnswersATypedRequestThroughItsSubscriptionAndReportsTheDisconnect()
        {
            var pipe = new DuplexPipe();
            var client = new GXProtocol(pipe);
            var manager = new GxProtocolManager(pipe.Other);
            var disconnected = new ManualResetEventSlim();
            manager.SubscribeToEvent((ushort)eEndpoints.GX, (ushort)eGXCommands.EC, (packet, m) => m.WritePacket(Echo(packet)));
            manager.OnDisconnect += (s, e) => disconnected.Set();
            manager.Name = "GX2 reader";
            manager.Start();

            var ec = new EC(0xDEADBEEF) { TransactionID = 0x1234 };
            client.WritePacket(ec);
            var response = new ECResponse(client.ReadPacket());

            Assert.Equal(0xDEADBEEFu, response.Value);
            Assert.Equal((ushort)0x1234, response.TransactionID);
            Assert.Equal(eReturnStatus.StatusOK, response.ReturnStatus);

            // Closing the link ends the manager's reads, which must raise OnDisconnect.
            pipe.Dispose();
            Assert.True(disconnected.Wait(5000));

            // Stop on a manager that was never started must not throw.
            new GxProtocolManager(new MemoryStream()).Stop();
        }

        [Fact]
        public void UnsubscribedRequestsReachOnReceiveAsTheirTypedPackets()
        {
            var pipe = new DuplexPipe();
            var client = new GXProtocol(pipe);
            var manager = new GxProtocolManager(pipe.Other);
            GXPacket received = null;
            var got = new ManualResetEventSlim();
            manager.OnReceive += (packet, m) => { received = packet; got.Set(); };
            manager.Start();

            // No subscription matches this request, so it goes to OnReceive, already turned into
            // an IF.
            client.WritePacket(new IF((ushort)eEndpoints.FB, 9));
            Assert.True(got.Wait(5000));
            pipe.Dispose();

            var query = Assert.IsType<IF>(received);
            Assert.Equal((ushort)eEndpoints.FB, query.QueryEndpoint);
            Assert.Equal((ushort)9, query.TransactionID);
        }

        [Fact]
        public void SlipEscapesEndAndEscapeBothWays()
        {
            var raw = new MemoryStream();
            new SlipStream(raw).Write(new byte[] { 0xC0, 0xDB, 0x41 }, 0, 3);
            // 0xC0 ends a frame and 0xDB escapes. So 0xC0 is written as DB DC, 0xDB as DB DD, and
            // the frame closes with C0.
            Assert.Equal(new byte[] { 0xDB, 0xDC, 0xDB, 0xDD, 0x41, 0xC0 }, raw.ToArray());

            var back = new SlipStream(new MemoryStream(raw.ToArray()));
            // Reading back gives the three bytes, then -2 at the frame end, then -1 at the end of
            // data.
            Assert.Equal(new[] { 0xC0, 0xDB, 0x41, -2, -1 }, Enumerable.Range(0, 5).Select(i => back.ReadByte()).ToArray());

            // The parent's first read of 4096 bytes ends on an escape byte; Read stops at each frame end, then at the end of data.
            byte[] frames = Enumerable.Repeat((byte)0x41, 4095).Concat(new byte[] { 0xDB, 0xDC, 0xC0, 0x42 }).ToArray();
            var reader = new SlipStream(new MemoryStream(frames));
            byte[] buffer = new byte[5000];
            // The 4095 plain bytes plus the escaped pair decode to 4096 bytes, the last being
            // 0xC0. The read stops at the frame end, before 0x42.
            Assert.Equal(4096, reader.Read(buffer, 0, buffer.Length));
            Assert.Equal(0xC0, buffer[4095]);
            Assert.Equal(1, reader.Read(buffer, 0, buffer.Length));
            Assert.Equal(0x42, buffer[0]);
            Assert.Equal(0, reader.Read(buffer, 0, buffer.Length));
        }

        [Fact]
        public void SerializerCarriesOnlyTheHeaderFieldsThatAreSet()
        {
            var full = new GXPacket
            {
                Version = 2,
                SourceAddress = 0x0102030405060708,
                DestinationAddress = 0x1112131415161718,
                EndPoint = (ushort)eEndpoints.FB,
                Command = (ushort)eFBCommand.FP,
                TransactionID = 77,
                ReturnStatus = eReturnStatus.NotEnoughData,
                Data = new byte[] { 1, 2, 3 }
            };
            // A full header survives the round trip; ToString compares every field.
            GXPacket back = _Serializer.Deserialize(_Serializer.Serialize(full));
            Assert.Equal(full.ToString(), back.ToString());

            byte[] bare = _Serializer.Serialize(new GXPacket { EndPoint = (ushort)eEndpoints.FB, Command = (ushort)eFBCommand.GS });
            // With only the endpoint and command set, five bytes are written. Unset fields take no
            // bytes and read back as null.
            Assert.Equal(new byte[] { 0x08, 0x46, 0x42, 0x47, 0x53 }, bare);
            back = _Serializer.Deserialize(bare);
            Assert.Null(back.Version);
            Assert.Null(back.SourceAddress);
            Assert.Null(back.TransactionID);
            Assert.Null(back.ReturnStatus);
            Assert.Null(back.Data);
        }

        [Fact]
        public void SerializerChecksumsGuardTheHeaderAndTheData()
        {
            var packet = new GXPacket { EndPoint = (ushort)eEndpoints.FB, Command = (ushort)eFBCommand.FP, TransactionID = 5, Data = new byte[] { 9, 8, 7, 6 }, WantHeaderCRC = true, WantDataCRC = true };
            byte[] bytes = _Serializer.Serialize(packet);

            GXPacket back = _Serializer.Deserialize(bytes);
            Assert.Equal(packet.Data, back.Data);
            Assert.Equal(packet.HeaderChecksum, back.HeaderChecksum);
            Assert.Equal(packet.DataChecksum, back.DataChecksum);

            byte[] badHeader = (byte[])bytes.Clone();
            // A byte in the header and one near the end of the data are each flipped, and each
            // checksum must catch a change in its own part.
            badHeader[3] ^= 0xFF;
            Assert.Throws<GXDeserialisationException>(() => _Serializer.Deserialize(badHeader));
            byte[] badData = (byte[])bytes.Clone();
            badData[bytes.Length - 3] ^= 0xFF;
            Assert.Throws<GXDeserialisationException>(() => _Serializer.Deserialize(badData));
        }

        [Fact]
        public void SerializerCarriesDataOver64KAndRefusesDataShorterThanItsLength()
        {
            // 70000 bytes is past 65535, so the data length cannot fit in 16 bits.
            var frame = new FP(Enumerable.Range(0, 70000).Select(i => (byte)i).ToArray());
            byte[] bytes = _Serializer.Serialize(frame);
            Assert.Equal(frame.Data, _Serializer.Deserialize(bytes).Data);

            // Data one byte shorter than its stated length gives null rather than an exception.
            Assert.Null(_Serializer.Deserialize(bytes.Take(bytes.Length - 1).ToArray()));
        }

        static GXPacket WithData(params byte[] data)
        {
            return new GXPacket { ReturnStatus = eReturnStatus.StatusOK, Data = data };
        }

        static byte[] Fields(string fields)
        {
            return Encoding.ASCII.GetBytes(fields);
        }

        [Fact]
        public void ResponsesReadTheirData()
        {
            // The four bytes are read most significant first, so 1, 2, 3, 4 gives 0x01020304.
            Assert.Equal(0x01020304u, new ECResponse(WithData(1, 2, 3, 4)).Value);
            // Fields are name and value pairs, each ended by a NUL. C# has no octal escapes, so
            // \064 is a NUL followed by 64.
            Assert.Equal("240", new GMResponse(WithData(Fields("W\0240\0H\064\0"))).Fields["W"]);
            Assert.Equal("1.2", new DVResponse(WithData(Fields("FW\01.2\0"))).Fields["FW"]);
            // The data is a two-byte count, then two bytes for each command code.
            Assert.Equal(new ushort[] { (ushort)eFBCommand.FP, (ushort)eFBCommand.FG }, new IFResponse(WithData(0, 2, 0x46, 0x50, 0x46, 0x47)).SupportedCommands);
            Assert.Equal(new byte[] { 5 }, new FGResponse(WithData(5)).Frame);

            var list = new ELResponse();
            list.Endpoints.Add(new ELResponse.EndpointDefinition { EndpointID = (ushort)eEndpoints.FB, Version = 3, EndpointName = "Frame" });
            list.Endpoints.Add(new ELResponse.EndpointDefinition { EndpointID = (ushort)eEndpoints.IR, Version = 1, EndpointName = "IR" });
            // PrepareData writes the endpoint list into Data, which the second ELResponse parses
            // back.
            list.PrepareData();
            var endpoints = new ELResponse(list).Endpoints;
            Assert.Equal(new[] { "Frame", "IR" }, endpoints.Select(e => e.EndpointName));
            Assert.Equal((ushort)eEndpoints.IR, endpoints[1].EndpointID);
        }

        [Fact]
        public void ResponsesRefuseShortData()
        {
            // Each response rejects data too short for what it declares. IFResponse with a count
            // of 2 but only one code throws a plain Exception.
            Assert.Throws<GXDeserialisationException>(() => new ECResponse(WithData(1, 2, 3)));
            Assert.Throws<GXDeserialisationException>(() => new GMResponse(WithData(Fields("W\0"))));
            Assert.Throws<GXDeserialisationException>(() => new DVResponse(WithData(Fields("FW\0"))));
            Assert.Throws<Exception>(() => new IFResponse(WithData(0, 2, 0x46, 0x50)));
            Assert.Throws<GXDeserialisationException>(() => new ELResponse(WithData(0)));
            Assert.Throws<GXDeserialisationException>(() => new ELResponse(WithData(0, 1, 0x46, 0x42)));
            // An IF built from a packet whose data is one byte long is refused with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new IF(new GXPacket { EndPoint = (ushort)eEndpoints.GX, Command = (ushort)eGXCommands.IF, Data = new byte[1] }));
        }

        [Fact]
        public void Crc32IsTheStandardCrc32OverTheGivenRange()
        {
            byte[] check = Encoding.ASCII.GetBytes("ab123456789");
            // 0xCBF43926 is the standard CRC-32 check value for 123456789. Here the range runs
            // from index 2 to the end of the array, which is the same nine bytes.
            Assert.Equal(0xCBF43926u, crc32.Calc_Crc(check, 2, check.Length));
            Assert.Equal(0xCBF43926u, crc32.Calc_Crc(Encoding.ASCII.GetBytes("123456789"), 9));
        }
    }
}
