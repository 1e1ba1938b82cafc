// Stand-in for the Rewired input library: players hold button and axis values that are set on them; no devices.
using System.Collections.Generic;

namespace Rewired
{
    public class Player
    {
        public int id;
        public string name;
        public readonly Dictionary<int, bool> buttons = new Dictionary<int, bool>();
        public readonly Dictionary<int, bool> previousButtons = new Dictionary<int, bool>();
        public readonly Dictionary<int, float> axes = new Dictionary<int, float>();

        public Player(int id = 0, string name = "Player0")
        {
            this.id = id;
            this.name = name;
        }

        public void SetButton(int actionId, bool down)
        {
            previousButtons[actionId] = GetButton(actionId);
            buttons[actionId] = down;
        }

        public void SetAxis(int actionId, float value) => axes[actionId] = value;
        public bool GetButton(int actionId) => buttons.TryGetValue(actionId, out var v) && v;
        public bool GetButtonDown(int actionId) => GetButton(actionId) && !(previousButtons.TryGetValue(actionId, out var v) && v);
        public bool GetButtonUp(int actionId) => !GetButton(actionId) && previousButtons.TryGetValue(actionId, out var v) && v;
        public float GetAxis(int actionId) => axes.TryGetValue(actionId, out var v) ? v : 0f;
        public float GetAxisRaw(int actionId) => GetAxis(actionId);
    }

    public static class ReInput
    {
        public static bool isReady = true;

        public static class players
        {
            public static readonly List<Player> Players = new List<Player> { new Player() };
            public static int playerCount => Players.Count;
            public static Player GetPlayer(int playerId) => playerId >= 0 && playerId < Players.Count ? Players[playerId] : null;
        }
    }
}
