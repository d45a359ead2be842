/*
 * Wraps an array of points with its creation time and its X and Y extremes, which are found once
 * in the constructor. The indexer setter writes into the array but leaves the extremes unchanged.
 * Snapshots compare by creation time through the > and < operators.
 */
using System;
using System.Windows;

namespace Spectr
{
    public class OneState
    {
        Point[] _data;
        DateTime _time;
        private double _max_y;
        private double _max_x;
        private double _min_y;
        private double _min_x;
        public OneState(Point[] in_data)
        {
            // The caller's array is kept by reference, so later changes to it show through the
            // indexer without updating the extremes.
            _data = in_data;
            _time = DateTime.Now;

            // The extremes start at 0, so the maxima are never below 0 and the minima never above
            // 0; for example, Y values from 3 to 7 give max_y 7 and min_y 0.
            for (int a = 0; a < _data.Length; a++)
            {
                if ((_max_x < in_data[a].X) | (_max_y < in_data[a].Y))
                {
                    _max_y = (_max_y < in_data[a].Y) ? in_data[a].Y : _max_y;
                    _max_x = (_max_x < in_data[a].X) ? in_data[a].X : _max_x;
                }

                if ((_min_x > in_data[a].X) | (_min_y > in_data[a].Y))
                {
                    _min_y = (_min_y > in_data[a].Y) ? in_data[a].Y : _min_y;
                    _min_x = (_min_x > in_data[a].X) ? in_data[a].X : _min_x;
                }
            }
        }
        public DateTime time
        {
            get
            {
                return _time;
            }
        }
        public Point this[int index]
        {
            get
            {
                return _data[index];
            }
            set
            {
                _data[index] = value;
            }
        }
        public double max_y
        {
            get
            {
                return _max_y;
            }
        }
        public double max_x
        {
            get
            {
                return _max_x;
            }
        }
        public double min_y
        {
            get
            {
                return (_min_y < 0) ? _min_y : 0;
            }
        }
        public double min_x
        {
            get
            {
                return (_min_x < 0) ? _min_x : 0;
            } 
        }
        public int Length
        {
            get
            {
                return _data.Length;
            }
        }
        public static bool operator >(OneState l, OneState r)
        {
            if (l.time > r.time)
                return true;
            else
                return false;
        }
        public static bool operator <(OneState l, OneState r)
        {
            // Defined as the negation of >, so two snapshots with the same time give l < r true.
            return (l > r) ? false : true; 
        }
    }
}
