/*
 * Runs the serial device program stubs/ixveto-device, found by walking up from the test directory,
 * and drives FormMain and Controller against it. The program's first output line is its port name,
 * and its later lines report what it received. Helpers pump the message loop while a test waits,
 * close message boxes from a timer, and reach private fields by reflection. The network tests use
 * TCP port 50001 on the loopback address, through a second controller and through a plain
 * listener.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using NUnit.Framework;
using LORVAVIA;

namespace IxmeLin.Tests
{
  // The device stand-in (stubs/ixveto-device) on its pseudo-terminal, read line by line; mode: -together or -cut.
  class DeviceStandIn : IDisposable
  {
    readonly Process m_process = new Process();
    /// <summary>
    /// Filled on the process's output thread and drained by NextLine on the test thread, which is
    /// why a thread-safe collection is used.
    /// </summary>
    readonly BlockingCollection<string> m_lines = new BlockingCollection<string>();
    /// <summary>
    /// The first line the program prints, read in the constructor. Every later line is a report of
    /// something the program received.
    /// </summary>
    public readonly string PortName;

    /// <summary>
    /// Walks up from the test directory until a directory holding stubs/ixveto-device is found,
    /// then starts the program with mode as its arguments. An empty mode passes no argument.
    /// </summary>
    public DeviceStandIn(string mode = "")
    {
      string dir = TestContext.CurrentContext.TestDirectory;
      while (!File.Exists(Path.Combine(dir, "stubs", "ixveto-device"))) dir = Path.GetDirectoryName(dir);
      m_process.StartInfo = new ProcessStartInfo(Path.Combine(dir, "stubs", "ixveto-device"), mode) {
        UseShellExecute = false, RedirectStandardOutput = true };
      // A null Data marks the end of the output stream and is dropped, so only real lines are
      // queued.
      m_process.OutputDataReceived += (s, e) => { if (e.Data != null) m_lines.Add(e.Data); };
      m_process.Start();
      // Reading has to begin before NextLine is called; without it the handler never fires, and
      // the constructor fails after five seconds.
      m_process.BeginOutputReadLine();
      PortName = NextLine();
    }

    /// <summary>
    /// Waits up to five seconds for the next line while the forms keep running, and fails the test
    /// if none arrives. Lines come out in order, so a line one test leaves unread is seen by the
    /// next test that shares this instance.
    /// </summary>
    public string NextLine()
    {
      string line = null;
      DeviceTests.PumpUntil(() => m_lines.TryTake(out line));
      Assert.IsNotNull(line, "the stand-in printed nothing");
      return line;
    }

    /// <summary>
    /// Sends SIGSTOP through the kill command. The program keeps its port open but stops answering,
    /// and it stays stopped until Dispose kills it.
    /// </summary>
    public void Pause()
    {
      Process.Start("kill", "-STOP " + m_process.Id).WaitForExit();
    }

    public void Dispose()
    {
      m_process.Kill();
    }
  }

  [TestFixture]
  public class DeviceTests
  {
    /// <summary>
    /// One instance is shared by all tests of the fixture. Tests that need another mode, or a
    /// paused device, start their own.
    /// </summary>
    DeviceStandIn m_device;

    [OneTimeSetUp]
    public void StartDevice() { m_device = new DeviceStandIn(); }

    [OneTimeTearDown]
    public void StopDevice() { m_device.Dispose(); }

    // lets the forms handle their messages (a server's client requests among them) while a test waits
    internal static void PumpUntil(Func<bool> done)
    {
      // Gives up after five seconds without failing. The caller then checks the outcome itself, as
      // NextLine does with its null line.
      DateTime end = DateTime.Now.AddSeconds(5);
      while (!done() && DateTime.Now < end) {
        Application.DoEvents();
        Thread.Sleep(1);
      }
    }

    // runs a user's step, closing the message boxes it shows; returns their texts
    internal static List<string> ShownMessages(Action step)
    {
      // A form timer ticks on the UI thread inside the message loop that a modal message box runs.
      // That lets it close the box that step is blocked on.
      List<string> shown = new List<string>();
      using (System.Windows.Forms.Timer user = new System.Windows.Forms.Timer()) {
        user.Tick += (s, e) => {
          // Message boxes are found by their runtime type name, and their text is read from a
          // private field of that type. ToArray copies the matches first, because Close changes
          // OpenForms while the loop runs.
          foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray()) {
            shown.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            box.Close();
          }
        };
        user.Start();
        step();
      }
      return shown;
    }

    internal static T Find<T>(Control parent, string name) where T : Control
    {
      // Searches the child controls recursively and takes the first match. An unknown name throws
      // an index exception instead of returning null.
      return (T)parent.Controls.Find(name, true)[0];
    }

    internal static Controller ControllerOf(FormMain form)
    {
      // Reads the form's private controller field, so a test drives the same controller that the
      // form's buttons use.
      return (Controller)typeof(FormMain).GetField("m_controller", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    internal static RSCommand Pattern(string name, int outPort, Keys key)
    {
      RSCommand cmd = new RSCommand();
      cmd.SetName(name);
      cmd.SetOutPort(outPort);
      cmd.ShortcutKey = key;
      // Fills all COMMAND_SIZE bytes with (i + outPort) % 64. For example, out port 2 gives 2, 3,
      // 4 and so on, wrapping to 0 after 63.
      for (int i = 0; i < RSCommand.COMMAND_SIZE; i++) cmd.Push((byte)((i + outPort) % 64)); // no 'E' (0x45)
      return cmd;
    }

    internal static string Hex(byte[] data)
    {
      // For example, the bytes 0x02 and 0x45 become "02 45", the form the program prints after
      // "send port N:".
      return string.Join(" ", data.Select(b => b.ToString("x2")));
    }

    /// <summary>
    /// Adds the commands straight to the controller's data model. DoEvents lets the form handle its
    /// pending messages before the caller inspects it.
    /// </summary>
    internal static FormMain ShowForm(params RSCommand[] commands)
    {
      FormMain form = new FormMain();
      form.Show();
      foreach (RSCommand cmd in commands) ControllerOf(form).GetDataModel().Add(cmd);
      Application.DoEvents();
      return form;
    }

    FormMain OpenForm(params RSCommand[] commands)
    {
      return OpenForm(m_device, commands);
    }

    /// <summary>
    /// Opens the port without accepting connections, and fails the test if the controller reports
    /// that it could not.
    /// </summary>
    static FormMain OpenForm(DeviceStandIn device, params RSCommand[] commands)
    {
      FormMain form = ShowForm(commands);
      Assert.IsTrue(ControllerOf(form).OpenSerialPort(device.PortName, false));
      Application.DoEvents();
      return form;
    }

    [Test]
    public void StartOpensThePortAndImportsTheCommandsOfTheSettingsFile()
    {
      string commandFile = Path.GetFullPath("start-commands.xml");
      // The settings file is the running executable's name with .xml, in the current directory. It
      // names the port and the command file that the form should open and import when it is shown.
      string settings = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]) + ".xml";
      Controller exporter = new Controller();
      exporter.GetDataModel().Add(Pattern("tv", 2, Keys.None));
      exporter.Export(commandFile);
      File.WriteAllText(settings, "<Config><Initialize><Port>" + m_device.PortName + "</Port>"
                                + "<RS-Command>" + commandFile + "</RS-Command></Initialize></Config>");
      try {
        using (FormMain form = new FormMain()) {
          form.Show();
          Application.DoEvents();
          Assert.AreEqual("SerialPort:" + m_device.PortName, Find<TextBox>(form, "textBoxConnection").Text);
          Assert.AreEqual("IXVETO-RS Controller - Local Mode -", form.Text);
          Assert.AreEqual("tv", Find<ListBox>(form, "listData").Text);
        }
      } finally {
        File.Delete(settings);
        File.Delete(commandFile);
      }
    }

    [Test]
    public void StartWithAnUnreachableServerOpensDisconnected()
    {
      string settings = Path.GetFileNameWithoutExtension(Environment.GetCommandLineArgs()[0]) + ".xml";
      File.WriteAllText(settings, "<Config><Initialize><Server>127.0.0.1</Server></Initialize></Config>"); // nothing listens
      try {
        using (FormMain form = new FormMain()) {
          // Showing the form attempts the connection, so the failure message box appears during
          // Show and is closed by ShownMessages. Exactly one message is expected.
          List<string> shown = ShownMessages(() => { form.Show(); Application.DoEvents(); });

          StringAssert.StartsWith("failed to connect server.", shown.Single());
          Assert.AreEqual("Disonnected", Find<TextBox>(form, "textBoxConnection").Text);
        }
      } finally {
        File.Delete(settings);
      }
    }

    [Test]
    public void ConnectDialogOpensTheTypedPort()
    {
      using (FormMain form = new FormMain())
      using (System.Windows.Forms.Timer user = new System.Windows.Forms.Timer()) {
        form.Show();
        bool clicked = false;
        // The timer plays the user inside the modal dialog. On the first tick with a visible
        // dialog it types the port and clicks OK.
        user.Tick += (s, e) => {
          DlgOpen dlg = Application.OpenForms.OfType<DlgOpen>().FirstOrDefault(d => d.Visible);
          if (dlg == null) return;
          if (clicked) { dlg.Close(); return; } // it stayed open: the test fails rather than waits
          clicked = true;
          Find<ComboBox>(dlg, "comboPort").Text = m_device.PortName;
          Find<Button>(dlg, "btnOK").PerformClick();
        };
        user.Start();

        // Blocks in the dialog's modal loop until the dialog closes, with the timer's ticks
        // running inside that loop.
        Find<Button>(form, "btnConnect").PerformClick();
        Application.DoEvents();

        Assert.IsTrue(ControllerOf(form).IsLocal());
        Assert.AreEqual("SerialPort:" + m_device.PortName, Find<TextBox>(form, "textBoxConnection").Text);
      }
    }

    [Test]
    public void LedLightsTheDeviceAndFailsWhenNothingAnswers()
    {
      using (FormMain form = OpenForm()) {
        Assert.IsTrue(ControllerOf(form).SendLED());
        Assert.AreEqual("LED", m_device.NextLine());
      }
      // A paused program never answers. SendLED must then return false, so its result depends on a
      // reply from the device and not only on the write.
      using (DeviceStandIn silent = new DeviceStandIn()) {
        silent.Pause();
        Controller controller = new Controller();
        Assert.IsTrue(controller.OpenSerialPort(silent.PortName, false));
        Assert.IsFalse(controller.SendLED());
        controller.CloseConnection();
      }
    }

    [TestCase("")]
    [TestCase("-together")] // the 'Y' and the frame in one read
    public void ReceiveAddsTheCommandTheDeviceSends(string mode)
    {
      // The test checks the program sends back the bytes it last received, so sending first gives
      // Receive a known frame to read.
      RSCommand sent = Pattern("sent", 2, Keys.None);
      sent.Get()[7] = (byte)'E'; // a data byte equal to the end marker
      using (DeviceStandIn device = new DeviceStandIn(mode))
      using (FormMain form = OpenForm(device, sent)) {
        ControllerOf(form).Send(0, 2);
        StringAssert.StartsWith("send port 2:", device.NextLine());
        ControllerOf(form).Clear();
        // Receive assigns the out port selected on the form, not the sent command's port, and
        // names the new command command_0.
        Find<RadioButton>(form, "radioOutPort3").Checked = true;

        CollectionAssert.IsEmpty(ShownMessages(() => Find<Button>(form, "btnReceive").PerformClick()));

        Assert.AreEqual("receive", device.NextLine());
        RSCommand got = ControllerOf(form).GetDataModel().Single();
        Assert.AreEqual("command_0", got.GetName());
        Assert.AreEqual(3, got.GetOutPort());
        CollectionAssert.AreEqual(sent.Get(), got.Get());
        Assert.AreEqual(0, Find<ListBox>(form, "listData").SelectedIndex);
      }
    }

    [Test]
    public void ReceiveGivesUpWhenTheDeviceStopsPartway()
    {
      using (DeviceStandIn device = new DeviceStandIn("-cut"))
      using (FormMain form = OpenForm(device)) {
        // In -cut mode the program stops partway through the frame. Receive must show exactly one
        // timeout message, add nothing, and enable its button again.
        List<string> shown = ShownMessages(() => Find<Button>(form, "btnReceive").PerformClick());

        CollectionAssert.AreEqual(new[] { "port read timeout" }, shown);
        CollectionAssert.IsEmpty(ControllerOf(form).GetDataModel());
        Assert.IsTrue(Find<Button>(form, "btnReceive").Enabled);
      }
    }

    [Test]
    public void SendWritesTheSelectedOutPortAndTheBytes()
    {
      RSCommand cmd = Pattern("tv", 2, Keys.None);
      using (FormMain form = OpenForm(Pattern("other", 1, Keys.None), cmd)) {
        // Selecting row 1 shows its port 2. The radio button then overrides that, so Send writes
        // port 3 while the bytes still come from the selected command.
        Find<ListBox>(form, "listData").SelectedIndex = 1;
        Assert.IsTrue(Find<RadioButton>(form, "radioOutPort2").Checked, "a selected command shows its port");
        Find<RadioButton>(form, "radioOutPort3").Checked = true;

        Find<Button>(form, "btnSend").PerformClick();

        Assert.AreEqual("send port 3: " + Hex(cmd.Get()), m_device.NextLine());
      }
    }

    [Test]
    public void ShortcutSendsItsCommandOnTheCommandsOwnPort()
    {
      RSCommand cmd = Pattern("light", 4, Keys.Control | Keys.A);
      // A plain A on the other command must not match Control+A. The shortcut sends on its
      // command's own port 4 and moves the selection and the port button to row 1, even though row
      // 0 was selected.
      using (FormMain form = OpenForm(Pattern("other", 1, Keys.A), cmd)) {
        Find<ListBox>(form, "listData").SelectedIndex = 0;

        Assert.IsTrue(ControllerOf(form).ExecuteShortcutKey(new KeyEventArgs(Keys.Control | Keys.A)));

        Assert.AreEqual("send port 4: " + Hex(cmd.Get()), m_device.NextLine());
        Assert.AreEqual(1, Find<ListBox>(form, "listData").SelectedIndex);
        Assert.IsTrue(Find<RadioButton>(form, "radioOutPort4").Checked);
      }
    }

    [Test]
    public void ClientGetsTheServersListAndSendsThroughIt()
    {
      RSCommand cmd = Pattern("light", 4, Keys.None);
      using (FormMain server = OpenForm()) {
        ControllerOf(server).GetDataModel().Add(Pattern("tv", 2, Keys.None));
        ControllerOf(server).GetDataModel().Add(cmd);
        // Opening with acceptance turned on makes this controller listen for clients, which the
        // client below reaches at 127.0.0.1.
        Assert.IsTrue(ControllerOf(server).OpenSerialPort(m_device.PortName, true));

        Controller client = new Controller();
        // ConnectTo runs on a pool thread because the server answers from this thread's message
        // loop, which PumpUntil keeps running. Calling it here directly would block the loop it
        // waits on.
        Task<bool> connect = Task.Run(() => client.ConnectTo("127.0.0.1"));
        PumpUntil(() => connect.IsCompleted);
        Assert.IsTrue(connect.Result);
        Assert.IsTrue(client.IsClient());
        CollectionAssert.AreEqual(new[] { "tv", "light" }, client.GetDataModel().Select(c => c.GetName()));
        Assert.AreEqual("IXVETO-RS Controller - Server Mode -", server.Text);
        Assert.AreEqual("SerialPort:" + m_device.PortName + " Client:127.0.0.1 connected.", Find<TextBox>(server, "textBoxConnection").Text);

        // Send(1, 3) goes through the server. The program still reports port 4, the command's own
        // port, not 3.
        Assert.IsTrue(client.Send(1, 3));

        Assert.AreEqual("send port 4: " + Hex(cmd.Get()), m_device.NextLine());
        TextBox status = Find<TextBox>(server, "textBoxRetCode");
        // The server writes its status line once the request completes, so the test waits for the
        // line to end in done.
        PumpUntil(() => status.Text.EndsWith("done"));
        Assert.AreEqual("Request:COMMAND,light ... done", status.Text);
        client.CloseConnection();
      }
    }

    [Test]
    public void ConnectEndsWhenTheServerClosesBeforeTheEndOfTheList()
    {
      // A plain listener on port 50001 acts as the server, so the test controls exactly what the
      // client receives.
      TcpListener server = new TcpListener(IPAddress.Loopback, 50001);
      server.Start();
      try {
        Controller client = new Controller();
        Task<bool> connect = Task.Run(() => client.ConnectTo("127.0.0.1"));
        using (TcpClient accepted = server.AcceptTcpClient()) {
          // The client asks with LIST. The listener answers only the opening element and then
          // closes the connection, and ConnectTo must still return, leaving the list empty.
          Assert.AreEqual("LIST", new StreamReader(accepted.GetStream()).ReadLine());
          StreamWriter writer = new StreamWriter(accepted.GetStream());
          writer.WriteLine("<RSCommand>");
          writer.Flush();
        }
        Assert.IsTrue(connect.Wait(5000), "the client waits for the end of the list");
        CollectionAssert.IsEmpty(client.GetDataModel());
        client.CloseConnection();
      } finally {
        server.Stop();
      }
    }

    [Test]
    public void DisposeStopsTheServer()
    {
      Controller server = new Controller();
      Assert.IsTrue(server.OpenSerialPort(m_device.PortName, true));

      // Dispose must release the listening socket that OpenSerialPort opened with acceptance
      // turned on.
      server.Dispose();

      TcpListener again = new TcpListener(IPAddress.Any, 50001);
      again.Start(); // fails while the disposed server still listens
      again.Stop();
    }
  }
}
