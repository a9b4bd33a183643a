using System.IO;
using System.IO.Pipes;

namespace ElvaVik;

/// <summary>
/// One instance per user: a named mutex holds the place, and a named pipe carries the requests of
/// later launches ("show" to come forward, "quit" to close before an update replaces the exe).
/// </summary>
public static class SingleInstance
{
    private static readonly string Name = "ElvaVik." + Environment.UserDomainName + "." + Environment.UserName;

    private static Mutex? mutex;

    public static bool Acquire()
    {
        mutex = new Mutex(true, @"Local\" + Name, out var created);
        if (!created)
        {
            mutex.Dispose();
            mutex = null;
        }
        return created;
    }

    /// <summary>The callbacks run on the pipe's thread: the caller hands them to its dispatcher.</summary>
    public static void Listen(Action show, Action quit)
    {
        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var server = new NamedPipeServerStream(Name, PipeDirection.In, 1);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server);
                    switch (reader.ReadLine())
                    {
                        case "show": show(); break;
                        case "quit": quit(); break;
                    }
                }
                catch (IOException)
                {
                    // A client that went away mid-line: wait for the next one.
                }
            }
        })
        { IsBackground = true, Name = "SingleInstance" };
        thread.Start();
    }

    public static void SignalShow() => Send("show");

    public static void AskToQuit() => Send("quit");

    public static void Release()
    {
        mutex?.ReleaseMutex();
        mutex?.Dispose();
        mutex = null;
    }

    private static void Send(string line)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            client.Connect(1000);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            writer.WriteLine(line);
        }
        catch (Exception error) when (error is TimeoutException or IOException)
        {
            // Nobody listens: there is no instance to wake or to close.
        }
    }
}
