using System;
using cf_stm_usart_bootloader.API;

namespace cf_firmware_update_controller.Communication
{
    /// <summary>
    /// A connection to a device. It is also the data provider of the bootloader protocol.
    /// </summary>
    public interface ICommunicator : IDataProvider
    {
        event EventHandler ConnectionEndedEvent;

        /// <returns>True if the connection was opened.</returns>
        bool StartConnection();

        void StopCommunication();

        bool IsConnected();
    }
}
