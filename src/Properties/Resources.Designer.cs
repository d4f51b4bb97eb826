namespace CyvaNex.Properties
{
    /// <summary>
    /// Typed access to Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly System.Resources.ResourceManager resourceMan =
            new System.Resources.ResourceManager("CyvaNex.Properties.Resources", typeof(Resources).Assembly);

        internal static System.Drawing.Bitmap ZALDENEX_Logo => (System.Drawing.Bitmap)resourceMan.GetObject("ZALDENEX_Logo");
    }
}
