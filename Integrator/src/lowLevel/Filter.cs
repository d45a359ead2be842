/*
 * Plain data holders for filter settings: a shared base with active and showing, and three
 * subclasses that store their constructor arguments unchanged.
 */
using System.Collections.Generic;

namespace Integrator.lowLevel
{
    abstract class Filter
    {
        /// <summary>
        /// Starts at 0 and showing starts true for every subclass.
        /// </summary>
        public int active = 0;
        public bool showing = true;
    }

    class Filter_l:Filter
    {
        public int lowfreq, highfreq, amplitude;

        public Filter_l(int low, int high, int ampl)
        {
            this.lowfreq = low;
            this.highfreq = high;
            this.amplitude = ampl;
        }
    }

    class Filter_U:Filter
    {
        public int a;
        public int b;
        public int c;

        public int a1;
        public int b1;
        public int c1;
        public string medium;


        public Filter_U(int i_a, int i_b, int i_c, int i_a1, int i_b1, int i_c1, string med)
        {
            this.a = i_a;   this.a1 = i_a1;
            this.b = i_b;   this.b1 = i_b1;
            this.c = i_c;   this.c1 = i_c1;
            this.medium = med;
        }
    }

    class Filter_n:Filter
    {
        /// <summary>
        /// Holds the dictionary passed in, not a copy, so later changes by the caller show up here.
        /// </summary>
        public Dictionary<int, int> pointsIds;

        public Filter_n(Dictionary<int, int> pointElementIds)
        {
            this.pointsIds = pointElementIds;
        }
    }
}
