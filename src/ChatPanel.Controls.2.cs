/*
 * Builds the chat panel's strip for the signed-in account and plays the notification sound.
 * MineBar shows the avatar, the name and a role or presence line. Clicks on the avatar or name
 * open the account's own profile, and the gear opens its menu. Each Set call replaces the
 * framed-avatar and name-effect controls and moves the text to fit them. ChatSound looks for
 * notification.mp4 beside the executable and plays it through one shared MediaPlayer, ignoring any
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Update
{
    internal sealed partial class ChatPanel : Panel
    {
        sealed partial class RoundBox : Panel
        {
            /// <summary>
            /// Invalidating on resize makes the whole box repaint at its new size, not just the
            /// newly exposed strip.
            /// </summary>
            protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(); }
        }
        /// <summary>The signed-in account's own avatar + name + menu, shown in the chat panel,
        /// like Discord's user panel.</summary>
        sealed class MineBar : Panel
        {
            readonly ChatPanel _p;
            readonly AvatarBox _av;
            readonly Label _name, _sub;
            readonly Button _gear;
            Control _fav;
            Control _nameFx;
            int _nameX = 54; // where the name / status line start, rightward when a frame or name effect is bigger

            public MineBar(ChatPanel p)
            {
                _p = p;
                DoubleBuffered = true;
                BackColor = Card;
                _av = new AvatarBox(p) { Size = new Size(34, 34), Location = new Point(12, 11) };
                // Both labels have a fixed size with ellipsis; OnResize sets their width, so long
                // text is cut before it reaches the gear.
                _name = new Label { ForeColor = Ink, Font = Bold(9.5f), AutoSize = false, Location = new Point(54, 10), AutoEllipsis = true };
                _sub = new Label { ForeColor = Soft, Font = Reg(8f), AutoSize = false, Location = new Point(54, 28), AutoEllipsis = true };
                _gear = new Button
                {
                    Text = "⚙", Size = new Size(30, 30), FlatStyle = FlatStyle.Flat, BackColor = Card, ForeColor = Soft,
                    Font = Reg(11f), Cursor = Cursors.Hand
                };
                _gear.FlatAppearance.BorderSize = 0;
                _gear.FlatAppearance.MouseOverBackColor = Hover;
                _gear.Click += delegate { _p.ShowMyMenu(); };

                _av.Cursor = Cursors.Hand;
                _av.Click += delegate { _p.OpenMyProfile(); };
                _name.Cursor = Cursors.Hand;
                _name.Click += delegate { _p.OpenMyProfile(); };
                Controls.AddRange(new Control[] { _av, _name, _sub, _gear });
                // Draws a 1 px rule along the top edge of the strip.
                Paint += delegate(object s, PaintEventArgs e)
                {
                    using (Pen pen = new Pen(Line)) e.Graphics.DrawLine(pen, 0, 0, Width, 0);
                };
            }

            public void Set(ChatMe me)
            {
                // Presence 1 passes 3 as the avatar's status value and selects the do-not-disturb
                // text below; any other presence passes 1.
                int statusDot = me.Presence == 1 ? 3 : 1;
                // Every Set removes and disposes the previous framed avatar and name effect first,
                // so repeated calls never stack controls.
                if (_fav != null) { Controls.Remove(_fav); _fav.Dispose(); _fav = null; }
                ShopStyle frame = ShopStyle.Parse(_p, me.Frame);
                _nameX = 54;
                if (frame.Ok)
                {
                    _av.Visible = false;
                    // Reserve gives the composite's side for a 34 px avatar. The composite is
                    // centred on (29, 28), the centre of the plain 34 px avatar at (12, 11).
                    int dim = frame.Reserve(34);
                    // the avatar IS the whole composite, the frame drawn over your picture rather than
                    // a pair of circles happening to sit on top of each other
                    _fav = new FramedAvatar(_p, 34, frame, me.AvatarKind, me.Avatar, me.PublicName, statusDot)
                    {
                        Location = new Point(29 - dim / 2, 28 - dim / 2), Cursor = Cursors.Hand
                    };
                    _fav.Click += delegate { _p.OpenMyProfile(); };
                    Controls.Add(_fav);
                    _fav.BringToFront();
                    // Text starts 8 px right of the composite: a 60 px composite gives 29 + 30 + 8
                    // = 67, while 34 px gives exactly the default 54.
                    _nameX = Math.Max(54, 29 + dim / 2 + 8);
                }
                else
                {
                    _av.Visible = true;
                    _av.Set(me.AvatarKind, me.Avatar, me.PublicName, statusDot);
                }
                // your own name carries a name effect too
                if (_nameFx != null) { Controls.Remove(_nameFx); _nameFx.Dispose(); _nameFx = null; }
                ShopStyle nt = ShopStyle.Parse(_p, me.Nametag);
                Color nameColor = _p.NameColor(me.Color, me.Owner, Ink);
                // Only a parsed style of type "text" replaces the label; any other type, or a
                // failed parse, keeps the plain label in the resolved name colour.
                if (nt.Ok && nt.Type == "text")
                {
                    _name.Visible = false;
                    _nameFx = new NameFxLabel(_p, nt, me.PublicName, Bold(9.5f), nameColor, 0)
                    {
                        Location = new Point(_nameX, 10), Cursor = Cursors.Hand
                    };
                    _nameFx.Click += delegate { _p.OpenMyProfile(); };
                    Controls.Add(_nameFx);
                    _nameFx.BringToFront();
                }
                else
                {
                    _name.Visible = true;
                    _name.Location = new Point(_nameX, 10);
                    _name.Text = me.PublicName;
                    _name.ForeColor = nameColor;
                }
                _sub.Location = new Point(_nameX, 28);
                ChatRoleTag topMine = ChatPanel.TopRole(me.Roles);
                _sub.Text = topMine != null ? Rn(topMine.Name) : (me.Presence == 1 ? Tr("chat.st.dnd") : Tr("chat.st.online"));
                // this account's own role colours shows where it counts: in its own sidebar strip
                _sub.ForeColor = topMine != null && topMine.Position > 0 ? HexColor(topMine.Color, Soft) : Soft;
                // Called directly so the labels are resized for the new _nameX even when the bar's
                // own size has not changed.
                OnResize(EventArgs.Empty);
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                // Both lines run from _nameX to 42 px short of the right edge, clear of the gear
                // at Width - 40, and never below 20 px. At width 240 with _nameX 54 they get 144
                // px.
                _name.Size = new Size(Math.Max(20, Width - _nameX - 42), 16);
                _sub.Size = new Size(Math.Max(20, Width - _nameX - 42), 14);
                _gear.Location = new Point(Width - 40, 13);
            }
        }
    }

    #region Notification sound ------------------------------------------

    internal static class ChatSound
    {
        /// <summary>
        /// Created on the first play and reused for every later one.
        /// </summary>
        static System.Windows.Media.MediaPlayer _mp;

        /// <summary>notification.mp4 beside the launcher's executable, or "" when it is not there.</summary>
        public static string FilePath()
        {
            try
            {
                // Any error while building or probing the path is treated like a missing file.
                string f = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "notification.mp4");
                if (File.Exists(f)) return f;
            }
            catch { }
            return "";
        }

        /// <summary>Play it once, from the start, even over the file still ringing; a sound that
        /// could not be played is no reason to break the chat.</summary>
        public static void Play()
        {
            string f = FilePath();
            if (string.IsNullOrEmpty(f)) return;
            try
            {
                if (_mp == null) { _mp = new System.Windows.Media.MediaPlayer(); _mp.Volume = 1.0; }
                // The file is opened again on every call on the one shared player, then rewound,
                // so a new play replaces whatever was sounding.
                _mp.Open(new Uri(f, UriKind.Absolute));
                _mp.Position = TimeSpan.Zero;
                _mp.Play();
            }
            catch { }
        }
    }
    #endregion
}
