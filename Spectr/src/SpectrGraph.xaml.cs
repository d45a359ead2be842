/*
 * Draws a spectrum as a filled WPF path on the spectr canvas, with tick-labelled axes in side
 * panels, optional overlay filters (shaded rectangles, a quadratic trend band, a broken-line
 * band), a cursor read-out and a drag-to-zoom rectangle. Data comes in through Paint; in play mode
 * it goes to SetData, whose first call runs Init to hook events and put the paths on the canvas,
 * then wraps the points in OneState and calls PaintGraph to size the canvas, redraw the axes and
 * rebuild the chart geometry. When history is on before the first data, every replaced chart goes
 * into an Archive and the slider browses past frames by switching the mode between PLAY, BACK and
 * REPEAT. Axis bounds come from the Axis object when it holds an override and from the current
 * chart otherwise. CreateFilters and historySwitchedOn have to be set before the first Paint,
 * because Init is what adds line_filter to the canvas and reads the history flag.
 */
using System;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Spectr.Graph;

namespace Spectr
{
    /// <summary>
    /// Логика взаимодействия для SpectrGraph.xaml
    /// </summary>
    public partial class SpectrGraph : UserControl
    {
        /// <summary>
        /// Raised with a text message when a filter is requested before it can be drawn, or when
        /// the slider points at an empty archive slot.
        /// </summary>
        public event alarm_event alarm;

        /// <summary>
        /// Headroom factor above the data maximum: a chart whose max_y is 200 gets a canvas height
        /// of 220.
        /// </summary>
        private const float DIMENSION_K = 1.1f;
        /// <summary>
        /// Fraction of the minimum used as a fallback upper bound when a maximum comes out as
        /// exactly zero.
        /// </summary>
        private const float FREE_SPACE_K = 0.2f;
        /// <summary>
        /// Cursor dot radius in canvas units; later mouse moves scale it by the canvas-to-panel
        /// ratios.
        /// </summary>
        private const double THICKNESS_OF_POINT = 3;
        /// <summary>
        /// Upward shift, in panel pixels, of each Y tick label relative to its tick.
        /// </summary>
        private const int MOVE_FOR_DIGITS = 10;

        private Mode mode = Mode.PLAY;                        //построение, по-кадрово 
        protected OneState _curChart = null;                              // текущий график
        protected MouseMode _mouse = MouseMode.COORDINATES;                             //текущий режим мыши

        /// <summary>
        /// PaintAxis uses this value as the tick limit for the vertical axis, and numberOfAxisTagY
        /// for the horizontal one.
        /// </summary>
        public int numberOfAxisTagX = 10;  
        public int numberOfAxisTagY = 10;                                       //кол-во меток на осях x и y 

        /// <summary>
        /// Holds units, names and bound overrides; a zero min or max X, or a negative max Y, means
        /// the bound is taken from the current chart.
        /// </summary>
        protected Axis axis = new Axis();                            //оси 

        /// <summary>
        /// Set on every mouse down and cleared on mouse up; only ZOOM mode draws a selection while
        /// it is set.
        /// </summary>
        private bool isDragging = false;
        /// <summary>
        /// When true, PaintGraph clears and rebuilds the tick marks on each repaint.
        /// </summary>
        private bool isAxisUpdate = true;
        /// <summary>
        /// Corner of the zoom rectangle in canvas coordinates; it is only recorded when the mouse
        /// is not in COORDINATES mode.
        /// </summary>
        private Point startDrag = new Point();
        /// <summary>
        /// Horizontal translation built up over successive zooms; the reset button puts it back to
        /// 0.
        /// </summary>
        private double offsetX = 0;
        private Path mouseDrag = new Path();                                    //указатель выделения области
        /// <summary>
        /// Horizontal scale built up over successive zooms; the reset button puts it back to 1.
        /// </summary>
        private double scaleX = 1;
        /// <summary>
        /// Render transform captured just before the most recent zoom, restored by the reset
        /// button; it is null until the first zoom.
        /// </summary>
        private MatrixTransform zoomout;

        /// <summary>
        /// Charts replaced by new data, indexed by slider value; created in Init only when history
        /// is switched on.
        /// </summary>
        private Archive _history;

        /// <summary>
        /// Read once, in Init, so switching it on after the first data creates no archive and hooks
        /// no slider handler.
        /// </summary>
        private bool _historySwitchedOn = false;

        //члены класса

        public string unitX
        {
            get { return axis.unitX; }
            set { axis.unitX = value; }
        }

        public string unitY
        {
            get { return axis.unitY; }
            set { axis.unitY = value; }
        }

        public double max_y
        {
            get
            {
                // A non-negative override wins; otherwise the chart maximum plus 10% is used. If
                // the result is zero, |min_y| × 0.2 stands in, so a chart with min -50 and max 0
                // reports 10.
                double max_y = axis._maxY >= 0 ? axis._maxY : (DIMENSION_K * _curChart.max_y);
                if (max_y == 0)
                {
                    max_y = Math.Abs(min_y) * FREE_SPACE_K;
                }
                return max_y;
            }
            set
            {
                // A positive value is stored with the 10% headroom (setting 100 stores and later
                // returns 110); zero or a negative value stores the chart's raw maximum.
                axis._maxY = value > 0 ? (value * DIMENSION_K) : _curChart.max_y;
            }
        }
        public double max_x
        {
            get
            {
                // A zero override falls back to the chart maximum, so 0 cannot be forced as the
                // bound; if that is zero as well, the fallback is min_y × 0.2.
                double max_x = axis._maxX != 0 ? axis._maxX : (_curChart.max_x);
                if (max_x == 0)
                {
                    max_x = min_y * FREE_SPACE_K;
                }
                return max_x;
            }
            set
            {
                axis._maxX = value;
            }
        }
        public double min_x
        {
            get
            {
                // Zero means no override here as well, so an explicit minimum of 0 reads back as
                // the chart's own minimum.
                if (axis._minX != 0)
                {
                    return axis._minX;
                }
                else
                {
                    return (_curChart.min_x);
                }
            }
            set
            {
                axis._minX = value;
            }
        }
        public double min_y
        {
            get
            {
                // Same rule as min_x: a stored 0 defers to the current chart's minimum.
                if (axis._minY != 0)
                {
                    return axis._minY;
                }
                else
                {
                    return (_curChart.min_y);
                }
            }
            set
            {
                axis._minY = value;
            }
        }

        protected double chart_height
        {
            get
            {
                // Height in chart units spans from the lowest negative value to the top with 10%
                // headroom, e.g. max 100 and min -20 give 132; a positive minimum is ignored, so
                // the span then starts at 0 (max 100 gives 110).
                if (_curChart.min_y < 0)
                {
                    return ((_curChart.max_y + Math.Abs(_curChart.min_y)) * DIMENSION_K);
                }
                else
                {
                    return (_curChart.max_y * DIMENSION_K);
                }
            }
        }
        protected double chart_width
        {
            get
            {
                // Width has no headroom: max 500 with min -100 gives 600, and a non-negative
                // minimum gives just the maximum.
                if (_curChart.min_x < 0)
                {
                    return (_curChart.max_x + Math.Abs(_curChart.min_x));
                }
                else
                {
                    return _curChart.max_x;
                }
            }
        }

        public bool historySwitchedOn
        {
            get { return _historySwitchedOn; }
            set { _historySwitchedOn = value;}
        }

        public int cur_index
        {
            // The slider position doubles as the index into the history archive.
            get { return (int)v_slider.Value; }
            set { v_slider.Value = value;}
        }

        public Canvas graph_spectr {
            get { 
                return spectr; }
        }

        public Point this[int index]
        {
            // Reads or writes a point of the current chart without repainting.
            get { return _curChart[index]; }
            set { _curChart[index] = value; }
        }

        public string name_y
        {
            get { return axis.nameY; }
            set { axis.nameY = value; }
        }

        public string name_x
        {
            get { return axis.nameX; }
            set { axis.nameX = value; }
        }

        private Path axisY_line = new Path();                     //ось Oy
        private Path axisX_line = new Path();                             //ось Ox
        /// <summary>
        /// Base stroke width; PaintGraph multiplies it by the scale factor k for the chart and both
        /// axis lines.
        /// </summary>
        public float thickness = 1;

        #region Спектр

        private Path kol_filter = new Path();                             //линейчатый фильтр (тонкие линии)

        private Path chart = new Path();                                  //линии спектра

        private Path cursor_point_chart = new Path();                     //указатель точки под курсором

        public Boolean isCursorPointEnabled
        {
            get { return _isCursorPointEnabled; }
            set { _isCursorPointEnabled = value; }
        }

        private Boolean _isCursorPointEnabled = true;

        /// <summary>
        /// When true, PaintLines closes the spectrum path through the bottom-right corner so it is
        /// filled.
        /// </summary>
        public Boolean fill_flag = true;                                  //флаг заливки графика

        /// <summary>
        /// Hides UserControl.Background, so setting it colours only the plotting canvas; null
        /// values are ignored.
        /// </summary>
        public new Brush Background
        {
            get { return spectr.Background; }
            set { if (value != null) spectr.Background = value; }
        }

        public Brush Brush
        {
            get { return chart.Stroke; }
            set { if (value != null) chart.Stroke = value; }
        }

        public Brush Fill
        {
            get { return chart.Fill; }
            set { if (value != null) chart.Fill = value; }
        }
        #endregion

        #region Фильтры

        private Path line_filter = new Path();                            //линейный фильтры 

        private bool _isLineFilter = false;                               //имеется ли линейный фильтр

        public bool isLineFilter { get { return _isLineFilter; } }                             //имеется ли линейный фильтр

        private Brush _lineFiletersBg = Brushes.Aquamarine;             //Brush линейного фильтра

        public Brush lineFiletersBg
        {
            get { return _lineFiletersBg; }
            set { _lineFiletersBg = value; }                            // brush для линейного  фильтра
        }

        /// <summary>
        /// Read only when CreateFilters builds the line filter path, so later changes need another
        /// CreateFilters call.
        /// </summary>
        public double lineFilterOpacity = 0.7;                          // [0:1]  прозрачность линейного фильтра

        public Path brokenLine { get; set; }

        public bool isBrokenLineFilterPaint { get; set; }

        /// <summary>
        /// Stays null until CreateFilters is called with SqEnabled; SetSqFilter writes geometry
        /// only into element 1.
        /// </summary>
        private Path[] sq_filter;                                         //тренд-линия(95%), кв.фильтр [0] - граница, [1] - сам фильтр

        private bool _isSqFilterPainted = false;                          //построен ли квадратичный фильтр

        public bool isSqFilterPainted 
        { 
            get { return _isSqFilterPainted; } 
        }      

        private Brush _sqFilterColorBot = Brushes.DarkRed;              //Brush для квадр.фильтра

        public Brush sqFilterColorBot
        {
            get { return _sqFilterColorBot; }
            set { _sqFilterColorBot = value; }                          // brush для квадр.фильтра
        }

        private Brush _sqFilterColorTop = Brushes.DarkOrange;           //Цвет для тренда для квадр.фильтра

        public Brush sqFilterColorTop
        {
            get { return _sqFilterColorTop; }
            set { _sqFilterColorTop = value; }                          // brush для тренда для квадр.фильтра
        }
        
        /// <summary>
        /// Shaded marker rectangles drawn by Paint from its xLine and yLine arguments.
        /// </summary>
        private Path lineXandY = new Path();                            // это типа крест между графиком и фильтром

        /// <summary>
        /// Builds the overlay path for each enabled filter and shows its legend label. The square
        /// and broken-line paths go onto the canvas at once, so each call with those flags set adds
        /// more paths; the new line filter path is only added to the canvas by Init.
        /// </summary>
        public void CreateFilters(Boolean lineEnable, Boolean SqEnabled, Boolean KolEnabled, Boolean brokenLineEnabled = false)
        {                                   
                _isLineFilter = lineEnable;
                
                if (_isLineFilter)
                {
                    line_filter = new Path()
                    {
                        Fill = lineFiletersBg,
                        Opacity = lineFilterOpacity,
                        Stroke = Brushes.LightSkyBlue
                    };

                    lab_lineFilter.Visibility = Visibility.Visible;
                }
                if (SqEnabled)
                {

                    // Element 0 gets the top brush and element 1 the bottom brush with a beige
                    // fill.
                    sq_filter = new Path[2];
                    sq_filter[0] = new Path() { Stroke = _sqFilterColorTop };
                    sq_filter[1] = new Path() { Stroke = _sqFilterColorBot, Fill = Brushes.Beige };

                    spectr.Children.Add(sq_filter[0]);
                    spectr.Children.Add(sq_filter[1]);

                    lab_sqFilter.Visibility = Visibility.Visible;
                }
                if (brokenLineEnabled)
                {
                    brokenLine = new Path()
                    {
                        Stroke = Brushes.Red,
                        Fill = Brushes.Gray,
                        StrokeThickness = 0,
                    };

                    spectr.Children.Add(brokenLine);
                }
        }
        #endregion

        /// <summary>
        /// Sets the default brushes only; event wiring and canvas children wait for Init, which
        /// runs on the first non-empty data.
        /// </summary>
        public SpectrGraph()
        {
            chart.Fill = new SolidColorBrush(Color.FromRgb(201, 255, 255));
            chart.Stroke = new SolidColorBrush(Color.FromRgb(60, 167, 55));
            cursor_point_chart.Stroke = Brushes.LightSkyBlue;
            cursor_point_chart.Fill = new SolidColorBrush(Color.FromRgb(102, 211, 255));
            mouseDrag.Fill = new SolidColorBrush(Color.FromRgb(0, 119, 255));
            mouseDrag.Opacity = 0.5;
            InitializeComponent();
            axisY_line.Stroke = Brushes.Black;
            axisX_line.Stroke = Brushes.Black;
            lineXandY.Fill = Brushes.Black;
            lineXandY.Stroke = Brushes.Black;
            lineXandY.Opacity = 0.2;
        }
        
        /// <summary>
        /// False until the first SetData; the line and square filter setters refuse to draw before
        /// it turns true.
        /// </summary>
        private bool inited = false;

        /// <summary>
        /// Canvas children are drawn in the order added, so the spectrum is at the back and the
        /// marker rectangles added last cover everything else.
        /// </summary>
        private void Init()
        {
            spectr.MouseMove += spectr_MouseMove;
            this.SizeChanged += MyControl_SizeChanged;
            v_but_zoomN.Click += v_but_zoomN_Click;
            v_but_zoom.Click += v_but_zoomIn_Click;
            spectr.MouseDown += spectr_MouseDown;
            spectr.MouseUp += spectr_MouseUp;
            v_but_hand.Click += v_but_hand_Click;
            v_coordinates.IsEnabled = true;
            spectr.Children.Add(chart);
            spectr.Children.Add(axisY_line);
            spectr.Children.Add(axisX_line);
            spectr.Children.Add(cursor_point_chart);
            spectr.Children.Add(mouseDrag);
            spectr.Children.Add(line_filter);

            if (_historySwitchedOn)
            { 
                _history = new Archive();
                v_slider.ValueChanged += v_slider_ValueChanged;
            }            

            spectr.Children.Add(lineXandY);
            mode = Mode.PLAY;

            inited = true;
        }

        
        /// <summary>
        /// Null or empty data is ignored, leaving the previous chart on screen.
        /// </summary>
        private void SetData(Point[] data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }
            if (!inited)
            {
                Init();
            }

            if (_historySwitchedOn && _curChart != null)
            {
                // The chart being replaced is archived. The slider maximum grows by one unless it
                // already equals the archive length: with a maximum of 2 and a length of 3 after
                // the push, it becomes 3.
                _history.Add(_curChart);
                v_slider.Maximum = v_slider.Maximum == _history.length ? v_slider.Maximum : (v_slider.Maximum + 1);
            }

            _curChart = new OneState(data);

            PaintGraph();

        }

        /// <summary>
        /// Raises alarm and draws nothing before Init has run. Each rectangle's height is
        /// recomputed as a percentage of the chart maximum given by its bottom-left Y, so Y 50 with
        /// max_y 200 gives height 100. The caller's array elements are changed in place.
        /// </summary>
        public void SetLineFilter(Rect[] in_filters)
        {
            if (!inited | line_filter == null)
            {
                if (alarm != null)
                {
                    alarm(" Невозможно построить линейный фильтр, фильтр не создан");
                }
                return;
            }
            // Nonzero fill makes overlapping rectangles show as one shaded union.
            GeometryGroup _filter = new GeometryGroup();
            _filter.FillRule = FillRule.Nonzero;

            for (int i = 0; i < in_filters.Length; i++)
            {
                in_filters[i].Height = _curChart.max_y * in_filters[i].BottomLeft.Y / 100;
                _filter.Children.Add(new RectangleGeometry(in_filters[i]));
            }
            line_filter.Data = _filter;       //построение линейного фильтра
        }

        /// <summary>
        /// Uses only k[3], k[4] and k[5] as the x², x and constant coefficients, so k must hold at
        /// least six values. A null k does nothing and raises no alarm.
        /// </summary>
        public void SetSqFilter(double[] k, double lowFreq, double highFreq)
        {
            if (!inited | sq_filter == null || sq_filter[0] == null)
            {
                if (alarm != null)
                {
                    alarm(" Невозможно построить квадратичный фильтр, фильтр не создан");
                }
                return;
            }
            if (k != null)
            {
                var Points = CalculatePointsOfSquareEquation(k[3], k[4], k[5], lowFreq, highFreq);

                PathGeometry _filter = new PathGeometry();
                _filter.FillRule = FillRule.EvenOdd;

                PathFigure aPathFigure = new PathFigure();
                // The band starts at the bottom-left corner of the canvas and closes back there,
                // so the area under the curve is filled.
                aPathFigure.StartPoint = new Point(0, chart_height);
                aPathFigure.IsClosed = true;

                aPathFigure.Segments.Clear();
                // With fewer than two usable samples, the earlier filter geometry stays as it was.
                if (Points == null)
                {
                    return;       
                }
                for (int i = 0; i < Points.Count; i++)
                {
                    aPathFigure.Segments.Add(new LineSegment(Points[i], true));
                }

                PathFigureCollection aPathFigureCollection = new PathFigureCollection();
                aPathFigureCollection.Add(aPathFigure);

                _filter.Figures = aPathFigureCollection;
                sq_filter[1].Data = _filter;
              
                _isSqFilterPainted = true;
            }
        }

        

        /// <summary>
        /// Expects brokenLine created by CreateFilters with brokenLineEnabled; an empty point array
        /// leaves the old geometry in place.
        /// </summary>
        public void SetBrokenLineFilter(Point[] linePoints)
        {
            if (linePoints.Length == 0)
            {
                return;
            }

            // Ratios from data units to canvas units; for example chart_height 110 with max_y 110
            // gives 1, so a point with Y 40 lands at canvas y 70 after the flip.
            double heightStep = chart_height / max_y; // y axis
            double widthStep = chart_width / max_x;    // x axis

            PathFigure aPathFigure = new PathFigure();
            aPathFigure.StartPoint = new Point(0, chart_height);
            aPathFigure.IsClosed = true;

            // Unstroked move to the left edge at the first point's height, so the band starts
            // flush with the edge without a visible vertical line.
            LineSegment startPoint = new LineSegment(new Point(0, chart_height - linePoints[0].Y * heightStep), false);

            aPathFigure.Segments.Add(startPoint);

            foreach (var point in linePoints)
            {
                // Values that would rise above the top of the canvas are pinned 5 units below the
                // top.
                var y = point.Y * heightStep <= chart_height ? chart_height - point.Y * heightStep : 5;
                LineSegment ls = new LineSegment(new Point(point.X * widthStep, y), true);

                aPathFigure.Segments.Add(ls);
            }

            var last = linePoints[linePoints.Length - 1];
            var lastY = last.Y * heightStep <= chart_height ? chart_height - last.Y * heightStep : 5;
            // Extends the last value flat to the right edge.
            LineSegment lastPoint = new LineSegment(new Point((chart_width), lastY), true);

            aPathFigure.Segments.Add(lastPoint);

            // Unstroked drop to the bottom-right corner; closing the figure back to the start
            // fills the region under the line.
            LineSegment closePoint = new LineSegment(new Point(chart_width, chart_height), false);

            aPathFigure.Segments.Add(closePoint);

            PathFigureCollection aPathFigureCollection = new PathFigureCollection();
            aPathFigureCollection.Add(aPathFigure);

            PathGeometry geometry = new PathGeometry();
            geometry.FillRule = FillRule.EvenOdd;
            geometry.Figures = aPathFigureCollection;

            brokenLine.Data = geometry;

            isBrokenLineFilterPaint = true;
        }

        /// <summary>
        /// Samples a·x² + b·x + c over [Xmin, i_Xmax] and turns each value into a canvas y as
        /// (max_y − f(x)) × chart_height / max_y. With max_y and chart_height both 110, f(x) = 30
        /// maps to y 80. Samples outside the range or not finite are dropped, and null is returned
        /// when fewer than two remain.
        /// </summary>
        private PointCollection CalculatePointsOfSquareEquation(double a /*x^2*/, double b /*x*/, double c, double Xmin, double i_Xmax)
        {
            //построение спрямленных фильтров (тренд-линия)

            double step = (i_Xmax - Xmin) / 5;

            PointCollection Points = new PointCollection();

            double step_y = chart_height / max_y;           //вычисляем шаг координатной сетки для нахождения одного пиксела

            // Six samples at steps of a fifth of the range, up to the high bound. For example,
            // 0..100 samples x = 0, 20, ..., 100.
            for (int i = 0; i <= 5; i++)
            {
                double x = Xmin + i * step;
                double y = (max_y - (a * x * x + b * x + c)) * step_y;

                if (y > spectr.Height | y < min_y)
                {
                    continue;
                }
                if (double.IsNaN(x) | double.IsNaN(y) | double.IsInfinity(x) | double.IsInfinity(y))
                {
                    continue;
                }
                Points.Add(new Point(Math.Round(x, 0), Math.Round(y, 0)));
            }
            if (Points.Count < 2)
            {
                return null;
            }
            // If the kept samples stop short of the right edge and the linear term is nonzero, the
            // outline goes to the x where b·x + c reaches max_y, runs along the top to the right
            // edge, and then drops to the bottom-right corner.
            if ((Points[Points.Count - 1].X) < chart_width && b != 0)
            {
                double x = (max_y - c) / b;
                Points.Add(new Point(x, 0));
                Points.Add(new Point(chart_width, 0));
            }
            Points.Add(new Point(chart_width, chart_height));
            return Points;
        }

        /// <summary>
        /// Returns the larger root of a·x² + b·x + c. A negative discriminant is clamped to zero,
        /// so the result is then −b / 2a; an a of zero divides by zero and gives an infinity or
        /// NaN.
        /// </summary>
        private double CalculateXForMaxY(double a, double b, double c)
        {
            var discriminant = (b * b) - (4 * a * c);
            if (discriminant < 0)
            {
                discriminant = 0;
            }

            double d = Math.Sqrt(discriminant);
            double x1 = (-b + d) / (2.0 * a);
            double x2 = (-b - d) / (2.0 * a);

            double x = 0;
            if (x1 > x2)
            {
                x = x1;
            }
            else
            {
                x = x2;
            }
            return x;
        }
        
         #region отрисовка

        /// <summary>
        /// In PLAY mode, or with the slider at its minimum, the data replaces the chart. In BACK
        /// mode the first call only switches to REPEAT. In REPEAT mode each call steps the slider
        /// one frame back toward the minimum and redraws the archived chart, ignoring the incoming
        /// data.
        /// </summary>
        public void Paint(Point[] data, double xLine = 0, double yLine = 0)
        {
            if (mode == Mode.PLAY | cur_index == (int)v_slider.Minimum)    //построение, по-кадрово
            {
                SetData(data);                          //создание нового графика
            }
            else if (mode == Mode.BACK)
            {
                mode = Mode.REPEAT;
            }
            else if (mode == Mode.REPEAT)                  //все 
            {
                cur_index = cur_index > v_slider.Minimum ? cur_index - 1 : (int)v_slider.Minimum;
                _curChart = _history[cur_index];
                PaintGraph();

            }

            GeometryGroup paint_line = new GeometryGroup();
            paint_line.FillRule = FillRule.Nonzero;

            // xLine is converted from data units to canvas units: with max_x 1000 and chart_width
            // 500 the multiplier is 2, so xLine 300 shades from the left edge to 150.
            double multiplier = max_x / chart_width;
            xLine = xLine / multiplier; //calc paint X

            if (xLine > 0 && xLine < chart_width)
            {
                RectangleGeometry rg = new RectangleGeometry(new Rect(0, 0, xLine, chart_height));
                paint_line.Children.Add(rg);
            }

            // yLine is scaled by canvas height over the axis override, clamped to the chart
            // height, and shaded as a band rising from the bottom. Zero for both arguments leaves
            // an empty group, which clears the earlier markers.
            double mult = spectr.Height / axis._maxY;
            yLine = yLine * mult;
            if (yLine > chart_height)
            {
                yLine = chart_height;
            }
            if (yLine > 0)
            {
                RectangleGeometry rg = new RectangleGeometry(new Rect(0, chart_height - yLine, chart_width, chart_height));
                paint_line.Children.Add(rg);
            }
            lineXandY.Data = paint_line;
        }

        /// <summary>
        /// Sizing the canvas to chart units lets the data coordinates be used directly as canvas
        /// coordinates in PaintLines and PaintAxis.
        /// </summary>
        protected void PaintGraph()          //метод вызывает отрисовку графика
        {
            //фиксирование размеров
            spectr.Height = chart_height;
            spectr.Width = chart_width;
            if (isAxisUpdate)
            {
                v_axX.Children.Clear();
                v_axY.Children.Clear();
                PaintAxis();
            }

            //толщина линий графика
            double k = ((spectr.Height / v_axX.ActualHeight) < (spectr.Width / v_axX.ActualWidth)) ? spectr.Height / v_axX.ActualHeight : spectr.Width / v_axX.ActualWidth; //коэффициент для толщины линий
            chart.StrokeThickness = this.thickness * k;
            axisY_line.StrokeThickness = this.thickness * k;
            axisX_line.StrokeThickness = this.thickness * k;

            chart.Data = PaintLines();
        }

        private void PaintAxis()
        {
            // The horizontal axis sits at the chart maximum plus 10%, which is the canvas bottom
            // when no value is negative; the vertical axis sits at min_x.
            LineGeometry hor_line = new LineGeometry(new Point(0, _curChart.max_y * DIMENSION_K), new Point(chart_width, _curChart.max_y * DIMENSION_K));
            axisX_line.Data = hor_line;

            LineGeometry verticalLine = new LineGeometry(new Point(min_x, 0), new Point(min_x, chart_height));
            axisY_line.Data = verticalLine;


            if (max_x > 0 && _curChart.max_y > 0)
            {
                double multiplier_y = (v_axY.ActualHeight / chart_height);    //множитель по оси Y
                // Allows at least 50 panel pixels per Y tick: a 400-pixel panel with 10 requested
                // gives 40 per tick, so 8 intervals are used instead. A panel under 50 pixels
                // gives 0 and the method returns before drawing any X ticks.
                int tagQuantityY = (v_axY.ActualHeight / numberOfAxisTagX) > 50 ? numberOfAxisTagX : (int)(v_axY.ActualHeight / 50);
                if (tagQuantityY == 0)
                {
                    return;
                }
                double y = chart_height / tagQuantityY;
                // One more tick than intervals, so labels run from max_y at the top down to 0.
                for (int i = 0; i < tagQuantityY + 1; i++)
                {
                    Line tag_line = new Line()
                    {
                        X1 = v_axY.Width - 5,
                        X2 = v_axY.Width,
                        Y1 = multiplier_y * (chart_height - i * y),
                        Y2 = multiplier_y * (chart_height - i * y),
                        Stroke = Brushes.Black
                    };

                    TextBlock tag_name = new TextBlock();

                    double step = max_y / tagQuantityY;
                    tag_name.Text = Math.Round(max_y - i * step).ToString();

                    Canvas.SetLeft(tag_name, 5);
                    Canvas.SetTop(tag_name, multiplier_y * (i * y) - MOVE_FOR_DIGITS);

                    v_axY.Children.Add(tag_line);
                    v_axY.Children.Add(tag_name);
                }


                double multiplier_x = (v_axX.ActualWidth / chart_width); //множитель по оси X
                // A 150-pixel panel with 10 requested gives 15 per tick, which is not over 20, so
                // (int)(150 / 10) = 15 intervals are used.
                int tagQuantityX = (v_axX.ActualWidth / numberOfAxisTagY) > 20 ? numberOfAxisTagY : (int)(v_axX.ActualWidth / numberOfAxisTagY);
                // Tick spacing uses the chart's own maximum X, while the label step uses the
                // possibly overridden max_x.
                double x = (_curChart.max_x / tagQuantityX);

                for (int i = 0; i < tagQuantityX + 1; i++)
                {
                    Line tag_line = new Line()
                    {
                        Y1 = 5,
                        Y2 = 0,
                        X1 = multiplier_x * i * x,
                        X2 = multiplier_x * i * x,
                        Stroke = Brushes.Black
                    };
                    TextBlock tag_name = new TextBlock();
                    double step = max_x / tagQuantityX;
                    tag_name.Text = Math.Round(i * step).ToString();

                    Canvas.SetLeft(tag_name, (i * x * multiplier_x));
                    Canvas.SetTop(tag_name, 8);

                    v_axX.Children.Add(tag_line);
                    v_axX.Children.Add(tag_name);
                }
            }
        }
        
        /// <summary>
        /// Each point keeps its X and has its Y flipped to chart_height − Y, because canvas Y grows
        /// downward. The figure starts at the chart minimum.
        /// </summary>
        private PathGeometry PaintLines()
        {
            PathFigure aPathFigure = new PathFigure();
            aPathFigure.StartPoint = new Point(_curChart.min_x, chart_height - _curChart.min_y);

            PathGeometry aPathGeometry = new PathGeometry();
            PathFigureCollection aPathFigureCollection = new PathFigureCollection();

            PathSegmentCollection aPathSegmentCollection = new PathSegmentCollection();

            for (int i = 0; i < _curChart.Length; i++)
            {
                LineSegment segment = new LineSegment();

                Point point = new Point()
                {
                    X = _curChart[i].X,
                    Y = chart_height - _curChart[i].Y
                };
                segment.Point = point;

                aPathSegmentCollection.Add(segment);
            }
            if (fill_flag)
            {
                // The bottom-right corner, together with closing back to the start, turns the line
                // into a filled area.
                LineSegment cornerSegment = new LineSegment();
                cornerSegment.Point = new Point(chart_width, chart_height);//нижний правый угол

                aPathSegmentCollection.Add(cornerSegment);
                aPathFigure.IsFilled = true;
                aPathFigure.IsClosed = true;
            }
            else
            {
                aPathFigure.IsFilled = false;
                aPathFigure.IsClosed = false;
            }
            aPathFigure.Segments = aPathSegmentCollection;    //заливка правой части графика

            aPathFigureCollection.Add(aPathFigure);

            aPathGeometry.Figures = aPathFigureCollection;
            return aPathGeometry;
        }
        #endregion

        #region 
        /// <summary>
        /// Restores the transform captured before the most recent zoom and returns the mouse to
        /// coordinate read-out.
        /// </summary>
        private void v_but_zoomN_Click(object sender, RoutedEventArgs e)
        {
            spectr.RenderTransform = zoomout;
            scaleX = 1;
            offsetX = 0;
            _mouse = MouseMode.COORDINATES;
        }
       
        /// <summary>
        /// Both run on every size change, so the tick positions follow the new panel sizes.
        /// </summary>
        private void MyControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            PaintGraph();
            PaintAxis();
        }

        private void v_but_zoomIn_Click(object sender, RoutedEventArgs e)
        {
            this._mouse = MouseMode.ZOOM;
        }

        /// <summary>
        /// The ratios convert the fixed cursor-dot radius so that the dot keeps the same size on
        /// screen once the canvas is scaled.
        /// </summary>
        private void spectr_MouseMove(object sender, MouseEventArgs e)
        {
            double multi_y = spectr.Height / v_axY.ActualHeight;
            double multi_x = spectr.Width / v_axX.ActualWidth;

            if (_mouse == MouseMode.COORDINATES)
            {
                double m_x = e.GetPosition(sender as Canvas).X;

                var lineList = ((PathGeometry)chart.Data).Figures[0].Segments;
                if (m_x <= _curChart.max_x)
                {
                    // Takes the first chart segment at or to the right of the cursor and uses its
                    // Y, so the dot snaps to the next sample's height.
                    var line = lineList.First(segment => (segment as LineSegment).Point.X >= m_x && (segment as LineSegment).Point.X <= _curChart.max_x) as LineSegment;
                    double multi = max_y / chart_height;
                    double axis_scale_x = max_x / _curChart.max_x;

                    Point cursorPoint = new Point(m_x, line.Point.Y);
                   
                    // X is rescaled by max_x / chart max_x; Y is converted back to data units as
                    // max_y − (max_y / chart_height) × canvas y.
                    v_coordinates.Text = String.Format("{0:F2}", (axis_scale_x * cursorPoint.X)) + " " + unitX + "/ "
                        + String.Format("{0:F2}", (max_y - multi * cursorPoint.Y)) + " " + unitY;
                    if (_isCursorPointEnabled)
                    {
                        EllipseGeometry cursorDot;
                        if (cursor_point_chart.Data == null)
                        {
                            // The first dot uses the unscaled radius; later moves reuse the same
                            // geometry and rescale it.
                            cursorDot = new EllipseGeometry(cursorPoint, THICKNESS_OF_POINT, THICKNESS_OF_POINT);
                            cursor_point_chart.Data = cursorDot;
                        }
                        else
                        {
                            cursorDot = (EllipseGeometry)cursor_point_chart.Data;
                            cursorDot.RadiusX = THICKNESS_OF_POINT * multi_x;                   //radius_x
                            cursorDot.RadiusY = THICKNESS_OF_POINT * multi_y;
                            cursorDot.Center = cursorPoint;
                        }
                    }
                }
                else
                {
                    return;
                }
            }
            if (_mouse == MouseMode.ZOOM)
            {
                if (isDragging == true)
                {
                    // While dragging, the selection rectangle spans from the mouse-down corner to
                    // the current position and is updated in place once it exists.
                    Rect move_area = new Rect(startDrag, e.GetPosition(spectr));
                    if (mouseDrag.Data != null)
                    {
                        (mouseDrag.Data as RectangleGeometry).Rect = move_area;
                        return;
                    }

                    mouseDrag.Data = new RectangleGeometry(move_area);

                }
            }
        }
        private void spectr_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The start corner is only needed for zoom selection, so coordinate mode leaves it
            // untouched.
            if (_mouse != MouseMode.COORDINATES)
            {
                startDrag.X = e.GetPosition(spectr).X;
                startDrag.Y = e.GetPosition(spectr).Y;
            }

            isDragging = true;
        }
        private void spectr_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A click that did not move the mouse drew no selection, and zooms nothing.
            if (_mouse == MouseMode.ZOOM && mouseDrag.Data != null)
            {              
                // Scale becomes the previous scale × canvas width / selection width, and the
                // offset shifts by −scale × selection left. For a first zoom on a 1000-wide canvas
                // with a selection 200 wide at left 300, the scale is 5 and the offset −1500, so
                // the selection fills the view horizontally; the vertical scale stays at 1.
                zoomout = (MatrixTransform)spectr.RenderTransform;
                scaleX = scaleX == 1 ? (spectr.Width / (mouseDrag.Data as RectangleGeometry).Rect.Width) :
                    (scaleX * spectr.Width / (mouseDrag.Data as RectangleGeometry).Rect.Width);
                offsetX = offsetX == 0 ? -scaleX * (mouseDrag.Data as RectangleGeometry).Rect.Left :
                    offsetX - scaleX * (mouseDrag.Data as RectangleGeometry).Rect.Left;
                spectr.RenderTransform = new MatrixTransform(scaleX, 0, 0, 1, offsetX, 0);
                
                mouseDrag.Data = null;
                // Clipping hides the parts of the scaled canvas that fall outside the view.
                v_view.ClipToBounds = true;
            }

            isDragging = false;
        }

        private void v_but_hand_Click(object sender, RoutedEventArgs e)
        {
            // Switches back to coordinate read-out without undoing any zoom.
            _mouse = MouseMode.COORDINATES;
        }
        private void v_slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Reaching the maximum returns to live PLAY mode, so new data is drawn again.
            if (e.NewValue == v_slider.Maximum)
            {
                mode = Mode.PLAY;
            }
            else
            {                
                // Also absorbs the value changes caused by Paint stepping cur_index back in REPEAT
                // mode, so they do not reload the chart.
                if (mode == Mode.REPEAT)   //Если включено покадровое отображение и мы листаем кадры дальше, то мы не можем начать листать вперед, пока не закончим
                {
                    return;
                }                
                
                else if (e.NewValue != v_slider.Maximum)    //иначе мы можем листать вперед
                {
                    // Loads the archived chart and sets BACK, so the next Paint call switches to
                    // REPEAT. An empty slot raises alarm and skips the redraw.
                    if (_history[(int)e.NewValue] != null)
                    {
                        mode = Mode.BACK;
                        _curChart = _history[(int)e.NewValue];
                    }
                    else
                    {
                        if (alarm != null)
                        {
                            alarm("Недопустимое значение индекса");
                        }
                        return;
                    }
                }

            }
            PaintGraph();
        }
        #endregion

    }

}
