// Stand-in for a CDA Series amplifier (a device, not rebuilt here): it listens on a loopback TCP port and answers
// each JSON line of the driver's protocol from the zone state it keeps, so that the DalneLia driver can run.
// Usage: dotnet run --project stubs/CdaAmplifier -- <port> [zones]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

class CdaAmplifier
{
    const int PAYLOAD_TYPE_POWER = 0x82;
    const int PAYLOAD_TYPE_VOLUME = 0xca;
    const int ACTION_SET = 0x02;

    static readonly object Sync = new object();
    static int[] _volume;
    static bool[] _mute;
    static JObject _power = new JObject();

    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        int zones = args.Length > 1 ? int.Parse(args[1]) : 2;
        _volume = new int[zones];
        _mute = new bool[zones];
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("CDA amplifier stand-in listening on 127.0.0.1:" + port + " with " + zones + " zones");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (var reader = new StreamReader(client.GetStream()))
        {
            Stream output = client.GetStream();
            string line;
            while ((line = ReadLine(reader)) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                Console.WriteLine("< " + line);
                string answer = Answer(JObject.Parse(line));
                Console.WriteLine("> " + answer);
                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(answer + "\r\n");
                output.Write(bytes, 0, bytes.Length);
            }
        }
    }

    static string ReadLine(StreamReader reader)
    {
        try
        {
            return reader.ReadLine();
        }
        catch (IOException)
        {
            return null;
        }
    }

    static string Answer(JObject request)
    {
        var answer = new JObject();
        answer["uuid"] = request["uuid"];
        JObject payload = (JObject)request["payload"] ?? new JObject();
        int type = (int)request["payloadType"];
        bool set = (int)request["action"] == ACTION_SET;
        lock (Sync)
        {
            if (type == PAYLOAD_TYPE_POWER)
            {
                if (set)
                    _power = payload;
                answer["payload"] = _power;
            }
            else if (type == PAYLOAD_TYPE_VOLUME)
            {
                int zone = (int)payload["zone"];
                JObject volume = (JObject)payload["volume"];
                if (set && volume != null)
                {
                    if (volume["output"] != null)
                        _volume[zone - 1] = Math.Max(0, Math.Min(100, (int)volume["output"]));
                    if (volume["mute"] != null)
                        _mute[zone - 1] = (bool)volume["mute"];
                }
                answer["payload"] = new JObject(
                    new JProperty("zone", zone),
                    new JProperty("volume", new JObject(
                        new JProperty("output", _volume[zone - 1]),
                        new JProperty("mute", _mute[zone - 1]))));
            }
        }
        return answer.ToString(Formatting.None);
    }
}
