namespace DalriMex.Plugin.TwoFactorAuth.Properties
{
    /// <summary>The plugin's images, read from its embedded resources.</summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("DalriMex.Plugin.TwoFactorAuth.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap arrow_left_3 => (global::System.Drawing.Bitmap)ResourceManager.GetObject("arrow_left_3");

        internal static global::System.Drawing.Bitmap arrow_right_3 => (global::System.Drawing.Bitmap)ResourceManager.GetObject("arrow_right_3");
    }
}
