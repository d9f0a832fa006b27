/*
 * Runs a TCP round-trip throughput test in one of two roles chosen by the checkbox: a client that
 * pushes a fixed buffer and checks the echo, or a server that echoes each buffer it receives. The
 * Start button validates the port and launches DoClient or DoServer on a worker thread; both loops
 * run until Port becomes -1, which is how the Stop button signals them. The bThreadActive flag
 * tells the button handler whether the worker is still running. All log and textbox updates from
 * the worker are marshalled back to the UI thread through reflection-based helpers.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Speedtest
{
  public partial class Speedtest : Form
  {
    /// <summary>
    /// One buffer is 1,000,000 bytes, so the client's 50 round trips move 50 MB each way.
    /// </summary>
    private const int BUFFER_SIZE = 1000000;
    /// <summary>
    /// Socket send and receive timeouts in milliseconds, here six minutes.
    /// </summary>
    private const int TIMEOUT = 360000;

    /// <summary>
    /// Sets a property by name through reflection; off the UI thread it re-calls itself via Invoke,
    /// where InvokeRequired is false, so the setter runs on the UI thread.
    /// </summary>
    public static void SetControlPropertyThreadSafe(Control control, string propertyName, object propertyValue) {
      if (control.InvokeRequired) {
        control.Invoke(new SetControlPropertyThreadSafeDelegate(SetControlPropertyThreadSafe), new object[] { control, propertyName, propertyValue });
      } else {
        control.GetType().InvokeMember(propertyName, BindingFlags.SetProperty, null, control, new object[] { propertyValue });
      }
    }
    delegate void SetControlPropertyThreadSafeDelegate(Control control, string propertyName, object propertyValue);

    public Speedtest()
    {
      InitializeComponent();
      tbPort.Text = "7402";
      tbRemoteIP.Text = "speedtest-server.example";
      gbRemoteIp.Visible = true;
      gb50MB.Visible = true;
      MainForm = this;
      // Closing the window goes through Environment.Exit rather than waiting for the worker
      // thread.
      this.FormClosed += new FormClosedEventHandler(Speedtest_FormClosed);
    }

    private void Speedtest_FormClosed(object sender, FormClosedEventArgs e)
    {
      // If you don't do this, the speedtest thread will be waiting for
      // an IO action to finish, and only when it is finished will the thread be allowed to follow
      // the shutdown signal.
      System.Environment.Exit(0);
    }

    /// <summary>
    /// Same marshalling as SetControlPropertyThreadSafe, but calls a one-argument method by name.
    /// </summary>
    public static void InvokeControlMethodThreadSafe(Control control, string methodName, object parameter) {
      if (control.InvokeRequired) {
        control.Invoke(new InvokeControlMethodThreadSafeDelegate(InvokeControlMethodThreadSafe), new object[] { control, methodName, parameter });
      } else {
        control.GetType().InvokeMember(methodName, BindingFlags.InvokeMethod, null, control, new object[] { parameter });
      }
    }
    delegate void InvokeControlMethodThreadSafeDelegate(Control control, string methodName, object parameter);

    /// <summary>
    /// Each message is appended from its own new thread, so this code does not fix the order in
    /// which separate Log calls reach tbLog; bClear empties the box first.
    /// </summary>
    void Log(string msg, bool bClear) {
      MainForm.Invoke((MethodInvoker) delegate {
        new Thread((ThreadStart)delegate {
          if (bClear)
            SetControlPropertyThreadSafe(tbLog, "Text", "");
          InvokeControlMethodThreadSafe(tbLog, "AppendText", msg);
        }).Start();
      });
    }

    private void btnStart_Click(object sender, EventArgs e)
    {
      if (btnStart.Text == "Stop") {
        btnStart.Text = "Start";
        // Port -1 is the stop signal that both worker loops test on each pass.
        Port = -1;
        // Polls for at most five seconds for the worker to clear bThreadActive before aborting it.
        for (int n = 0; n < 5; n++) {
          if (!bThreadActive) break;
          Log("Waiting for worker thread exit", false);
          System.Threading.Thread.Sleep(1000);
        }
        Log("Worker thread inactive", false);
        if (workerThread != null) {
          workerThread.Abort();
        }
        // Stopping the listener here can release a server thread blocked in AcceptSocket.
        if (listen != null) {
          try {
            listen.Stop();
            listen = null;
          }
          catch { }
        }
        workerThread = null;
        bThreadActive = false;
      } else {
        try {
          string port = tbPort.Text.Trim();
          string remoteIP = tbRemoteIP.Text.Trim();
          if (!cbServer.Checked) {
            if (port == "" || remoteIP == "") {
              Log("De beide velden moeten ingevuld worden", true);
              return;
            }
          } else {
            if (port == "") {
              Log("Het poortnummer moet ingevuld worden", true);
              return;
            }
          }
          // A port that is not an integer is rejected, for example "74a2".
          if (!Int32.TryParse(port, out Port)) {
            Log("Het poortnummer moet een geheel getal zijn", true);
            return;
          }
          // Only ports 1 to 30000 are accepted: "7402" passes, "40000" is rejected.
          if (Port < 1 || Port > 30000) {
            Log("Het poortnummer moet tussen 1 en 30.000 liggen", true);
            return;
          }
          // We hebben een goeie poort;
          // Start downloader thread
          if (cbServer.Checked)
            workerThread = new System.Threading.Thread(DoServer);
          else
            workerThread = new System.Threading.Thread(DoClient);
          workerThread.Start();
        }
        catch (Exception ex) {
          tbLog.Text = ex.Message;
          return;
        }
        // The button flips to "Stop" only after the worker has started without throwing.
        btnStart.Text = "Stop";
      }
    }

    private void DoClient()
    {
      // Clears the 50 MB timing box from the UI thread before a new run.
      MainForm.Invoke((MethodInvoker)delegate {
        new Thread((ThreadStart)delegate {
          SetControlPropertyThreadSafe(tbTime50MB, "Text", "");
        }).Start();
      });
      bThreadActive = true;
      // Outer loop reconnects after any error, pausing one second in the catch block.
      while (Port != -1) {
        Socket sckt = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try {
          sckt.Connect(tbRemoteIP.Text, Port);
          sckt.SendTimeout = TIMEOUT;
          sckt.ReceiveTimeout = TIMEOUT;
          sckt.NoDelay = true;
          // Send some data
          byte[] snd = new byte[BUFFER_SIZE];
          for (int i = 0; i < snd.Length; i++) {
            // Fills the buffer with the pattern 0,1,...,255,0,..., which the echo check relies on.
            snd[i] = (byte)(i & 255);
          }
          byte[] rcv = new byte[snd.Length];
          DateTime start = DateTime.Now;
          int cntrArray = 0;
          while (Port != -1) {
            DateTime dt = DateTime.Now;
            sckt.Send(snd);
            // Get one byte back from server
            byte[] rv = new byte[1];
            // The server echoes the whole buffer, so this first byte is snd[0] and the timed send
            // covers the full round trip until echoing starts.
            sckt.Receive(rv);
            if (rv[0] != snd[0])
              throw new Exception("Bad first byte " + rv[0].ToString());
            double tm = (DateTime.Now - dt).TotalMilliseconds;
            // Bytes per millisecond equal kilobytes per second: 1,000,000 bytes in 250 ms gives
            // 4,000.
            Log("SEND rate:" + (snd.Length / tm).ToString("N0") + " Kbytes per seconde\r\n", false);
            dt = DateTime.Now;
            int rcvCntr = 0;
            // One echoed byte was already read, so the remaining BUFFER_SIZE - 1 bytes are counted
            // here.
            while (rcvCntr < BUFFER_SIZE - 1) {
              int rcvd = sckt.Receive(rcv);
              if (rcvd == 0)
                throw new Exception("Socket was closed");
              // Because byte 0 was consumed, the byte at total offset rcvCntr + i should equal
              // (rcvCntr + 1 + i) mod 256.
              for (int i = 0; i < rcvd; i++)
                if (rcv[i] != ((rcvCntr + 1 + i) & 255))
                  throw new Exception("Bad byte#" + i.ToString() + ". Expected " + (((rcvCntr + 1 + i) & (255)).ToString() + " but got " + rcv[i].ToString()));
              rcvCntr += rcvd;
            }
            tm = (DateTime.Now - dt).TotalMilliseconds;
            Log("RECEIVE rate:" + (snd.Length / tm).ToString("N0") + " Kbytes per seconde\r\n", false);
            cntrArray++;
            // After the 50th round trip, shows the seconds elapsed since the connection began.
            if (cntrArray == 50) {
              double SecondsElapsed = (DateTime.Now - start).TotalSeconds;
              MainForm.Invoke((MethodInvoker)delegate {
                new Thread((ThreadStart)delegate {
                  SetControlPropertyThreadSafe(tbTime50MB, "Text", SecondsElapsed.ToString());
                }).Start();
              });
            }
          }
          sckt.Close();
        }
        catch (Exception ex) {
          Log(ex.Message + "\r\n", false);
          // Waits a second before reconnecting so a refused connection does not spin.
          Thread.Sleep(1000);
        }
        try {
          sckt.Close();
        }
        catch { }
      }
      bThreadActive = false;
    }

    private void DoServer()
    {
      bThreadActive = true;
      Socket rcvClient = null;
      while (Port != -1) {
        try {
          byte[] rcv = new byte[BUFFER_SIZE];
          Log("Starting listen", false);
          // A new listener is created on each outer pass and serves exactly one accepted client.
          listen = new TcpListener(IPAddress.Any, Port);
          listen.Start();
          rcvClient = listen.AcceptSocket();
          rcvClient.SendTimeout = TIMEOUT;
          rcvClient.ReceiveTimeout = TIMEOUT;
          rcvClient.NoDelay = true; // for accurate timing
          while (Port != -1) {
            // The download part of the test.
            // Receive the entire byte array
            int rcvCntr = 0;
            // Receives at an offset until the full buffer is filled, since one Receive may return
            // fewer bytes.
            while (rcvCntr < BUFFER_SIZE) {
              int rcvd = rcvClient.Receive(rcv, rcvCntr, BUFFER_SIZE - rcvCntr, SocketFlags.None);
              if (rcvd == 0)
                throw new Exception("Socket was closed");
              rcvCntr += rcvd;
            }
            Log("Received buffer.", false);
            // Echoes the complete buffer back; a short send ends this client with an error.
            int snd = rcvClient.Send(rcv);
            if (snd != BUFFER_SIZE)
              throw new Exception("# sent = " + snd.ToString());
          }
          rcvClient.Close();
          rcvClient = null;
        }
        catch (Exception ex) {
          Log(ex.Message + "\r\n", false);
        }
        // After a client ends, the socket and listener are closed, then the outer loop listens
        // again.
        Thread.Sleep(1000);
        if (rcvClient != null) {
          try {
            Log("Closing recv client", false);
            rcvClient.Close();
            Log("Closed recv client", false);
          }
          catch { }
        }
        if (listen != null) {
          try {
            Log("Closing listen", false);
            listen.Stop();
            listen = null;
            Log("Closed listen", false);
          }
          catch { }
        }
      }
      bThreadActive = false;
    }

    private void cbServer_CheckedChanged(object sender, EventArgs e)
    {
      // The remote address and timing boxes only apply to the client role.
      gbRemoteIp.Visible = !cbServer.Checked;
      gb50MB.Visible = !cbServer.Checked;
    }
  }
}
