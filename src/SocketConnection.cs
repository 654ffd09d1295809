/*
 * Serves TCP clients on SocketAsyncEventArgs, at most numberConnections at once. Each accepted
 * client gets its own args object, one buffer used for both receiving and sending, and an
 * RrHubAsyncUserToken. Received bytes are copied out and handed to ProcessData until it reports a
 * whole message, which goes to ProcessMessage. After SetupSend has sent all of OutMessage,
 * PendingData is offered to ProcessData before the next read.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ObvaRo.ObvaRoHub.Connection
{
    /// <summary>
    /// A TCP server on SocketAsyncEventArgs: each client's bytes go to ProcessData until it reports
    /// a whole message, which goes to ProcessMessage; SetupSend sends the reply and then goes on
    /// with the bytes received after the message, or back to receiving.
    /// </summary>
    public abstract class SocketConnection
    {
        private readonly int port;
        private readonly int bufferSize;
        /// <summary>
        /// Counts free client slots; a client holds its slot from its accept until CloseClient.
        /// </summary>
        private readonly SemaphoreSlim freeConnections;
        private Socket listenSocket;

        protected SocketConnection(int port, int numberConnections, int bufferSize)
        {
            this.port = port;
            this.bufferSize = bufferSize;
            this.freeConnections = new SemaphoreSlim(numberConnections, numberConnections);
        }

        protected abstract bool ProcessData(byte[] data, RrHubAsyncUserToken userToken);

        protected abstract void ProcessMessage(SocketAsyncEventArgs e);

        public void StartListening()
        {
            listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listenSocket.Bind(new IPEndPoint(IPAddress.Any, port));
            listenSocket.Listen(100);

            var acceptArgs = new SocketAsyncEventArgs();
            acceptArgs.Completed += (sender, e) => ProcessAccept(e);
            StartAccept(acceptArgs);
        }

        public void Close()
        {
            listenSocket?.Close();
        }

        private void StartAccept(SocketAsyncEventArgs acceptArgs)
        {
            // Waits while numberConnections clients are connected.
            freeConnections.Wait();
            // Cleared so that each accept on the reused args object creates a new socket rather
            // than reusing the last client's.
            acceptArgs.AcceptSocket = null;
            bool pending;
            try
            {
                pending = listenSocket.AcceptAsync(acceptArgs);
            }
            catch (ObjectDisposedException)
            {
                // The listening socket has been closed.
                return;
            }
            // False means the operation finished synchronously and Completed will not fire, so it
            // is handled here; the receives and sends below follow the same rule.
            if (!pending)
                ProcessAccept(acceptArgs);
        }

        private void ProcessAccept(SocketAsyncEventArgs acceptArgs)
        {
            if (acceptArgs.SocketError != SocketError.Success)
            {
                // The listening socket has been closed.
                freeConnections.Release();
                return;
            }

            var e = new SocketAsyncEventArgs();
            e.SetBuffer(new byte[bufferSize], 0, bufferSize);
            e.UserToken = new RrHubAsyncUserToken { Socket = acceptArgs.AcceptSocket };
            e.Completed += IoCompleted;
            StartReceive(e);

            // The next accept goes out only after this client's first receive; StartAccept may
            // block this thread on the semaphore while all slots are taken.
            StartAccept(acceptArgs);
        }

        private void IoCompleted(object sender, SocketAsyncEventArgs e)
        {
            if (e.LastOperation == SocketAsyncOperation.Receive)
                ProcessReceive(e);
            else
                ProcessSend(e);
        }

        private void StartReceive(SocketAsyncEventArgs e)
        {
            // Restores the full buffer, since SetupSend shrinks the count to each chunk it sends.
            e.SetBuffer(0, bufferSize);
            if (!((RrHubAsyncUserToken)e.UserToken).Socket.ReceiveAsync(e))
                ProcessReceive(e);
        }

        private void ProcessReceive(SocketAsyncEventArgs e)
        {
            if (e.BytesTransferred == 0 || e.SocketError != SocketError.Success)
            {
                CloseClient(e);
                return;
            }

            // The bytes are copied because the buffer is reused by the next receive or send on
            // this connection.
            var data = new byte[e.BytesTransferred];
            Array.Copy(e.Buffer, e.Offset, data, 0, e.BytesTransferred);
            if (ProcessData(data, (RrHubAsyncUserToken)e.UserToken))
                ProcessMessage(e);
            else
                StartReceive(e);
        }

        protected void SetupSend(SocketAsyncEventArgs e)
        {
            var userToken = (RrHubAsyncUserToken)e.UserToken;
            // At most bufferSize bytes go out per call, starting at BytesSent; for example, a
            // 10000-byte reply with a 4096-byte buffer is sent as 4096, 4096 and 1808 bytes.
            var count = Math.Min(userToken.OutMessage.Length - userToken.BytesSent, bufferSize);
            Array.Copy(userToken.OutMessage, userToken.BytesSent, e.Buffer, 0, count);
            e.SetBuffer(0, count);
            if (!userToken.Socket.SendAsync(e))
                ProcessSend(e);
        }

        private void ProcessSend(SocketAsyncEventArgs e)
        {
            var userToken = (RrHubAsyncUserToken)e.UserToken;
            if (e.SocketError != SocketError.Success)
            {
                CloseClient(e);
                return;
            }

            userToken.BytesSent += e.BytesTransferred;
            // A send can transfer fewer bytes than asked, so the rest goes out through another
            // SetupSend; once everything is sent, bytes received after the message are checked for
            // a whole message before reading more.
            if (userToken.BytesSent < userToken.OutMessage.Length)
                SetupSend(e);
            else if (ProcessData(userToken.PendingData, userToken))
                ProcessMessage(e);
            else
                StartReceive(e);
        }

        private void CloseClient(SocketAsyncEventArgs e)
        {
            var socket = ((RrHubAsyncUserToken)e.UserToken).Socket;
            try
            {
                socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
                // The client has already gone.
            }
            socket.Close();
            // Frees the slot, letting a StartAccept that is waiting on the semaphore accept the
            // next client.
            freeConnections.Release();
        }
    }
}
