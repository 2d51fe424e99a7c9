/*
 * Describes one entry in a friend list, with its image both as a stored string and as a loaded
 * ImageSource.
 */
namespace SyneDex.Entities
{
    public class Friend
    {
        public string FriendID { get; set; }
        public string UserName { get; set; }
        public string Image { get; set; }
        public ImageSource ImageSource { get; set; }
        public int Type { get; set; }

        /// <summary>
        /// True only when Type is 0; every other value gives false.
        /// </summary>
        public bool IsRequest
        {
            get
            {
                if (Type == 0)
                    return true;
                else
                    return false;
            }
        }
    }
}
