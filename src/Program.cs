/*
 * Runs one scan through Scanner.Scan, prints each controller name and each slave's product and
 * vendor IDs, then waits for Enter before exiting.
 */
using System;

namespace ScannerDemo
{
    internal class Program
    {
        static void Main(string[] args)
        {
            // On a failed scan both arrays come back empty, so the loops below print nothing.
            Scanner.Scan(out var controllerInfos, out var slaveInfos);

            Console.WriteLine("# print ------------------------ ");

            foreach (var controllerInfo in controllerInfos)
            {
                Console.WriteLine("controller name: " + controllerInfo.Name);
            }
            foreach (var slaveInfo in slaveInfos)
            {
                Console.WriteLine($"slaveInfo: {slaveInfo.ProductID},{slaveInfo.VendorID}");
            }
            Console.ReadLine();
        }
    }
}
