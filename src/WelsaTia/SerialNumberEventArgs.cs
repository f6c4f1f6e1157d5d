// The argument of the NewCardSerialNumber event that both MiteTia_Mifare copies raise (WebSSOLib and
// PelveVik), carrying the serial read from the card. In the global namespace so that both copies see the one class.
using System;

public class SerialNumberEventArgs : EventArgs
{
    public SerialNumberEventArgs(string serialNumber)
    {
        SerialNumber = serialNumber;
    }

    public string SerialNumber { get; }
}
