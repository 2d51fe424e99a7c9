/*
 * Describes a track with its image, sections, description, difficulty level and length, plus flags
 * for selection and custom tracks.
 */
using System.ComponentModel;

namespace SyneDex.Entities
{
    public class Track
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Image { get; set; }
        public ImageSource ImageSource { get; set; }
        public string Sections { get; set; }
        public string Description { get; set; }
        public int Level { get; set; }
        /// <summary>
        /// Levels 1 to 4 map to their own labels; 0, 5 or any other value falls back to the label
        /// for 1, so an unset Level reads as the lowest tier.
        /// </summary>
        public string LevelString {
            get
            {
                switch (Level)
                {
                    case 1:
                        return "Amateur";
                    case 2:
                        return "Intermedio";
                    case 3:
                        return "Avanzado";
                    case 4:
                        return "Experto";
                    default:
                        return "Amateur";
                }
            }
        }
        public double Lenght { get; set; }
        public bool Selected { get; set; }
        public bool IsCustom { get; set; }
    }
}
