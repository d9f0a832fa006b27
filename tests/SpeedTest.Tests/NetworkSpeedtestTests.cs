/*
 * Opens Speedtest.Speedtest windows on Ui's thread and sets server mode, port and the loopback
 * address through private fields before clicking btnStart. The tests check that server mode hides
 * the client boxes and echoes 1,000,000-byte blocks, that a client run against a local server logs
 * both rates and times the first 50 MB, that Stop ends the worker, and that bad ports show their
 * message without starting a worker. Each test picks a random free port from 20000 to 29999 so
 * that servers do not collide.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;
using static SpeedTest.Tests.Ui;

namespace SpeedTest.Tests;

/// <summary>
/// Drives the network tester's own window over loopback. Its windows are never closed: closing
/// one calls Environment.Exit.
/// </summary>
public sealed class NetworkSpeedtestTests
{
    /// <summary>
    /// One echoed block: the test writes exactly this many bytes and reads the same count back.
    /// </summary>
    private const int Block = 1000000;
    private static readonly Random Ports = new();

    [Fact]
    public void ServerModeHidesClientBoxesAndEchoesEachBlock()
    {
        int port = FreePort();
        Speedtest.Speedtest server = Open(true, port.ToString());
        // Both client-only group boxes must be hidden when cbServer is checked.
        Assert.False(Run(() => Field<GroupBox>(server, "gbRemoteIp").Visible || Field<GroupBox>(server, "gb50MB").Visible));
        try
        {
            Click(server);
            using TcpClient client = Connect(port);
            NetworkStream stream = client.GetStream();
            // A second block with a different fill shows that each echo answers its own block.
            foreach (byte fill in new byte[] { 7, 42 })
            {
                byte[] sent = Enumerable.Repeat(fill, Block).ToArray();
                stream.Write(sent, 0, Block);
                byte[] echo = new byte[Block];
                // Read may return fewer bytes than asked, so the loop reads until the whole block
                // has arrived.
                for (int read = 0; read < Block;)
                    read += stream.Read(echo, read, Block - read);
                Assert.Equal(sent, echo);
            }
        }
        finally
        {
            Stop(server);
        }
    }

    [Fact]
    public void ClientModeLogsRatesAndTimesTheFirst50MB()
    {
        int port = FreePort();
        Speedtest.Speedtest server = Open(true, port.ToString());
        Speedtest.Speedtest client = Open(false, port.ToString());
        try
        {
            Click(server);
            Click(client);
            // Waits up to 60 seconds for the client to fill in the 50 MB time.
            Assert.True(WaitFor(() => Field<TextBox>(client, "tbTime50MB").Text != "", 60));
            Assert.True(double.Parse(Run(() => Field<TextBox>(client, "tbTime50MB").Text)) > 0);
            string log = Run(() => Field<TextBox>(client, "tbLog").Text);
            Assert.Contains("SEND rate:", log);
            Assert.Contains("RECEIVE rate:", log);
        }
        finally
        {
            Stop(client);
            Stop(server);
        }
    }

    [Fact]
    public void StopEndsTheWorkerAndTheButtonReadsStart()
    {
        Speedtest.Speedtest server = Open(true, FreePort().ToString());
        Click(server);
        // The thread is read before stopping so that it can still be joined afterwards.
        Thread worker = Run(() => Field<Thread>(server, "workerThread"));
        Assert.Equal("Stop", Run(() => Field<Button>(server, "btnStart").Text));

        Stop(server);

        Assert.Equal("Start", Run(() => Field<Button>(server, "btnStart").Text));
        // The worker must end within 10 seconds of the click that reads Stop.
        Assert.True(worker.Join(TimeSpan.FromSeconds(10)));
    }

    [Theory]
    [InlineData("", "De beide velden moeten ingevuld worden")]
    [InlineData("12a", "Het poortnummer moet een geheel getal zijn")]
    [InlineData("30001", "Het poortnummer moet tussen 1 en 30.000 liggen")]
    public void BadPortShowsItsMessageAndStartsNoWorker(string port, string message)
    {
        // With cbServer unchecked, the client-mode port checks apply; 30001 is one above the
        // accepted limit.
        Speedtest.Speedtest form = Open(false, port);

        Click(form);

        Assert.True(WaitFor(() => Field<TextBox>(form, "tbLog").Text == message, 10));
        // workerThread stays null, so no thread was ever created.
        Assert.Null(Run(() => Field<Thread>(form, "workerThread")));
        Assert.Equal("Start", Run(() => Field<Button>(form, "btnStart").Text));
    }

    private static Speedtest.Speedtest Open(bool server, string port) => Run(() =>
    {
        Speedtest.Speedtest form = new();
        form.Show();
        Field<CheckBox>(form, "cbServer").Checked = server;
        Field<TextBox>(form, "tbPort").Text = port;
        Field<TextBox>(form, "tbRemoteIP").Text = IPAddress.Loopback.ToString();
        return form;
    });

    private static void Click(Form form) => Run(() => Field<Button>(form, "btnStart").PerformClick());

    private static void Stop(Form form)
    {
        // Clicks only while the button reads Stop, so calling this on a stopped form, or twice,
        // does nothing.
        if (Run(() => Field<Button>(form, "btnStart").Text) == "Stop")
            Click(form);
    }

    /// <summary>The tester takes ports up to 30000, below the ephemeral range.</summary>
    private static int FreePort()
    {
        while (true)
        {
            // The upper bound is exclusive, so ports run from 20000 to 29999.
            int port = Ports.Next(20000, 30000);
            try
            {
                // A successful bind on every interface shows the port is free at the moment of the
                // probe.
                TcpListener probe = new(IPAddress.Any, port);
                probe.Start();
                probe.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }

    private static TcpClient Connect(int port)
    {
        // The server's worker starts listening shortly after the click.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // Catches up to 50 refusals, with a 100 ms pause after each (about 5 seconds); the
                // 51st failure escapes the filter and fails the test.
                return new TcpClient(IPAddress.Loopback.ToString(), port);
            }
            catch (SocketException) when (attempt < 50)
            {
                Thread.Sleep(100);
            }
        }
    }
}
