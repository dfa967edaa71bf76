//Stand-In For A Rover: The Real Rovers Cannot Be Had Here, So This Plain Echo Server Takes Their Place.
//It Listens On 127.0.0.1 At The Port Given As Its Only Argument And Sends Back Whatever Bytes It Receives, Until The Client Closes.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace RoverStandIn
{
    public class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Rover stand-in listening on " + listener.LocalEndpoint);

            //Serve Each Client On Its Own Task, So Several Can Talk At Once
            while (true)
            {
                Socket client = listener.AcceptSocket();
                Task.Run(() => Echo(client));
            }
        }

        private static void Echo(Socket client)
        {
            byte[] buffer = new byte[1024];
            try
            {
                //Send Back What We Receive Until The Client Closes
                int bytesRead;
                while ((bytesRead = client.Receive(buffer)) > 0)
                    client.Send(buffer, bytesRead, SocketFlags.None);
            }
            //The Client Went Away
            catch (SocketException)
            {
            }
            client.Close();
        }
    }
}
