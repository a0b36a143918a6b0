namespace GPrint
{
    /// <summary>
    /// The print program's colour settings that buildNewXPSFile reads; the caller sets them.
    /// </summary>
    public static class Module1
    {
        public static bool isautocolor;
        public static bool isColor;
    }
}
