/*
 * Initializes the SDK from the first argument, then calls Invoke for each following method and
 * bizContent pair, printing every result, and finally calls Destroy.
 */
using System;
using CymeTor;

namespace CymeTor.Examples
{
    /// <summary>
    /// 用法：InvokeExample "uid=T001&network_timeout=5000" [method bizContent]...
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine(SdkCSharp.Init(args[0], "1.0"));
            // An odd trailing argument with no bizContent after it is skipped, because the loop
            // needs both i and i+1.
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                Console.WriteLine(args[i] + ": " + SdkCSharp.Invoke(args[i], args[i + 1], null));
            }
            Console.WriteLine(SdkCSharp.Destroy());
        }
    }
}
