using Integrator.lowLevel;

namespace Integrator.Interface
{
    /// <summary>
    /// Polling queue that sends commands through Port and hands replies to the receiver.
    /// </summary>
    internal interface IParcel
    {
        /// <summary>
        /// Releases the queue and its resources; the port itself is a separate object set through
        /// Port.
        /// </summary>
        void Dispose();

        // послать команду без модификаций (для сервисных команд для HART)
        void TransparentSendCommand(byte[] com);

        /// <summary>
        /// устанавливаем время между двумя пакетами
        /// </summary>
        int IntervalOfSleep { get; set; }

        /// <summary>
        /// запускаем опрос
        /// </summary>
        bool Enabled { get; set; }

        /// <summary>
        /// очистить очередь высокого приоритета
        /// </summary>
        void ClearHighPriorityQueue();
        /// <summary>
        /// очистить очередь команд
        /// </summary>
        void ClearCommandsQueue();

        /// <summary>
        /// порт
        /// </summary>
        ICOMport Port { get; set; }

        /// <summary>
        /// добавление обработчика для приходящих пакетов
        /// </summary>
        /// <param name="h">обработчик</param>
        void SetReceiver(receiver h);

        /// <summary>
        /// добавление команды
        /// </summary>
        /// <param name="command">команда</param>
        /// <param name="isModbusCommand">выяснить, является ли данная команда ModBus или HART</param>
        void AddCommand(byte[] command, bool isModbusCommand = true);
        /// <summary>
        /// событие, срабатывающее при отправке всех команд из цикла
        /// </summary>
        event allCommandsSended allSended;

        /// <summary>
        /// добавить обработчик при отправке запроса
        /// </summary>
        /// <param name="handler">обработчик</param>
        void AddOnSendHandler(SendEvent handler);
        /// <summary>
        /// Удалить обработчик при отправке запроса
        /// </summary>
        void DeleteOnSendHandler(SendEvent handler);
        /// <summary>
        /// добавить обработчик при получении ответа
        /// </summary>
        void AddOnReceiveHandler(SendEvent handler);
        /// <summary>
        /// Удалить обработчик при получении ответа
        /// </summary>
        void DeleteOnReceiveHandler(SendEvent handler);
    }
}
