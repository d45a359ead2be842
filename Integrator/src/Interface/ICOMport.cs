using System.IO.Ports;
using Integrator.lowLevel;

namespace Integrator.Interface
{
    public interface ICOMport
    {
        /// <summary>
        /// Команда для отправки данных в порт
        /// </summary>
        /// <param name="com">данные для отправки</param>
        void Send(byte[] com);
        /// <summary>
        /// Read timeout used by the port when waiting for an answer.
        /// </summary>
        int timeOutRead { get; set; }
        /// <summary>
        /// событие срабатывает, когда отсылается запрос
        /// </summary>
        event SendEvent OnSendCommandEvent;

        /// <summary>
        /// событие срабатывает, когда пришёл ответ на запрос
        /// </summary>
        event SendEvent OnReceiveEvent;

        /// <summary>
        /// добавить обработчик для события по приходу корректных данных
        /// </summary>
        void SetHandler(receiver h);

        /// <summary>
        /// Detaches the handler set by SetHandler, so received data goes to no receiver.
        /// </summary>
        void RemoveHandler();

        /// <summary>
        /// Empty name and zero baudrate are the defaults; callers pass real values before Open.
        /// </summary>
        void Setting(string name = "", int baudrate = 0, StopBits stopBits = StopBits.One, Parity parity = Parity.None);

        bool IsOpen { get; }

        /// <summary>
        /// Releases the port; call Close or Dispose before reusing the same serial name elsewhere.
        /// </summary>
        void Dispose();

        void Open();

        void Close();
    }

}
