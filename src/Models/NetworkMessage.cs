/*
 * Pairs a network command string with one extra string value.
 */
namespace Evvilio.Models
{
    public class NetworkMessage
    {
        public string Command {  get; set; }
        public string Extra { get; set; }   
    }
}
