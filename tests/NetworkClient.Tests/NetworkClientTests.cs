using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace NetworkClient.Tests
{
    /// <summary>
    /// One Test A Job, Each Against A Server Started Here On 127.0.0.1
    /// </summary>
    public class NetworkClientTests : IDisposable
    {
        /// <summary>
        /// Port 0 Lets The System Pick A Free Port, Read Back In The Constructor, So Tests Never
        /// Need A Fixed Port
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// A Blocking Queue, Since Events Can Fire On The Client's Receiving Thread While The Test
        /// Thread Waits In Expect
        /// </summary>
        private readonly BlockingCollection<string> _events = new BlockingCollection<string>();
        private readonly NetworkClient _client;
        private readonly string _endPoint;

        public NetworkClientTests()
        {
            _listener.Start();
            int port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _endPoint = "127.0.0.1:" + port;
            _client = new NetworkClient("127.0.0.1", port);

            //Record Each Event As A Line
            _client.OnConnect += (sender) => _events.Add("connect");
            _client.OnDisconnect += (sender, endPoint) => _events.Add("disconnect " + endPoint);
            _client.OnError += (sender, exception) => _events.Add("error " + exception.Message);
            _client.OnDataReceivedSTR += (sender, message, asynchonousMode) => _events.Add("str " + message + " " + asynchonousMode);
            // Decodes Only The First numberBytes Bytes, So A Reply Of "PING" Gives "byte 4 PING"
            // Whatever The Buffer Size
            _client.OnDataReceivedByte += (sender, message, numberBytes, asynchonousMode) => _events.Add("byte " + numberBytes + " " + Encoding.ASCII.GetString(message, 0, numberBytes));
        }

        public void Dispose()
        {
            _listener.Stop();
        }

        //Wait For An Event, Passing Over Others, Fail If It Does Not Come In Time
        private void Expect(string expected)
        {
            string received;
            // Each Take Waits Up To 10 Seconds, And Lines That Do Not Match Are Thrown Away, So A
            // Test Must Expect Events In The Order They Fire
            while (_events.TryTake(out received, 10000))
                if (received == expected)
                    return;
            Assert.Fail("Event did not fire: " + expected);
        }

        //Serve Clients One After Another: Echo Up To replies Commands, Then Close The Connection, Or Reset It
        private void Serve(int replies, bool reset = false)
        {
            // The Accept Loop Has No Exit Of Its Own: It Serves Every Connection Made During The
            // Test, Such As The Reconnects In The Asynchonous Tests
            Task.Run(() =>
            {
                while (true)
                {
                    Socket server = _listener.AcceptSocket();
                    byte[] buffer = new byte[256];
                    int bytesRead;
                    try
                    {
                        // i < replies Is Checked First, So With replies Of 0 Nothing Is Read, And
                        // A Read Of 0 Bytes, The Client Closing, Ends The Loop Early
                        for (int i = 0; i < replies && (bytesRead = server.Receive(buffer)) > 0; i++)
                            server.Send(buffer, bytesRead, SocketFlags.None);
                    }
                    //The Client Reset The Connection, Serve The Next
                    catch (SocketException)
                    {
                    }
                    // A Linger Time Of Zero Makes Close Send A TCP Reset Instead Of A Normal Close
                    if (reset)
                        server.LingerState = new LingerOption(true, 0);
                    server.Close();
                }
            });
        }

        [Fact]
        public void ConnectSocket_ConnectsOrReportsError()
        {
            Assert.True(_client.ConnectSocket());
            Expect("connect");

            // Once The Listener Stops, A New Connect Is Refused, And The Client Returns False And
            // Reports The Error Text Checked Below
            _listener.Stop();
            Assert.False(_client.ConnectSocket());
            Expect("error Device not connected!");
        }

        [Fact]
        public void SendReceive_RaisesReplyWithItsByteCount()
        {
            Serve(1);
            _client.ConnectSocket();
            _client.SendReceive("PING");
            Expect("str PING False");
            Expect("byte 4 PING");
        }

        [Fact]
        public void SendReceive_ServerReset_RaisesDisconnect()
        {
            // The Server Resets Without Replying, So The Client's Read Fails And It Reports The
            // Disconnect With The Server's End Point
            Serve(0, true);
            _client.ConnectSocket();
            _client.SendReceive("PING");
            Expect("disconnect " + _endPoint);
        }

        [Fact]
        public void Send_TextAndBytesArrive()
        {
            _client.ConnectSocket();
            // No Serve Here, The Test Accepts The Connection Itself To Check The Exact Bytes Sent
            Socket server = _listener.AcceptSocket();
            server.ReceiveTimeout = 10000;
            _client.Send("GO");
            _client.Send(new byte[] { (byte)'1' });

            byte[] buffer = new byte[3];
            int received = 0, bytesRead;
            // TCP May Merge Or Split The Two Sends, So Reads Go On Until All 3 Bytes Of "GO1" Are
            // In
            while (received < 3 && (bytesRead = server.Receive(buffer, received, 3 - received, SocketFlags.None)) > 0)
                received += bytesRead;
            Assert.Equal("GO1", Encoding.ASCII.GetString(buffer));
        }

        [Fact]
        public void AsynchonousReceive_RaisesEachReplyThenDisconnectWithEndPoint()
        {
            // Two Echoes, Then The Server Closes, Which Brings The Final Disconnect Event
            Serve(2);
            _client.ConnectSocket();
            _client.SartAsynchonousReceive();
            _client.Send("HELLO");
            Expect("str HELLO True");
            Expect("byte 5 HELLO");
            _client.Send("AB");
            Expect("str AB True");
            Expect("byte 2 AB");
            Expect("disconnect " + _endPoint);
        }

        [Fact]
        public void AsynchonousReceive_NotConnected_ConnectsAndKeepsReceiving()
        {
            // Both Times Asynchonous Receive Starts Without A Live Connection, And The Replies
            // Still Arrive
            Serve(2);

            //Before Any Connection
            _client.SartAsynchonousReceive();
            _client.Send("HELLO");
            Expect("str HELLO True");

            //After Disconnect
            _client.Disconnect();
            _client.SartAsynchonousReceive();
            _client.Send("AB");
            Expect("str AB True");
            _client.Send("CD");
            Expect("str CD True");
        }

        [Fact]
        public void SendReceive_InAsynchonousMode_ReconnectsAndRaisesReply()
        {
            Serve(1);
            _client.ConnectSocket();
            _client.SartAsynchonousReceive();
            // The Reply Still Comes With asynchonousMode False, Though Asynchonous Receive Was
            // Started First
            _client.SendReceive("PING");
            Expect("str PING False");
        }

        [Fact]
        public void Disconnect_ThenSend_RaisesNotConnected()
        {
            //Before Any Connection
            _client.Disconnect();
            // The Client Never Connected, So Each Kind Of Send Reports The Same Error
            _client.SendReceive("PING");
            Expect("error Device not connected!");
            _client.Send("PING");
            Expect("error Device not connected!");
            _client.Send(new byte[] { (byte)'1' });
            Expect("error Device not connected!");

            _client.ConnectSocket();
            _client.Disconnect();
            _client.Send("PING");
            Expect("error Device not connected!");
        }
    }
}
