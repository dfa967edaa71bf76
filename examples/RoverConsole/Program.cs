using System;
using System.Linq;
using System.Threading;

namespace RoverConsole
{
    /// <summary>
    /// Example: Talks To A Rover Through NetworkClient, First Synchronously, Then Asynchonously
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            // Arguments Are Host, Port, Then The Commands To Send; Fewer Than Two Arguments Throws
            // Before Any Connection Is Tried.
            NetworkClient.NetworkClient client = new NetworkClient.NetworkClient(args[0], int.Parse(args[1]));
            string[] commands = args.Skip(2).ToArray();
            AutoResetEvent asynchonousReply = new AutoResetEvent(false);

            //Print Each Event As It Fires
            client.OnConnect += (sender) => Console.WriteLine("OnConnect");
            client.OnDisconnect += (sender, endPoint) => Console.WriteLine("OnDisconnect " + endPoint);
            client.OnError += (sender, exception) => Console.WriteLine("OnError " + exception.Message);
            client.OnDataReceivedByte += (sender, message, numberBytes, asynchonousMode) => Console.WriteLine("OnDataReceivedByte " + numberBytes + " bytes");
            client.OnDataReceivedSTR += (sender, message, asynchonousMode) =>
            {
                Console.WriteLine("OnDataReceivedSTR " + message + " (asynchonous: " + asynchonousMode + ")");
                // Only Asynchonous Replies Set The Event, So Replies To SendReceive Leave No Stale
                // Signal That Would Release The First Wait Below Early.
                if (asynchonousMode)
                    asynchonousReply.Set();
            };

            if (!client.ConnectSocket())
                return;

            //Send Each Command And Wait For Its Reply
            foreach (string command in commands)
                client.SendReceive(command);

            //Now Let The Replies Come In Asynchonously, Waiting A Moment For Each
            client.SartAsynchonousReceive();
            foreach (string command in commands)
            {
                client.Send(command);
                // Waits At Most Two Seconds And Ignores The Result, So A Missing Reply Only Delays
                // The Next Command.
                asynchonousReply.WaitOne(2000);
            }

            client.Disconnect();
        }
    }
}
