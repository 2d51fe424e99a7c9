/*
 * Describes one time a user set on a track, with dorsal, colour, video, speed and report count,
 * plus display data such as position and friend flag.
 */
using Evvilio.Utils;

namespace SyneDex.Entities
{
    public class Track_Time
    {
        public int ID { get; set; }
        public string TRACKID { get; set; }
        public string USERID { get; set; }
        public int Dorsal { get; set; }
        public string Color { get; set; }
        public string Description { get; set; }
        public string Video { get; set; }
        public double Time { get; set; }
        public string TrackBT { get; set; }
        /// <summary>
        /// Computed again from Time on every read, in the same way as Track_Ranking.
        /// </summary>
        public DateTime TimeFormatted
        {
            get
            {
                return DateUtils.DateFromDouble(Time);
            }
        }

        public double Speed { get; set; }
        public int HasReports { get; set; }
        public string User { get; set; }
        public string UserImage { get; set; }
        public ImageSource UserImageSource { get; set; }

        public int Position { get; set; }

        public bool IsFriend { get; set; }

    }
}
