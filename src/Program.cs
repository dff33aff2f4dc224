/*
 * Runs the generator from the command line. With no arguments it prints the tool's name and
 * version, a usage line and the numbered network names, then exits with 0. Otherwise it builds an
 * ESIMaker, loads the optional third argument as a template, sets the device index and output
 * file, prints progress and the result of CollectESIData, and closes the device. Any exception
 * prints its message and returns 1.
 */
using System;

namespace ESIGenerator
{
    /// <summary>
    /// Command-line start: without arguments it lists the network interfaces, with them it reads
    /// the slave on the numbered interface and writes its ESI file.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("{0} {1}", ESIMaker.Name, ESIMaker.Version);
                Console.WriteLine("Usage: ESIGenerator <interface number> <output file> [<template ESI file>]");
                var names = ESIMaker.GetNetworkNames();
                // The number printed beside each name is the value the first argument must give
                // later.
                for (int i = 0; i < names.Count; i++)
                {
                    Console.WriteLine("{0}: {1}", i, names[i]);
                }
                return 0;
            }
            try
            {
                ESIMaker maker = new ESIMaker();
                if (args.Length > 2)
                {
                    maker.loadEsiFile(args[2], false);
                }
                maker.DeviceIndex = int.Parse(args[0]);
                maker.FileName = args[1];
                maker.OnProgressUpdate += (value, status) => Console.WriteLine("{0}% {1}", value, status);
                Console.WriteLine(maker.CollectESIData(false));
                maker.CloseDevice();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
