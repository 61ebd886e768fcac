namespace Router.Models
{
    /// <summary>
    /// The manual settings kept aside while a session started from a link runs.
    /// </summary>
    public class TemporarySettings
    {
        public string IP { get; set; }
        public string Port { get; set; }
        public bool IsConnectedToWebserver { get; set; }
    }
}
