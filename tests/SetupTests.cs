using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PocketLabSetup
{
    // The key server's stand-in from stubs/, on a free port of 127.0.0.1.
    public class KeyServer : IDisposable
    {
        public readonly string Url;
        Process p;
        public KeyServer()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            p = Process.Start(new ProcessStartInfo("python3", "keyserver.py " + port) { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            Url = "http://127.0.0.1:" + port;
            for (int i = 0; i < 100; i++)
                try { new TcpClient("127.0.0.1", port).Close(); return; }
                catch (SocketException) { Thread.Sleep(100); }
        }
        public void Dispose() { p.Kill(); }
    }

    public class SetupTests : IClassFixture<KeyServer>
    {
        const string Key = "abcd-efgh-ijkl-mnop";
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "PocketLabTest");
        KeyServer srv;
        public SetupTests(KeyServer s) { srv = s; Core.Server = s.Url; Core.Cancel = false; }

        static T Get<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        // Runs the form's message loop; every 100 ms `step` gets the other open form (a dialog) or null
        // and says whether the test is done.
        static void Run(SetupForm f, string button, Func<Form, bool> step)
        {
            var t = new System.Windows.Forms.Timer() { Interval = 100 };
            DateTime end = DateTime.Now.AddSeconds(30);
            t.Tick += delegate
            {
                Form d = Application.OpenForms.Cast<Form>().LastOrDefault(o => o != f);
                if (step(d) || DateTime.Now > end) { t.Stop(); f.Close(); }
            };
            f.Shown += delegate { t.Start(); Get<RBtn>(f, button).PerformClick(); };
            Application.Run(f);
            t.Dispose();
        }

        [Fact]
        public void WindowTakesPresetsAndChecksEveryKeystroke()
        {
            Assert.EndsWith("PocketLab", Get<TextBox>(new SetupForm(null, null), "dest").Text);
            var f = new SetupForm(Key, Dir);
            TextBox key = Get<TextBox>(f, "key"), dest = Get<TextBox>(f, "dest");
            RBtn go = Get<RBtn>(f, "go");
            Label info = Get<Label>(f, "info");
            Assert.Equal(Dir, dest.Text);
            Assert.True(go.Enabled);
            dest.Text = "";
            Assert.False(go.Enabled);
            Assert.Equal(Core.CheckDestination("", 0), info.Text);
            Assert.Equal(Ui.Err, info.ForeColor);
            dest.Text = Dir;
            key.Text = "ABCD";
            Assert.False(go.Enabled);
            Assert.Equal(Ui.Muted, info.ForeColor);
        }

        [Fact]
        public void WindowInstallShowsRefusalAndUnlocks()
        {
            var f = new SetupForm(Key, Dir);
            string box = null;
            Run(f, "go", d =>
            {
                if (d != null) { box = d.Text; d.Close(); }
                return box != null && Get<TextBox>(f, "key").Enabled;
            });
            Assert.Equal("PocketLab", box);
            Assert.True(Get<RBtn>(f, "go").Enabled);
            Assert.Equal("", Get<Label>(f, "status").Text);
        }

        [Fact]
        public void BrowseFillsFolder()
        {
            var f = new SetupForm(Key, Dir);
            Run(f, "browse", d =>
            {
                if (d != null) ((IButtonControl)d.AcceptButton).PerformClick();
                return Get<TextBox>(f, "dest").Text != Dir;
            });
            Assert.NotEqual(Dir, Get<TextBox>(f, "dest").Text);
        }

        [Fact]
        public void CloseSetsCancel()
        {
            var f = new SetupForm(Key, Dir);
            Run(f, "close", d => true);
            Assert.True(Core.Cancel);
            Assert.True(f.IsDisposed);
        }

        [Fact]
        public void InstallReportsServerRefusal()
        {
            string cmd;
            var e = Assert.Throws<SetupError>(() => Core.Install(Key, Dir, (t, x) => { }, out cmd));
            Assert.StartsWith("Ключ не принят", e.Message);
        }

        [Fact]
        public void InstallChecksKeyAndFolderBeforeAnyRequest()
        {
            string cmd;
            int calls = 0;
            Core.Server = "http://127.0.0.1:1";
            Assert.Throws<SetupError>(() => Core.Install("", Dir, (t, x) => calls++, out cmd));
            Assert.Throws<SetupError>(() => Core.Install(Key, "relative", (t, x) => calls++, out cmd));
            Assert.Throws<SetupError>(() => Core.Install(Key, null, (t, x) => calls++, out cmd));
            Assert.Equal(0, calls);
        }

        [Fact]
        public void SilentModeWritesFailLog()
        {
            var main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            string log = Path.Combine(Path.GetTempPath(), "PocketLab-Setup.log");
            Assert.Equal(1, main.Invoke(null, new object[] { new[] { "/silent", "/key=" + Key, "/dir=" + Dir, "/server=" + srv.Url } }));
            Assert.StartsWith("FAIL Ключ не принят", File.ReadAllText(log));
        }

        [Fact]
        public void KeyRules()
        {
            Assert.False(Core.KeyLooksValid(null));
            Assert.False(Core.KeyLooksValid(""));
            Assert.False(Core.KeyLooksValid("ABCD-EFGH-IJKL-MNO"));
            Assert.False(Core.KeyLooksValid("ABCD-EFGH-IJKL-MNOЖ"));
            Assert.True(Core.KeyLooksValid(" abcd-EFGH-1234-mnop "));
        }

        [Fact]
        public void DestinationRules()
        {
            Assert.NotNull(Core.CheckDestination("", 0));
            Assert.NotNull(Core.CheckDestination("PocketLab", 0));
            Assert.Null(Core.CheckDestination(Dir, 0));
            Assert.Contains("нужно", Core.CheckDestination(Dir, long.MaxValue));
        }
    }
}
