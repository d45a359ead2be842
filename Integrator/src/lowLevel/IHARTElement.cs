using System.Collections.Generic;
using Integrator.HART;
using System.Xml;

namespace Integrator.lowLevel
{
    /* Интерфейс для опроса запрос/ответ, принятый в протоколе HART */
    internal interface IHARTElement
    {
        /// <summary>
        /// Подготовка данных для запросов, которые можно выполнить независимо от других регистров
        /// </summary>
        void setRequestValue();

        /// <summary>
        /// Получение данных для запросов, которые можно выполнить независимо от других регистров
        /// </summary>
        System.Collections.Generic.Dictionary<HART.HARTNode, byte[]> ReadRequestData { get; }

        /// <summary>
        /// Builds links from this element to other registers described in the given XML node, for
        /// requests that cannot be made on their own.
        /// </summary>
        void RenderDependences(XmlNode elNode);
    }
}
