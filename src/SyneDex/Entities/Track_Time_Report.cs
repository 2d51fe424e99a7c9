/*
 * Holds one report against a track time, with track and user ids, a numeric Type and a free-text
 * Description.
 */
namespace SyneDex.Entities
{
    public class Track_Time_Report
    {
        public int ID { get; set; }
        public string TRACKID { get; set; }
        public string USERID { get; set; }
        public int Type { get; set; }
        public string Description { get; set; }
    }
}
