using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace Bridge.Tests;

/// <summary>Plays the client app: listens on 127.0.0.1, reads JSON-lines frames and writes commands.</summary>
public sealed class Peer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly List<JsonElement> _frames = new();
    private volatile TcpClient _client;
    private int _mark, _connections, _accepted;

    public Peer(int port) => _listener = new TcpListener(IPAddress.Loopback, port);

    /// <summary>Listens and, like the app, takes every connection; the newest one is the link.</summary>
    public void Listen()
    {
        _listener.Start();
        new Thread(() =>
        {
            try
            {
                while (true) Read(_listener.AcceptTcpClient());
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>Waits for the add-on's next connection.</summary>
    public void Accept()
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (Volatile.Read(ref _connections) == _accepted)
        {
            Assert.True(DateTime.UtcNow < deadline, "the add-on did not connect");
            Thread.Sleep(20);
        }
        _accepted = _connections;
    }

    private void Read(TcpClient client)
    {
        _client = client;
        Interlocked.Increment(ref _connections);
        var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
        new Thread(() =>
        {
            try
            {
                for (string line; (line = reader.ReadLine()) != null;)
                    lock (_frames) _frames.Add(JsonDocument.Parse(line).RootElement.Clone());
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>Closes the link from the app's side.</summary>
    public void Drop() => _client.Close();

    public void Send(string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json + "\n");
        _client.GetStream().Write(bytes, 0, bytes.Length);
    }

    /// <summary>Sends commands (one a line) and waits for an answer that arrives after them.</summary>
    public JsonElement SendAndWait(string json, string type, Func<JsonElement, bool> match = null)
    {
        Mark();
        Send(json);
        return Wait(type, match);
    }

    /// <summary>Later waits only look at frames that arrive from now on.</summary>
    public void Mark()
    {
        lock (_frames) _mark = _frames.Count;
    }

    /// <summary>The first frame since the mark of this type that matches.</summary>
    public JsonElement Wait(string type, Func<JsonElement, bool> match = null, int timeoutMs = 10000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        do
        {
            foreach (var frame in Since())
                if (S(frame, "type") == type && (match == null || match(frame)))
                    return frame;
            Thread.Sleep(20);
        } while (DateTime.UtcNow < deadline);
        throw new Xunit.Sdk.XunitException("no " + type + " frame arrived");
    }

    /// <summary>The frames since the mark.</summary>
    public List<JsonElement> Since()
    {
        lock (_frames) return _frames.GetRange(_mark, _frames.Count - _mark);
    }

    public static string S(JsonElement frame, string name) =>
        frame.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    public static double N(JsonElement frame, string name) => frame.GetProperty(name).GetDouble();

    public void Dispose()
    {
        _client?.Close();
        _listener.Stop();
    }
}
