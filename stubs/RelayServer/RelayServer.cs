// ゲームのリレーサーバの代用品(stand-in for the game's relay server): RelayConnector が読み書きする
// フレームを受け、登録・鍵交換・PU登録に答え、メッセージを送り元へそのまま返す(エコー)。
// Usage: dotnet run --project stubs/RelayServer -- PORT   (localhost, 127.0.0.1)
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using BlowFishCS;
using LZ4s;
using zalvano;

public class RelayServer
{
    private const int HEADER_SIZE = 22;
    private const int MAX_DECOMPRESS_LENGTH = 65536;

    // 接続中のクライアント
    private class Client
    {
        public Socket m_Socket;
        public ulong m_ClientId;
        public bool m_bDirect;
        public bool m_bCompress;
        public BlowFish m_Blowfish;
    }

    private TcpListener m_Listener;
    private List<Client> m_Clients = new List<Client>();
    private long m_NextClientId = 0;
    private long m_ProcessUnitCounter = 0;

    public int Port
    {
        get { return ((IPEndPoint)m_Listener.LocalEndpoint).Port; }
    }

    // port 0: 空いているポート
    public void Start(int port)
    {
        m_Listener = new TcpListener(IPAddress.Loopback, port);
        m_Listener.Start();
        new Thread(AcceptLoop) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        m_Listener.Stop();
        lock (m_Clients)
        {
            foreach (Client client in m_Clients)
            {
                client.m_Socket.Shutdown(SocketShutdown.Both);
            }
            m_Clients.Clear();
        }
    }

    private void AcceptLoop()
    {
        try
        {
            while (true)
            {
                Client client = new Client();
                client.m_Socket = m_Listener.AcceptSocket();
                lock (m_Clients)
                {
                    m_Clients.Add(client);
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }
        catch (SocketException)
        {
            // Stop() で終了
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private void Serve(Client client)
    {
        try
        {
            byte[] headerBytes = new byte[HEADER_SIZE];
            while (true)
            {
                ReadExactly(client.m_Socket, headerBytes);
                PACKET_HEADER header = new PACKET_HEADER();
                header.get(new EndianStream(headerBytes, HEADER_SIZE));
                byte[] body = new byte[header.size];
                ReadExactly(client.m_Socket, body);
                Handle(client, header, body);
            }
        }
        catch (Exception)
        {
            // 切断された
        }
        lock (m_Clients)
        {
            m_Clients.Remove(client);
        }
        client.m_Socket.Close();
    }

    private static void ReadExactly(Socket socket, byte[] buffer)
    {
        int offset = 0;
        while (offset < buffer.Length)
        {
            int size = socket.Receive(buffer, offset, buffer.Length - offset, SocketFlags.None);
            if (size == 0)
            {
                throw new SocketException((int)SocketError.ConnectionReset);
            }
            offset += size;
        }
    }

    private void Handle(Client client, PACKET_HEADER header, byte[] body)
    {
        string answer = "";
        switch ((COMMID)header.type)
        {
            case COMMID.NORMAL_COMM_REQ:
            case COMMID.ADDR_COMM_REQ:
                {
                    client.m_ClientId = (ulong)Interlocked.Increment(ref m_NextClientId);
                    client.m_bDirect = (COMMID)header.type == COMMID.ADDR_COMM_REQ;
                    EndianStream res = new EndianStream();
                    res.put(client.m_ClientId);
                    answer = SendFrame(client, client.m_bDirect ? COMMID.ADDR_COMM_RES : COMMID.NORMAL_COMM_RES, res);
                }
                break;
            case COMMID.CRYPTO_COMM_REQ:
            case COMMID.COMPRESS_CRYPTO_COMM_REQ:
                {
                    // 共通鍵をクライアントのRSA公開鍵(指数65537)で暗号化して返す
                    byte[] commonKey = RandomNumberGenerator.GetBytes(16);
                    byte[] encryptedKey;
                    using (RSA rsa = RSA.Create())
                    {
                        RSAParameters parameters = new RSAParameters();
                        parameters.Modulus = body;
                        parameters.Exponent = new byte[] { 0x01, 0x00, 0x01 };
                        rsa.ImportParameters(parameters);
                        encryptedKey = rsa.Encrypt(commonKey, RSAEncryptionPadding.Pkcs1);
                    }
                    client.m_bCompress = (COMMID)header.type == COMMID.COMPRESS_CRYPTO_COMM_REQ;
                    answer = SendFrame(client, client.m_bCompress ? COMMID.COMPRESS_CRYPTO_COMM_RES : COMMID.CRYPTO_COMM_RES,
                        new EndianStream(encryptedKey, (uint)encryptedKey.Length));
                    client.m_Blowfish = new BlowFish(commonKey);
                }
                break;
            case COMMID.NORMAL_MESSAGE:
            case COMMID.ADDR_MESSAGE:
            case COMMID.NORMAL_MESSAGE_STREAM:
            case COMMID.ADDR_MESSAGE_STREAM:
            case COMMID.NORMAL_COMPRESS_MESSAGE:
            case COMMID.ADDR_COMPRESS_MESSAGE:
                {
                    // 宛先PUが答えたことにして、送信元と宛先を入れ替えて返す
                    byte[] packet = Unwrap(client, header, body);
                    EndianStream inner = new EndianStream(packet, (uint)packet.Length);
                    PACKET_HEADER innerHeader = new PACKET_HEADER();
                    innerHeader.get(inner);
                    ulong dadr = innerHeader.dadr;
                    innerHeader.dadr = innerHeader.sadr;
                    innerHeader.sadr = dadr;
                    EndianStream echo = new EndianStream();
                    innerHeader.put(echo);
                    echo.write(packet.Skip(HEADER_SIZE).ToArray(), innerHeader.size);
                    answer = SendMessage(client, echo);
                }
                break;
            case COMMID.DIRECT_PROCESSUNIT_REQUEST:
                {
                    // クライアントIDとは別のPU IDを払い出して通知する
                    ulong puUniqueId = ((client.m_ClientId & 0x7fffffff) << 20) | ((ulong)Interlocked.Increment(ref m_ProcessUnitCounter) & 0xfffff);
                    EndianStream puid = new EndianStream();
                    puid.put(puUniqueId);
                    puid.put((UInt32)client.m_ClientId);
                    puid.put((byte)0);
                    puid.put((byte)0);
                    puid.put((byte)0);
                    puid.put((byte)0);
                    PACKET_HEADER notify = new PACKET_HEADER();
                    notify.type = MessageFactory.MSGID_SYSTEM_NEW_PU_NOTIFY;
                    notify.size = (ushort)puid.size();
                    EndianStream message = new EndianStream();
                    notify.put(message);
                    message.combine(puid);
                    answer = SendMessage(client, message);
                }
                break;
            default:
                answer = "dropped";
                break;
        }
        Console.WriteLine("client {0}: {1} ({2} bytes) -> {3}", client.m_ClientId, (COMMID)header.type, header.size, answer);
    }

    // RelayConnector.ProcMessage と同じ手順(復号、展開)で中のパケットを取り出す
    private static byte[] Unwrap(Client client, PACKET_HEADER header, byte[] body)
    {
        COMMID type = (COMMID)header.type;
        if (type == COMMID.NORMAL_MESSAGE || type == COMMID.ADDR_MESSAGE)
        {
            return body;
        }

        ushort rawLength = BitConverter.ToUInt16(body, 0);
        client.m_Blowfish.IV = new byte[8];
        byte[] decrypted = client.m_Blowfish.Decrypt_CBC(body.Skip(sizeof(ushort)).ToArray());
        if (type == COMMID.NORMAL_MESSAGE_STREAM || type == COMMID.ADDR_MESSAGE_STREAM)
        {
            return decrypted.Take(rawLength).ToArray();
        }

        byte[] decompressed = new byte[MAX_DECOMPRESS_LENGTH];
        int length = LZ4Codec.Decode32(decrypted, 0, rawLength, decompressed, 0, MAX_DECOMPRESS_LENGTH, false);
        return decompressed.Take(length).ToArray();
    }

    // RelayConnector.Post と同じ手順(圧縮、暗号化)で包んで送る
    private string SendMessage(Client client, EndianStream packet)
    {
        byte[] raw = packet.getBuffer().Take((int)packet.size()).ToArray();
        if (client.m_Blowfish == null)
        {
            return SendFrame(client, client.m_bDirect ? COMMID.ADDR_MESSAGE : COMMID.NORMAL_MESSAGE, packet);
        }

        COMMID type = client.m_bDirect ? COMMID.ADDR_MESSAGE_STREAM : COMMID.NORMAL_MESSAGE_STREAM;
        if (client.m_bCompress)
        {
            byte[] compressed = new byte[LZ4Codec.MaximumOutputLength(raw.Length)];
            int length = LZ4Codec.Encode32(raw, 0, raw.Length, compressed, 0, compressed.Length);
            if (length > 0 && length < raw.Length)
            {
                raw = compressed.Take(length).ToArray();
                type = client.m_bDirect ? COMMID.ADDR_COMPRESS_MESSAGE : COMMID.NORMAL_COMPRESS_MESSAGE;
            }
        }

        client.m_Blowfish.IV = new byte[8];
        byte[] encrypted = client.m_Blowfish.Encrypt_CBC(raw);
        EndianStream body = new EndianStream();
        body.put((ushort)raw.Length);
        body.write(encrypted, (uint)encrypted.Length);
        return SendFrame(client, type, body) + " (" + packet.size() + " bytes inside)";
    }

    private static string SendFrame(Client client, COMMID type, EndianStream body)
    {
        PACKET_HEADER header = new PACKET_HEADER();
        header.type = (uint)type;
        header.size = (ushort)body.size();
        EndianStream frame = new EndianStream();
        header.put(frame);
        frame.combine(body);
        client.m_Socket.Send(frame.getBuffer(), (int)frame.size(), SocketFlags.None);
        return type + " (" + header.size + " bytes)";
    }

    public static void Main(string[] args)
    {
        RelayServer server = new RelayServer();
        server.Start(int.Parse(args[0]));
        Console.WriteLine("relay server listening on 127.0.0.1:{0}", server.Port);
        Thread.Sleep(Timeout.Infinite);
    }
}
