// Stand-in for the Jotunn mod: only what OblaLin reaches.
using BepInEx;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "1.0.0")]
    public class Main : BaseUnityPlugin
    {
    }
}

namespace Jotunn.Managers
{
    // Its button checks also look up the gamepad button "Joy!" + name.
    public class InputManager
    {
        public bool ZInput_GetButtonDown(string name)
        {
            return Pressed("Joy!" + name);
        }

        public bool ZInput_GetButton(string name)
        {
            return Pressed("Joy!" + name);
        }

        public bool ZInput_GetButtonUp(string name)
        {
            return Pressed("Joy!" + name);
        }

        // No input device here: no button is ever pressed.
        private static bool Pressed(string button)
        {
            return false;
        }
    }
}
