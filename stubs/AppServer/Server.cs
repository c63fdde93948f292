// Stand-in for the remote application server, which can't be had here. It hosts the session
// contract IKNmParmeWCF over net.tcp as NetTcpBinding with SecurityMode.None expects it (.NET
// message framing, binary session encoding), so that KNmParme's calls run for real.
// Start: dotnet run --project stubs/AppServer -- <port> [idle-seconds]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using KNmParmeBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    public class Server
    {
        private static readonly string Ns = typeof(IKNmParmeWCF).GetCustomAttribute<ServiceContractAttribute>().Namespace;
        private static readonly Type[] KnownTypes = { typeof(object[]) };
        private static readonly Dictionary<string, MethodInfo> Operations = typeof(IKNmParmeWCF).GetMethods()
            .ToDictionary(m => m.GetCustomAttribute<OperationContractAttribute>().Action);
        private readonly TcpListener listener;
        private readonly int idleSeconds;
        private readonly SqliteConnection db = new SqliteConnection("Data Source=:memory:");

        public Server(int port, int idleSeconds = 600)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.idleSeconds = idleSeconds;
        }

        public static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]), args.Length > 1 ? int.Parse(args[1]) : 600);
            server.Start();
            Console.WriteLine("AppServer listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            db.Open();
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
            db.Close();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        /// <summary>
        /// One connection is one session: the preamble, then sized envelopes until the end record.
        /// A connection idle past idleSeconds is closed, as a lost session.
        /// </summary>
        private void Serve(TcpClient client)
        {
            using (client)
            {
                client.ReceiveTimeout = idleSeconds * 1000;
                Stream stream = client.GetStream();
                MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                Service service = new Service(db);
                try
                {
                    int record;
                    for (record = stream.ReadByte(); record != 0x0C; record = stream.ReadByte())
                    {
                        if (record == 0x00)
                            Read(stream, 2); // version
                        else if (record == 0x01 || record == 0x03)
                            Read(stream, 1); // mode, known encoding
                        else if (record == 0x02 || record == 0x04)
                            Read(stream, ReadSize(stream)); // via, extensible encoding
                        else
                            return;
                    }
                    stream.WriteByte(0x0B); // preamble ack
                    for (record = stream.ReadByte(); record == 0x06; record = stream.ReadByte())
                    {
                        Message request = encoder.ReadMessage(new ArraySegment<byte>(Read(stream, ReadSize(stream))), buffers);
                        ArraySegment<byte> reply = encoder.WriteMessage(Dispatch(service, request), int.MaxValue, buffers);
                        stream.WriteByte(0x06);
                        uint size = (uint)reply.Count;
                        for (; size >= 0x80; size >>= 7)
                            stream.WriteByte((byte)(size | 0x80));
                        stream.WriteByte((byte)size);
                        stream.Write(reply.Array, reply.Offset, reply.Count);
                    }
                    if (record == 0x07)
                        stream.WriteByte(0x07);
                }
                catch (IOException)
                {
                    // Idle past the receive timeout, or the client went away.
                }
            }
        }

        private static byte[] Read(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer);
            return buffer;
        }

        private static int ReadSize(Stream stream)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                byte b = Read(stream, 1)[0];
                size |= (b & 0x7F) << shift;
                if (b < 0x80)
                    return size;
            }
        }

        private static DataContractSerializer Serializer(Type type, string name)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Ns, KnownTypes);
        }

        /// <summary>
        /// Calls the operation that the request's Action names, with the parameters read from the
        /// body, and answers its result, ref and out parameters, or a fault.
        /// </summary>
        private static Message Dispatch(Service service, Message request)
        {
            // An Action outside the contract throws KeyNotFoundException here in this stub. A WCF
            // service host instead answers such a request with an ActionNotSupported fault.
            MethodInfo operation = Operations[request.Headers.Action];
            ParameterInfo[] parameters = operation.GetParameters();
            object[] args = new object[parameters.Length];
            if (parameters.Any(p => !p.IsOut))
            {
                XmlDictionaryReader reader = request.GetReaderAtBodyContents();
                reader.ReadStartElement();
                foreach (ParameterInfo p in parameters.Where(p => !p.IsOut))
                    args[p.Position] = Serializer(p.ParameterType, p.Name).ReadObject(reader, false);
            }
            Message reply;
            try
            {
                if (!service.LoggedIn && operation.Name != nameof(IKNmParmeWCF.ProgramLogin))
                    throw new FaultException("Sesión no iniciada");
                object result = operation.Invoke(service, BindingFlags.DoNotWrapExceptions, null, args, null);
                reply = Message.CreateMessage(request.Version, operation.GetCustomAttribute<OperationContractAttribute>().ReplyAction, new Body(writer =>
                {
                    writer.WriteStartElement(operation.Name + "Response", Ns);
                    if (operation.ReturnType != typeof(void))
                        Serializer(operation.ReturnType, operation.Name + "Result").WriteObject(writer, result);
                    foreach (ParameterInfo p in parameters.Where(p => p.ParameterType.IsByRef))
                        Serializer(p.ParameterType, p.Name).WriteObject(writer, args[p.Position]);
                    writer.WriteEndElement();
                }));
            }
            catch (FaultException fault)
            {
                reply = Message.CreateMessage(request.Version, fault.Code, fault.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        private class Body : BodyWriter
        {
            private readonly Action<XmlDictionaryWriter> write;

            public Body(Action<XmlDictionaryWriter> write) : base(true)
            {
                this.write = write;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                write(writer);
            }
        }
    }
}
