using System;

namespace cf_stm_usart_bootloader.Model
{
    /// <summary>
    /// STM bootloader commands.
    /// </summary>
    public enum StmCommand
    {
        /// <summary>
        /// The GET command is used to get the version and the allowed commands 
        /// supported by the current version of the bootloader.
        /// </summary>
        GET_COMMAND,

        /// <summary>
        /// With this command, the bootloader sends the bootloader version. 
        /// Sometimes it also sends the Option bytes’ current value for read protection.
        /// </summary>
        GET_VERSION_AND_READ_PROTECTION_STATUS,

        /// <summary>
        /// With this command, the bootloader sends the chip ID in the form of 
        /// Pid[15:8]:Pid[7:0], where Pid[15:0] specifies the product ID
        /// </summary>
        GET_ID,

        /// <summary>
        /// With the READ MEMORY command, the host can read memory locations in the RAM, 
        /// Flash memory, System Memory or in the option bytes area using the bootloader.
        /// </summary>
        READ_MEMORY_COMMAND = 0x11,

        /// <summary>
        /// This command allows the user to jump to an address jumpto to execute the code. 
        /// Before the execution, however, a few internal configurations are done:
        /// This command is also used when basically the write memory command is used to configure 
        /// the Flash memory option byte area as well as the Flash memory protection. 
        /// When option bytes need to be modified, any of the memory operation commands (such as Write 
        /// memory, erase and so on) need to be wrapped around by two GO commands. So two GO commands 
        /// after sending a write memory operation command :
        /// 
        /// </summary>
        GO_COMMAND = 0x21,

        /// <summary>
        /// With this command, the host can write data to the bootloader memory, RAM,
        /// Flash memory or option bytes area.
        /// Note that the RDP option byte location can’t be written.
        /// </summary>
        WRITE_MEMORY_COMMAND = 0x31,

        /// <summary>
        /// The command allows the user to erase some or all Flash memory pages. 
        /// Configuration files are not erased. 
        /// Once the timeout occurs, a busy byte is sent if this isn’t yet done.
        /// </summary>
        ERASE_COMMAND = 0x43,

        /// <summary>
        /// With this command, the host can erase some or all Flash memory pages, 
        /// which is not possible with the std erase memory command. 
        /// This command can still be used when the code protection is enabled.
        /// It makes erase operation for each page and the time taken to do erase 
        /// is slightly higher.
        /// Configuration files are not erased.
        /// </summary>
        EXTENDED_ERASE_COMMAND = 0x44,

        /// <summary>
        /// This command enables the write protection for some sectors. 
        /// Once the write protection is enabled for one or more sectors of a device, 
        /// the only way to unprotect the Flash memory is to apply the unprotect command.
        /// </summary>
        WRITE_PROTECT_COMMAND = 0x63,

        /// <summary>
        /// Once this command is launched, the write protection is disabled for 
        /// all Flash memory sectors. System Reset is generated at the end of 
        /// the write protection.
        /// </summary>
        WRITE_UNPROTECT_COMMAND = 0x73,

        /// <summary>
        /// Once this command is launched, the read protection of the Flash memory 
        /// is enabled. System Reset is generated at the end of the write protection.
        /// </summary>
        READOUT_PROTECT_COMMAND = 0x82,

        /// <summary>
        /// Once this command is launched, the read protection of the Flash memory 
        /// is disabled and the chip is unprotected. System Reset is generated 
        /// at the end of the write protection.
        /// </summary>
        READOUT_UNPROTECT_COMMAND = 0x92
    }

    internal static class StmCommandExtensions
    {
        public static byte[] ToCommand(this StmCommand command)
        {
            // Each command is sent as its code followed by the code's complement, which the
            // bootloader checks.
            byte[] result = new byte[2];
            result[0] =  ((byte)command);
            result[1] = (byte) (result[0] ^ 0xFF);
            return result;
        }
    }
}
