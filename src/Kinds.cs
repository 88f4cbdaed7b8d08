using System;

namespace SeeThrough
{
    /// <summary>
    /// What kind of object a fadeable root is. The FadeKinds setting combines them, and a root
    /// fades only when its kind is in it.
    /// </summary>
    [Flags]
    internal enum Kinds
    {
        Pieces = 1,
        Trees = 2,
        Bushes = 4,
        Rocks = 8,
        Other = 16,
    }
}
