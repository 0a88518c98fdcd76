/*
 * Shows the player's game session as Discord Rich Presence by writing framed JSON commands to the
 * Discord desktop client's local named pipe. A background thread checks about every five seconds
 * whether the game process is running; on start it records a start time, connects and sends the
 * activity on each pass, and when the game exits it clears the activity and the stored player
 * info. Other threads only call SetPlayerInfo, ClearPlayerInfo, Start, Stop and Dispose; every
 * pipe field is touched only by the loop thread. Any exception drops the pipe, and the next pass
 * reconnects.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace Update
{
    // Rich Presence for the official Discord desktop client.
    // Talks the Discord IPC protocol over a named pipe, so it needs neither
    // the Discord SDK DLL nor any Discord login/identify state.
    // Everything is best-effort: if Discord is not running, we just retry
    // quietly in the background and the launcher behaves exactly as before.
    internal sealed class DiscordPresence : IDisposable
    {
        // Discord application id (Developer Portal)
        private const string AppId = "YOUR_DISCORD_APP_ID";
        /// <summary>
        /// Labels and URLs go into the JSON without JsonEsc, so they must not contain quotes or
        /// backslashes.
        /// </summary>
        private const string Btn1Label = "Play on PC";
        private const string Btn1Url = "https://game.example/downloads";
        private const string Btn2Label = "Play on Android";
        private const string Btn2Url = "https://game.example/AlnoVio-Mini.apk";
        /// <summary>
        /// Process name without the ".exe" extension, as GetProcessesByName expects.
        /// </summary>
        private const string GameProcess = "Engine";

        private Thread _thread;
        /// <summary>
        /// Volatile because Stop writes it from the caller's thread while the loop thread reads it.
        /// </summary>
        private volatile bool _stop;

        private NamedPipeClientStream _pipe;
        private bool _connected;
        private bool _presenceOn;
        private long _startUnix;

        // Player info shown on Discord.
        private sealed class Info
        {
            public readonly string Server; public readonly string Char; public readonly int Level; public readonly int Reset;
            /// <summary>
            /// Null strings become "", which SetActivity relies on when it reads Char.Length and
            /// Server.Length.
            /// </summary>
            public Info(string srv, string ch, int lvl, int rst) { Server = srv ?? ""; Char = ch ?? ""; Level = lvl; Reset = rst; }
        }
        /// <summary>
        /// Replaced as a whole immutable object, so the loop reads one consistent snapshot even
        /// while another thread updates it.
        /// </summary>
        private volatile Info _info;

        public void SetPlayerInfo(string server, string character, int level, int reset)
        {
            // Takes effect on the loop's next pass, so within about five seconds while the game
            // runs.
            _info = new Info(server, character, level, reset);
        }

        public void ClearPlayerInfo()
        {
            _info = null;
        }

        public void Start()
        {
            // A second call does nothing.
            if (_thread != null) return;
            _thread = new Thread(Loop) { IsBackground = true, Name = "DiscordRPC" };
            _thread.Start();
        }

        public void Stop()
        {
            _stop = true;
        }

        private void Loop()
        {
            while (!_stop)
            {
                try
                {
                    if (IsGameRunning())
                    {
                        // The start time is taken only when the game goes from not running to
                        // running, so Discord's elapsed timer keeps counting across passes.
                        if (!_presenceOn)
                        {
                            _startUnix = NowUnix();
                            _presenceOn = true;
                        }
                        // The activity is resent on every pass, which both publishes changed
                        // player info and restores presence after a reconnect.
                        if (EnsureConnected())
                            SetActivity();
                    }
                    else if (_presenceOn)
                    {
                        _presenceOn = false;
                        // Forgetting the player info makes the next session show "In game" until
                        // SetPlayerInfo is called again.
                        _info = null;
                        if (_connected)
                            ClearActivity();
                    }
                }
                catch
                {
                    DropConnection();
                }

                // re-check every 5 seconds (in small slices so Stop is prompt)
                for (int i = 0; i < 25 && !_stop; i++)
                    Thread.Sleep(200);
            }

            // Launcher closing: clear presence and release the pipe.
            try
            {
                // Clears the activity on shutdown only if a session is still shown; any failure is
                // ignored.
                if (_connected && _presenceOn) ClearActivity();
            }
            catch { }
            DropConnection();
        }

        private static bool IsGameRunning()
        {
            try
            {
                return Process.GetProcessesByName(GameProcess).Length > 0;
            }
            catch
            {
                // A failed process query counts as the game not running.
                return false;
            }
        }

        private static long NowUnix()
        {
            // Whole seconds since the Unix epoch, truncated; 90.7 elapsed seconds become 90.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private bool EnsureConnected()
        {
            // Reuses the pipe while it is still connected; otherwise it is released and a fresh
            // search starts.
            if (_connected && _pipe != null && _pipe.IsConnected)
                return true;

            DropConnection();
            // Tries pipe names discord-ipc-0 to discord-ipc-9 in order and keeps the first one
            // that connects and accepts the handshake.
            for (int i = 0; i < 10; i++)
            {
                NamedPipeClientStream p = null;
                try
                {
                    p = new NamedPipeClientStream(".", "discord-ipc-" + i, PipeDirection.InOut, PipeOptions.None);
                    // Each index waits at most 400 ms, so a full miss takes about four seconds of
                    // the loop's time.
                    p.Connect(400); // throws if Discord isn't on this pipe index
                    _pipe = p;
                    // pid-less handshake; no identify command is sent.
                    Send(0, "{\"v\":1,\"client_id\":\"" + AppId + "\"}");
                    // The reply is drained and discarded; ReadFrame swallows its own errors, so
                    // only connect or write failures move on to the next index.
                    ReadFrame();
                    _connected = true;
                    return true;
                }
                catch
                {
                    try { if (p != null) p.Dispose(); } catch { }
                    _pipe = null;
                }
            }
            _connected = false;
            return false;
        }

        private void SetActivity()
        {
            StringBuilder sb = new StringBuilder(512);
            // A fresh nonce per command, 32 hex digits without dashes.
            sb.Append("{\"cmd\":\"SET_ACTIVITY\",\"nonce\":\"" + Guid.NewGuid().ToString("N") + "\",\"args\":{");
            sb.Append("\"pid\":" + Process.GetCurrentProcess().Id + ",");
            sb.Append("\"activity\":{");
            Info snap = _info;
            string details;
            string state = null;
            // A state line is built only when a character name is set; for Char "Hero", Level 400,
            // Reset 12 and Server "Main" it reads "Lvl 400 · Reset 12 · Main", and an empty server
            // drops the last part.
            if (snap != null && snap.Char.Length > 0)
            {
                details = snap.Char;
                StringBuilder st = new StringBuilder();
                st.Append("Lvl ").Append(snap.Level).Append(" · Reset ").Append(snap.Reset);
                if (snap.Server.Length > 0) st.Append(" · ").Append(snap.Server);
                state = st.ToString();
            }
            else
            {
                details = "In game";
            }
            sb.Append("\"details\":\"" + JsonEsc(details) + "\",");
            if (state != null)
                sb.Append("\"state\":\"" + JsonEsc(state) + "\",");
            // The same start value on every pass keeps Discord's timer from resetting.
            sb.Append("\"timestamps\":{\"start\":" + _startUnix + "},");
            sb.Append("\"assets\":{\"large_image\":\"logo\",\"large_text\":\"AlnoVio Season 6\"},");
            sb.Append("\"buttons\":[");
            sb.Append("{\"label\":\"" + Btn1Label + "\",\"url\":\"" + Btn1Url + "\"},");
            sb.Append("{\"label\":\"" + Btn2Label + "\",\"url\":\"" + Btn2Url + "\"}");
            // Closes the buttons array, then activity, args and the root object.
            sb.Append("]}}}");

            Send(1, sb.ToString());
            ReadFrame();
        }

        private void ClearActivity()
        {
            string json = "{\"cmd\":\"SET_ACTIVITY\",\"nonce\":\"" + Guid.NewGuid().ToString("N") +
                          "\",\"args\":{\"pid\":" + Process.GetCurrentProcess().Id + ",\"activity\":null}}";
            Send(1, json);
            ReadFrame();
        }

        // Discord IPC frame = [int32 opcode][int32 payloadLength][payload], little-endian.
        private void Send(int opcode, string json)
        {
            // The frame length is 8 plus the UTF-8 byte count, not the character count, so a
            // non-ASCII character such as the middle dot adds more than one byte.
            byte[] payload = Encoding.UTF8.GetBytes(json);
            byte[] head = new byte[8 + payload.Length];
            BitConverter.GetBytes(opcode).CopyTo(head, 0);
            // BitConverter writes in the machine's byte order; a 100-byte payload gives a 108-byte
            // frame whose bytes 4 to 7 hold 100.
            BitConverter.GetBytes(payload.Length).CopyTo(head, 4);
            payload.CopyTo(head, 8);
            _pipe.Write(head, 0, head.Length);
            _pipe.Flush();
        }

        private void ReadFrame()
        {
            // Best-effort drain of one response; any failure is ignored.
            try
            {
                byte[] head = new byte[8];
                int got = 0;
                while (got < 8)
                {
                    int n = _pipe.Read(head, got, 8 - got);
                    // A zero-byte read means the pipe closed, so there is nothing to drain.
                    if (n <= 0) return;
                    got += n;
                }
                int len = BitConverter.ToInt32(head, 4);
                // Only lengths from 1 to 65536 are read; anything else ends the drain without
                // reading a body.
                if (len <= 0 || len > 65536) return;
                byte[] body = new byte[len];
                got = 0;
                while (got < len)
                {
                    int n = _pipe.Read(body, got, len - got);
                    if (n <= 0) break;
                    got += n;
                }
            }
            catch { }
        }

        private static string JsonEsc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder b = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < 0x20) b.Append("\\u").Append(((int)c).ToString("x4"));
                        else b.Append(c);
                        break;
                }
            }
            return b.ToString();
        }

        private void DropConnection()
        {
            // Can be called repeatedly; errors from disposing the pipe are ignored.
            _connected = false;
            try { if (_pipe != null) _pipe.Dispose(); } catch { }
            _pipe = null;
        }

        public void Dispose()
        {
            Stop();
            // Waits up to 600 ms; the loop sleeps in 200 ms slices, but a pipe connect in progress
            // can take up to 400 ms, so the thread may still be running when this returns.
            try { if (_thread != null) _thread.Join(600); } catch { }
        }
    }
}
