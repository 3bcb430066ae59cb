/*
 * Reads the embedded resource icon through one shared ResourceManager on every access and casts it
 * to Icon.
 */
using System.Drawing;
using System.Resources;

namespace CSPServer.Properties
{
    internal class Resources
    {
        private static ResourceManager resourceManager = new ResourceManager("CSPServer.Properties.Resources", typeof(Resources).Assembly);

        internal static Icon icon
        {
            get { return (Icon)resourceManager.GetObject("icon"); }
        }
    }
}
