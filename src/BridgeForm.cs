using System;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BRANELIA
{
    /// <summary>
    /// The tray window: the API key and local port kept by Settings, a Start/Stop button for the
    /// same relay the console program runs, its log, the link state and the attached panels.
    /// </summary>
    class BridgeForm : Form
    {
        readonly TextBox _key = new TextBox { Name = "key", Left = 90, Top = 12, Width = 300 };
        readonly TextBox _port = new TextBox { Name = "port", Left = 90, Top = 40, Width = 80 };
        readonly Button _start = new Button { Name = "start", Text = "Start", Left = 190, Top = 38, Width = 80 };
        readonly Label _state = new Label { Name = "state", Text = "Idle", Left = 290, Top = 43, Width = 110 };
        readonly Label _panels = new Label { Name = "panels", Text = "Panels: 0", Left = 12, Top = 70, Width = 200 };
        readonly TextBox _log = new TextBox
        {
            Name = "log", Left = 12, Top = 95, Width = 390, Height = 250,
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
        };
        readonly NotifyIcon _tray = new NotifyIcon { Text = "tellaFen Connector", Icon = GreenIcon(), Visible = true };
        bool _running;

        public BridgeForm()
        {
            Text = "tellaFen Connector";
            ClientSize = new Size(414, 357);
            Controls.Add(new Label { Text = "API key", Left = 12, Top = 15, Width = 75 });
            Controls.Add(new Label { Text = "Local port", Left = 12, Top = 43, Width = 75 });
            Controls.AddRange(new Control[] { _key, _port, _start, _state, _panels, _log });

            Settings.Load();
            _key.Text = Settings.Key;
            _port.Text = Settings.Port.ToString(CultureInfo.InvariantCulture);

            // The relay reports from its own threads; each report is handed to the window's.
            Log.Sink = line => OnUi(() => _log.AppendText(line + Environment.NewLine));
            Upstream.OnState = st => OnUi(() => _state.Text = st.ToString());
            Downstream.OnClients = n => OnUi(() => _panels.Text = "Panels: " + n.ToString(CultureInfo.InvariantCulture));

            _start.Click += (s, e) => { if (_running) StopRelay(); else StartRelay(); };
            // Minimizing hides the window to the tray; the icon brings it back.
            Resize += (s, e) => { if (WindowState == FormWindowState.Minimized) Hide(); };
            _tray.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
        }

        void StartRelay()
        {
            string key = _key.Text.Trim();
            if (key.Length == 0) { Log.Write("ERROR: an API key is required."); return; }
            Settings.Key = key;
            if (Int32.TryParse(_port.Text.Trim(), out int port)) Settings.Port = port;
            Settings.Save();

            Program.ApiKey = Settings.Key;
            Program.Host = Settings.Host;
            Program.Port = Settings.Port;
            Downstream.Start(Program.Port);
            Task.Run(() => Upstream.RunForever());
            _running = true;
            _start.Text = "Stop";
        }

        void StopRelay()
        {
            Upstream.RequestStop();
            Downstream.Stop();
            _running = false;
            _start.Text = "Start";
        }

        void OnUi(Action a)
        {
            // Reports that arrive before the window exists or after it closed are dropped.
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (_running) StopRelay();
            Log.Sink = null;
            Upstream.OnState = null;
            Downstream.OnClients = null;
            _tray.Visible = false;
            _tray.Dispose();
            base.OnFormClosed(e);
        }

        static Icon GreenIcon()
        {
            // The product's "2B" art is not among these sources: a plain green square stands in.
            using (var bmp = new Bitmap(16, 16))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.ForestGreen);
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }
}
