/*
 * A lazily created single instance that maps an integer id onto a fixed cycle of eight colors.
 */
using System.Collections.Generic;
using System.Drawing;

namespace ImageUI.Strategies
{
    public class AlternatingColors
    {
        private static AlternatingColors instance;

        public static AlternatingColors Instance
        {
            get
            {
                if(instance==null)
                {
                    instance=new AlternatingColors();
                }
                return instance;
            }
        }

        public Color ColorFromId(int number)
        {
            // The id wraps modulo the list size: id 9 gives 9 % 8 = 1, which is Gold, and id 8
            // starts over at Tomato.
            int index=number % colors.Count;
            return colors[index];
        }

        List<Color> colors =new List<Color>
        {
            Color.Tomato,
            Color.Gold,
            Color.Turquoise,
            Color.GreenYellow,
            Color.Chocolate,
            Color.LightPink,
            Color.LightBlue,
            Color.Orchid
        };
    }
}
