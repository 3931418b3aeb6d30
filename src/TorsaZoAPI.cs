/*
 * Public entry point that lets other code open the configuration panel.
 */
namespace TorsaZo
{
    public static class TorsaZoAPI
    {
        public static void OpenConfigPanel()
        {
            ConfigPanelOpener.Open();
        }
    }
}
