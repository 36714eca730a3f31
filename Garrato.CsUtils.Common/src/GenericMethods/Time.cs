using System;

namespace Garrato.CsUtils.GenericMethods
{
    public static class Time
    {
        /// <summary>
        /// Fixed-width text that sorts in time order, e.g. 20240305134507123.
        /// </summary>
        public static string CompactTime(DateTime dt)
        {
            return dt.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
