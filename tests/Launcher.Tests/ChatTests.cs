using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using LauncherServer;
using Xunit;

namespace Update.Tests
{
    // The built-in chat (WebView2 cannot start here) driven through its own handlers, two
    // accounts in two main windows: channel messages, direct messages with the host's badges, and
    // profile and moderation actions.
    public class ChatTests
    {
        // ---------------------------------------------------------------- jobs

        // The channels and their messages show; a blank message is not sent; a sent one appears
        // for the other account through its since-id polling.
        [Fact]
        public void ChannelMessageShowsForTheOtherAccountAndABlankOneIsNotSent()
        {
            Account a = Player(), b = Player();
            Ui.Run(async () =>
            {
                using (var fa = Ui.OpenMain())
                using (var fb = Ui.OpenMain())
                {
                    ChatPanel ca = await OpenChat(fa, a), cb = await OpenChat(fb, b);
                    Assert.Equal(new[] { "general", "news" }, Labels(ca, "_leftList").Intersect(new[] { "general", "news" }));
                    await Ui.Until(() => Shown(cb).Any(m => m.Body.StartsWith("Welcome to the chat")));

                    await Send(ca, "   ");
                    lock (Stand.Server.Data) Assert.DoesNotContain(World().Messages, m => m.From == a.Name);

                    string text = "anyone for Devias? " + Tag();
                    await Send(ca, text);
                    Assert.Equal("", Ui.Field<TextBox>(ca, "_input").Text);
                    Assert.Contains(Shown(ca), m => m.Body == text && m.Mine);
                    await Ui.Until(() => Shown(cb).Any(m => m.Body == text && !m.Mine));
                }
            });
        }

        // An edit, a reaction and a delete made on one side show on the other.
        [Fact]
        public void EditReactionAndDeleteShowOnBothSides()
        {
            Account a = Player(), b = Player();
            Ui.Run(async () =>
            {
                using (var fa = Ui.OpenMain())
                using (var fb = Ui.OpenMain())
                {
                    ChatPanel ca = await OpenChat(fa, a), cb = await OpenChat(fb, b);
                    string text = "meet at lorencia " + Tag();
                    await Send(ca, text);
                    ChatMessage mine = Shown(ca).Last(m => m.Body == text);
                    await Ui.Until(() => Shown(cb).Any(m => m.Id == mine.Id));

                    Ui.Call(ca, "PromptEdit", mine);
                    TextBox editor = All<TextBox>(Ui.Field<Control>(ca, "_msgHost")).Single(t => (string)t.Tag == "edit");
                    editor.Text = text + " at 9";
                    Ui.Call(editor, "OnKeyDown", new KeyEventArgs(Keys.Return));
                    await Ui.Until(() => Shown(ca).Any(m => m.Id == mine.Id && m.Edited && m.Body == text + " at 9"));
                    await Ui.Until(() => Shown(cb).Any(m => m.Id == mine.Id && m.Edited && m.Body == text + " at 9"));

                    ChatMessage theirs = Shown(cb).Single(m => m.Id == mine.Id);
                    Ui.Call(cb, "ShowReactPicker", theirs, null);
                    Click(All<Button>(Ui.Field<Panel>(cb, "_pop")).First(p => p.Text == "👍"));
                    await Ui.Until(() => theirs.Reactions.Any(r => r.E == "👍" && r.C == 1 && r.Mine));
                    await Ui.Until(() => Shown(ca).Any(m => m.Id == mine.Id && m.Reactions.Any(r => r.E == "👍" && r.C == 1 && !r.Mine)));

                    Ui.Call(ca, "ShowRowActions", Row(ca, mine.Id));
                    Click(All<Button>(Ui.Field<Panel>(ca, "_actions")).First(p => p.Text == "🗑"));
                    await Ui.Until(() => !Shown(ca).Any(m => m.Id == mine.Id));
                    await Ui.Until(() => !Shown(cb).Any(m => m.Id == mine.Id));
                }
            });
        }

        // A direct message raises the other account's unread count on CHAT and on the card, and its
        // chat shows the notice; the card's badge opens that conversation, which then counts as read.
        [Fact]
        public void DirectMessageRaisesTheUnreadBadgesAndItsNotice()
        {
            Account a = Player(), b = Player();
            Ui.Run(async () =>
            {
                using (var fa = Ui.OpenMain())
                using (var fb = Ui.OpenMain())
                {
                    ChatPanel ca = await OpenChat(fa, a), cb = await OpenChat(fb, b);
                    string text = "trade? " + Tag();
                    Ui.Call(ca, "SelectDm", b.Id, b.Name);
                    await Send(ca, text);

                    var card = Ui.Field<AccountCard>(Ui.Field<SignInPanel>(fb, "_signIn"), "_card");
                    Label badge = Ui.Field<Label>(card, "_dmBadge");
                    await Ui.Until(() => Polled(fb) == 1 && badge.Visible);
                    Assert.Equal("✉ 1", badge.Text);
                    await Ui.Until(() => Note(cb) == "💬 " + a.Name + ": " + text, 25000);
                    Label note = Ui.Field<Label>(cb, "_note");
                    Assert.True(note.Parent.Controls.GetChildIndex(note) < note.Parent.Controls.GetChildIndex(Ui.Field<Control>(cb, "_inputBox")));   // over the input

                    Click(badge);
                    await Ui.Until(() => cb.ActiveDmTarget == a.Id && Shown(cb).Any(m => m.Body == text));
                    await Ui.Until(() => Polled(fb) == 0 && !badge.Visible);

                    // A switch while the channel's load is still out: its late reply stays out of
                    // the direct messages, whose own load still shows.
                    Ui.Call(ca, "SelectChannel", State(ca).Channels.First(c => c.Name == "general"));
                    string later = "see you there " + Tag();
                    await Send(ca, later);
                    Ui.Call(cb, "SelectChannel", State(cb).Channels.First(c => c.Name == "general"));
                    Ui.Call(cb, "SelectDm", a.Id, a.Name);
                    await Ui.Until(() => Shown(cb).Any(m => m.Body == text));
                    await Task.Delay(1000);
                    Assert.DoesNotContain(Shown(cb), m => m.Body == later);
                }
            });
        }

        // A friend request from a member's profile reaches that member; a member blocked from the
        // profile can no longer write to the blocker.
        [Fact]
        public void FriendRequestAndBlockTakeEffect()
        {
            Account a = Player(), b = Player(), c = Player();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    ChatPanel chat = await OpenChat(f, a);
                    await ProfileButton(chat, b, "chat.pf.addfriend");
                    await ProfileButton(chat, c, "chat.pf.block");
                    await Ui.Until(() => State(chat).Blocks.Contains(c.Id));
                }
                using (var f = Ui.OpenMain())
                {
                    ChatPanel chat = await OpenChat(f, b);
                    Assert.Contains(State(chat).Requests, r => r.Account == a.Id);
                    Assert.Contains(LauncherText.T("chat.friends") + " 1", Labels(chat, "_leftList"));
                }
                using (var f = Ui.OpenMain())
                {
                    ChatPanel chat = await OpenChat(f, c);
                    Ui.Call(chat, "SelectDm", a.Id, a.Name);
                    await Send(chat, "hi");
                    Assert.Equal(LauncherText.T("chat.err.blocked"), Note(chat));
                    Assert.Equal("hi", Ui.Field<TextBox>(chat, "_input").Text);
                }
            });
        }

        // A staff member mutes a member from the profile card; the member's chat then shows the
        // muted bar instead of the input.
        [Fact]
        public void StaffMuteStopsTheMembersInput()
        {
            Account staff = Player(true), b = Player();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    ChatPanel chat = await OpenChat(f, staff);
                    Ui.OnNextDialog(d => ((Button)d.AcceptButton).PerformClick());   // the minutes prompt, 10
                    await ProfileButton(chat, b, "chat.mod.mute", LauncherText.T("chat.mod.mute") + " · " + LauncherText.T("chat.mod.minutes") + "…");
                    await Ui.Until(() => Note(chat).StartsWith("✓ "));
                }
                using (var f = Ui.OpenMain())
                {
                    ChatPanel chat = await OpenChat(f, b);
                    Assert.Equal(LauncherText.T("chat.mutedbar"), Note(chat));
                    Assert.False(Ui.Field<Control>(chat, "_inputBox").Visible);
                }
            });
        }

        // Sign out: the next account in the same window sees nothing of the chat before, neither
        // the open DM nor its messages, translations or seen marks.
        [Fact]
        public void TheNextAccountSeesNoneOfTheChatBeforeASignOut()
        {
            Account a = Player(), b = Player(), c = Player();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    ChatPanel chat = await OpenChat(f, a);
                    string text = "just between us " + Tag();
                    Ui.Call(chat, "SelectDm", b.Id, b.Name);
                    await Send(chat, text);
                    Ui.Call(chat, "TranslateRow", Shown(chat).Last(m => m.Body == text));
                    var side = Ui.Field<SignInPanel>(f, "_signIn");
                    Click(Ui.Field<LinkLabel>(Ui.Field<AccountCard>(side, "_card"), "_signOut"));
                    await Ui.Until(() => Ui.Field<TextBox>(side, "_user").Visible);

                    await OpenChat(f, c);
                    Assert.Equal("", chat.ActiveDmTarget);
                    Assert.DoesNotContain(Shown(chat), m => m.Body == text);
                    Assert.Empty(Ui.Field<Dictionary<long, string>>(chat, "_trans"));
                    Assert.Empty(Ui.Field<Dictionary<string, long>>(chat, "_dmSeen"));
                }
            });
        }

        // ---------------------------------------------------------------- rules

        // Threads already there when the chat opens give no notice, nor does a new message while
        // the player is on "do not disturb"; the chats tab still counts it as unread.
        [Fact]
        public void DmNoticeSkipsEarlierThreadsAndDoNotDisturb()
        {
            Account a = Player(), b = Player();
            Ui.Run(async () =>
            {
                using (var fa = Ui.OpenMain())
                using (var fb = Ui.OpenMain())
                {
                    ChatPanel ca = await OpenChat(fa, a);
                    Ui.Call(ca, "SelectDm", b.Id, b.Name);
                    await Send(ca, "before " + Tag());

                    ChatPanel cb = await OpenChat(fb, b);
                    await Task.Delay(500);
                    Assert.Equal("", Note(cb));

                    await (Task)Ui.Call(cb, "SetPresence", 1);
                    await Send(ca, "while away " + Tag());
                    Ui.Call(cb, "LoadStateNow");
                    await Ui.Until(() => State(cb).Dms.Any(d => d.Account == a.Id && d.Unread == 2));
                    await Task.Delay(500);
                    Assert.Equal("", Note(cb));
                    Assert.Contains(LauncherText.T("chat.chats") + " 1", Labels(cb, "_leftList"));
                }
            });
        }

        // An edit emptied of text is not sent and keeps the editor open; an unchanged one just
        // closes it.
        [Fact]
        public void EmptiedEditStaysOpenAndAnUnchangedOneCloses()
        {
            Account a = Player();
            Ui.Run(async () =>
            {
                using (var f = Ui.OpenMain())
                {
                    ChatPanel chat = await OpenChat(f, a);
                    string text = "typo teh " + Tag();
                    await Send(chat, text);
                    ChatMessage mine = Shown(chat).Last(m => m.Body == text);

                    Ui.Call(chat, "PromptEdit", mine);
                    Ui.Call(chat, "SaveInlineEdit", mine, "  ");
                    Assert.Equal(mine.Id, Ui.Field<long>(chat, "_editingId"));
                    Ui.Call(chat, "SaveInlineEdit", mine, text + " ");
                    Assert.Equal(0L, Ui.Field<long>(chat, "_editingId"));
                    Assert.DoesNotContain(All<TextBox>(Ui.Field<Control>(chat, "_msgHost")), t => (string)t.Tag == "edit");
                    await Task.Delay(500);
                    lock (Stand.Server.Data) Assert.False(World().Messages.Single(m => m.Id == mine.Id).Edited);
                }
            });
        }

        // ---------------------------------------------------------------- helpers

        // A fresh player with a chat profile (the chat's first-run setup is not part of this issue);
        // staff get the top role as well.
        static Account Player(bool staff = false)
        {
            Account a = Stand.NewAccount();
            lock (Stand.Server.Data)
            {
                var p = new ChatWorld.Profile { Account = a.Name, PublicName = a.Name };
                p.Roles.AddRange(World().Roles.Where(r => r.IsDefault || (staff && r.CanAdmin)).Select(r => r.Id));
                World().Profiles[a.Name] = p;
            }
            return a;
        }

        static ChatWorld World() { return (ChatWorld)Stand.Server.Data.Extra["chat"]; }
        static string Tag() { return new Random().Next(1000, 9999).ToString(); }
        static ChatState State(ChatPanel chat) { return Ui.Field<ChatState>(chat, "_state"); }
        static List<ChatMessage> Shown(ChatPanel chat) { return Ui.Field<List<ChatMessage>>(chat, "_shown"); }
        static string Note(ChatPanel chat) { return Ui.Field<Label>(chat, "_note").Text; }
        static void Click(Control c) { Ui.Call(c, "OnClick", EventArgs.Empty); }

        // Runs the host's chat ping as its timer does (a ping still in flight makes it return) and
        // reads the unread count on CHAT.
        static int Polled(MainFormV3 f)
        {
            Ui.Call(f, "PollChat");
            return Ui.Field<int>(Ui.Field<HeroPanel>(f, "_hero"), "_chatUnread");
        }

        static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                foreach (T k in All<T>(c)) yield return k;
            }
        }

        static List<string> Labels(ChatPanel chat, string list)
        {
            return All<Control>(Ui.Field<Control>(chat, list)).Where(c => c is Label || c is Button).Select(c => c.Text).ToList();
        }

        static Panel Row(ChatPanel chat, long id)
        {
            return Ui.Field<Control>(chat, "_msgHost").Controls.OfType<Panel>().First(p => p.Tag is ChatMessage && ((ChatMessage)p.Tag).Id == id);
        }

        static async Task<ChatPanel> OpenChat(MainFormV3 f, Account a)
        {
            await Ui.SignIn(f, a.Name, "test1234");
            f.Navigate("CHAT");
            ChatPanel chat = Ui.Field<ChatPanel>(f, "_chat");
            await Ui.Until(() => State(chat).Me.Account == a.Id && Ui.Field<string>(chat, "_target") != "");
            return chat;
        }

        // Types into the input and sends as the send button does.
        static async Task Send(ChatPanel chat, string text)
        {
            Ui.Field<TextBox>(chat, "_input").Text = text;
            await (Task)Ui.Call(chat, "DoSend");
        }

        // Clicks a member in the member list, then a button of the profile card it opens.
        static async Task ProfileButton(ChatPanel chat, Account who, string key, string text = null)
        {
            var memList = Ui.Field<Control>(chat, "_memList");
            Assert.True(memList.ClientSize.Width > 100);   // the member column shows
            await Ui.Until(() => All<Label>(memList).Any(l => l.Text == who.Name));
            Click(All<Label>(memList).First(l => l.Text == who.Name).Parent);
            var pop = Ui.Field<Panel>(chat, "_pop");
            Click(pop.Controls.OfType<Button>().First(x => x.Text == (text ?? LauncherText.T(key))));
            await Ui.Until(() => Ui.Field<Panel>(chat, "_pop") == null);
        }
    }
}
