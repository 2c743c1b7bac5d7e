/*
 * Plugin contract giving a title and a UI control, plus a click-handler delegate.
 */
namespace ExcelMediaImporter.Common.Plugin
{
    public interface IPlugin
    {
        string Title { get; }

        PluginControl GetUserInterface();
    }

    public delegate void PluginCtaClickHandler(object sender, PluginEventArgs args);
}
