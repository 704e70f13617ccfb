/*
 * Plug-in class that exposes its single instance through Instance.
 */
using Rhino.PlugIns;

namespace srf
{
    public class Plugin : PlugIn
    {
        public Plugin()
        {
            Instance = this;
        }

        public static Plugin Instance { get; private set; }
    }
}
