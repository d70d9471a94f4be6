// Stand-in for a TV running the LinkTV TV app, for a machine without one. It answers the PC's
// announcements with its name, connects to the PC when invited, logs what it receives (keeping
// the latest still as still.jpg and the H.264 access units in cast.h264) and sends its own
// picture, an ffmpeg test pattern, and sound, a 440 Hz tone, while connected.
// Usage: mono tv.exe ADDRESS OUTPUT-FOLDER [NAME]
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

internal static class TvStandIn
{
    private const int ComputerPort = 17864;
    private const int TelevisionPort = 17865;
    private static readonly object writeGate = new object();
    private static string outputFolder;
    private static string name;
    private static byte[] answer;
    private static int connected;

    private static void Main(string[] args)
    {
        IPAddress address = IPAddress.Parse(args[0]);
        outputFolder = Path.GetFullPath(args[1]);
        name = args.Length > 2 ? args[2] : "LinkTV stand-in TV";
        Directory.CreateDirectory(outputFolder);
        answer = Encoding.ASCII.GetBytes("LINKTV2|TV|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(name)));

        // Broadcasts arrive on the wildcard socket; answers go out from the TV's own address.
        UdpClient broadcasts = Bind(IPAddress.Any), own = Bind(address);
        Log("\"" + name + "\" listening on " + address + ":" + TelevisionPort);
        new Thread(() => Listen(broadcasts, own)) { IsBackground = true }.Start();
        Listen(own, own);
    }

    private static UdpClient Bind(IPAddress address)
    {
        UdpClient socket = new UdpClient(AddressFamily.InterNetwork);
        socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Client.Bind(new IPEndPoint(address, TelevisionPort));
        return socket;
    }

    private static void Listen(UdpClient socket, UdpClient sender)
    {
        while (true)
        {
            IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
            string text = Encoding.ASCII.GetString(socket.Receive(ref from));
            if (text.StartsWith("LINKTV2|PC|", StringComparison.Ordinal))
            {
                sender.Send(answer, answer.Length, new IPEndPoint(from.Address, ComputerPort));
            }
            else if (text.StartsWith("LINKTV2|INVITE|", StringComparison.Ordinal))
            {
                string pc = Encoding.UTF8.GetString(Convert.FromBase64String(text.Substring(15)));
                Log("invited by \"" + pc + "\" at " + from.Address);
                if (Interlocked.CompareExchange(ref connected, 1, 0) == 0)
                {
                    IPAddress computer = from.Address;
                    new Thread(() => Session(computer)) { IsBackground = true }.Start();
                }
            }
        }
    }

    private static void Session(IPAddress computer)
    {
        Process picture = null;
        try
        {
            using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
            {
                client.Connect(computer, ComputerPort);
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                Log("connected to " + computer + ":" + ComputerPort);
                picture = StartTestPattern();
                Process source = picture;
                new Thread(() => SendPicture(stream, source)) { IsBackground = true }.Start();
                new Thread(() => SendSound(stream, client)) { IsBackground = true }.Start();
                Receive(stream);
            }
        }
        catch (IOException failure) { Log("connection failed: " + failure.Message); }
        catch (SocketException failure) { Log("connection failed: " + failure.Message); }
        finally
        {
            if (picture != null && !picture.HasExited) picture.Kill();
            Log("disconnected");
            connected = 0;
        }
    }

    private static void Receive(NetworkStream stream)
    {
        byte[] start = new byte[5];
        int stills = 0, units = 0, keys = 0;
        string video = Path.Combine(outputFolder, "cast.h264");
        File.Delete(video);
        while (ReadFully(stream, start))
        {
            int length = start[1] << 24 | start[2] << 16 | start[3] << 8 | start[4];
            byte[] payload = new byte[length];
            if (!ReadFully(stream, payload)) break;
            if (start[0] == 1)
            {
                stills++;
                File.WriteAllBytes(Path.Combine(outputFolder, "still.jpg"), payload);
                using (Image image = Image.FromStream(new MemoryStream(payload)))
                    Log("still " + stills + ": JPEG " + image.Width + "x" + image.Height);
            }
            else if (start[0] == 2)
            {
                Log("video format " + BigEndian(payload, 0) + "x" + BigEndian(payload, 4) +
                    " at " + BigEndian(payload, 8) + " fps");
            }
            else if (start[0] == 3)
            {
                units++;
                using (FileStream file = new FileStream(video, FileMode.Append))
                    file.Write(payload, 9, payload.Length - 9);
                if (payload[8] == 1)
                    Log("key frame: access unit " + units + ", " + ++keys + " key frames");
            }
        }
        Log("session over: " + stills + " stills, " + units + " access units, " + keys + " key frames");
    }

    private static Process StartTestPattern()
    {
        ProcessStartInfo start = new ProcessStartInfo("ffmpeg",
            "-hide_banner -loglevel error -nostdin -re -f lavfi -i testsrc2=size=640x360:rate=25 " +
            "-c:v libx264 -preset ultrafast -tune zerolatency -g 50 -aud 1 -f h264 pipe:1") {
            UseShellExecute = false, RedirectStandardOutput = true };
        return Process.Start(start);
    }

    // Splits the Annex B stream at its access unit delimiters; a unit with an IDR slice is a key frame.
    private static void SendPicture(NetworkStream stream, Process picture)
    {
        Stream pipe = picture.StandardOutput.BaseStream;
        MemoryStream unit = new MemoryStream();
        byte[] buffer = new byte[65536];
        int zeros = 0, read;
        bool key = false, header = false;
        try
        {
            while ((read = pipe.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int index = 0; index < read; index++)
                {
                    byte value = buffer[index];
                    if (header)
                    {
                        header = false;
                        if ((value & 0x1f) == 9 && unit.Length > 4)
                        {
                            byte[] whole = unit.ToArray();
                            int length = (int)unit.Length - 4;
                            byte[] message = new byte[1 + length];
                            message[0] = (byte)(key ? 1 : 0);
                            Buffer.BlockCopy(whole, 0, message, 1, length);
                            Send(stream, 4, message);
                            unit.SetLength(0);
                            unit.Write(new byte[] { 0, 0, 0, 1 }, 0, 4);
                            key = false;
                        }
                        key = key || (value & 0x1f) == 5;
                    }
                    unit.WriteByte(value);
                    header = zeros >= 2 && value == 1;
                    zeros = value == 0 ? zeros + 1 : 0;
                }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    private static void SendSound(NetworkStream stream, TcpClient client)
    {
        const int frames = 2048;
        byte[] packet = new byte[frames * 4];
        Stopwatch clock = Stopwatch.StartNew();
        long sent = 0;
        try
        {
            while (client.Connected)
            {
                for (int frame = 0; frame < frames; frame++)
                {
                    short sample = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (sent + frame) / 44100));
                    for (int channel = 0; channel < 2; channel++)
                    {
                        packet[frame * 4 + channel * 2] = (byte)sample;
                        packet[frame * 4 + channel * 2 + 1] = (byte)(sample >> 8);
                    }
                }
                Send(stream, 5, packet);
                sent += frames;
                long due = sent * 1000 / 44100 - clock.ElapsedMilliseconds;
                if (due > 0) Thread.Sleep((int)due);
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    private static void Send(NetworkStream stream, byte type, byte[] payload)
    {
        byte[] start = { type, (byte)(payload.Length >> 24), (byte)(payload.Length >> 16),
                         (byte)(payload.Length >> 8), (byte)payload.Length };
        lock (writeGate)
        {
            stream.Write(start, 0, start.Length);
            stream.Write(payload, 0, payload.Length);
        }
    }

    private static bool ReadFully(NetworkStream stream, byte[] buffer)
    {
        int filled = 0, read;
        try
        {
            while (filled < buffer.Length && (read = stream.Read(buffer, filled, buffer.Length - filled)) > 0)
                filled += read;
        }
        catch (IOException) { return false; }
        return filled == buffer.Length;
    }

    private static int BigEndian(byte[] data, int offset)
    {
        return data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
    }

    private static void Log(string text)
    {
        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " TV stand-in: " + text);
    }
}
