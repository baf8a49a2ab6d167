/*
 * Holds a modifier-plus-key combination and packs it into one integer, with the Alt, Control and
 * Shift flags placed in the bits above the low byte and the key code below them.
 */
using System.Windows.Forms;

namespace CyviVia.ManagementSuite.PatchBiz.AgentBehaviors
{
    public struct Hotkey
    {
        public System.Windows.Forms.Keys Modifiers;
        public System.Windows.Forms.Keys Key;

        private const int MOD_CONTROL = 0x0002;
        private const int MOD_ALT = 0x0001;
        private const int MOD_SHIFT = 0x0004;

        public Hotkey(System.Windows.Forms.Keys modifiers, System.Windows.Forms.Keys key)
        {
            this.Modifiers = modifiers;
            this.Key = key;
        }

       public int GetIntValue()
        {
            int retVal = 0x00000000;
            if ((this.Modifiers & Keys.Alt) != 0)
                retVal |= MOD_ALT;
            if ((this.Modifiers & Keys.Control) != 0)
                retVal |= MOD_CONTROL;
            if ((this.Modifiers & Keys.Shift) != 0)
                retVal |= MOD_SHIFT;
            // Example: Ctrl+Shift+F1 gives flags 0x0006, shifted to 0x0600, OR'd with F1 (0x70) to
            // 0x0670; a key value above 0xFF would overlap the modifier bits.
            retVal = retVal << 8;
            retVal |= (int)this.Key;
            return retVal;
        }
    }
}
