/*
 * Carries the nine backup sections without ID or USERID, and its property names match Backup's one
 * to one.
 */
namespace SyneDex.Entities
{
    public class BackupViewModel
    {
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
