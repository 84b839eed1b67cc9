namespace TubeForms
{
    public enum I2COperationType
    {
        e_Write,
        e_Read
    }

    /// <summary>
    /// How the register address is sent: none (the device takes the data as it is), one short
    /// word, or one word.
    /// </summary>
    public enum RegisterAdressType
    {
        e_byte,
        e_shortWordRegister,
        e_wordRegister
    }

    /// <summary>
    /// One transfer over the serial bus; a read returns the value in readWriteData. The result is
    /// the bus's return code, 0 on success.
    /// </summary>
    public delegate int I2COperation(I2COperationType operationType, RegisterAdressType registerAdressType, bool WriteDontWait, byte slaveDeviceAdress, int slaveRegisterAdress, bool disableRewrite, ref ushort readWriteData);
}
