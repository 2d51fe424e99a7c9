namespace Evvilio.Views
{
    /// <summary>
    /// An entry of MasterPage's side menu: the page it opens (no page: the music switch; Id 3: exit).
    /// </summary>
    public class MasterPageMenuItem
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public Type TargetType { get; set; }
    }
}
