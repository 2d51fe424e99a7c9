namespace Evvilio.Models
{
    /// <summary>
    /// One slot of the track's pairing memory: the slot id ("01".."0N") and the car and controller
    /// ids linked in it, as the PARE dump reports them.
    /// </summary>
    public class SyncTable
    {
        public string SyncID { get; set; }
        public string ControllerID { get; set; }
        public string CarID { get; set; }
    }
}
