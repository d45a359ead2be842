using System;
using Integrator.lowLevel;

namespace Integrator.HighLevel
{
    /// <summary>
    /// Хранит название, регистры ПС, их значения
    /// </summary>
    [Serializable]
    public class SaveRegs : IComparable<SaveRegs>
    {
        //Название конфигурации
        public string ps_caption; 
        //Сами регистры
        public s_registr[] _regs; 
        //Их значения
        public byte[][] values;

        /// <summary>
        /// Both register arrays are sorted in place, which changes both objects. Order is by the
        /// first i_start, and an empty array throws IndexOutOfRangeException.
        /// </summary>
        public int CompareTo(SaveRegs obj)
        {
            Array.Sort(this._regs);
            Array.Sort(obj._regs);

            return this._regs[0].i_start - obj._regs[0].i_start;
        }
    }
}
