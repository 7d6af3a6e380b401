using System;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace P09
{
    /// <summary>
    ///     A tester class for problem 9 that tests min, max, and normalise.
    /// </summary>
    class P09Test
    {
        [DllImport(dllName: "p09.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int min(int[] array, int length);

        [DllImport(dllName: "p09.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int max(int[] array, int length);

        [DllImport(dllName: "p09.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern void normalise(int[] array, int length, int minFactor, int maxFactor);

        /// <summary>
        /// Internal minimun algorithm to check array integer array.
        /// </summary>
        /// <param name="array">An integer array to find min in</param>
        /// <param name="length">Length of the integer array</param>
        /// <returns>minimum integer</returns>
        public static int min_internal(int[] array, int length)
        {
            // Sorts a copy so the caller's array keeps its order. Length is ignored and the whole
            // array is sorted. An empty array throws IndexOutOfRangeException at sort[0].
            var sort = (int[])array.Clone();
            Array.Sort(sort);

            return sort[0];
        }

        /// <summary>
        /// Internal maximum algorithm to check array integer array.
        /// </summary>
        /// <param name="array">An integer array to find max in</param>
        /// <param name="length">Length of the integer array</param>
        /// <returns>maximum integer</returns>
        public static int max_internal(int[] array, int length)
        {
            var sort = (int[])array.Clone();
            Array.Sort(sort);
            // After reversing the ascending sort, sort[0] holds the largest element.
            Array.Reverse(sort);

            return sort[0];
        }

        /// <summary>
        /// Internal normalise algroithm to check algorithm integer array based on min max range.
        /// Non-clamping version.
        /// </summary>
        /// <param name="array">An integer array to normalise</param>
        /// <param name="length">Length of the integer array</param>
        /// <param name="minFactor">Minimum value of normalising range</param> 
        /// <param name="maxFactor">Maximum value of normalising range</param> 
        public static void normalise_internal(int[] array, int length, int minFactor, int maxFactor)
        {
            var cmin = min_internal(array, length);
            var cmax = max_internal(array, length);
            for (var i = 0; i < length; i++)
            {
                // Integer arithmetic: the multiply happens before the divide, so the result
                // truncates toward zero. Example with min 10, max 60 and range 0..100: 35 gives
                // (25 * 100) / 50 + 0 = 50. If every element is equal, cmax - cmin is 0 and the
                // division throws DivideByZeroException.
                array[i] = (array[i] - cmin) * (maxFactor - minFactor) / (cmax - cmin) + minFactor;
            }
        }

        /// <summary>
        /// Run a thread with timeout.
        /// </summary>
        /// <param name="threadStart">Callback function</param>
        /// <param name="timeout">Timeout</param>
        /// <param name="value">Value to pass to callback function</param>
        /// <returns>Successful finish status.</returns>
        static bool RunWithTimeout(ParameterizedThreadStart threadStart, TimeSpan timeout, object value)
        {
            // A background thread, so on .NET Framework one still stuck in native code does not
            // keep the process alive after Main ends.
            var thread = new Thread(threadStart) { IsBackground = true };
            thread.Start(value);
            // Join waits at most timeout. Returning false means the thread is still running, for
            // example stuck in native code.
            var completed = thread.Join(timeout);

            if (!completed)
            {
                Console.WriteLine("Abort!");
                try
                {
                    thread.DisableComObjectEagerCleanup();
                }
                catch (PlatformNotSupportedException)
                {
                    // Mono does not support it; the abort below still applies.
                }
                // Thread.Abort is supported on .NET Framework. If the thread is inside a native
                // call, the abort only takes effect once control returns to managed code.
                thread.Abort();
            }

            return completed;
        }

        static int score = 0;

        static Random random = new Random();

        static bool auto = false;

        /// <summary>
        /// Test min function given a set of input.
        /// </summary>
        /// <param name="param">Tuple of 2 { integer array, length of array }</param>
        [HandleProcessCorruptedStateExceptions]
        static void test_min(object param)
        {
            // The unboxing cast must match the exact tuple type (int[], int) that Main builds,
            // otherwise it throws InvalidCastException.
            var (input, length) = ((int[], int))param;
            int[] inputCloned = (int[])input.Clone();
            string inputStr = string.Join(", ", input.Select(x => x.ToString()).ToArray());

            try
            {
                // The native call runs before the reference. If it throws, nothing is printed and
                // score is unchanged.
                var val = min(input, length);
                var ref_val = min_internal(inputCloned, length);
                var statement = $"min([{inputStr}], {length})";
                Console.WriteLine($"{statement,-30}\tDLL: {val,-10}\tExpected: {ref_val,-10}\tSame: {val == ref_val}");
                // score is a shared static. In auto mode each test runs on its own thread, but the
                // threads run one after another because RunWithTimeout joins each one before
                // starting the next.
                score += val == ref_val ? 1 : 0;
            }
            catch (Exception e)
            {
                // In auto mode the test thread just ends on any exception: rethrown, it would be
                // unhandled on the thread and end the whole process. Its output and score
                // increment are lost for that case.
                if (auto)
                {
                    return;
                }
                Console.WriteLine("ERROR: {0}", e);
                // AccessViolationException only reaches this catch because of the
                // HandleProcessCorruptedStateExceptions attribute. Without it, the runtime would
                // tear down the process instead.
                if (e is AccessViolationException || e is BadImageFormatException || e is DllNotFoundException)
                {
                    Console.WriteLine(e.Message);
                }
                else
                {
                    Console.WriteLine(e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Test max function given a set of input.
        /// </summary>
        /// <param name="param">Tuple of 2 { integer array, length of array }</param>
        [HandleProcessCorruptedStateExceptions]
        static void test_max(object param)
        {
            var (input, length) = ((int[], int))param;
            int[] inputCloned = (int[])input.Clone();
            string inputStr = string.Join(", ", input.Select(x => x.ToString()).ToArray());

            try
            {
                var val = max(input, length);
                var ref_val = max_internal(inputCloned, length);
                var statement = $"max([{inputStr}], {length})";
                Console.WriteLine($"{statement,-30}\tDLL: {val,-10}\tExpected: {ref_val,-10}\tSame: {val == ref_val}");
                score += val == ref_val ? 1 : 0;
            }
            catch (Exception e)
            {
                if (auto)
                {
                    return;
                }
                Console.WriteLine("ERROR: {0}", e);
                if (e is AccessViolationException || e is BadImageFormatException || e is DllNotFoundException)
                {
                    Console.WriteLine(e.Message);
                }
                else
                {
                    Console.WriteLine(e.Message);
                    throw;
                }
            }
        }
        
        /// <summary>
        /// Test normalise function given a set of input.
        /// </summary>
        /// <param name="param">Tuple of 4 { integer array, length of array, minFactor, maxFactor }</param>
        [HandleProcessCorruptedStateExceptions]
        static void test_normalise(object param)
        {
            var (input, length, minFactor, maxFactor) = ((int[], int, int, int))param;
            int[] refClone = (int[])input.Clone();
            string inputStr = string.Join(", ", input.Select(x => x.ToString()).ToArray());

            try
            {
                // The native function writes into input in place. That is why inputStr was
                // captured beforehand and dll_res is read from input afterwards.
                normalise(input, length, minFactor, maxFactor);
                string dll_res = string.Join(", ", input.Select(x => x.ToString()).ToArray());

                // The reference runs on refClone, which was copied before the native call, so it
                // sees the original values.
                normalise_internal(refClone, length, minFactor, maxFactor);
                string ref_res = string.Join(", ", refClone.Select(x => x.ToString()).ToArray());

                var statement = $"normalise([{inputStr}], {length}, {minFactor}, {maxFactor})";
                Console.WriteLine($"{statement,-30}\tDLL: [{dll_res,-10}]\tExpected: [{ref_res,-10}]\tSame: {dll_res.Equals(ref_res)}");
                // The two arrays are compared through their joined strings, so a match needs every
                // element equal and in the same order.
                score += dll_res == ref_res ? 1 : 0;
            }
            catch (Exception e)
            {
                if (auto)
                {
                    return;
                }
                Console.WriteLine("ERROR: {0}", e);
                if (e is AccessViolationException || e is BadImageFormatException || e is DllNotFoundException)
                {
                    Console.WriteLine(e.Message);
                }
                else
                {
                    Console.WriteLine(e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Generate array of random integer
        /// </summary>
        /// <param name="size">Size of an array</param>
        /// <param name="min">The minimum value</param>
        /// <param name="max">The maximum value</param>
        /// <returns>An array of integer</returns>
        static int[] GetRandomArray(int size, int min, int max)
        {
            // Random.Next excludes maxValue, so values fall in 0..254 when called with 0 and 255.
            return Enumerable.Repeat(0, size).Select(i => random.Next(minValue: min, maxValue: max)).ToArray();
        }

        /// <summary>
        /// Main driver. 
        /// Auto: P09Tester auto: Automatic marking
        /// </summary>
        /// <param name="args">Arguments prompt</param>
        static void Main(string[] args)
        {
            var testCases = Enumerable.Repeat(0, 10).Select(
                i =>
                {
                    // Array sizes are 4 to 10 inclusive, because maxValue is exclusive. The same
                    // 10 arrays are reused for min, max and normalise.
                    var array = GetRandomArray(random.Next(minValue: 4, maxValue: 11), 0, 255);
                    return (array, array.Length);
                }
            ).ToArray();

            if (args.Length == 1 && args[0].Equals("auto"))
            {
                auto = true;
                Console.WriteLine("Auto marking");

                var executed = true;
                try
                {
                    // Resolves every DllImport up front, so a missing dll or missing entry point
                    // fails here before any test thread starts.
                    Marshal.PrelinkAll(typeof(P09Test));

                    foreach (var testCase in testCases)
                    {
                        // executed becomes false if any single test times out. Tests that finish
                        // still add to the score.
                        executed &= RunWithTimeout(test_max, TimeSpan.FromMilliseconds(2000), testCase);
                    }

                    foreach (var testCase in testCases)
                    {
                        executed &= RunWithTimeout(test_min, TimeSpan.FromMilliseconds(2000), testCase);
                    }

                    foreach (var testCase in testCases)
                    {
                        var (input, length) = testCase;
                        // The normalise range is fixed at 0..100 in both modes.
                        var newTestCase = (input, length, 0, 100);
                        // Normalise mutates the input array in place. That is safe here only
                        // because it runs after the max and min loops have finished.
                        executed &= RunWithTimeout(test_normalise, TimeSpan.FromMilliseconds(2000), newTestCase);
                    }

                    if (!executed)
                    {
                        Console.WriteLine("Something broke");
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    throw;
                }
                
                // The mark is the count of matching results, out of a maximum of 30.
                Console.WriteLine("MARK<{0}>", score);
                Console.ReadLine();
            }
            else
            {
                try
                {
                    foreach (var testCase in testCases)
                    {
                        test_min(testCase);
                        test_max(testCase);

                        var (input, length) = testCase;
                        var newTestCase = (input, length, 0, 100);
                        // Runs directly on the main thread with no timeout, so a hanging native
                        // function blocks the whole run.
                        test_normalise(newTestCase);
                    }
                }
                catch (AccessViolationException e)
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine("Ensure that functions have the correct entry/exit code.");
                    Console.WriteLine("Ensure that functions have the correct return with return value.");

                    // Only access-violation and dll-not-found exceptions are handled here. Any
                    // other exception ends the program.
                    Environment.ExitCode = -1;
                }
                catch (DllNotFoundException e)
                {
                    Console.WriteLine(e.Message);
                    Console.WriteLine("Ensure that the dll is in the same folder as this executable.");
                    Environment.ExitCode = -1;
                }
                Console.WriteLine("Press enter to close...");
                Console.ReadLine();
            }
        }
    }
}
