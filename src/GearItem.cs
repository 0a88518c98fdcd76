/*
 * Holds one gear entry: slot, display name, item type, index and level.
 */
using System;

namespace Update
{
    internal sealed class GearItem
    {
        public string Slot = "";
        public string Name = "";
        public int Type;
        public int Index;
        public int Level;
    }
}
