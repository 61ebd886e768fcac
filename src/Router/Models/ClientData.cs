namespace Router.Models
{
    /// <summary>
    /// One row of the active clients grid.
    /// </summary>
    public class ClientData
    {
        public int ID { get; set; }
        public string ClientName { get; set; }
        public string Status { get; set; }
        public string BandWidthReceived { get; set; }
        public string BandWidthSend { get; set; }
        public string TotalBytesTransferred { get; set; }
    }
}
