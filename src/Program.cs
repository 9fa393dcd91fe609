/*
 * Uses the built-in defaults when no arguments are given, otherwise parsed switches, and prints
 * its message only after resequencing finishes without throwing.
 */
using System;

namespace resequence_pgsql;

internal class Program
{
    static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            using var helper = new PGHelper();
            helper.ResequenceTables();
        }
        else
        {
            ArgSimple simple = ArgHelper.GetArgs(args);

            using var helper = new PGHelper(simple.ip, simple.un, simple.pwd, simple.lip, simple.port, simple.db);
            helper.ResequenceTables();
        }

        Console.WriteLine("Re-sequencing Ids in database.");
    }
}
