using System;
using UnityEngine;

namespace Example
{
    /// <summary>Runs the scene for a second, then again with the wall moved out of the way.</summary>
    public static class Program
    {
        public static void Main()
        {
            Scene scene = Scene.Build();
            Host.Run(1f);
            Console.WriteLine("Wall between camera and player:\n" + scene.Report());

            scene.Wall.transform.position += new Vector3(10f, 0f, 0f);
            Host.Run(1f);
            Console.WriteLine("Wall moved out of the way:\n" + scene.Report());
        }
    }
}
