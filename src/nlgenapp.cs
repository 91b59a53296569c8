/*
 * Entry point that passes the command-line arguments to nlgen to generate namelist files.
 */
using System;

namespace nlgen
{
    class nlgenapp
    {
        static void Main(String[] args)
        {
            nlgen nlgen = new nlgen();
            nlgen.GenerateNamelistFiles(args);
        }
    }
}
