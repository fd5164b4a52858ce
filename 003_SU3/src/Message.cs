namespace SU3
{
    /// <summary>
    /// One request, reply or progress report between the installer UI and the engine: the
    /// message id, its payload (JSON text, or raw text for the language reply) and its status.
    /// </summary>
    public class Message
    {
        public IPCMessage id { get; set; }

        public string content { get; set; }

        public IPCStatus status { get; set; }
    }
}
