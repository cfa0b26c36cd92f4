using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LibGX;
using Xunit;

namespace GX_Firmware_Upgrade.Tests
{
    /// <summary>
    /// The program as its start command runs it: Program.Main on a thread of its own, closed at the end.
    /// </summary>
    public class RunningProgram : IDisposable
    {
        readonly Thread _Main;
        public readonly Form1 Window;

        public RunningProgram()
        {
            // Windows Forms needs an STA thread. Main runs here so the test thread stays free.
            _Main = new Thread(() => typeof(Form1).Assembly.EntryPoint.Invoke(null, null));
            _Main.SetApartmentState(ApartmentState.STA);
            _Main.Start();
            Form1 window = null;
            // The window is captured inside the wait, so it is the first Form1 that becomes
            // visible.
            StandIn.WaitFor(() => (window = Application.OpenForms.OfType<Form1>().FirstOrDefault()) != null && window.Visible, "the window");
            Window = window;
        }

        public T On<T>(Func<T> read)
        {
            // Controls may be touched only on their own thread, so reads go through Invoke.
            return (T)Window.Invoke(read);
        }

        public T Field<T>(object owner, string name)
        {
            // Reaches the designer's private fields by name, so renaming a control breaks these
            // tests.
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public object[] Listed()
        {
            return On(() => Field<ListBox>(Window, "listBox1").Items.Cast<object>().ToArray());
        }

        public void Dispose()
        {
            // Closing the window ends Main's message loop; the join waits at most ten seconds.
            Window.Invoke(new MethodInvoker(Window.Close));
            _Main.Join(10000);
        }
    }

    [Collection("stand-in")]
    public class ProgramTests : IClassFixture<RunningProgram>
    {
        readonly RunningProgram _Program;

        public ProgramTests(RunningProgram program)
        {
            _Program = program;
            // One program serves the whole class, and each test waits until all three displays are
            // listed.
            StandIn.WaitFor(() => _Program.Listed().Length == 3, "the three displays");
        }

        [Fact]
        public void MainOpensTheWindowHoldsTheMutexAndHidesTheStatusPaneWithoutCtrl()
        {
            Form1 window = _Program.Window;
            Assert.Equal("GarleVio GX Firmware Upgrade", _Program.On(() => window.Text));
            Label status = _Program.Field<Label>(window, "label2");
            TextBox log = _Program.Field<TextBox>(window, "textBox1");
            // The log lies below the client area and more than half of the status label is cut
            // off, which is how the pane counts as hidden.
            Assert.True(_Program.On(() => log.Top >= window.ClientSize.Height && status.Top + status.Height / 2 > window.ClientSize.Height));
            // This throws unless the program holds the named mutex.
            Mutex.OpenExisting("WinUsbSharpReleaseAllDevices").Close();
        }

        [Fact]
        public void ListsEachAttachedDisplayWithItsSerial()
        {
            object[] listed = _Program.Listed();
            Assert.Contains(listed, item => item is GXDisplay && item.ToString().EndsWith("Serial Number: GX1-0001"));
            Assert.Contains(listed, item => item is GX2Display && item.ToString().EndsWith("Serial:GX2-0002"));
            Assert.Contains(listed, item => item is GXDefaults.GX3Display && item.ToString().EndsWith("Serial:GX3-0003"));
        }

        [Fact]
        public void UpgradeSwitchesTheSelectedDisplayUploadsTheFirmwareAndBringsItBack()
        {
            Form1 window = _Program.Window;
            GX2Display display = _Program.Listed().OfType<GX2Display>().Single();
            Button upgrade = _Program.Field<Button>(window, "button1");
            _Program.On(() => _Program.Field<ListBox>(window, "listBox1").SelectedItem = display);
            Assert.True(_Program.On(() => upgrade.Enabled));

            _Program.On(() => { upgrade.PerformClick(); return 0; });
            // The comparison is by reference: the display leaves the list when it switches, and
            // what comes back is a new object.
            StandIn.WaitFor(() => !_Program.Listed().Contains(display), "the GX2 to leave the list");
            TextBox log = _Program.Field<TextBox>(window, "textBox1");
            StandIn.WaitFor(() => _Program.On(() => log.Text).Contains("Success,Starting firmware"), "the upload");
            StandIn.WaitFor(() => _Program.Listed().OfType<GX2Display>().Any(), "the GX2 to come back");

            Assert.Contains("Starting Upload", _Program.On(() => log.Text));
            Label outcome = _Program.Field<Label>(_Program.Field<WaitForm>(window, "wf"), "label1");
            StandIn.WaitFor(() => _Program.On(() => outcome.Text) == "Done.", "the wait window's outcome");
        }
    }
}
