using System;
using System.CodeDom;
using System.ComponentModel;
using ConfiguratorTypes.Connections;

namespace Configurator.ModBus
{
    /// <summary>
    /// The Description text is the name of the matching NModbus master method. The numbers in the
    /// comments are the Modbus function codes.
    /// </summary>
    public enum OfCommandName
    {
        [Description("ReadCoils")]
        ReadCoils, //1 - чтение n выходов состояний (Read Coil Status) 
        [Description("ReadInputs")]
        ReadInputs, //2 - чтение n входов состояний (Read Input Status)
        [Description("ReadHoldingRegisters")]
        ReadHoldingRegisters, //3 - чтение n выходных регистров хранения 4х16битных значений (Read Holding Registers)
        [Description("ReadInputRegisters")]
        ReadInputRegisters, //4 - чтение n входных регистров хранения 4х16битных значений (Read Input Registers)
        [Description("WriteSingleRegister")]
        WriteHoldingRegister, //6 - запись выходного регистра хранения (Preset Single Register)
        [Description("WriteMultipleRegisters")]
        WriteHoldingRegisters, //16hex - запись предварительно установленных несколько выходных регистров хранения (Preset Multiple Registers)
        [Description("WriteSingleCoil")]
        WriteCoil, //5 - запись выхода состояния (Force Single Coil)
        [Description("WriteMultipleCoils")]
        WriteCoils, //15hex - запись каждого выходного состояния (Force Multiple Coils)
        /// <summary>
        /// These last two entries have no function code noted. WriteDeviceAdress is the device's
        /// own address change command.
        /// </summary>
        [Description("ReadWriteMultipleRegisters")]
        ReadWriteMultipleRegisters,
        [Description("WriteDeviceAdress")]
        WriteDeviceAdress,


    }
}
