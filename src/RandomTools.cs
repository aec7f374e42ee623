using System;
using System.Collections.Generic;
using System.Threading;

namespace Gartetix.GartetixX.Tools
{
    /// <remarks>Generating good random numbers or shuffling lists is tricky business.  Instancing 
    ///  Random() on the fly is easy, but gives the wrong answer.  Make something universal that works everywhere you want it and use it.
    /// </remarks>
    public static class RandomTools
    {
        /// <summary>
        /// Incremented for each thread's Random, so threads created in the same tick still get
        /// different seeds.
        /// </summary>
        static int seed;

        /// <summary>
        /// Use one thread save random-object for the entire time
        /// This makes sure, that you don't will get the same
        /// random number multiple times
        /// </summary>
        static ThreadLocal<Random> threadLocal = new ThreadLocal<Random>(() =>
            new Random(Interlocked.Increment(ref seed)));


        /// <summary>
        /// Initialize the seed with the current tick count
        /// </summary>
        static RandomTools()
        {
            // Runs before any thread can read Instance, so the first seed is the tick count plus
            // one.
            seed = Environment.TickCount;
        }

        /// <summary>
        /// Get the randoom-obect the entire time
        /// </summary>
        public static Random Instance { get { return threadLocal.Value; } }

        /// <summary>
        /// Shuffle list of values <seealso cref="http://codereview.stackexchange.com/a/61646"/>
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        public static void Shuffle<T>(this IList<T> list)
        {
            // Fisher–Yates shuffle in place: from the end, each slot is swapped with a random slot
            // at or before it. Lists of 0 or 1 items stay unchanged.
            int n = list.Count;
            while (n > 1)
            {
                n--;
                int k = RandomTools.Instance.Next(n + 1);
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }
    }
}
