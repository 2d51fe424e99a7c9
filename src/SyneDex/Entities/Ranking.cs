/*
 * Defines three ranking rows: a named time with points, a friend's points, and a user's global
 * points.
 */
using Evvilio.Utils;

namespace SyneDex.Entities
{
    public class Track_Ranking
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public double Time { get; set; }
        /// <summary>
        /// Computed again from Time on every read, so it follows any change to Time.
        /// </summary>
        public DateTime TimeFormatted
        {
            get
            {
                return DateUtils.DateFromDouble(Time);
            }
        }
        public Decimal Points { get; set; }
    }

    public class Friend_Comparative
    {
        public string User_ID { get; set; }
        public string User_Name { get; set; }

        public Decimal Points { get; set; }


    }

    public class Global_Ranking
    {
        public Evvilio.Models.User User { get; set; }

        public Decimal Points { get; set; }
    }
}
