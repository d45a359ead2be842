using System;
using System.Collections.Generic;
using System.Linq;

namespace Integrator.lowLevel
{
    /// <summary>
    /// Register mapping between device versions: each map turns a source hold-register start into
    /// its start on the target device.
    /// </summary>
    class Liteo824Mapper : IRegsMapper<s_registr>
    {
        /// <summary>
        /// Key is the source device version; the value maps source start to target start.
        /// </summary>
        protected readonly Dictionary<string, Dictionary<int, int>> mapHold = new Dictionary<string, Dictionary<int, int>>();

        public Liteo824Mapper()
        {
            var baseMap = new Dictionary<int, int>();
            baseMap.Add(2, 2);
            baseMap.Add(3, 10);
            baseMap.Add(4, 11);
            baseMap.Add(5, 12);
            baseMap.Add(6, 13);
            baseMap.Add(7, 3);
            baseMap.Add(10, 14);
            baseMap.Add(11, 4);
            baseMap.Add(12, 15);
            baseMap.Add(13, 16);
            baseMap.Add(17, 17);
            baseMap.Add(18, 8);
            baseMap.Add(19, 5);
            baseMap.Add(20, 6);
            baseMap.Add(30, 18);
            baseMap.Add(32, 20);
            baseMap.Add(34, 22);
            baseMap.Add(36, 24);
            baseMap.Add(38, 26);
            baseMap.Add(40, 32);
            baseMap.Add(46, 34);
            baseMap.Add(48, 36);
            baseMap.Add(52, 38);
            baseMap.Add(74, 42);
            baseMap.Add(76, 44);
            baseMap.Add(78, 46);
            baseMap.Add(82, 48);
            baseMap.Add(84, 50);
            baseMap.Add(86, 52);
            baseMap.Add(90, 54);
            baseMap.Add(92, 56);
            baseMap.Add(94, 58);
            baseMap.Add(98, 60);
            baseMap.Add(100, 62);
            baseMap.Add(102, 64);
            baseMap.Add(104, 66);
            baseMap.Add(106, 68);
            baseMap.Add(107, 70);
            baseMap.Add(110, 72);
            baseMap.Add(112, 74);
            baseMap.Add(132, 40);
            baseMap.Add(806, 76);
            //Значение, на которое умножается массовый расход.
            baseMap.Add(846, 116);
            baseMap.Add(886, 30);
            baseMap.Add(888, 28);
            //значение, на которое умножается поток тепла.
            baseMap.Add(892, 158);
            baseMap.Add(900, 160);
            baseMap.Add(902, 166);
            baseMap.Add(920, 172);
            baseMap.Add(922, 174);
            //значение, на которое умножается объемный расход
            baseMap.Add(924, 156);
            baseMap.Add(927, 157);
            //значение коэффициента K.
            baseMap.Add(932, 176);

            // All four versions share the same dictionary instance, so changing one changes all of
            // them.
            mapHold.Add("EV200_V8Lite", baseMap);
            mapHold.Add("EV200_v80", baseMap);
            mapHold.Add("EV200_v809", baseMap);
            mapHold.Add("EV200_V8", baseMap);
        }

        public virtual bool MapExist(string devVer)
        {
            return mapHold.ContainsKey(devVer);
        }

        /// <summary>
        /// Throws KeyNotFoundException for a version that has no map, so call MapExist first.
        /// Registers with no entry in the map are dropped, not passed through.
        /// </summary>
        public virtual s_registr[] TransformRegs(s_registr[] sourceRegs, string sourceDevice)
        {
            var map = mapHold[sourceDevice];
            var resRegs = new List<s_registr>();
            foreach (var reg in sourceRegs)
            {
                if (map.ContainsKey(reg.i_start))
                {
                    // Works on a copy, so the caller's registers keep their original starts.
                    var resReg = reg.Copy();
                    resReg.i_start = map[reg.i_start];
                    resRegs.Add(resReg);
                }
            }
            return resRegs.ToArray();
        }
    }

    /// <summary>
    /// Maps in the reverse direction of the base table and replaces the base maps entirely.
    /// </summary>
    class EV200_824To823 : Liteo824Mapper, IRegsMapper<s_registr>
    {

        public EV200_824To823()
        {
            var baseMap = new Dictionary<int, int>();
            baseMap.Add(2, 2); // Q            Q
            baseMap.Add(10, 3); // Q_Mass       Q_Mass
            baseMap.Add(11, 4); // Q_Mo         Q_Mo
            baseMap.Add(12, 5); // Q_Tot        Q_Tot
            baseMap.Add(13, 6); // Q_Tot_M      Q_Tot_M
            baseMap.Add(3, 7); // M_F          m_f
            baseMap.Add(14, 10); // Q_Tot_in     Q_tot_in
            baseMap.Add(4, 11); // T            T
            baseMap.Add(15, 12); // Q_Tot_in_m   Q_tot_in_m
            baseMap.Add(16, 13); // Q_Tot_out    Q_tot_out
            baseMap.Add(17, 17); // Q_Tot_out_m  Q_tot_out_m
            baseMap.Add(8, 18); // P            P
            baseMap.Add(5, 19); // W            W
            baseMap.Add(6, 20); // h            h

            baseMap.Add(18, 30); // P_ERROR      P_error
            baseMap.Add(20, 32); // F1_Gen       f1_gen
            baseMap.Add(22, 34); // F1_BYPS      f1_bypas
            baseMap.Add(24, 36); // F2_Gen       F2_gen
            baseMap.Add(26, 38); // F2_BYPS      F2_bypass
            baseMap.Add(32, 40); // Err1         Err1
            baseMap.Add(34, 46); // Err2         Err2
            baseMap.Add(36, 48); // Err3         Err3
            baseMap.Add(38, 52); // Err4         ERR4
            baseMap.Add(42, 74); // Err5         Err5 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(44, 76); // Err6         Err6 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(46, 78); // Err7         Err7 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(48, 82); // Err8         Err8 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(50, 84); // Err9         Err9 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(52, 86); // Err10        Err10 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(54, 80); // ERR2D        Err2d
            baseMap.Add(56, 92); // Err11        Err11 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(58, 94); // Err12        Err12 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(60, 98); // Err13        Err13 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(62, 100); // Err14        Err14 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(64, 102); // Err15        Err15 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(66, 104); // Err16        Err16 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(68, 106); // Err17        Err17 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(70, 107); // Err18        Err18 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(72, 110); // Err19        Err19 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(74, 112); // Err20        Err20 ИНДИКАЦИЯ ТЕК ОШ ВЗ
            baseMap.Add(40, 132); // DIAG_WORK    diag_work

            baseMap.Add(76, 806); // FLT_SET      flt_set
            // This entry maps 116 to 848, while the base table maps 846 to 116, so it is not an
            // exact reverse.
            baseMap.Add(116, 848); // K_MULT_MASS  k_mult
            baseMap.Add(30, 886); // Q_dir        q_dir

            baseMap.Add(28, 888); // Additional info 3: Type of consumption 
            baseMap.Add(158, 892); // Unit_P       unit_P
            baseMap.Add(160, 900); // Scale_p      scale_p
            baseMap.Add(166, 902); // Ud_P         ud_P
            baseMap.Add(172, 920); // Unit_Q       unit_Q
            baseMap.Add(174, 922); // Scale_Q      scale_Q
            baseMap.Add(156, 924); // K_MULT       K_mult
            baseMap.Add(157, 927); // Resource      resource
            baseMap.Add(176, 932); // K_RASH       k_rash

            // The base constructor has already filled mapHold, so it is cleared and only the
            // versions below stay.
            mapHold.Clear();
            mapHold.Add("EV200_V810", baseMap);
            mapHold.Add("EV200824lite", baseMap);
        }
    }

    /// <summary>
    /// Adds the EV200824lite version, whose registers pass through unchanged, and keeps only
    /// registers that also exist in actualRegs.
    /// </summary>
    class Lite825Mapper : Liteo824Mapper
    {
        private s_registr[] actualRegs { get; }
        public Lite825Mapper(s_registr[] actualRegisters)
        {
            actualRegs = actualRegisters;
        }

        public override bool MapExist(string devVer)
        {
            if (devVer == "EV200824lite" || base.MapExist(devVer))
                return true;
            return false;
        }

        public override s_registr[] TransformRegs(s_registr[] sourceRegs, string sourceDevice)
        {
            // For EV200824lite the source array itself is used, so the level change below alters
            // the caller's objects.
            var transRegs = sourceDevice == "EV200824lite" ? sourceRegs : base.TransformRegs(sourceRegs, sourceDevice);
            var resRegs = new List<s_registr>();
            foreach (var reg in transRegs)
            {
                // A register matches only when both its start and its function type match.
                var actReg = actualRegs.FirstOrDefault(e => e.i_start == reg.i_start && e.type == reg.type);
                if (actReg != null)
                {
                    // The access level is taken from the matching target register.
                    reg.level = actReg.level;
                    resRegs.Add(reg);
                }
            }
            return resRegs.ToArray();
        }
    }
}
