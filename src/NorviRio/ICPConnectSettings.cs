namespace NorviRio
{
    /// <summary>
    /// The connection values CpNetService reads when it connects and checks the licence.
    /// </summary>
    public interface ICPConnectSettings
    {
        string ServerAddress { get; }
        int ServerPort { get; }
        string DatabaseName { get; }
        string Username { get; }
        string Password { get; }
        string AppName { get; }
    }
}
