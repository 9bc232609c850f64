/*
 * Holds a fixed list of two driver file names and checks whether the last of them is present in
 * the drivers folder under the system directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Shared
{
    public static class DriverTools
    {
        public static readonly List<string> DriversNamesList = new List<string>
                                                                   {
                                                                       @"prirenorwfpdrv.sys",
                                                                       @"prirenortdidrv.sys",
                                                                   };

        /// <summary>
        /// Uses Last(), so only the second entry of DriversNamesList is checked. Reordering or
        /// appending to the list changes which file this tests.
        /// </summary>
        public static bool IsTdiDriverExists()
        {
            return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                                            @"drivers",
                                            DriversNamesList.Last()));
        }
    }
}
