using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BRANELIA.Tests
{
    /// <summary>The tray window on its own STA thread with a message loop, driven from the test's
    /// thread as a user would: boxes filled, Start and Stop clicked, labels and log read.</summary>
    public class BridgeFormTests
    {
        /// <summary>
        /// Set on the UI thread and read from the test thread, which waits until the form exists
        /// and has its handle before touching any control.
        /// </summary>
        BridgeForm _form;

        string Text(string name)
        {
            // Controls belong to the UI thread, so every read and write goes through Invoke.
            return (string)_form.Invoke(new Func<string>(() => _form.Controls[name].Text));
        }

        void Type(string name, string text)
        {
            _form.Invoke(new Action(() => _form.Controls[name].Text = text));
        }

        void Click()
        {
            // The one "start" button toggles: the same click starts the relay and, once it is
            // live, stops it.
            _form.Invoke(new Action(() => ((Button)_form.Controls["start"]).PerformClick()));
        }

        void WaitFor(string name, string text)
        {
            Proc.Poll(() => Text(name), text);
        }

        static bool Listening(int port)
        {
            // A refused connection throws SocketException, which means nothing is accepting on the
            // port.
            try { new TcpClient("127.0.0.1", port).Close(); return true; }
            catch (SocketException) { return false; }
        }

        [Fact]
        public void TheWindowStartsAndStopsTheRelay()
        {
            int sp = Proc.FreePort(), pp = Proc.FreePort();
            // The settings file sits next to the executable; deleting it makes the test begin with
            // nothing saved.
            string file = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "BRANELIABridge.settings");
            File.Delete(file);
            // A WinForms message loop needs an STA thread of its own.
            var ui = new Thread(() => { _form = new BridgeForm(); Application.Run(_form); });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            using (var server = Proc.Server(sp))
            {
                while (_form == null || !_form.IsHandleCreated) Thread.Sleep(50);
                try
                {
                    Type("port", pp.ToString());
                    Click();
                    WaitFor("log", "an API key is required");
                    // Without a key, Start must not open the panel port.
                    Assert.False(Listening(pp));

                    Type("key", Proc.Key);
                    // Points the bridge at the local stub server, not the real host.
                    Settings.Host = "localhost:" + sp;
                    Click();
                    WaitFor("state", "Live");
                    WaitFor("log", "authenticated");
                    using (var panel = new Panel(pp))
                    {
                        WaitFor("panels", "1");
                    }

                    // The port is saved as plain text, but the key is not.
                    string saved = File.ReadAllText(file);
                    Assert.Contains("port=" + pp, saved);
                    Assert.DoesNotContain(Proc.Key, saved);
                    // Clearing the key first proves that Load reads the key back from the file.
                    Settings.Key = "";
                    Settings.Load();
                    Assert.Equal(Proc.Key, Settings.Key);

                    Click();
                    WaitFor("state", "Idle");
                    Assert.False(Listening(pp));

                    // Settings that can't be written are reported in the log.
                    File.Delete(file);
                    // A directory with the file's name makes the save fail, and Start saves before
                    // it runs.
                    Directory.CreateDirectory(file);
                    Click();
                    WaitFor("log", "ERROR: settings not saved");
                }
                finally
                {
                    // Closing through Invoke ends Application.Run, so Join returns and the UI
                    // thread does not outlive the test.
                    _form.Invoke(new Action(_form.Close));
                    ui.Join();
                    if (Directory.Exists(file)) Directory.Delete(file);
                    File.Delete(file);
                }
            }
        }
    }
}
