using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace NetworkClient
{
    /// <summary>
    /// Network Client Class For Rovers
    /// </summary>
    public class NetworkClient
    {
        private Socket _connectedSocket;
        private string _server;
        private int _port;
        

        private IPEndPoint _ipe;
        /// <summary>
        /// True only while a BeginReceive loop has been armed on _connectedSocket. It is set only
        /// after BeginReceive succeeds, and cleared by ConnectSocket and a successful Close.
        /// </summary>
        private bool _asynchonousMode;

        

        /// <summary>
        /// No network activity happens here. The name is resolved and the connection made only in
        /// ConnectSocket.
        /// </summary>
        public NetworkClient(string server, int port)
        {
            _server = server;
            _port = port;
            _asynchonousMode = false;
        }

        //Socket Return Codes
        private enum SocketErrorCodes
        {
            InterruptedFunctionCall = 10004, // interrupted 
            PermissionDenied = 10013, // denied 
            BadAddress = 10014, // badaddress 
            InvalidArgument = 10022, // inval 
            TooManyOpenFiles = 10024, // mfile 
            ResourceTemporarilyUnavailable = 10035, // wouldblock 
            OperationNowInProgress = 10036, // inprogress 
            OperationAlreadyInProgress = 10037, // already 
            SocketOperationOnNonSocket = 10038, // notsock 
            DestinationAddressRequired = 10039, // destaddrreq 
            MessgeTooLong = 10040, // msgsize 
            WrongProtocolType = 10041, // prototype 
            BadProtocolOption = 10042, // noprotoopt 
            ProtocolNotSupported = 10043, // protonosupport 
            SocketTypeNotSupported = 10044, // socktnosupport 
            OperationNotSupported = 10045, // opnotsupp 
            ProtocolFamilyNotSupported = 10046, // pfnosupport 
            AddressFamilyNotSupported = 10047, // afnosupport 
            AddressInUse = 10048, // addrinuse 
            AddressNotAvailable = 10049, // addrnotavail 
            NetworkIsDown = 10050, // netdown 
            NetworkIsUnreachable = 10051, // netunreach 
            NetworkReset = 10052, // netreset 
            ConnectionAborted = 10053, // connaborted 
            ConnectionResetByPeer = 10054, // connreset 
            NoBufferSpaceAvailable = 10055, // nobufs 
            AlreadyConnected = 10056, // isconn 
            NotConnected = 10057, // notconn 
            CannotSendAfterShutdown = 10058, // shutdown 
            ConnectionTimedOut = 10060, // timedout 
            ConnectionRefused = 10061, // connrefused 
            HostIsDown = 10064, // hostdown 
            HostUnreachable = 10065, // hostunreach 
            TooManyProcesses = 10067, // proclim 
            NetworkSubsystemIsUnavailable = 10091, // sysnotready 
            UnsupportedVersion = 10092, // vernotsupported 
            NotInitialized = 10093, // notinitialised 
            ShutdownInProgress = 10101, // ediscon 
            ClassTypeNotFound = 10109, // type 
            HostNotFound = 11001,
            HostNotFoundTryAgain = 11002, // trynoreconnect 
            NonRecoverableError = 11003, // noreconnect 
            NoDataOfRequestedType = 11004,  // nodata 
        }

        // State object for asynchronous receiving
        public class StateObject
        {
            //Empty Buffer Size
            public const int BufferSize = 256;
            /// <summary>
            /// Copied from _ipe when the loop starts, for use in OnDisconnect from the callback.
            /// </summary>
            public IPEndPoint EndPoint;
            // Client socket.
            public Socket Socket = null;
            // Buffer for dataByte Recived 
            public byte[] Buffer = new byte[BufferSize];
            // StringBuilder to store all commands 
            public StringBuilder sb = new StringBuilder();

        }

        /*
        * Events
        */

        //Public Events a user can request to receive responses From
        /// <summary>
        /// On Connect Event Delegate.
        /// </summary>
        /// <param name="Sender"></param>
        public delegate void OnConnectDelegate(object Sender);
        /// <summary>
        ///  On Disconnect Event Delegate.
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="EndPoint"></param>
        public delegate void OnDisconnectDelegate(object Sender, IPEndPoint EndPoint);
        /// <summary>
        ///   On Error Event Delegate
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="Exception"></param>
        public delegate void OnErrorDelegate(object Sender, Exception Exception);
        /// <summary>
        ///  On Data Received Delegate Event For STR Buffer.
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="message"></param>
        /// <param name="asynchonousMode"></param>
        public delegate void OnDataReceivedDelegate_STR(object Sender, string message, bool asynchonousMode);
        /// <summary>
        ///  On Data Received Delegate Event For Byte Buffer.
        /// </summary>
        /// <param name="Sender"></param>
        /// <param name="message"></param>
        /// <param name="numberBytes"></param>
        /// <param name="asynchonousMode"></param>
        public delegate void OnDataReceivedDelegate_Byte(object Sender, byte[] message, int numberBytes, bool asynchonousMode);

        /// <summary>
        /// Event that fires when network client connects to client.
        /// </summary>
        public event OnConnectDelegate OnConnect;

        /// <summary>
        /// Event that fires when network client disconnects from client.
        /// </summary>
        public event OnDisconnectDelegate OnDisconnect;

        /// <summary>
        /// Event that fires when there is an error in network client.
        /// </summary>
        public event OnErrorDelegate OnError;

        /// <summary>
        /// Event raised when data is received in the form of a string
        /// </summary>
        public event OnDataReceivedDelegate_STR OnDataReceivedSTR;

        /// <summary>
        /// Event raised when data is received in the form of a byte
        /// </summary>
        public event OnDataReceivedDelegate_Byte OnDataReceivedByte;


       /* Interface Methods
        */

        /// <summary>
        /// Attempts to connect to the server
        /// </summary>
        /// <returns></returns>
        public bool ConnectSocket()
        {
            bool ConnectionValid = false;
            IPHostEntry ServerEntry = null;

            // Covers DNS failures, such as an unknown host, which are reported through OnError
            // instead of thrown to the caller.
            try
            {
                // Attempt to get info on the requested server
                ServerEntry = Dns.GetHostEntry(_server);

                // Enumerate all of the IP addresses
                foreach (IPAddress ip in ServerEntry.AddressList)
                {
                    // _ipe is overwritten for each address tried. After a failed connect it holds
                    // the last address attempted, and later OnDisconnect calls report that value.
                    _ipe = new IPEndPoint(ip, _port);

                    // Attempt to connect to the server
                    Socket NewSocket = new Socket(_ipe.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        NewSocket.Connect(_ipe);
                    }
                    //This Address Failed, Report It And Try The Next One
                    catch (SocketException e)
                    {
                        // Closing the failed socket releases it before the next address is tried.
                        // Each failed address raises its own OnError, so one call can report
                        // several errors before the final "Device not connected!".
                        NewSocket.Close();
                        if (OnError != null)
                            OnError(this, e);
                        continue;
                    }

                    //We Connected To Server
                    if (NewSocket.Connected)
                    {
                        //Save The Connected Socket
                        _connectedSocket = NewSocket;
                        ConnectionValid = true;
                        // A fresh connection always starts in synchronous mode, even if the
                        // previous socket was receiving asynchronously.
                        _asynchonousMode = false;

                        //Raise Event(s)
                        if (OnConnect != null)
                            OnConnect(this);

                        //There Is No Reason To Check The Rest
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                if (OnError != null)
                    OnError(this, e);
            }

            // This is also reached after a DNS failure, so that case raises two errors. An empty
            // address list raises only this one.
            if (!ConnectionValid)
            {
                if (OnError != null)
                    OnError(this, new Exception("Device not connected!"));
            }


            return ConnectionValid;
        }

        /// <summary>
        /// Closes and terminates the socket connection
        /// </summary>
        public void Disconnect()
        {
            // Make sure that there is a connected socket to disconnect
            if (_connectedSocket == null || !_connectedSocket.Connected)
                return;

            try
            {
                // The socket reference is kept after closing. Later calls rely on Connected being
                // false, not on a null check.
                _connectedSocket.Close();
                _asynchonousMode = false;
            }
            catch (Exception e)
            {
                if (OnError != null)
                    OnError(this, e);
                return;
            }

            // Close normally leaves Connected false, so this error only fires if the socket still
            // reports a connection.
            if (_connectedSocket.Connected)
            {
                if (OnError != null)
                    OnError(this, new Exception("Client Still Connected"));
            }

        }

        /// <summary>
        /// Sends one command and blocks for one reply. Only an existing connection is used; this
        /// method never connects from scratch. The reply is read with a single Receive into 1024
        /// bytes, so a longer reply, or one split across TCP segments, is cut short and the rest is
        /// left on the socket for the next read. rxData starts zero-filled and is decoded whole, so
        /// the trim removes the unused tail.
        /// </summary>
        public void SendReceive(Object commandToSend)
        {
            if (_connectedSocket != null && _connectedSocket.Connected)
            {
                //Are We In Asynchonous Mode
                if (_asynchonousMode == true)
                {
                    //Disconnect and Attempt Reconnect
                    Disconnect();
                    // Leaving asynchronous mode means closing the socket. The pending receive on
                    // the old socket then completes in ReadCallback, which reports a disconnect
                    // for its endpoint. If the reconnect fails, ConnectSocket has already raised
                    // the errors, so this returns quietly.
                    if (!ConnectSocket())
                        return;
                }

                // Attempt to convert object to a string
                string commandString = string.Empty;
                try
                {
                    // A null command converts to an empty string. If conversion throws, the empty
                    // string is still sent after the error event.
                    commandString = Convert.ToString(commandToSend);
                }
                catch (Exception e)
                {
                    if (OnError != null)
                        OnError(this, e);
                }

                //Create An Output String To Send Back
                string output = string.Empty;

                // Encode the command as an ASCII string and convert that to a byte array
                Byte[] asciiEncodedCommand = Encoding.ASCII.GetBytes(commandString);

                //Retrieved Data From Server Recived From Device Reply
                Byte[] rxData = new byte[1024];

                //Try To Send Data To Server, Try To Recieve Reply
                try
                {
                    //Send
                    _connectedSocket.Send(asciiEncodedCommand);

                    //Wait For Answer, Get Bytes
                    int bytesRead = _connectedSocket.Receive(rxData);

                    //Get String From Byte Array
                    output = Encoding.ASCII.GetString(rxData);

                    //Trim Off Any Null Terminators
                    output = output.Trim('\0');

                    //Call Event
                    if (OnDataReceivedSTR != null)
                        OnDataReceivedSTR(this, output, false);

                    //Call Event
                    if (OnDataReceivedByte != null)
                        OnDataReceivedByte(this, rxData, bytesRead, _asynchonousMode);

                }
                //Something Went Wrong Most Likly The Other End Of The Socket Did Something Wrong, Or Connetivity Problem
                catch (SocketException e)
                {
                    // SocketError uses the same numeric Winsock codes as this enum, so
                    // ConnectionReset maps to ConnectionResetByPeer. A code with no member still
                    // casts without error and falls to the default branch.
                    SocketErrorCodes errorCode = (SocketErrorCodes)e.SocketErrorCode;

                    switch (errorCode)
                    {
                        //The Server Forcefully Disconnected Us
                        case SocketErrorCodes.ConnectionResetByPeer:
                            if (OnDisconnect != null)
                                OnDisconnect(this, _ipe);
                            break;
                        //Something Went Wrong
                        default:
                            if (OnError != null)
                                OnError(this, e);
                            break;
                    }

                }

            }
            else
            {
                if (OnError != null)
                    OnError(this, new Exception("Device not connected!"));
            }

        }

        /// <summary>
        /// Uses Encoding.Default, not ASCII as SendReceive does, so non-ASCII text can produce
        /// different bytes. No reply is read and asynchronous mode is left as it is, so this can be
        /// called while the receive loop runs.
        /// </summary>
        public void Send(Object commandToSend)
        {
            if (_connectedSocket != null && _connectedSocket.Connected)
            {
                // Attempt to convert object to a string
                string commandString = string.Empty;
                try
                {
                    // A null command converts to an empty string, and a zero-length send still
                    // takes place.
                    commandString = Convert.ToString(commandToSend);
                }
                catch (Exception e)
                {
                    if (OnError != null)
                        OnError(this, e);
                }

                // Encode the command string with the default encoding
                Byte[] encodedCommand = Encoding.Default.GetBytes(commandString);



                //Try To Send Data To Server
                try
                {
                    //Send
                    _connectedSocket.Send(encodedCommand);

                }
                //Something Went Wrong Most Likly The Other End Of The Socket Did Something Wrong, Or Connetivity Problem
                catch (SocketException e)
                {
                    SocketErrorCodes errorCode = (SocketErrorCodes)e.SocketErrorCode;

                    switch (errorCode)
                    {
                        //The Server Forcefully Disconnected Us
                        case SocketErrorCodes.ConnectionResetByPeer:
                            if (OnDisconnect != null)
                                OnDisconnect(this, _ipe);
                            break;
                        //Something Went Wrong
                        default:
                            if (OnError != null)
                                OnError(this, e);
                            break;
                    }
                }
            }
            else
            {
                if (OnError != null)
                    OnError(this, new Exception("Device not connected!"));
            }
        }

        public void Send(Byte[] commandToSend)
        {
            if (_connectedSocket != null && _connectedSocket.Connected)
            {
                // A null array is ignored silently, but only when connected. When disconnected,
                // the error below is raised first.
                if (commandToSend == null)
                    return;

                //Try To Send Data To Server
                try
                {
                    //Send
                    _connectedSocket.Send(commandToSend);

                }
                //Something Went Wrong Most Likly The Other End Of The Socket Did Something Wrong, Or Connetivity Problem
                catch (SocketException e)
                {
                    SocketErrorCodes errorCode = (SocketErrorCodes)e.SocketErrorCode;

                    switch (errorCode)
                    {
                        //The Server Forcefully Disconnected Us
                        case SocketErrorCodes.ConnectionResetByPeer:
                            if (OnDisconnect != null)
                                OnDisconnect(this, _ipe);
                            break;
                        //Something Went Wrong
                        default:
                            if (OnError != null)
                                OnError(this, e);
                            break;
                    }
                }
            }
            else
            {
                if (OnError != null)
                    OnError(this, new Exception("Device not connected!"));
            }
        }


        /// <summary>
        /// This Puts The System In An Asynchonous Mode, it assumes that you have already have a connection, and your just waiting for data
        /// </summary>
        /// Since the method is Aysnchronous, you must manage your code, and ensure that no other calls to SendReceive should be called
        /// untill a response is recived. 
        public void SartAsynchonousReceive()
        {
            try
            {
                //Make Sure We Are Not In Already In Asynchonous Mode
                if (_asynchonousMode == false)
                {
                    // Create the state object.
                    StateObject state = new StateObject();

                    //Make Sure We Do Have A Connection
                    if (_connectedSocket == null || !_connectedSocket.Connected)
                    {
                        // The result is not checked. If connecting fails, BeginReceive below
                        // throws, the catch reports it, and the mode flag stays false.
                        ConnectSocket();
                    }
                    state.Socket = _connectedSocket;
                    // The endpoint is captured per receive loop, so disconnect events report this
                    // socket's endpoint even after a reconnect changes _ipe.
                    state.EndPoint = _ipe;

                    //Put Client In Asynchonous Mode
                    _connectedSocket.BeginReceive(state.Buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReadCallback), state);
                    // Set only after BeginReceive succeeds. A repeated call while the flag is set
                    // does nothing, so at most one loop is started from here.
                    _asynchonousMode = true;
                }
            }
            catch (Exception e)
            {
                if (OnError != null)
                    OnError(this, e);
            }

        }

        /// <summary>
        /// Delegate is automatically invoked when Data is received from client if in Asynchonous Mode
        /// </summary>
        /// <param name="ar"></param>
        private void ReadCallback(IAsyncResult ar)
        {
            // Retrieve the state object and the handler socket
            // from the asynchronous state object.
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.Socket;

            //Create An Output String To Send Back
            string output = string.Empty;

            //The Amount Of Bytes That Were Recived
            int bytesRead = 0;

            try
            {
                // Read data from the client socket. 
                bytesRead = handler.EndReceive(ar);
            }
            //Socket Exception, Probrally Server Disconnected
            catch (SocketException) 
            {
                // The receive loop ends here without clearing _asynchonousMode, so the next
                // SendReceive still disconnects and reconnects first.
                if (OnDisconnect != null)
                    OnDisconnect(this,state.EndPoint);

                return;
            }
            //OBject Disposed, We Closed Server, OR The Server Closed Us
            catch (ObjectDisposedException) 
            {
                if (OnDisconnect != null)
                    OnDisconnect(this,state.EndPoint);

                return;
            }
            catch (Exception e) 
            {
                if (OnError != null)
                    OnError(this, e);
                return;
            }


            //If There Is Still Data In The Input Buffer
            if (bytesRead > 0)
            {
                //Has The Collected Data Reached The Buffer Size
                if (state.sb.Length >= state.Buffer.Length)
                {
                    // Convert byte to string     
                    state.sb.Append(Encoding.ASCII.GetString(state.Buffer, 0, bytesRead));
                }
                else
                {
                    //Make Sure That Buffer Isn't Empty
                    if (state.sb.ToString() == string.Empty)
                    {
                        // sb is replaced after every raise and starts empty, so it is always empty
                        // here. The branch above is never entered, and each completed receive (at
                        // most 256 bytes) reaches subscribers as its own message.
                        state.sb.Append(Encoding.ASCII.GetString(state.Buffer, 0, bytesRead));
                    }

                    //Raise String Event
                    output = state.sb.ToString(); //Convert To String First
                    // This runs on the thread that completes the receive, not the thread that
                    // called SartAsynchonousReceive, so handlers must not assume the caller's
                    // thread.
                    if (OnDataReceivedSTR != null)
                        OnDataReceivedSTR(this, output, true);

                    //Raise Byte Event
                    if (OnDataReceivedByte != null)
                        OnDataReceivedByte(this, state.Buffer, bytesRead, _asynchonousMode);
                    
                    //Create A New State Object, in case more strings come in
                    state.sb = new StringBuilder();
                }

                // Get the rest of the data.
                try
                {
                    // The next receive is armed only after the events return, so a slow handler
                    // delays further reads. The byte event is given state.Buffer itself, which
                    // this receive overwrites, so a handler has to copy any bytes it keeps.
                    handler.BeginReceive(state.Buffer, 0, StateObject.BufferSize, 0, new AsyncCallback(ReadCallback), state);
                }
                catch (Exception e)
                {
                    if (OnError != null)
                        OnError(this, e);
                }
            }
            else
            {
                // Signal that all bytes have been received.
                if (OnDisconnect != null)
                    OnDisconnect(this, state.EndPoint);
            }
        }
    }

}
