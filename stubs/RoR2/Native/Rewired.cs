// Stand-in for the Rewired input library: a player has an id and a name; no devices, buttons or axes.
namespace Rewired
{
    public class Player
    {
        public int id;
        public string name;

        public Player(int id = 0, string name = "Player0")
        {
            this.id = id;
            this.name = name;
        }
    }
}
