namespace Spectr.Graph
{
    /// <summary>
    /// Raised with a message when the graph cannot draw what it was given.
    /// </summary>
    public delegate void alarm_event(string message);

    /// <summary>
    /// How frames are shown: live, stepping back through the archive, or repeating it.
    /// </summary>
    public enum Mode { PLAY, BACK, REPEAT }

    /// <summary>
    /// What a mouse drag does on the graph.
    /// </summary>
    public enum MouseMode { COORDINATES, ZOOM }

    /// <summary>
    /// Captions, units and limits of the axes. A limit of 0 is unset; _maxY starts negative, so
    /// the top of the Y axis follows the data until a value is set.
    /// </summary>
    public class Axis
    {
        public string unitX, unitY, nameX, nameY;
        public double _minX, _minY, _maxX;
        public double _maxY = -1;
    }
}
