/*
 * Keeps the 56 most recent OneState snapshots, newest at index 0. Add shifts each entry one slot
 * toward the end, dropping the last, then stores the new one first; unfilled slots stay null.
 */
using System;

namespace Spectr
{
    class Archive
    {
        public const Byte LENGTH = 56;
        public int length
        {
            get
            {
                return LENGTH;
            }
        }
        OneState[] _history = new OneState[LENGTH];
        public void Add(OneState in_data)
        {
            for (int a = _history.Length-1; a >= 1; a--)
            {
                _history[a] = _history[a-1];
            }
            _history[0] = in_data;
        }
        public OneState this[int index]
        {
            get
            {
                return _history[index];
            }
            set
            {
                _history[index] = value;
            }
        }
    }
}
