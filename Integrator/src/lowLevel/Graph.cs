/*
 * Builds and refreshes a spectrum chart from an XML node and from the live values of other card
 * elements. The constructor reads the height, axis captions, default flag and fill colour, and the
 * setters attach line, square and broken-line filter descriptions. createVisualComponent creates
 * the SpectrGraph, styles it, sets the axis maxima, creates filter layers for whichever filter
 * sets are non-null at that moment and places the chart in the parent sheet's grid. On each
 * refresh, updateVisualComponent looks up element ids through the depends map and the Card
 * singleton, turns their current values into filter geometry, and repaints the points returned by
 * updateHandler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Windows.Controls;
using Spectr;
using System.Windows;

using System.Windows.Media;



namespace Integrator.lowLevel
{
    class Graph : SimpleElementModBus
    {
        /// <summary>
        /// Stays null until SetLineFilters is called; while null, no line-filter layer is created
        /// or updated.
        /// </summary>
        private Filter_l[] line_filter;
        private Filter_U[] sq_filter;
        public  bool isDefault { get; set; }
        /// <summary>
        /// Values of 1 or less are ignored, so the previous height (200 by default) is kept.
        /// </summary>
        public int height {
            get { return _height; }
            set { if (value > 1) { _height = value; } }
        }
        public string name_x="";
        public string name_y = "";
        private int _height = 200;
        public string unitX = "";
        public string unitY = "";
        public Brush colorFill = Brushes.LightGreen;

        /// <summary>
        /// A missing attribute keeps its field default; a non-numeric height makes int.Parse throw,
        /// and a height of 1 or less is dropped by the setter.
        /// </summary>
        public Graph(XmlNode node, int count = 0) : base(node, count) {
            
            if (node.Attributes["height"] != null)
            {
                height = int.Parse(node.Attributes["height"].Value);
            }
            if (node.Attributes["cap_x"] != null)
            {
                name_x = node.Attributes["cap_x"].Value;
            }
            if (node.Attributes["cap_y"] != null)
            {
                name_y = node.Attributes["cap_y"].Value;
            }

            // The attribute's presence alone sets the flag, so isDefault="false" also yields true.
            if (node.Attributes["isDefault"] != null) {
                isDefault = true;
            }

            // Only the exact value "gray" changes the fill; any other colour keeps light green.
            if (node.Attributes["color"] != null && node.Attributes["color"].Value == "gray")
            {
                colorFill = Brushes.LightGray;
            }
        }


        public void SetLineFilters(Filter_l[] input_f) {
            line_filter = input_f;
        }
        public void SetSquareFilters(Filter_U[] input_f) {
            sq_filter = input_f;
        }
        /// <summary>
        /// Stores into brokenLine, whose setter is private, so this is the only way to attach a
        /// broken-line filter from outside.
        /// </summary>
        public void SetBrokenLineilters(Filter_n input_n)
        {
            brokenLine = input_n;
        }
        /// <summary>
        /// Returns element ids, not frequencies. Slots 0–1 are the range used when the medium is
        /// liquid and slots 2–3 the other range. Without the gas keys, slots 2–3 repeat 0–1, so
        /// both media give the same range. A missing lowfreq1sq or highfreq1sq key throws
        /// KeyNotFoundException.
        /// </summary>
        public int[] getSqFreqs() {
            int[] result = new int[4];
            result[0] = depends["lowfreq1sq"];
            result[1] = depends["highfreq1sq"];
            if (depends.ContainsKey("lowfreq_gassq"))
            {
                result[2] = depends["lowfreq_gassq"];
                result[3] = depends["highfreq_gassq"];
            }
            else
            {
                result[2] = depends["lowfreq1sq"];
                result[3] = depends["highfreq1sq"];
               
            }
            return result;
        }
        public Filter_l[] line
        {
            get { return line_filter; }
        }

        public Filter_U[] sq
        {
            get { return sq_filter; }
        }

        public Filter_n brokenLine { get; private set; }

        /// <summary>
        /// Reads the current values of the elements named by maxy and maxx. A missing key leaves
        /// that coordinate at 0, which callers treat as "no maximum given".
        /// </summary>
        private Point getAxisMaxValues() {
            Point res = new Point();
            Card cr = Card.getInstance();

            if (depends.ContainsKey("maxy"))
            {
                SimpleElementModBus maxy_elm = cr.getElementById(depends["maxy"]) as SimpleElementModBus;

                object o = maxy_elm.updateHandler(maxy_elm.po_registr);
                // The exact runtime type is checked, so only a boxed int or double is used; any
                // other type, such as float, leaves the value at 0.
                if (o.GetType() == typeof(int))
                {
                    res.Y = (int)o;
                }
                else if (o.GetType() == typeof(Double)) {
                    res.Y = (double)o;
                }
            }
            if (depends.ContainsKey("maxx")) {
                SimpleElementModBus maxx_elm = cr.getElementById(depends["maxx"]) as SimpleElementModBus;
                object o = maxx_elm.updateHandler(maxx_elm.po_registr);
                if (o.GetType() == typeof(int))
                {
                    res.X = (int)o;
                }
                else if (o.GetType() == typeof(double))
                {
                    res.X = (double)o;
                }
            }

            return res;
        }


        /// <summary>
        /// Runs in order: axis maximum, line filters, square filter, broken line, then the data
        /// repaint using the card's minimum flow and amplitude thresholds.
        /// </summary>
        public override void updateVisualComponent()
        {
            SpectrGraph spectr_gr = (SpectrGraph)visualComponent;
            Point value = getAxisMaxValues();
            // As at creation, max_y is set only when a top is given, so otherwise the axis follows
            // each frame's peak; max_x is not refreshed here.
            if (value.Y > 0)
                spectr_gr.max_y = value.Y;

        
            Card card = Card.getInstance();

            if (line != null)
            {
                Rect[] rect = GenerateRectForLineFilter();
                if (rect != null)
                {
                    spectr_gr.SetLineFilter(rect);
                }
            }

            if (sq != null)
            {
                double[] linesY = GenerateLinesForSqFilter();
                // The four ids from getSqFreqs are resolved to values here, and each element must
                // return a boxed double or the cast throws.
                int[] squareFrequences = getSqFreqs();
                double[] f_freqs = new double[4];
                for (int i = 0; i < squareFrequences.Length; i++) {
                   var s = card.getElementById(squareFrequences[i]) as SimpleElement<s_registr>;
                   f_freqs[i] = (double)s.updateHandler(s.po_registr);
                }
                var medium = (SimpleElement<s_registr>)card.getElementById(depends["medium"]);
                bool ismedLiquid = card.isMediumLiquid();
                // For example, with a liquid medium the range is f_freqs[0] to f_freqs[1];
                // otherwise it is f_freqs[2] to f_freqs[3].
                double min = ismedLiquid == true ? f_freqs[0] : f_freqs[2];
                double max = ismedLiquid == true ? f_freqs[1] : f_freqs[3];
                if (linesY != null)
                {
                    spectr_gr.SetSqFilter(linesY, min,max );
                }

            }

            if (brokenLine != null) {
                Point[] points = GenerateBrokenLinePoints();
                spectr_gr.SetBrokenLineFilter(points);
            }
            


            // These thresholds are passed to Paint only on refresh; the first paint in
            // createVisualComponent uses 0 for both.
            double minAmplitude_graph = card.getMinAmplitudeGraph();
            double minflow = card.getMinFlowForGraph();
            Point[] points_1 = (Point[])updateHandler(po_registr);
            spectr_gr.Paint(points_1, minflow, minAmplitude_graph);
        }


        /// <summary>
        /// Each pair maps a frequency element id (key) to an amplitude element id (value), and
        /// points follow the enumeration order of pointsIds. Both elements must return boxed
        /// doubles.
        /// </summary>
        private Point[] GenerateBrokenLinePoints() {
            Point[] result;
            if (brokenLine != null)
            {
                Card cr = Card.getInstance();
                List<Point> list = new List<Point>();
                foreach (var pair in brokenLine.pointsIds) {
                    
                    SimpleElement<s_registr> lfrequence = cr.getElementById(pair.Key) as SimpleElement<s_registr>;
                    SimpleElement<s_registr> amplitude = cr.getElementById(pair.Value) as SimpleElement<s_registr>;
                    double freqValue = (double)lfrequence.updateHandler(lfrequence.po_registr);
                    double amplValue = (double)amplitude.updateHandler(amplitude.po_registr);
                    
                    list.Add(new Point(freqValue,amplValue) );
                }

                result = list.ToArray();
            }
            else {
                result = new Point[0];
            }
            return result;
        }

        /// <summary>
        /// Builds one rectangle per line filter, running from its low frequency at full amplitude
        /// down to its high frequency at zero. Because Rect normalises its corners, low 10, high 50
        /// and amplitude 3 give x 10, y 0, width 40, height 3. Values go through ToString and
        /// double.Parse, so int or double results both work.
        /// </summary>
        private Rect[] GenerateRectForLineFilter()
        {
            
            Card cr = Card.getInstance();
            Rect[] rects = new Rect[line.Length];

            SimpleElement<s_registr> activeElement = null;

            
            if (line != null && line[0] != null)
            {
                
                activeElement = (SimpleElement<s_registr>)cr.getElementById(line[0].active);
            }
           

            // Indicators come from the register of the first filter's active element and are
            // indexed by filter position. With no active element, every filter is drawn; an entry
            // whose indicator is false keeps the default zero-size Rect.
            bool[] indicators = activeElement != null ? cr.GetLineFilterIndicators(activeElement.po_registr) : null;
            for (int i = 0; i < rects.Length; i++)
            {
                if (indicators != null ? indicators[i] : true)
                {
                    SimpleElement<s_registr> lowfreq = cr.getElementById(line[i].lowfreq) as SimpleElement<s_registr>;
                    SimpleElement<s_registr> highfreq = cr.getElementById(line[i].highfreq) as SimpleElement<s_registr>;
                    SimpleElement<s_registr> amplitude = cr.getElementById(line[i].amplitude) as SimpleElement<s_registr>;
                    double lfrequence = double.Parse(lowfreq.updateHandler(lowfreq.po_registr).ToString());
                    double hfrequence = double.Parse(highfreq.updateHandler(highfreq.po_registr).ToString());
                    double Amplitude = double.Parse(amplitude.updateHandler(amplitude.po_registr).ToString());
                    Point A = new Point(lfrequence, Amplitude);
                    Point B = new Point(hfrequence, 0);
                    rects[i] = new Rect(A, B);
                }
            }

            return rects;
        }

        /// <summary>
        /// Keeps the filters whose active element reads true, drops those tagged for the other
        /// medium, then takes only the first remaining filter. Returns its six coefficients a, b,
        /// c, a1, b1, c1, or null if no filter remains or none of the coefficients truncates to a
        /// positive integer.
        /// </summary>
        private double[] GenerateLinesForSqFilter() {
            
            ArrayList listSqF = new ArrayList();
            Card card = Card.getInstance();

            for (int i = 0; i < sq.Length; i++)
            {
                SimpleElement<s_registr> showing_filter = (SimpleElement<s_registr>)card.getElementById(sq[i].active);
                if ((bool)showing_filter.updateHandler(showing_filter.po_registr))
                {
                    listSqF.Add(sq[i]);
                }
            }

            
            SimpleElement<s_registr> mediumEl = (SimpleElement<s_registr>)card.getElementById(depends["medium"]);

            if (card.isMediumLiquid())
            {
                // Enumerates a copied array, because removing from the ArrayList while iterating
                // it directly would throw InvalidOperationException.
                foreach (Filter_U filters_u in (Filter_U[])listSqF.ToArray(typeof(Filter_U)))
                {
                    if (filters_u.medium == "gas") listSqF.Remove(filters_u);
                }
            }
            else {
                foreach (Filter_U filters_u in (Filter_U[])listSqF.ToArray(typeof(Filter_U)))
                {
                    if (filters_u.medium == "liquid") listSqF.Remove(filters_u);
                }
            }

            Filter_U[] filters = (Filter_U[])listSqF.ToArray(typeof(Filter_U));



            foreach (Filter_U filter_u in filters) {

                // When the filter is not marked showing, all six slots stay 0, so the check below
                // returns null.
                double[] result = new double[6];
                

                if (filter_u.showing)
                {
                    SimpleElement<s_registr> f_val = null;
                    f_val = (SimpleElement<s_registr>)card.getElementById(filter_u.a);
                    result[0] = (double)f_val.updateHandler(f_val.po_registr);
                    f_val = (SimpleElement<s_registr>)card.getElementById(filter_u.b);
                    result[1] = (double)f_val.updateHandler(f_val.po_registr);
                    f_val = (SimpleElement<s_registr>)card.getElementById(filter_u.c);
                    result[2] = (double)f_val.updateHandler(f_val.po_registr);
                    f_val = (SimpleElement<s_registr>)card.getElementById(filter_u.a1);
                    result[3] = (double)f_val.updateHandler(f_val.po_registr);
                    f_val = (SimpleElement<s_registr>)card.getElementById(filter_u.b1);
                    result[4] = (double)f_val.updateHandler(f_val.po_registr);
                    f_val = (SimpleElement<s_registr>)card.getElementById(filter_u.c1);
                    result[5] = (double)f_val.updateHandler(f_val.po_registr);
                }

                
                // Each value is truncated to int, so 0.7 counts as 0; the result is returned only
                // if at least one coefficient is 1 or more.
                bool all_visible = true;
                
                foreach (double vis in result)
                {
                    if ((int)vis > 0)
                    {
                        all_visible = false;
                    }
                }

                if( !all_visible)
                {
                    return result;
                }
                else return null;
            }
            return null;
        }

        /// <summary>
        /// Creates the chart, stores it as visualComponent so updateVisualComponent can cast it
        /// back, and sets its style, captions, units and axis maxima.
        /// </summary>
        public override Control createVisualComponent()
        {
            Singleton_TextHandler instanceTH = Singleton_TextHandler.GetInstance();
            Singleton_Logs log = Singleton_Logs.GetInstance();

            SpectrGraph spectr_gr = new SpectrGraph();
            visualComponent = spectr_gr;
            spectr_gr.fill_flag = true;
            spectr_gr.historySwitchedOn = false;
            spectr_gr.thickness = 0.2f;
            spectr_gr.Brush = Brushes.DarkGreen;
            spectr_gr.Fill = colorFill;
            
                
            
            // Every alarm string raised by the chart is forwarded to the log as an alarm event.
            spectr_gr.alarm += delegate(string st) { log.AddAlarmEvent(st); };

            spectr_gr.lineFilterOpacity = 0.3;
            spectr_gr.numberOfAxisTagY = 5;
            spectr_gr.MaxHeight = 300;
            // Height comes from the configured value, but MaxHeight caps the displayed height at
            // 300.
            spectr_gr.Height = this._height;

            spectr_gr.name_x = name_x;
            spectr_gr.name_y = name_y;
            spectr_gr.unitX = unitX;
            spectr_gr.unitY = unitY;


            // Unlike the refresh path, max_x is also set here, but only when the maxx element
            // yields a positive value.
            Point value = getAxisMaxValues();
            if (value.Y > 0)
            {
                spectr_gr.max_y = value.Y;
            }
            if (value.X > 0)
            {
                spectr_gr.max_x = value.X;
            }

            // Which filter layers exist is decided by the null state of these sets at this moment.
            bool line = this.line != null ? true : false;
            bool sq = this.sq != null ? true : false;
            bool BrLine = brokenLine != null ? true : false;
            spectr_gr.CreateFilters(line, sq, false, BrLine);
            // The first paint uses 0 for both minimum flow and minimum amplitude.
            spectr_gr.Paint((Point[])updateHandler(po_registr),0,0);
            if (pi_rowspan > 1)
            {
                Grid.SetRowSpan(spectr_gr, pi_rowspan);
            }

            

            // The chart spans every column of its parent, and the parent element must be a Sheet
            // for the cols lookup.
            var columns = (Card.getInstance().getElementById(pi_parent_id) as Sheet).cols;
            Grid.SetColumnSpan(spectr_gr, columns);

            Grid.SetColumn(spectr_gr, 0);
            // The chart is placed one row below _row, in the first column.
            Grid.SetRow(spectr_gr, _row+1);

            return spectr_gr;
        }

        /// <summary>
        /// Returns the same point array that updateHandler supplies for painting.
        /// </summary>
        public override object getVisualComponentContent()
        {
            return (Point[])updateHandler(po_registr);
        }
    }
}
