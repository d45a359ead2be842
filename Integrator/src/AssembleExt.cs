/*
 * Returns the build time stamped in the assembly file's PE header, converted from UTC to the given
 * zone or, when none is given, to the local one.
 */
using System;
using System.IO;
using System.Reflection;

namespace Integrator
{
    public static class AssembleExt
    {
        public static DateTime GetLinkerTime(this Assembly assembly, TimeZoneInfo target = null)
        {
            var filePath = assembly.Location;
            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;

            var buffer = new byte[2048];

            using (var  stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                stream.Read(buffer, 0, 2048);

            // Offset 60 holds the PE header position, and the timestamp lies 8 bytes past it; for
            // example, a header at 128 gives a read at 136.
            var offset = BitConverter.ToInt32(buffer, c_PeHeaderOffset);
            var secondsSince1970 = BitConverter.ToInt32(buffer, offset + c_LinkerTimestampOffset);
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            var linkTime = epoch.AddSeconds(secondsSince1970);
            var tZone = target ?? TimeZoneInfo.Local;
            return TimeZoneInfo.ConvertTimeFromUtc(linkTime, tZone);
        }
    }
}
