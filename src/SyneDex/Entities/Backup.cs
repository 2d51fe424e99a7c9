/*
 * Holds one stored backup with an integer ID, the owning USERID and nine nullable string sections;
 * BackupViewModel carries the same sections without the two keys.
 */
namespace SyneDex.Entities
{
    public class Backup
    {
        public int ID { get; set; }
        public string? USERID { get; set; }
        public string? garage { get; set; }
        public string? drivers { get; set; }
        public string? circuits { get; set; }
        public string? phantom { get; set; }
        public string? controller { get; set; }
        public string? time { get; set; }
        public string? config { get; set; }
        public string? raceResult { get; set; }
        public string? widgets { get; set; }
    }
}
