/*
 * Lays a One stack checkbox over an item row's label and keeps the count and durability boxes in
 * step with it. Refresh runs when the chosen item changes, Load when an existing row is opened,
 * and Apply when the row is saved, where a ticked count becomes one pile of quantity 1 with the
 * count as durability. Sync is the only place that disables and fills the durability box, or
 * re-enables and clears it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Update
{
    // "One stack" tick laid over an item row's label: when on, the count is delivered as
    // one pile in one letter and the durability box mirrors the count.
    internal sealed class StackTick
    {
        private readonly Label _lab;
        private readonly TextBox _qty, _dur;
        private readonly CheckBox _cb = new CheckBox();
        /// <summary>
        /// Set while the tick controls the durability box, so only leaving that state resets the
        /// box to 0, and other Sync calls leave a typed value alone.
        /// </summary>
        private bool _durOff;
        /// <summary>
        /// int.MinValue matches no item, so the first Refresh always applies that item's default.
        /// </summary>
        private int _lastCode = int.MinValue;   // remembers user choice across refresh()

        public StackTick(Label lab, TextBox qty, TextBox dur)
        {
            _lab = lab; _qty = qty; _dur = dur;
            _cb.Text = AdminText.T("One stack", "В една купчина"); _cb.AutoSize = true; _cb.Visible = false;
            _cb.ForeColor = Color.FromArgb(230, 192, 106);
            _cb.Font = lab.Font; _cb.BackColor = Color.Transparent;
            AdminText.Tip(_cb, "ON: the count arrives as ONE pile in ONE letter (40 jewels = 1 letter). OFF: that many separate letters.",
                "ВКЛ: бройката идва като ЕДНА купчина в ЕДНО писмо (40 джуела = 1 писмо). ИЗКЛ: толкова отделни писма.");
            var parent = lab.Parent ?? qty.Parent;
            if (parent != null) { parent.Controls.Add(_cb); _cb.BringToFront(); }
            _cb.Location = lab.Location;
            // The checkbox sits exactly over the label, follows it when it moves, and joins its
            // parent once the label gets one.
            lab.LocationChanged += (s, e) => _cb.Location = _lab.Location;
            lab.ParentChanged += (s, e) => { if (_lab.Parent != null && _cb.Parent == null) { _lab.Parent.Controls.Add(_cb); _cb.BringToFront(); } };
            _cb.CheckedChanged += (s, e) => Sync();
            // While the tick is active, the durability box mirrors every edit of the count.
            qty.TextChanged += (s, e) => { if (Active) _dur.Text = _qty.Text; };
        }

        // ONE knob for the whole combo: the checkbox, and the Dur field under it.
        // On = one pile (Qty 40 -> one letter closed with Dur 40). Off = Qty separate
        // letters. Qty therefore doubles as the stack size.
        public bool Active { get { return _cb.Visible && _cb.Checked; } }

        public void Refresh(int code)
        {
            bool sp = SpecialItems.CanStack(code);
            // The choice is kept over any refresh that does not change the item; only a
            // new item puts the tick back to that item's default.
            if (code != _lastCode) { _lastCode = code; _cb.Checked = sp; }
            // Stackable items show the checkbox in place of the label; other items show the label
            // and have the tick cleared.
            _cb.Visible = sp; _lab.Visible = !sp;
            if (!sp) _cb.Checked = false;
            Sync();
        }

        // Loading an existing row: Qty 1 with Dur above 1 was saved as one pile, so Dur goes
        // back into the count box. Qty above 1 is a plain split.
        public void Load(int code, int qty, int dur)
        {
            _lastCode = code;
            bool sp = SpecialItems.CanStack(code);
            _cb.Visible = sp; _lab.Visible = !sp;
            // A saved row with quantity 1 and durability 40 reopens as count 40, ticked; quantity
            // 5 reopens unticked as five letters; quantity 1 with durability 1 reopens ticked with
            // the count unchanged.
            if (sp && qty <= 1 && dur > 1)
            {
                _qty.Text = dur.ToString();   // Qty is the combo size now
                _cb.Checked = true;
            }
            else _cb.Checked = sp && qty <= 1;
            Sync();
        }

        // One pile, closed with the chosen amount. Returns an error text, else null.
        public string Apply(int code, int count, ref int qty, ref int dur)
        {
            if (!Active) return null;
            int max = SpecialItems.MaxStack(code);
            // A count of 0 or less still makes one item. Count 40 with a cap of 255 gives quantity
            // 1, durability 40, while count 300 returns the error and leaves qty and dur
            // untouched.
            int want = System.Math.Max(1, count);
            if (want > max) return AdminText.T("One stack holds at most " + max + " - add a second row.",
                "В една купчина се събират най-много " + max + " - добави втори ред.");
            dur = want; qty = 1;
            return null;
        }

        void Sync()
        {
            if (Active)
            {
                _durOff = true;
                _dur.Enabled = false; _dur.Text = _qty.Text;
            }
            else if (_durOff)
            {
                _durOff = false;
                _dur.Enabled = true; _dur.Text = "0";
            }
        }
    }
}
