/*
 * Shuffles an array in place by swapping each position, from the end down, with a randomly chosen
 * position at or below it.
 */
namespace Shared.Utility;
using System;

public static class Randomizer
{
    public static void Randomize<T>(T[] items)
    {
        var r = new Random();

        int n = items.Length;
        while (n > 1)
        {
            n--;
            // k falls between 0 and n inclusive, so an element can stay where it is.
            int k = r.Next(n + 1);

            T tmp = items[k];
            items[k] = items[n];
            items[n] = tmp;
        }
    }
}
