namespace cf_stm_usart_bootloader.API
{
    public interface IDataProvider
    {
        /// <summary>
        /// Sending and waiting for the answer.
        /// </summary>
        /// <param name="data">Data to send.</param>
        /// <returns>Received answer bytes.</returns>
        byte[] SendSync(byte[] data, int numOfSends, int minWaitTime = 10, int numOfExpectedAnsBytes = 20);


        /// <summary>
        /// Just send.
        /// </summary>
        /// <param name="data">Daata to sent.</param>
        void Send(byte[] data); 
    }
}
