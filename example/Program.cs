using System;
using System.Threading.Tasks;
using Blocks;
using UnityEngine;

namespace Example
{
    // Plays the host's part: the scene as a Unity scene would hold it, then the player loop.
    public static class Program
    {
        public static void Main()
        {
            new GameObject("Canvas").AddComponent<Canvas>();
            new GameObject("GameManager").AddComponent<GameManager>();
            new GameObject("GameEntry").AddComponent<GameEntry>();

            var input = Task.Run(Console.ReadLine);
            PlayerLoop.Run(() => input.IsCompleted);
        }
    }
}
