/*
 * Tracks which letter and digit keys are currently held down, fed by a control's key-down, key-up
 * and lost-focus events. Key-down records only A–Z, top-row 0–9 and numpad 0–9 codes. Key-up
 * removes whatever code it gets, and losing focus empties the set. Enumeration and ToString read
 * the current set.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System;

namespace MeldeRix.Util
{
    internal class HoldDownKeyMap : IEnumerable<Keys>
    {
        /// <summary>
        /// A set, so auto-repeated key-down events for a held key store it only once.
        /// </summary>
        private readonly HashSet<Keys> pressedKeys = new HashSet<Keys>();

        #region IEnumerable<Keys> Members

        public IEnumerator<Keys> GetEnumerator()
        {
            return pressedKeys.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        internal void OnKeyDown(KeyEventArgs e)
        {
            var k = e.KeyCode;

            if (IsAlphaNumericKey(k))
            {
                pressedKeys.Add(e.KeyCode);
            }
        }

        internal void OnKeyUp(KeyEventArgs e)
        {
            // Remove is a no-op for codes never added, so key-up of Shift, Back and the like needs
            // no filtering.
            pressedKeys.Remove(e.KeyCode);
        }

        private bool IsAlphaNumericKey(Keys k)
        {
            if (k == Keys.Back)
            {
                //hmm, backspace technically is not part of the alphanumeric set
                return false;
            }

            // Each check relies on the Keys enum values being contiguous within that range.
            var isAZKey = k >= Keys.A && k <= Keys.Z;
            var isZeroToNineNumber = k >= Keys.D0 && k <= Keys.D9;
            var isNumPadNumber = k >= Keys.NumPad0 && k <= Keys.NumPad9;
            var isNumber = isZeroToNineNumber || isNumPadNumber;

            return isAZKey || isNumber;
        }

        internal void OnLostFocus(EventArgs args)
        {
            //clean memory
            pressedKeys.Clear();
        }

        public override string ToString()
        {
            var builder = new StringBuilder();
            foreach (Keys k in pressedKeys)
            {
                // Names are joined with no separator, so holding A and D1 gives "AD1" or "D1A",
                // because the set's order is not defined.
                builder.Append(k.ToString());
            }

            return builder.ToString();
        }
    }
}
