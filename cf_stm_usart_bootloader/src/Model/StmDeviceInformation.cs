/*
 * Holds the bootloader version and the command codes that GetDeviceInformation parses from a GET
 * reply.
 */
using System;
using System.Collections.Generic;

namespace cf_stm_usart_bootloader.Model
{
    public class StmDeviceInformation
    {
        public StmBootloaderVersion Version { get; set; }

        public List<StmCommand> SupportedCommands { get; set; }

        public StmDeviceInformation() 
        {
            SupportedCommands = new List<StmCommand>();
        }
    }
}
