/*
 * Groups title, content and image URL strings into one item.
 */
namespace Evvilio.Models
{
    public class OnBoardingModel
    {
        public string Title { get; set; }
        public string Content { get; set; }
        public string ImageUrl { get; set; }
    }
}
