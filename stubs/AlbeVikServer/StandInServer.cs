// Stand-in for the application server, not the real one: it serves IAlbeVikWCF on the loopback
// address over net.tcp as NetTcpBinding(SecurityMode.None) speaks it ([MC-NMF] duplex framing,
// binary session encoding), so that AlbeVik's calls can run here. No registry serves a WCF server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using EvdeRa.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AlbeVikServer
{
    /// <summary>
    /// Listens on a loopback port and dispatches each request by its Action to a StandInService,
    /// one service instance per session; all sessions share one in-memory SQLite database.
    /// </summary>
    public class StandInServer
    {
        private const string Ns = "http://kactus";
        private const string FaultAction = "http://www.w3.org/2005/08/addressing/soap/fault";
        private const int EnvelopeRoom = 6;

        private static readonly Dictionary<string, MethodInfo> operations = Operations();
        private static readonly MessageEncoderFactory encoders =
            new BinaryMessageEncodingBindingElement { ReaderQuotas = XmlDictionaryReaderQuotas.Max }.CreateMessageEncoderFactory();
        private static readonly BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);

        private readonly TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private SqliteConnection database;
        private int sessions;

        /// <summary>
        /// Prepares a server on the given loopback port; 0 picks a free one.
        /// </summary>
        public StandInServer(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>
        /// The port listened on, once started.
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// Opens an empty database and starts accepting connections.
        /// </summary>
        public void Start()
        {
            database = new SqliteConnection("Data Source=:memory:");
            database.Open();
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops listening, drops every open connection and the database.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients)
                {
                    client.Close();
                }
            }
            database.Dispose();
        }

        private static Dictionary<string, MethodInfo> Operations()
        {
            Dictionary<string, MethodInfo> byAction = new Dictionary<string, MethodInfo>();
            foreach (MethodInfo method in typeof(IAlbeVikWCF).GetMethods())
            {
                byAction[method.GetCustomAttribute<OperationContractAttribute>().Action] = method;
            }
            return byAction;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    new Thread(Serve) { IsBackground = true }.Start(client);
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// Reads framing records until the client goes; each preamble starts a new session.
        /// </summary>
        private void Serve(object state)
        {
            TcpClient client = (TcpClient)state;
            NetworkStream stream = client.GetStream();
            MessageEncoder encoder = null;
            StandInService service = null;
            try
            {
                int record;
                while ((record = stream.ReadByte()) != -1)
                {
                    switch (record)
                    {
                        case 0x00:
                            ReadBytes(stream, 2);
                            break;
                        case 0x01:
                        case 0x03:
                            ReadBytes(stream, 1);
                            break;
                        case 0x02:
                            ReadBytes(stream, ReadSize(stream));
                            break;
                        case 0x0C:
                            encoder = encoders.CreateSessionEncoder();
                            service = new StandInService(database, Interlocked.Increment(ref sessions));
                            stream.WriteByte(0x0B);
                            break;
                        case 0x06:
                            ArraySegment<byte> reply = Dispatch(encoder, service, ReadBytes(stream, ReadSize(stream)));
                            stream.Write(reply.Array, reply.Offset, reply.Count);
                            break;
                        case 0x07:
                            stream.WriteByte(0x07);
                            break;
                        default:
                            return;
                    }
                }
            }
            catch (IOException)
            {
                // The client went, or the server was stopped.
            }
            catch (ObjectDisposedException)
            {
                // The server was stopped.
            }
            finally
            {
                lock (clients)
                {
                    clients.Remove(client);
                }
                client.Close();
            }
        }

        /// <summary>
        /// Calls the operation that the request names and returns the framed reply: its result and
        /// out and ref parameters, or a fault with the exception's message.
        /// </summary>
        private static ArraySegment<byte> Dispatch(MessageEncoder encoder, StandInService service, byte[] payload)
        {
            Message request = encoder.ReadMessage(new ArraySegment<byte>(payload), buffers);
            UniqueId messageId = request.Headers.MessageId;
            MethodInfo operation = operations[request.Headers.Action];
            ParameterInfo[] parameters = operation.GetParameters();
            object[] arguments = new object[parameters.Length];
            XmlDictionaryReader body = request.GetReaderAtBodyContents();
            body.ReadStartElement(operation.Name, Ns);
            for (int i = 0; i < parameters.Length; i++)
            {
                if (!parameters[i].IsOut)
                {
                    arguments[i] = Serializer(parameters[i].ParameterType, parameters[i].Name).ReadObject(body);
                }
            }
            request.Close();
            Console.WriteLine("session {0}: {1}", service.Number, operation.Name);

            string fault = null;
            object result = null;
            if (!service.LoggedIn && operation.Name != "ProgramLogin")
            {
                fault = "The session is not logged in";
            }
            else
            {
                try
                {
                    result = operation.Invoke(service, arguments);
                }
                catch (TargetInvocationException ex)
                {
                    fault = ex.InnerException.Message;
                }
            }
            Message reply = fault != null
                ? Message.CreateMessage(encoder.MessageVersion, new FaultCode("Receiver"), fault, FaultAction)
                : Message.CreateMessage(encoder.MessageVersion, operation.GetCustomAttribute<OperationContractAttribute>().ReplyAction,
                    new ReplyBody(operation, result, arguments));
            reply.Headers.RelatesTo = messageId;

            ArraySegment<byte> written = encoder.WriteMessage(reply, int.MaxValue, buffers, EnvelopeRoom);
            List<byte> header = new List<byte>();
            header.Add(0x06);
            int size = written.Count;
            while (size >= 0x80)
            {
                header.Add((byte)(size & 0x7F | 0x80));
                size >>= 7;
            }
            header.Add((byte)size);
            int start = written.Offset - header.Count;
            header.CopyTo(written.Array, start);
            return new ArraySegment<byte>(written.Array, start, written.Count + header.Count);
        }

        private static DataContractSerializer Serializer(Type declared, string name)
        {
            Type type = declared.IsByRef ? declared.GetElementType() : declared;
            return new DataContractSerializer(type, name, Ns, new Type[] { typeof(object[]) });
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            stream.ReadExactly(bytes, 0, count);
            return bytes;
        }

        /// <summary>
        /// Reads a multibyte int: 7 bits a byte, low bits first, high bit set while more follow.
        /// </summary>
        private static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int next = stream.ReadByte();
                if (next == -1)
                {
                    throw new EndOfStreamException();
                }
                size |= (next & 0x7F) << shift;
                if ((next & 0x80) == 0)
                {
                    return size;
                }
            }
        }

        /// <summary>
        /// Writes &lt;OpResponse&gt; with &lt;OpResult&gt;, when not void, then each ref and out parameter.
        /// </summary>
        private class ReplyBody : BodyWriter
        {
            private readonly MethodInfo operation;
            private readonly object result;
            private readonly object[] arguments;

            public ReplyBody(MethodInfo operation, object result, object[] arguments)
                : base(true)
            {
                this.operation = operation;
                this.result = result;
                this.arguments = arguments;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                writer.WriteStartElement(operation.Name + "Response", Ns);
                if (operation.ReturnType != typeof(void))
                {
                    Serializer(operation.ReturnType, operation.Name + "Result").WriteObject(writer, result);
                }
                ParameterInfo[] parameters = operation.GetParameters();
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType.IsByRef)
                    {
                        Serializer(parameters[i].ParameterType, parameters[i].Name).WriteObject(writer, arguments[i]);
                    }
                }
                writer.WriteEndElement();
            }
        }
    }
}
