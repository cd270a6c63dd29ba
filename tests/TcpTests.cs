/*
 * Tests a networking library's reflection serializer in memory, then its framed TCP messaging, raw
 * socket connection states, file transfer and frame reassembly over loopback connections on a free
 * port. The small classes at the top are message shapes. Order is written and read by reflection,
 * Ping serializes itself, and Flagged and Owner probe enum encoding and the refusal of type
 * cycles. Each network test registers handlers before connecting and gathers results in concurrent
 * queues, because handlers run on other threads. It polls with Helpers.WaitUntil and disposes
 * client and server in finally.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TALVANEX.Entity;
using TALVANEX.IO;
using TALVANEX.Net;
using Xunit;

namespace Tests
{
    public class Inner
    {
        public string Label { get; set; }
        public long Count { get; set; }
        /// <summary>
        /// Static, so it belongs to no Order instance, and AssertSame never compares it.
        /// </summary>
        public static Inner Shared { get; set; }
    }

    public class Flagged
    {
        /// <summary>
        /// The enum test expects this default to be written as exactly the four bytes 0 0 0 3.
        /// </summary>
        public SocketState State { get; set; } = SocketState.Abnormal;
    }

    public class Owner
    {
        /// <summary>
        /// Owner holds a Part and Part holds an Owner, so the types form a cycle that both writer
        /// and reader are expected to refuse.
        /// </summary>
        public Part Part { get; set; } = new Part();
    }

    public class Part
    {
        public Owner Owner { get; set; }
    }

    /// <summary>
    /// Has no Read or Write of its own. Its public properties are handled by ReflectWritter and
    /// ReadObj, and ID 7 selects it in the server handler.
    /// </summary>
    public class Order : IMsg
    {
        public int ID { get { return 7; } }
        public int Number { get; set; }
        public float Price { get; set; }
        public float Weight { get; set; }
        public float Tiny { get; set; }
        public string Name { get; set; }
        public List<int> Items { get; set; } = new List<int>();
        public List<string> Tags { get; set; } = new List<string>();
        public Dictionary<string, int> Stock { get; set; } = new Dictionary<string, int>();
        public Inner Inner { get; set; } = new Inner();
    }

    /// <summary>
    /// Unlike Order, it writes and reads its single string by hand through StreamManage. ID 9
    /// identifies it on both ends.
    /// </summary>
    public class Ping : IMsgEntity
    {
        public int ID { get { return 9; } }
        public string Text { get; set; }
        public void Read(StreamManage manage) { Text = manage.ReadString(); }
        public void Write(StreamManage manage) { manage.WriteString(Text); }
    }

    public class TcpTests
    {
        static Order NewOrder()
        {
            // The values cover a fraction, a negative, a very small float, a nested object, a list
            // and a dictionary.
            var order = new Order { Number = 42, Price = 1.05f, Weight = -0.5f, Tiny = 1E-07f, Name = "tea", Inner = new Inner { Label = "box", Count = 3 } };
            order.Items.AddRange(new[] { 1, 2, 3 });
            order.Stock["a"] = 1;
            order.Stock["b"] = 2;
            return order;
        }

        static void AssertSame(Order expected, Order actual)
        {
            Assert.Equal(expected.Number, actual.Number);
            // Floats are compared exactly, so the serializer must reproduce their bits without
            // rounding.
            Assert.Equal(expected.Price, actual.Price);
            Assert.Equal(expected.Weight, actual.Weight);
            Assert.Equal(expected.Tiny, actual.Tiny);
            Assert.Equal(expected.Name, actual.Name);
            Assert.Equal(expected.Items, actual.Items);
            Assert.Equal(expected.Stock, actual.Stock);
            Assert.Equal(expected.Inner.Label, actual.Inner.Label);
            Assert.Equal(expected.Inner.Count, actual.Inner.Count);
        }

        [Fact]
        public void ReflectionMessageRoundTrip()
        {
            var writer = new ReflectWritter();
            string err;
            // On failure err carries the reason and becomes the assertion message.
            Assert.True(writer.WriteObj(NewOrder(), out err), err);
            var read = new Order();
            Assert.True(new ReflectReader(writer.ToArray()).ReadObj(read, out err), err);
            AssertSame(NewOrder(), read);

            // A null nested class and a null string in a list come back as their defaults.
            var sparse = NewOrder();
            sparse.Inner = null;
            sparse.Tags.AddRange(new[] { "x", null });
            writer = new ReflectWritter();
            Assert.True(writer.WriteObj(sparse, out err), err);
            read = new Order();
            Assert.True(new ReflectReader(writer.ToArray()).ReadObj(read, out err), err);
            // A fresh Order's default Inner has a null Label, so getting the empty string shows
            // the reader filled in the default itself.
            Assert.Equal("", read.Inner.Label);
            Assert.Equal(new[] { "x", "" }, read.Tags);
        }

        [Fact]
        public void ReflectionWritesEnumsAndRefusesBackReferences()
        {
            string err;
            var writer = new ReflectWritter();
            Assert.True(writer.WriteObj(new Flagged(), out err), err);
            // The whole object produces just these four bytes, so the enum takes four bytes and
            // nothing else is written around it.
            Assert.Equal(new byte[] { 0, 0, 0, 3 }, writer.ToArray());

            var owner = new Owner();
            owner.Part.Owner = owner;
            Assert.False(new ReflectWritter().WriteObj(owner, out err));
            // Empty input is enough, because the failure must come from inspecting the type, as
            // the next assertion checks.
            Assert.False(new ReflectReader(new byte[0]).ReadObj(new Owner(), out err));
            Assert.DoesNotContain("Exception", err); // refused by its type, not stopped by a stack overflow
        }

        [Fact]
        public void MessagesTravelBetweenTcpServerAndClient()
        {
            int port = Helpers.FreePort();
            var server = new TcpServer();
            var client = new TcpClient();
            try
            {
                var atServer = new ConcurrentQueue<object>();
                // The ID decides which type the message body is read into. Unknown IDs are
                // ignored.
                server.Received += (c, id, manage) =>
                {
                    string err;
                    if (id == 7) { var o = new Order(); manage.ReadObj(o, out err); atServer.Enqueue(o); }
                    if (id == 9) { var p = new Ping(); p.Read(manage); atServer.Enqueue(p); }
                };
                var atClient = new ConcurrentQueue<string>();
                client.Received += (id, manage) => { var p = new Ping(); p.Read(manage); atClient.Enqueue(id + p.Text); };
                Assert.True(server.Listen("127.0.0.1", port));
                Assert.True(client.Connect("127.0.0.1", port));
                // A successful Connect does not mean the server has registered the peer yet, so
                // the count is polled.
                Assert.True(Helpers.WaitUntil(() => server.ConnectCount == 1));

                client.Send(NewOrder());
                client.Send(new Ping { Text = "hello" });
                Assert.True(Helpers.WaitUntil(() => atServer.Count == 2));
                // Both messages travel over the one connection, so they arrive in send order.
                AssertSame(NewOrder(), (Order)atServer.ToArray()[0]);
                Assert.Equal("hello", ((Ping)atServer.ToArray()[1]).Text);

                server.BroadCast(new Ping { Text = "all" });
                Assert.True(Helpers.WaitUntil(() => atClient.Count == 1));
                // The client handler prefixes the ID, so ID 9 with text all gives 9all.
                Assert.Equal("9all", atClient.ToArray()[0]);

                // The server lists a client under its remote endpoint, which is the client's own
                // local endpoint. A port with no connection yields null.
                TcpClient listed = server.GetClient(client.LocalEndPoint.ToString());
                Assert.NotNull(listed);
                Assert.Same(listed, server.GetClients().Single());
                Assert.Null(server.GetClient("127.0.0.1:1"));

                // Disposing here and again in finally requires a second Dispose to be harmless.
                client.Dispose();
                Assert.True(Helpers.WaitUntil(() => server.ConnectCount == 0));
            }
            finally
            {
                client.Dispose();
                server.Dispose();
            }
        }

        [Fact]
        public void RawSocketsSendConnectFailAndReconnect()
        {
            int port = Helpers.FreePort();
            var refused = new SocketClient();
            var states = new List<SocketState>();
            refused.ConnectChanged += c => states.Add(c.State);
            // Nothing listens on the port yet, so Connect fails before returning and raises
            // ConnectChanged once, with Failure. That is why a plain List suffices here.
            Assert.False(refused.Connect("127.0.0.1", port));
            Assert.Equal(SocketState.Failure, refused.State);
            Assert.Equal(new[] { SocketState.Failure }, states.ToArray());

            var server = new SocketServer();
            var peers = new ConcurrentQueue<SocketClient>();
            var received = new ConcurrentQueue<byte>();
            // Only new connections get a Receive hook. The peer object is kept so the test can
            // close it later.
            server.ConnectChanged += c =>
            {
                if (c.State != SocketState.Connect) return;
                c.Receive += (sc, data) => { foreach (byte b in data) received.Enqueue(b); };
                peers.Enqueue(c);
            };
            // A nonzero ReconnectionTime makes the client retry after losing its connection, which
            // the second half of the test depends on.
            var client = new SocketClient { ReconnectionTime = 100 };
            var seen = new ConcurrentQueue<SocketState>();
            client.ConnectChanged += c => seen.Enqueue(c.State);
            SocketServer second = null;
            try
            {
                Assert.True(server.Listen("127.0.0.1", port));
                Assert.True(client.Connect("127.0.0.1", port));
                Assert.Equal(SocketState.Connect, client.State);
                Assert.True(Helpers.WaitUntil(() => peers.Count == 1));
                Assert.True(client.Send(new byte[] { 1, 2, 3 }));
                Assert.True(client.BeginSend(new byte[] { 4, 5 }));
                Assert.True(Helpers.WaitUntil(() => received.Count == 5));
                // Send and BeginSend on one connection arrive as one ordered stream, 1 to 5,
                // however TCP splits it.
                Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, received.ToArray());

                // Closing both the listener and the accepted peer makes the client see its
                // connection drop and report Abnormal.
                server.Dispose();
                peers.Single().Dispose();
                Assert.True(Helpers.WaitUntil(() => seen.Contains(SocketState.Abnormal)));
                System.Threading.Thread.Sleep(300); // reconnection attempts fail while nothing listens

                second = new SocketServer();
                Assert.True(second.Listen("127.0.0.1", port));
                // The failed retries during the pause must add no states, so exactly three are
                // expected. On failure the message lists them.
                Assert.True(Helpers.WaitUntil(() => seen.Count == 3), string.Join(",", seen) + " " + client.State);
                Assert.Equal(new[] { SocketState.Connect, SocketState.Abnormal, SocketState.Connect }, seen.ToArray());
            }
            finally
            {
                client.Dispose();
                server.Dispose();
                if (second != null) second.Dispose();
            }
            // Disposal leaves a state of its own, distinct from Abnormal.
            Assert.Equal(SocketState.Dispose, client.State);
        }

        [Fact]
        public void FilesArriveWholeAndCannotLeaveTheFolder()
        {
            int port = Helpers.FreePort();
            // The folder is relative, so files land under the working directory. The trailing
            // slash lets folder plus file name form a path below.
            string folder = "recv_" + Guid.NewGuid().ToString("N") + "/";
            string source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(source);
            // Seed 1 makes the content the same on every run.
            var content = new byte[3000000];
            new Random(1).NextBytes(content);
            File.WriteAllBytes(Path.Combine(source, "big.bin"), content);
            File.WriteAllBytes(Path.Combine(source, "small.txt"), new byte[] { 65 });

            var server = new TcpServer();
            var client = new TcpClient();
            var files = new ConcurrentQueue<string>();
            var progress = new ConcurrentQueue<int>();
            long receivedLength = 0;
            // The directory and the name arrive separately. Joined, they give the relative path
            // checked below.
            server.ReceivedFile += (c, path, name) => files.Enqueue(path + name);
            client.OnProgress += p => progress.Enqueue(p);
            try
            {
                Assert.True(server.Listen("127.0.0.1", port));
                Assert.True(client.Connect("127.0.0.1", port));
                Assert.True(Helpers.WaitUntil(() => server.ConnectCount == 1));
                // The total must equal the file size exactly, so ReceivedLength counts file
                // content only. It is added from another thread, hence Interlocked.
                server.GetClients()[0].ReceivedLength += n => System.Threading.Interlocked.Add(ref receivedLength, n);

                client.SendFile(Path.Combine(source, "big.bin"), folder);
                // Both the receiver's file event and the sender's 100 percent progress report are
                // awaited.
                Assert.True(Helpers.WaitUntil(() => files.Count == 1 && progress.Contains(100)));
                Assert.Equal(folder + "big.bin", files.Single());
                Assert.Equal(content, File.ReadAllBytes(folder + "big.bin"));
                Assert.True(Helpers.WaitUntil(() => System.Threading.Interlocked.Read(ref receivedLength) == content.Length));

                // If the receiver only overwrote from the start, the trailing 100 zero bytes would
                // remain and the comparison below would fail.
                File.WriteAllBytes("big.bin", new byte[content.Length + 100]); // a longer file is replaced whole
                client.SendFile(Path.Combine(source, "big.bin"), "");
                Assert.True(Helpers.WaitUntil(() => files.Count == 2));
                Assert.Equal("big.bin", files.Last());
                Assert.Equal(content, File.ReadAllBytes("big.bin"));

                // The first three calls each put .. in the second argument and must write nothing.
                // Only the fourth, a subfolder of folder, arrives.
                client.SendFile(Path.Combine(source, "small.txt"), "../" + folder);
                client.SendFile(Path.Combine(source, "small.txt"), "..", folder);
                client.SendFile(Path.Combine(source, "small.txt"), "../small.txt", folder);
                client.SendFile(Path.Combine(source, "small.txt"), folder + "sub/");
                // Waiting for a count of 3 relies on the rejected sends raising no event. The
                // checks after confirm nothing escaped folder.
                Assert.True(Helpers.WaitUntil(() => files.Count == 3));
                Assert.Equal(folder + "sub/small.txt", files.Last());
                Assert.False(File.Exists("small.txt"));
                Assert.False(File.Exists("../" + folder + "small.txt"));
                // Only big.bin and the sub directory created by the fourth send may exist in
                // folder.
                Assert.Equal(new[] { "big.bin", "sub" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n));
            }
            finally
            {
                client.Dispose();
                server.Dispose();
                // Relative paths in the working directory are removed as well, so later runs start
                // clean.
                Directory.Delete(source, true);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                File.Delete("big.bin");
            }
        }

        [Fact]
        public void ReceiveManageGivesOneMessagePerFrame()
        {
            int port = Helpers.FreePort();
            var server = new SocketServer();
            var frames = new ConcurrentQueue<string>();
            var percents = new ConcurrentQueue<int>();
            server.ConnectChanged += c =>
            {
                if (c.State != SocketState.Connect) return;
                // One ReceiveManage per accepted connection turns its byte stream into whole
                // messages, raising MsgReceive once per frame with the ID separate from the data.
                var manage = new ReceiveManage(c);
                manage.MsgReceive += (sc, id, data) => frames.Enqueue(id + ":" + StreamManage.ByteArrayToHexString(data));
                manage.OnReceive += p => percents.Enqueue(p);
            };
            var client = new SocketClient();
            try
            {
                Assert.True(server.Listen("127.0.0.1", port));
                Assert.True(client.Connect("127.0.0.1", port));
                byte[] one = StreamManage.Serialize(new Ping { Text = "A" });
                byte[] two = StreamManage.Serialize(new Ping { Text = "BC" });
                // Two frames in one send must still come out as two messages.
                client.Send(one.Concat(two).ToArray());
                Assert.True(Helpers.WaitUntil(() => frames.Count == 2));
                // Take(9) cuts the second frame after its 4-byte length and 5 of its 8 remaining
                // bytes. Progress is then 5*100/8 = 62.5, reported as 62.
                client.Send(two.Take(9).ToArray());
                // The pause makes it likely that the two halves reach the server in separate
                // reads.
                System.Threading.Thread.Sleep(200);
                client.Send(two.Skip(9).ToArray());
                Assert.True(Helpers.WaitUntil(() => frames.Count == 3));
                // Data excludes the ID and holds Ping's string as a two-byte length and its bytes,
                // so BC becomes 00 02 42 43.
                Assert.Equal(new[] { "9:00 01 41", "9:00 02 42 43", "9:00 02 42 43" }, frames.ToArray());
                Assert.Equal(new[] { 100, 100, 62, 100 }, percents.ToArray()); // 5 of the 8 bytes after the length, then all
            }
            finally
            {
                client.Dispose();
                server.Dispose();
            }
        }
    }
}
