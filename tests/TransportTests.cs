using System;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace CyriBex.Tests
{
    public class TransportTests
    {
        static T Poll<T>(Func<T> read) where T : class
        {
            Stopwatch clock = Stopwatch.StartNew();
            for (T value = read(); clock.ElapsedMilliseconds < 5000; value = read())
            {
                if (value != null) return value;
                Thread.Sleep(5);
            }
            return null;
        }

        [Fact]
        public void FramesCrossTheLoopbackWithTheRemoteAccountAsHostName()
        {
            ZTcpListener listener = new ZTcpListener(0);
            try
            {
                ZTcpSocket client = new ZTcpSocket("127.0.0.1", listener.Port);
                ZTcpSocket server = Poll(listener.Accept);
                Assert.NotNull(server);
                Assert.NotNull(Poll(() => client.IsConnecting() ? null : "done"));
                Assert.True(client.IsConnected());

                ZPackage big = new ZPackage();
                big.Write(new byte[300 * 1024]);
                big.Write("after");
                client.Send(big);
                ZPackage small = new ZPackage();
                small.Write(42);
                client.Send(small);

                ZPackage first = Poll(server.Recv);
                Assert.Equal(300 * 1024, first.ReadByteArray().Length);
                Assert.Equal("after", first.ReadString());
                Assert.Equal(42, Poll(server.Recv).ReadInt());
                Assert.Equal(ZTcpSocket.LocalId(), server.GetHostName());

                client.Close();
                Assert.NotNull(Poll(() => server.Recv() == null && !server.IsConnected() ? "closed" : null));
                server.Close();
            }
            finally { listener.Stop(); }
        }
    }
}
