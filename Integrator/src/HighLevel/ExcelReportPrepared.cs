using System;
using System.Collections.Generic;

namespace Integrator.HighLevel
{
    /// <summary>
    /// Готовит отчет для отправки в Excel.
    /// </summary>
    public class ExcelReportPrepared
    {
        /// <summary>
        /// Keyed by an integer position and never filled in this class.
        /// </summary>
        private Dictionary<Int32, Object> values;
    }
}
