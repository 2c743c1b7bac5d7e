namespace ExcelMediaImporter.Common.Plugin
{
    /// <summary>
    /// The control a plug-in shows in the tool.
    /// </summary>
    public class PluginControl : System.Windows.Forms.UserControl
    {
    }

    public class PluginEventArgs : System.EventArgs
    {
    }
}
