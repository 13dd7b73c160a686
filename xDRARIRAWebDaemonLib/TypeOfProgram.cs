namespace xDRARIRAWebDaemonLib
{
    /// <summary>The host programs whose folders the daemon serves.</summary>
    public enum TypeOfProgram
    {
        AssetDesk,
        SecurityDesk
    }

    /// <summary>The WebDaemonType setting: a Sender sends events and gets settings, a Receiver the reverse.</summary>
    public enum TypeOfWebDaemon
    {
        Sender = 0,
        Receiver = 1
    }
}
