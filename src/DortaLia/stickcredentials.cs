namespace DortaLia.stickcredentials
{
    // The token records; their JSON (field names, enum numbers) is the token file and AD format.
    internal enum Token_Type
    {
        USBStick = 0,
        SmartCardSerial = 1
    }

    // One user of a card or USB stick token, keyed by domain\user in the token's dictionary.
    internal struct StickUser
    {
        public string Token;
        public Token_Type TokenType;
        public string Domainname;
        public string Username;
        public string Action;
        public string Comment;
        public string BluetoothFactor;
        public string BluetoothTrigger;
    }

    internal struct CardSerialAndPIN
    {
        public string Serial;
        public string PIN;
    }

    // The AD soft token of one user: the credentials and the cards (with their PINs) that may log them on.
    internal struct ADCredentials
    {
        public string Username;
        public string Password;
        public string Domainname;
        public string Comment;
        public string Action;
        public CardSerialAndPIN[] AllowedSerials;
    }
}
