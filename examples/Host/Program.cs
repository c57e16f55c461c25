/*
 * Reads the command line as a list of steps and plays them in order against one World, after
 * printing its game folder. A leading --game DIR pair is taken off first. If no steps are left, a
 * default run of menu, flight, map, frames and tracking steps is used. Any exception stops the
 * run, prints to standard error and returns exit code 1: an unknown step, a missing or malformed
 * argument, or a failure inside World.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RVA.Host
{
    /// <summary>
    /// dotnet run --project examples/Host -- [--game DIR] [STEP ...]
    /// Steps: menu N, flight N, tracking N, frames N, map on|off, soi BODY, keys K[+K...],
    /// click TEXT, slide LABEL VALUE, window.
    /// </summary>
    public static class Program
    {
        static readonly HashSet<string> StepNames = new HashSet<string>
            { "menu", "flight", "tracking", "frames", "map", "soi", "keys", "click", "slide", "window" };

        public static int Main(string[] args)
        {
            var list = new List<string>(args);
            string game = null;
            if (list.Count >= 2 && list[0] == "--game")
            {
                game = list[1];
                list.RemoveRange(0, 2);
            }
            if (list.Count == 0) list.AddRange("menu 60 flight 300 map on frames 60 map off tracking 60".Split(' '));

            try
            {
                var world = new World(game);
                Console.WriteLine("Game folder: " + world.GameDir);
                for (int i = 0; i < list.Count; i++)
                {
                    string step = list[i];
                    switch (step)
                    {
                        // Each step reads its argument with ++i, so the loop's own i++ then moves
                        // past it. A step given last without its argument throws
                        // ArgumentOutOfRangeException and exits with 1.
                        case "menu": world.Menu(Count(list, ++i)); break;
                        case "flight": world.Flight(Count(list, ++i)); break;
                        case "tracking": world.Tracking(Count(list, ++i)); break;
                        case "frames": world.Frames(Count(list, ++i)); break;
                        case "map": world.Map(list[++i] == "on"); break;
                        case "soi": world.Soi(list[++i]); break;
                        case "keys": world.Keys(list[++i]); break;
                        case "window": Console.WriteLine(world.Window()); break;
                        case "click": world.Click(Words(list, ref i, 0)); break;
                        case "slide":
                            string label = Words(list, ref i, 1);
                            world.Slide(label, float.Parse(list[++i], CultureInfo.InvariantCulture));
                            break;
                        default: throw new ArgumentException("unknown step '" + step + "'");
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("host: " + e.Message);
                return 1;
            }
        }

        static int Count(List<string> list, int i) { return int.Parse(list[i], CultureInfo.InvariantCulture); }

        /// <summary>The words after a step up to the next step name, leaving the last 'keep' of them.</summary>
        static string Words(List<string> list, ref int i, int keep)
        {
            // For 'slide Max speed 20 menu 5' with i = 0, end stops at 'menu' (4), and keep 1
            // moves it to 3. The text is 'Max speed', and i becomes 2, so Main's ++i reads '20'. A
            // word that is itself a step name always ends the text.
            int end = i + 1;
            while (end < list.Count && !StepNames.Contains(list[end])) end++;
            end -= keep;
            string text = string.Join(" ", list.GetRange(i + 1, end - i - 1));
            i = end - 1;
            return text;
        }
    }
}
