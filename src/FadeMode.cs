namespace SeeThrough
{
    /// <summary>
    /// How a renderer is faded. A style the materials cannot support falls back to the next one:
    /// Dither to Transparent, Transparent to Hide.
    /// </summary>
    internal enum FadeMode
    {
        Dither,
        Transparent,
        Hide,
    }
}
