/*
 * Chat extras (avatar, image, file and video uploads, the chat shop, and chat admin) are driven
 * through ChatPanel's own handlers and fields, which Ui.Call and Ui.Field reach by name, against
 * the in-process Stand server. Each test signs in through OpenChat and arms any dialog with
 * Ui.OnNextDialog before the handler that opens it runs. It then polls with Ui.Until until the
 * server's answer reaches the panel. Every read or write of Stand.Server.Data happens under a lock
 * on it. Tests that change shared chat world data (roles, channels, video limits) put it back in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using LauncherServer;
using Xunit;

namespace Update.Tests
{
    // Uploads, video clips, the chat shop and chat admin, driven through the chat panel's
    // own handlers the way its buttons and menus call them.
    public class ChatExtraTests
    {
        // ---------------------------------------------------------------- jobs

        // An avatar, an image and a file sent by one player (whose role may send files) show for
        // the other, whose click on the file tile downloads it.
        [Fact]
        public void AvatarImageAndFileShowForTheOtherAccountAndTheFileDownloads()
        {
            // Player(1) adds role id 1 to a's default roles, and b gets only the defaults; the
            // later check that _attachFile is visible depends on a's roles.
            Account a = Player(1), b = Player();
            string png = Temp(".png"), txt = Temp(".txt"), saved = Temp(".txt");
            // Temp has already created the file, so it is deleted here; otherwise the later
            // File.Exists wait would pass before any download.
            File.Delete(saved);
            // A blank 40×30 PNG; its exact bytes are compared later with what the server serves
            // back for the avatar and the image.
            using (var bmp = new Bitmap(40, 30)) bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            File.WriteAllText(txt, "party at 8, " + a.Name);
            // The two windows open one after the other, so the second account sees the first one's
            // uploads only through the server.
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    ChatPanel chat = await OpenChat(f, a.Name, "test1234");
                    // PickFile must be armed before the handler opens its file dialog, and the
                    // returned Task is awaited so the upload has finished before the next step.
                    PickFile(png); await (Task)Ui.Call(chat, "UploadAvatarMine");
                    Ui.Call(chat, "SelectDm", b.Id, b.Name);
                    PickFile(png); await (Task)Ui.Call(chat, "AttachImage");
                    Assert.True(Ui.Field<Button>(chat, "_attachFile").Visible);
                    PickFile(txt); await (Task)Ui.Call(chat, "AttachFile");
                }
                using (var f = Ui.OpenMain())
                {
                    ChatPanel chat = await OpenChat(f, b.Name, "test1234");
                    LauncherApi api = chat.Api;
                    // The sender is looked up by account id in b's member list; AvatarKind 1 is
                    // the same kind passed to AvatarUrl on the next line.
                    ChatMember sender = State(chat).Members.First(m => m.Account == a.Id);
                    Assert.Equal(1, sender.AvatarKind);
                    Assert.Equal(File.ReadAllBytes(png), Get(api.AvatarUrl(1, sender.Avatar)));

                    Ui.Call(chat, "SelectDm", a.Id, a.Name);
                    var shown = Ui.Field<List<ChatMessage>>(chat, "_shown");
                    // Waits until both attachments have loaded into _shown: the image (AttType 1)
                    // and the file (AttType 3).
                    await Ui.Until(() => shown.Count(m => m.AttType != 0) == 2);
                    Assert.Equal(File.ReadAllBytes(png), Get(api.ChatImageUrl(shown.First(m => m.AttType == 1).Att)));
                    Assert.Equal(Path.GetFileName(txt), shown.First(m => m.AttType == 3).FileName);

                    // Armed for the save dialog that the file tile's click opens, so the download
                    // goes to the saved path.
                    PickFile(saved);
                    // The tile is matched by its runtime type name and searched at any depth under
                    // _msgHost.
                    Click(All<Control>(Ui.Field<Control>(chat, "_msgHost")).First(c => c.GetType().Name == "FileTile"));
                    // The download completes after the click returns, so the wait polls until the
                    // deleted path exists again.
                    await Ui.Until(() => File.Exists(saved));
                    Assert.Equal(File.ReadAllText(txt), File.ReadAllText(saved));
                }
            });
        }

        // A clip under the limit is shrunk and sent in chunks with its thumbnail.
        [Fact]
        public void ShortClipIsShrunkAndSent()
        {
            Account a = Player(), b = Player();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    ChatPanel chat = await OpenChat(f, a.Name, "test1234");
                    // The limit is read from the chat state, so a clip of max/2 seconds stays
                    // under whatever limit the server is configured with.
                    int max = State(chat).VideoMaxSeconds;
                    Ui.Call(chat, "SelectDm", b.Id, b.Name);
                    // The clip is 600000 pad bytes plus a small header, which is more than 512 KB
                    // (524288) and less than 768 KB (786432); that is why it takes three chunks.
                    string clip = Mp4(max / 2, 600000);   // three chunks of 256 KB
                    PickFile(clip); await (Task)Ui.Call(chat, "AttachVideo");
                    // Single requires exactly one video message after the awaited send.
                    ChatMessage sent = Ui.Field<List<ChatMessage>>(chat, "_shown").Single(m => m.AttType == 2);
                    Assert.True(sent.VidOk && sent.VidThumb);
                }
            });
        }

        // A frame bought in the chat shop costs its price, and once equipped it is drawn around
        // the player's own avatar.
        [Fact]
        public void CosmeticIsBoughtAndEquipped()
        {
            Account a = Player();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    ChatPanel chat = await OpenChat(f, a.Name, "test1234");
                    ChatShopState shop = await OpenShop(chat);
                    ChatShopItem frame = shop.Items.First(i => i.Kind == "frame");
                    // Read under the server lock, before the click, for the price comparison
                    // afterwards.
                    long before = Credits(a, frame.Currency);
                    Click(CardButton(chat, frame.Id, "chat.shop.buy"));
                    // Shop(chat) reads the _shop field fresh on every poll, unlike the shop local
                    // that was taken before the click.
                    await Ui.Until(() => Shop(chat).Own(frame.Id) != null);
                    Assert.Equal(before - frame.Price, Credits(a, frame.Currency));
                    Assert.Contains("WCoinC: " + (before - frame.Price), Ui.Field<Label>(chat, "_shopBalLabel").Text);
                    Click(CardButton(chat, frame.Id, "chat.shop.equip"));
                    // Equipping must show both in the shop state and in the player's own member
                    // entry, whose Frame must equal the item's Config.
                    await Ui.Until(() => Shop(chat).EquipFrame == frame.Id && State(chat).Me.Frame == frame.Config);
                    Assert.NotNull(Ui.Field<Control>(Ui.Field<Control>(chat, "_mine"), "_fav"));
                    Assert.NotNull(CardButton(chat, frame.Id, "chat.shop.unequip"));
                }
            });
        }

        // Staff (the admin code first) add a role and a channel in chat admin; both reach the
        // chat, the channel in the left list.
        [Fact]
        public void StaffCreateARoleAndAChannelThatShowInTheChat()
        {
            // Tag adds a random four-digit suffix so the names are unlikely to clash with earlier
            // runs; the finally block removes entries by these exact names.
            string role = "Helper" + Tag(), room = "room" + Tag();
            try
            {
                Ui.Run(async () =>
                {
                    using (var f = Ui.OpenMain())
                    {
                        // The admin account signs in with its own password rather than the
                        // players' test1234.
                        ChatPanel chat = await OpenChat(f, "admin", "admin1234");
                        await OpenAdmin(chat, "chat.roles");
                        // Armed before the add button is clicked: it types the role name into the
                        // dialog's first text box and accepts.
                        Ui.OnNextDialog(d => { d.Controls.OfType<TextBox>().First().Text = role; ((Button)d.AcceptButton).PerformClick(); });
                        Click(AdminControls<Button>(chat).First(x => x.Text == "+ " + LauncherText.T("chat.roles.add")));
                        await Ui.Until(() => AdminControls<Label>(chat).Any(l => l.Text == role));

                        await AdminTab(chat, "chat.channels");
                        Button add = AdminControls<Button>(chat).First(x => x.Text == "+ Добави канал");
                        // The add row's text boxes are sorted by Left, so boxes[0] is the leftmost
                        // (the name) and boxes[1] holds the description.
                        TextBox[] boxes = add.Parent.Controls.OfType<TextBox>().OrderBy(t => t.Left).ToArray();
                        boxes[0].Text = room; boxes[1].Text = "for the team";
                        Click(add);
                        // The new channel shows as a text box in a row other than the add row,
                        // which still holds the text just typed.
                        await Ui.Until(() => AdminControls<TextBox>(chat).Any(t => t.Text == room && t.Parent != add.Parent));

                        Click(AdminControls<Button>(chat).First(x => x.Text == "✕"));
                        // The channel must reach the chat's left list outside the admin view; this
                        // wait gets a 20000 ms limit.
                        await Ui.Until(() => All<Label>(Ui.Field<Control>(chat, "_leftList")).Any(l => l.Text == room), 20000);
                        Assert.Contains(State(chat).Roles, r => r.Name == role);
                    }
                });
            }
            finally
            {
                // Runs even when the UI part fails, so later tests do not find the added role or
                // channel in the shared chat world.
                lock (Stand.Server.Data)
                {
                    World().Roles.RemoveAll(r => r.Name == role);
                    World().Channels.RemoveAll(c => c.Name == room);
                }
            }
        }

        // The longest clip lowered in chat admin's video tab refuses the next clip that is longer.
        [Fact]
        public void VideoLimitsChangedInChatAdminApplyToTheNextClip()
        {
            Account a = Player(), b = Player();
            Dictionary<string, int> saved;
            // A copy is taken under the lock, so edits made through chat admin do not change the
            // values that will be restored.
            lock (Stand.Server.Data) saved = new Dictionary<string, int>(World().Video);
            try
            {
                Ui.Run(async () =>
                {
                    using (var f = Ui.OpenMain())
                    {
                        ChatPanel chat = await OpenChat(f, "admin", "admin1234");
                        await OpenAdmin(chat, "chat.a.video");
                        TextBox maxSeconds = AdminControls<TextBox>(chat).First();
                        // The first text box in the video tab must already show the stored
                        // maxSeconds, which shows that the tab loaded the current settings.
                        Assert.Equal(saved["maxSeconds"].ToString(), maxSeconds.Text);
                        maxSeconds.Text = "20";
                        Click(AdminControls<Button>(chat).First(x => x.Text == LauncherText.T("chat.save")));
                        await Ui.Until(() => Note(chat) == LauncherText.T("chat.a.v.saved"));
                    }
                    using (var f = Ui.OpenMain())
                    {
                        ChatPanel chat = await OpenChat(f, a.Name, "test1234");
                        Ui.Call(chat, "SelectDm", b.Id, b.Name);
                        // A 30-second clip with no pad is over the new 20-second limit; the note
                        // expects both lengths as m:ss, here 0:30 and 0:20.
                        PickFile(Mp4(30, 0)); await (Task)Ui.Call(chat, "AttachVideo");
                        Assert.Equal(LauncherText.T("chat.vid.toolong", "0:30", "0:20"), Note(chat));
                    }
                });
            }
            finally
            {
                // Each value from the snapshot is written back under the lock.
                lock (Stand.Server.Data) foreach (var kv in saved) World().Video[kv.Key] = kv.Value;
            }
        }

        // ---------------------------------------------------------------- rules

        // The shop refuses a purchase the balance does not cover, and any purchase while the
        // account is in the game; nothing is charged or owned.
        [Fact]
        public void ShopRefusesWithoutEnoughCurrencyAndWhileInGame()
        {
            Account a = Player();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    ChatPanel chat = await OpenChat(f, a.Name, "test1234");
                    ChatShopState shop = await OpenShop(chat);
                    ChatShopItem frame = shop.Items.First(i => i.Kind == "frame");
                    // One unit short of the price, which triggers the not-enough message on the
                    // shop view.
                    lock (Stand.Server.Data) a.Credits[frame.Currency] = frame.Price - 1;
                    Click(CardButton(chat, frame.Id, "chat.shop.buy"));
                    // Shown on the shop itself, which covers the panel's note.
                    await Ui.Until(() => All<Label>(Ui.Field<Control>(chat, "_shopView")).Any(l => l.Text == LauncherText.T("chat.shop.notenough", "WCoinC")));

                    // The balance now covers the price exactly, but InGame is set; the shop is
                    // reopened so its Online flag reflects this.
                    lock (Stand.Server.Data) { a.Credits[frame.Currency] = frame.Price; a.InGame = true; }
                    shop = await OpenShop(chat);
                    Assert.True(shop.Online);
                    Click(CardButton(chat, frame.Id, "chat.shop.buy"));
                    await Ui.Until(() => Note(chat) == LauncherText.T("chat.shop.logouttobuy"));
                    // The refusal must leave the item unowned and the balance still at the full
                    // price.
                    Assert.Null(Shop(chat).Own(frame.Id));
                    Assert.Equal(frame.Price, Credits(a, frame.Currency));
                    lock (Stand.Server.Data) a.InGame = false;
                }
            });
        }

        // ---------------------------------------------------------------- helpers

        // A fresh player with a chat profile (the chat's first-run setup is not tested here),
        // holding the default role and any roles given.
        static Account Player(params int[] roles)
        {
            Account a = Stand.NewAccount();
            lock (Stand.Server.Data)
            {
                var p = new ChatWorld.Profile { Account = a.Name, PublicName = a.Name };
                // Default role ids followed by the given ids; an id that is both a default and
                // given ends up in the list twice.
                p.Roles.AddRange(World().Roles.Where(r => r.IsDefault).Select(r => r.Id).Concat(roles));
                // The profile is keyed by account name and replaces any profile already stored
                // under that name.
                World().Profiles[a.Name] = p;
            }
            return a;
        }

        static ChatWorld World() { return (ChatWorld)Stand.Server.Data.Extra["chat"]; }
        static long Credits(Account a, string cur) { lock (Stand.Server.Data) return a.Credits[cur]; }
        /// <summary>
        /// Next(1000, 9999) excludes its upper bound, so tags run from 1000 to 9998.
        /// </summary>
        static string Tag() { return new Random().Next(1000, 9999).ToString(); }
        static ChatState State(ChatPanel chat) { return Ui.Field<ChatState>(chat, "_state"); }
        static ChatShopState Shop(ChatPanel chat) { return Ui.Field<ChatShopState>(chat, "_shop"); }
        static string Note(ChatPanel chat) { return Ui.Field<Label>(chat, "_note").Text; }
        /// <summary>
        /// Calls the control's OnClick by name, which raises its Click event without a mouse.
        /// </summary>
        static void Click(Control c) { Ui.Call(c, "OnClick", EventArgs.Empty); }

        static string Temp(string ext)
        {
            // Eight hex characters taken from a new GUID; the file is created empty so that the
            // path exists straight away.
            string p = Path.Combine(Path.GetTempPath(), "chat-test-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ext);
            File.WriteAllBytes(p, new byte[0]);
            return p;
        }

        static byte[] Get(string url) { using (var web = new WebClient()) return web.DownloadData(url); }

        /// <summary>
        /// Depth-first, with each control yielded before its children; the root itself is not
        /// yielded.
        /// </summary>
        static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T k in All<T>(c)) yield return k;
            }
        }

        static async Task<ChatPanel> OpenChat(MainFormV3 f, string user, string pass)
        {
            await Ui.SignIn(f, user, pass);
            f.Navigate("CHAT");
            ChatPanel chat = Ui.Field<ChatPanel>(f, "_chat");
            // Ready once the chat state names the signed-in account and a conversation target has
            // been chosen.
            await Ui.Until(() => State(chat).Me.Account != "" && Ui.Field<string>(chat, "_target") != "");
            return chat;
        }

        // The file dialog (Mono's own form) answers with the given path.
        static void PickFile(string path)
        {
            Ui.OnNextDialog(d =>
            {
                var ok = (Button)d.AcceptButton;
                // The combo box level with the OK button is taken as the file-name field.
                d.Controls.OfType<ComboBox>().First(c => c.Top == ok.Top).Text = path;
                ok.PerformClick();
            });
        }

        static async Task<ChatShopState> OpenShop(ChatPanel chat)
        {
            Ui.Call(chat, "ShowShop");
            await Ui.Until(() => Shop(chat) != null);
            return Shop(chat);
        }

        static Button CardButton(ChatPanel chat, int id, string key)
        {
            // Throws when the item id has no card; returns null when the card has no button with
            // that key's text.
            return Ui.Field<Dictionary<int, Panel>>(chat, "_shopCards")[id].Controls.OfType<Button>().FirstOrDefault(x => x.Text == LauncherText.T(key));
        }

        static IEnumerable<T> AdminControls<T>(ChatPanel chat) where T : Control { return All<T>(Ui.Field<Control>(chat, "_adminView")); }

        // The chat's 🛠 button, the admin code when the gate is locked, then one tab.
        static async Task OpenAdmin(ChatPanel chat, string tab)
        {
            // The code dialog is armed only while the gate is locked; otherwise no dialog appears
            // and an armed handler would be left waiting.
            if (AdminGate.IsLocked)
                Ui.OnNextDialog(d => { Ui.Field<TextBox>(d, "_code").Text = "246810"; Ui.Field<Button>(d, "_ok").PerformClick(); });
            Click(Ui.Field<Button>(chat, "_admin"));
            await AdminTab(chat, tab);
        }

        static async Task AdminTab(ChatPanel chat, string tab)
        {
            Click(AdminControls<Button>(chat).First(x => x.Text == LauncherText.T(tab)));
            // If _adminData is already set from an earlier tab, this wait returns at once.
            await Ui.Until(() => Ui.Field<ChatAdminData>(chat, "_adminData") != null);
        }

        // A header-only MP4 (ftyp, moov with mvhd and one 640×360 video track at 30 fps, mdat)
        // of the given length, with pad bytes of media data.
        static string Mp4(int seconds, int pad)
        {
            // Each box is a 4-byte big-endian size (the 8-byte header plus the payload) followed
            // by its 4-letter type; for example, an mdat with pad 0 carries 64 zero bytes, so its
            // size is 72.
            Func<string, byte[][], byte[]> box = (t, parts) =>
            {
                byte[] d = parts.SelectMany(x => x).ToArray();
                return BE(8 + d.Length).Concat(Encoding.ASCII.GetBytes(t)).Concat(d).ToArray();
            };
            Func<int, byte[]> z = n => new byte[n];
            // The track timescale; mdhd gives a duration of seconds × 90000 ticks, so 10 s becomes
            // 900000.
            int ts = 90000;
            // In tkhd, width and height are stored as 16.16 fixed point, hence 640<<16 and
            // 360<<16. The stts entry holds seconds × 30 samples of 3000 ticks each, which adds up
            // to the mdhd duration at 30 fps.
            byte[] trak = box("trak", new[] {
                box("tkhd", new[] { z(4), BE(0, 0, 1, 0, 0), z(52), BE(640 << 16, 360 << 16) }),
                box("mdia", new[] {
                    box("mdhd", new[] { z(4), BE(0, 0, ts, seconds * ts), z(4) }),
                    box("hdlr", new[] { z(8), Encoding.ASCII.GetBytes("vide"), z(13) }),
                    box("minf", new[] { box("stbl", new[] { box("stts", new[] { z(4), BE(1, seconds * 30, ts / 30) }) }) }) }) });
            // mvhd uses a timescale of 1000, so a 30-second clip has a duration of 30000.
            byte[] file = box("ftyp", new[] { Encoding.ASCII.GetBytes("isom"), BE(512), Encoding.ASCII.GetBytes("isomiso2mp41") })
                .Concat(box("moov", new[] { box("mvhd", new[] { z(4), BE(0, 0, 1000, seconds * 1000), z(80) }), trak }))
                .Concat(box("mdat", new[] { z(64 + pad) })).ToArray();
            string path = Temp(".mp4");
            File.WriteAllBytes(path, file);
            return path;
        }

        /// <summary>
        /// Each int is written most significant byte first; for example, 512 becomes 00 00 02 00.
        /// </summary>
        static byte[] BE(params int[] v) { return v.SelectMany(x => new[] { (byte)(x >> 24), (byte)(x >> 16), (byte)(x >> 8), (byte)x }).ToArray(); }
    }
}
